using System;
using System.Collections.Generic;
using Zentarix.BPlusTree;
using Zentarix.Client;
using Zentarix.Common;
using Zentarix.LogicalTable;
using Zentarix.LogicalTable.LogicalTableSearch;

namespace LogicalTableSearch
{
    /// <summary>
    /// Answers conditions through the open index trees, the twin of PhysicalTableSearch, which
    /// checks conditions on the rows themselves. A condition here is in the form
    /// RpnOptimizer.CanBeResolvedByIndex gives: its mainParameter is an indexed field and its
    /// mainOperation one of =, &gt;, &gt;=, &lt;, &lt;= or BETWEEN, applied to the values in its
    /// chain ("$min" and "$max" stand for the first and last key of the index).
    /// </summary>
    internal static class IndexedTableSearch
    {
        /// <summary>
        /// Set from the server configuration (RuntimeSettings.Smart). When on, an AND stops
        /// searching indexes once the rows found so far are few: the remaining conditions are
        /// handed back to be checked on those rows.
        /// </summary>
        public static bool SmartRuntime { get; set; }

        /// <summary>
        /// With SmartRuntime, the number of rows at or below which the rest of an AND is left to
        /// the scan.
        /// </summary>
        private const int SmartScanLimit = 64;

        /// <summary>
        /// Finds the uids that meet the conditions.
        /// </summary>
        /// <returns>The uids; null when no condition could be answered through an index (every
        /// row may qualify)</returns>
        public static long[] Find(Database db, Condition[] conditions, TypeMetatable type,
            RpnOperationType nextOrOperation, int top, bool ordered)
        {
            List<Condition> indexConditions;
            return Find(db, conditions, type, nextOrOperation, top, ordered, out indexConditions);
        }

        /// <summary>
        /// Finds the uids that meet the conditions.
        /// </summary>
        /// <param name="db">The database whose indexes are searched</param>
        /// <param name="conditions">The index conditions</param>
        /// <param name="type">The type whose rows are searched; null for the type of the fields
        /// the conditions name</param>
        /// <param name="nextOrOperation">And or Or: how the conditions are joined</param>
        /// <param name="top">At most this many uids when positive (TOP); honoured only when the
        /// indexes answer the conditions fully</param>
        /// <param name="ordered">True to get the uids in the order of the index of the first
        /// condition (under AND)</param>
        /// <param name="indexConditions">The conditions the rows found must still be checked
        /// against: those no index answers and those an index only narrows down (strings)</param>
        /// <returns>The uids; null when no condition could be answered through an index (every
        /// row may qualify)</returns>
        public static long[] Find(Database db, Condition[] conditions, TypeMetatable type,
            RpnOperationType nextOrOperation, int top, bool ordered, out List<Condition> indexConditions)
        {
            indexConditions = new List<Condition>();
            if (conditions == null || conditions.Length == 0)
            {
                return null;
            }
            bool union = nextOrOperation == RpnOperationType.Or && conditions.Length > 1;
            int limit = conditions.Length == 1 ? top : -1;
            long[] result = null;
            bool natural = false;
            List<long[]> sets = new List<long[]>();

            foreach (Condition cond in conditions)
            {
                if (!union && SmartRuntime && result != null && result.Length <= SmartScanLimit)
                {
                    if (result.Length == 0)
                    {
                        break;
                    }
                    indexConditions.Add(cond);
                    continue;
                }
                bool recheck;
                bool first = !union && result == null;
                long[] uids = Resolve(db, cond, type, limit, ordered && first, out recheck);
                if (uids == null)
                {
                    if (union)
                    {
                        // one part of an OR unanswered: every row may qualify
                        indexConditions.Clear();
                        indexConditions.AddRange(conditions);
                        return null;
                    }
                    indexConditions.Add(cond);
                    continue;
                }
                if (recheck)
                {
                    indexConditions.Add(cond);
                }
                if (union)
                {
                    sets.Add(uids);
                }
                else if (first)
                {
                    result = uids;
                    natural = ordered;
                }
                else if (natural)
                {
                    result = Retain(result, uids);
                }
                else
                {
                    result = BTreeUtils.Intersection(result, uids);
                }
            }

            if (union)
            {
                result = BTreeUtils.Union(sets.ToArray());
                if (indexConditions.Count > 0)
                {
                    // the rows of an OR are checked against all its parts, or rows found by an
                    // exact part would fail the part to check again
                    indexConditions.Clear();
                    indexConditions.AddRange(conditions);
                }
            }
            if (result != null && top > 0 && result.Length > top && indexConditions.Count == 0)
            {
                // an index read leftward ends at the key, so its last uids are the nearest
                bool fromEnd = natural && conditions.Length == 1
                    && (conditions[0].mainOperation == RpnOperationType.Less
                        || conditions[0].mainOperation == RpnOperationType.LessEquals);
                long[] trimmed = new long[top];
                Array.Copy(result, fromEnd ? result.Length - top : 0, trimmed, 0, top);
                result = trimmed;
            }
            return result;
        }

        /// <summary>
        /// The uids of one condition: sorted, or in index order when natural; null when no open
        /// index answers it.
        /// </summary>
        private static long[] Resolve(Database db, Condition cond, TypeMetatable type, int limit, bool natural, out bool recheck)
        {
            recheck = false;
            RpnParameter param = cond.mainParameter;
            if (param == null || param.FieldInfo == null)
            {
                return null;
            }
            FieldMetatable field = param.FieldInfo;
            if (type != null && field.Parent != type)
            {
                // the same field in a subtype has an index of its own
                if ((param.firstFieldByType == null || !param.firstFieldByType.TryGetValue(type.Mask, out field))
                    && !type.TryGetField(param.FieldInfo.FieldName, out field))
                {
                    return null;
                }
            }
            ITree tree = db.Indexes[field];
            if (tree == null)
            {
                return null;
            }
            List<RpnValueItem> values = new List<RpnValueItem>();
            foreach (RpnItem item in cond.RpnValues)
            {
                if (item.ItemType == RpnItemTypes.Value)
                {
                    values.Add((RpnValueItem)item);
                }
            }
            // the uid index keys the uids and holds record positions
            bool keys = field.FieldName == LogicalTable.UidFieldName;
            RpnOperationType op = cond.mainOperation;
            try
            {
                if (tree is ITree<long>)
                {
                    return Resolve((ITree<long>)tree, op, values, limit, natural, keys, false);
                }
                if (tree is ITree<int>)
                {
                    return Resolve((ITree<int>)tree, op, values, limit, natural, keys, false);
                }
                if (tree is ITree<ulong>)
                {
                    return Resolve((ITree<ulong>)tree, op, values, limit, natural, keys, false);
                }
                if (tree is ITree<double>)
                {
                    return Resolve((ITree<double>)tree, op, values, limit, natural, keys, false);
                }
                if (tree is ITree<decimal>)
                {
                    return Resolve((ITree<decimal>)tree, op, values, limit, natural, keys, false);
                }
                if (tree is ITree<DateTime>)
                {
                    return Resolve((ITree<DateTime>)tree, op, values, limit, natural, keys, false);
                }
                if (tree is ITree<Guid>)
                {
                    return Resolve((ITree<Guid>)tree, op, values, limit, natural, keys, false);
                }
                if (tree is ITree<string>)
                {
                    // string keys are truncated and compared by the culture of the index, so the
                    // rows found include all that match and are checked again
                    recheck = true;
                    return Resolve((ITree<string>)tree, op, values, -1, natural, keys, true);
                }
            }
            catch (ZentarixException)
            {
                // the value does not convert to a key of this index: left to the scan
                recheck = false;
            }
            return null;
        }

        private static long[] Resolve<T>(ITree<T> tree, RpnOperationType op, List<RpnValueItem> values,
            int limit, bool natural, bool keys, bool widen)
        {
            if (values.Count == 0)
            {
                return null;
            }
            T key = tree.RpnValueToT(values[0]);
            LeafSet leaves;
            switch (op)
            {
                case RpnOperationType.Equals:
                    leaves = tree.GetLS(key);
                    break;
                case RpnOperationType.Greater:
                    leaves = tree.GetRightLS(key, widen, limit);
                    break;
                case RpnOperationType.GreaterEquals:
                    leaves = tree.GetRightLS(key, true, limit);
                    break;
                case RpnOperationType.Less:
                    leaves = tree.GetLeftLS(key, widen, limit);
                    break;
                case RpnOperationType.LessEquals:
                    leaves = tree.GetLeftLS(key, true, limit);
                    break;
                case RpnOperationType.Between:
                    if (values.Count < 2)
                    {
                        return null;
                    }
                    T high = tree.RpnValueToT(values[1]);
                    if (widen ? string.CompareOrdinal(key as string, high as string) == 0
                        : Comparer<T>.Default.Compare(key, high) == 0)
                    {
                        leaves = tree.GetLS(key);
                    }
                    else if (!widen && Comparer<T>.Default.Compare(key, high) > 0)
                    {
                        // the low bound above the high one: no value lies between
                        return new long[0];
                    }
                    else
                    {
                        leaves = tree.Between(key, high);
                    }
                    break;
                default:
                    return null;
            }
            return natural ? tree.LeafSetToLongNatural(leaves, keys) : tree.LeafSetToLong(leaves, keys);
        }

        /// <summary>
        /// The uids of ordered that are in sorted, kept in their order.
        /// </summary>
        private static long[] Retain(long[] ordered, long[] sorted)
        {
            List<long> kept = new List<long>(Math.Min(ordered.Length, sorted.Length));
            foreach (long uid in ordered)
            {
                if (Array.BinarySearch(sorted, uid) >= 0)
                {
                    kept.Add(uid);
                }
            }
            return kept.ToArray();
        }
    }
}
