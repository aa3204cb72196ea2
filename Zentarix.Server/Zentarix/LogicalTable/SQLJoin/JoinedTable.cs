using System;
using System.Collections.Generic;
using LogicalTableSearch;
using Zentarix.Common;
using Zentarix.LogicalTable.LogicalTableSearch;
using Zentarix.Client;
namespace Zentarix.LogicalTable.SQLJoin
{
#if PORTABLE
    public
#else
    internal
#endif
        sealed class JoinedTable : JoinItem
    {
        public RpnOperationType opType = RpnOperationType.None;
        public JoinItem leftItem;
        public JoinItem rightItem;
        public bool fullyOptimized = false;
        public JoinType joinType;
        public String cond;
        public List<Condition> conditions;
        public List<Dictionary<SingleTable,long[]>> recordsCache;
        public bool FullyCached = false;
        public List<RpnItem> rpnCond;
        public JoinedTable()
        {
            itemType = JoinItemType.Joined;
        }
        public JoinedTable(JoinItem leftItem, JoinItem rightItem,JoinType joinType, String cond,String alias)
            : this()
        {
            this.alias = alias;
            this.leftItem = leftItem;
            this.rightItem = rightItem;
            this.cond = cond;
            this.joinType = joinType;
            recordsCache = new List<Dictionary<SingleTable, long[]>>();
            FullyCached = false;
            conditions = new List<Condition>();
        }

        internal void ClearCache()
        {
            recordsCache = null;
        }

        public bool SetFieldTable(RpnParameter parameter, SyncLockDictionary<long, LogicalTable> ltByMask)
        {
            if (leftItem.itemType == JoinItemType.Single)
            {
                if (((SingleTable)leftItem).GetField(parameter, false, ltByMask))
                    return true;
            }
            else if (((JoinedTable)leftItem).SetFieldTable(parameter, ltByMask))
                return true;
            if (rightItem.itemType == JoinItemType.Single)
            {
                return ((SingleTable)rightItem).GetField(parameter, false, ltByMask);
            }
            else 
                return ((JoinedTable)rightItem).SetFieldTable(parameter, ltByMask);
       }

        public override int AddCondition(Condition cond, SyncLockDictionary<long, LogicalTable> ltByMask)
        {
            if (cond.parametersCount == 0)//No field found so cond does not apply to this
            {
                conditions.Add(cond);
                return 0;
            }
            int leftFound = leftItem.AddCondition(cond, ltByMask);
            int rightFound = rightItem.AddCondition(cond, ltByMask);
            if (leftFound + rightFound > cond.parametersCount)
                throw new ZentarixException(Text.AliasMatchForMoreThan1Table);
            if (leftFound == cond.parametersCount)
                return leftFound;
            if (rightFound == cond.parametersCount)
                return rightFound;
            if (leftFound + rightFound == cond.parametersCount)
                conditions.Add(cond);
            return leftFound + rightFound;
        }
    }
}
