using System.Collections.Generic;
using Zentarix.Common;
using Zentarix.LogicalTable.LogicalTableSearch;
using SQLParser;

namespace Zentarix.LogicalTable.SQLJoin
{
    /// <summary>
    /// A node of the FROM tree of a query: one table (SingleTable) or two nodes joined
    /// (JoinedTable). The optimizer puts the conditions an index answers in indexConditions and
    /// the ones a scan must check in physicalConditions.
    /// </summary>
#if PORTABLE
    public
#else
    internal
#endif
        abstract class JoinItem
    {
        public JoinItemType itemType;
        public string alias;
        public List<Condition> indexConditions = new List<Condition>();
        public List<Condition> physicalConditions = new List<Condition>();

        /// <summary>
        /// Gives the condition to the tables of this node whose fields it uses.
        /// </summary>
        /// <returns>The number of the condition's field parameters found in this node</returns>
        public abstract int AddCondition(Condition cond, SyncLockDictionary<long, LogicalTable> ltByMask);

        /// <summary>
        /// Joins two nodes on a condition. With no left node (the first item of a FROM list) the
        /// right node is returned as it is.
        /// </summary>
        public static JoinItem Join(JoinItem left, JoinItem right, JoinType type, string condition, string alias)
        {
            if (left == null)
            {
                return right;
            }
            JoinedTable joined = new JoinedTable(left, right, type, condition, alias);
            string normalizedCondition;
            bool normalized;
            joined.rpnCond = ExpressionParser.Parse(condition, out normalizedCondition, null, out normalized);
            return joined;
        }
    }
}
