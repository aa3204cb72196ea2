using System;
using System.Collections.Generic;
using Zentarix.Common;
using Zentarix.LogicalTable.LogicalTableSearch;

namespace Zentarix.LogicalTable.Optimizer
{
    /// <summary>
    /// Orders conditions so that the ones sorting first have the shortest field chain, then the
    /// most distinct index keys, then the highest-priority operator.
    /// </summary>
    class IndexConditionComparer : IComparer<Condition>
    {
        /// <summary>
        /// Earlier entries rank higher. An operator not listed gets index -1 from Array.IndexOf, so
        /// it outranks Equals.
        /// </summary>
        private static readonly RpnOperationType[] operationPriority =
        {
            RpnOperationType.Equals,
            RpnOperationType.Like,
            RpnOperationType.Greater,
            RpnOperationType.GreaterEquals,
            RpnOperationType.Less,
            RpnOperationType.LessEquals,
            RpnOperationType.In,
            RpnOperationType.NotEquals,
            RpnOperationType.NotIn,
            RpnOperationType.NotLike
        };

        private readonly IndexSearcher Indexes;
        private string ParentLTable;

        public IndexConditionComparer(string typeName, IndexSearcher Indexes)
        {
            ParentLTable = typeName;
            this.Indexes = Indexes;
        }

        /// <summary>
        /// A lower array index compares as less, so it sorts first. Equals against NotLike gives
        /// diff 0-9 = -9, so the result is -1.
        /// </summary>
        private int operationRule(Condition x, Condition y)
        {
            int x_priority = Array.IndexOf(operationPriority, x.mainOperation);
            int y_priority = Array.IndexOf(operationPriority, y.mainOperation);
            int diff = x_priority - y_priority;
            if (diff > 0)
                return 1;
            if (diff < 0)
                return -1;
            return 0;
        }

        /// <summary>
        /// Only the numeric, bool and DateTime types report a distinct-key estimate from the tree.
        /// Every other type gets -1, which ranks below any real count.
        /// </summary>
        public int getDiffKeysCount(DBTypes type, Zentarix.BPlusTree.ITree tree)
        {
            switch (type)
            {
                case DBTypes.Sbyte:
                case DBTypes.Byte:
                case DBTypes.Short:
                case DBTypes.Ushort:
                case DBTypes.Int:
                case DBTypes.Uint:
                case DBTypes.Decimal:
                case DBTypes.Double:
                case DBTypes.Float:
                case DBTypes.Bool:
                case DBTypes.DateTime:
                case DBTypes.Long:
                case DBTypes.Ulong:
                    return tree.GetDiffKeysIndication();
                default:
                    return -1;
            }
        }

        private Zentarix.BPlusTree.ITree GetIndex(FieldMetatable field)
        {
            // The indexer result is used as-is. For a non-indexed type the tree is never read,
            // because getDiffKeysCount returns -1 first.
            return Indexes[field];
        }

        /// <summary>
        /// More distinct keys means a more selective index, so the larger count compares as -1.
        /// Counts 500 and 20 give -1.
        /// </summary>
        private int diffKeysRule(Condition x, Condition y)
        {
            var tree = GetIndex(x.mainParameter.FieldInfo);
            int x_diff = getDiffKeysCount((DBTypes)x.mainParameter.FieldInfo.FieldType, tree);

            tree = GetIndex(y.mainParameter.FieldInfo);
            int y_diff = getDiffKeysCount((DBTypes)y.mainParameter.FieldInfo.FieldType, tree);

            if (x_diff == y_diff)
                return 0;
            if (x_diff > y_diff)
                return -1;
            return 1;
        }

        /// <summary>
        /// Самые простые условия - по полям одного и того же типа
        /// они выше остальных
        /// </summary>
        private int sameTypeRule(Condition x, Condition y)
        {
            // A null infoChain is a condition on the type's own field and ranks before any chained
            // field. Two chains compare by length only, so lengths 3 and 1 give 1.
            if (x.mainParameter.infoChain == null)
            {
                if (y.mainParameter.infoChain == null)
                    return 0;
                return -1;
            }

            if (y.mainParameter.infoChain == null)
                return 1;

            return Math.Sign(x.mainParameter.infoChain.Count - y.mainParameter.infoChain.Count);
        }

        public int Compare(Condition x, Condition y)
        {
            // The rules apply in strict order, and a later rule only breaks ties of the earlier
            // one. Reordering these calls changes which conditions are evaluated first.
            int res = sameTypeRule(x, y);
            if (res == 0)
            {
                res = diffKeysRule(x, y);
                if (res == 0)
                    res = operationRule(x, y);
            }

            return res;
        }
    }
}
