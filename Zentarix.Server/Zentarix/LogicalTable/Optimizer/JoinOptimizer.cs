/*
 * Plans a multi-table join query by spreading its RPN filter over a tree of join items. Optimize
 * reduces the filter and returns early through isNull when the filter is the constant false.
 * Otherwise it adds the filter's AND parts to the root. OptimizeJoinItem then walks the tree depth
 * first, and OptimizeJoinedTableItem pushes each node's own conditions down to a child that takes
 * all their parameters. At each join node one single-table side is chosen for index lookups, and
 * the conditions are split into index and physical lists, sometimes after swapping the sides and
 * mirroring the join type. IsMultitableIndexCondition rewrites five-item arithmetic comparisons so
 * that an indexed field stands alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zentarix.LogicalTable.SQLJoin;
using Zentarix.Common;
using Zentarix.LogicalTable.LogicalTableSearch;
using Zentarix.BPlusTree;
using Zentarix.Client;
using LogicalTableSearch;

namespace Zentarix.LogicalTable.Optimizer
{
    class JoinOptimizer
    {
        /// <summary>
        /// Optimizes <see cref="LogicalTable.JoinedSearch"/> query and stores the optimization result in <paramref name="root"/>
        /// </summary>
        /// <param name="root">Query root</param>
        /// <param name="Indexes">Indexes to find match for the conditions</param>
        /// <param name="condition">Condition that is applied to the whole joined table.</param>
        /// <param name="NormalizedQuery">Normalized query string for debugging purposes</param>
        /// <param name="ltByMask">Local logical tables</param>
        /// <param name="isNull">Returns true if condition results in null as a whole</param>
        public static void Optimize(JoinedTable root, IndexSearcher Indexes,
            Condition condition, string NormalizedQuery, SyncLockDictionary<long, LogicalTable> ltByMask, out bool isNull)
        {
            RpnItem[] rpnConditions = condition.RpnValues;
            isNull = false;
            RpnItem[] optimizedRpnConditions =
                RpnOptimizer.ArithmeticsOptimization(rpnConditions);
            // A filter that reduces to a single boolean literal needs no planning: true becomes an
            // empty chain, and false marks the whole result as null.
            if (optimizedRpnConditions.Length == 1 && optimizedRpnConditions[0].ItemType == RpnItemTypes.Value && ((RpnValueItem)optimizedRpnConditions[0]).ItemSubType == RpnItemTypes.BoolValue)
            {
                if (((RpnBoolValue)optimizedRpnConditions[0]).Value)
                {
                    //Replacing condition with 'true' to avoid further analysis
                    optimizedRpnConditions = new RpnItem[0];
                }
                else
                {
                    //NOOP condition will end up in infinite loop
                    isNull = true;
                    // Returns before root gets any condition or any item is planned, so the caller
                    // has to check isNull before using the tree.
                    return;
                }
            }
            RpnOperationType MainOperation;

            // Splits the chain at its top-level operator; MainOperation reports that operator and
            // decides whether the parts may be placed separately.
            Condition[] conds = RpnOptimizer.SplitRpnChain(null, optimizedRpnConditions, ltByMask, out MainOperation);

            // With AND at the top, each part must hold on its own, so each part is flagged as a
            // WHERE condition and handed to root.AddCondition one by one.
            if (MainOperation == RpnOperationType.And)
            {
                foreach (Condition cond in conds)
                {
                    cond.IsWhereCond = true;
                    root.AddCondition(cond,ltByMask);
                }
            }
            else
            {
                // Any other top operator keeps the chain whole as one condition, since a part of
                // an OR does not have to hold by itself; it goes straight into root.conditions
                // without AddCondition.
                Condition cond = new Condition(optimizedRpnConditions);
                cond.IsWhereCond = true;
                root.conditions.Add(cond);
            }
            // Planning of the tree starts only after the root holds its WHERE conditions.
            OptimizeJoinItem(root, Indexes, ltByMask);
        }
        /// <summary>
        /// Plans one join node. The node's rpnCond chain is split, its AND parts are pushed to a
        /// child where possible, and the children are planned. The node's remaining conditions are
        /// then divided between index and physical lists, depending on which sides are single
        /// tables and on the join type.
        /// </summary>
        private static void OptimizeJoinedTableItem(JoinedTable item, IndexSearcher Indexes, SyncLockDictionary<long, LogicalTable> ltByMask)
        {
            RpnOperationType mainOperation;

            Condition[] conds = RpnOptimizer.SplitRpnChain(null, item.rpnCond.ToArray(), ltByMask, out mainOperation);

            if (mainOperation == RpnOperationType.And)
            {
                foreach (Condition cond in conds)
                {
                    // AddCondition returns a count that is compared with the condition's
                    // parametersCount, and a part counts as taken only when the two are equal.
                    // Because of ||, the right child is offered a part only if the left child did
                    // not take it, and a part that neither child takes stays on this node.
                    bool condAdded = item.leftItem.AddCondition(cond, ltByMask) == cond.parametersCount;
                    condAdded = condAdded || item.rightItem.AddCondition(cond, ltByMask) == cond.parametersCount;
                    if (!condAdded)
                    {
                        item.conditions.Add(cond);
                    }
                }
            }
            else
            {
                // Without AND at the top, any conditions already on this node force the whole
                // chain in as one more condition, and opType becomes And so the list reads as a
                // conjunction. When the list is empty, the split parts are stored and opType keeps
                // the non-AND operator, which later sends every one of them to physical checks.
                if (item.conditions.Count > 0)
                {
                    item.conditions.Add(new Condition(item.rpnCond.ToArray()));
                    mainOperation = RpnOperationType.And;
                }
                else
                {
                    item.conditions.AddRange(conds);
                }
            }
            // opType decides below whether the conditions may be split into index and physical
            // ones.
            item.opType = mainOperation;

            // The children are planned first; the branches below only read their itemType.
            OptimizeJoinItem(item.leftItem, Indexes, ltByMask);
            OptimizeJoinItem(item.rightItem, Indexes, ltByMask);

            // The side probed by index depends on the shape: SplitConditionsByIndexAndPhysical
            // probes the right item unless the join is a right join, in which case it probes the
            // left item.
            if (item.leftItem.itemType == JoinItemType.Single)
            {
                if (item.rightItem.itemType == JoinItemType.Single)
                {
                    //Interchanging items if necessary
                    int leftCount = ((SingleKeyTree<long>)Indexes[((SingleTable)item.leftItem).type.Fields[0]]).Count;
                    int rightCount = ((SingleKeyTree<long>)Indexes[((SingleTable)item.rightItem).type.Fields[0]]).Count;
                    // The table with fewer index entries is put on the left, so the larger one is
                    // the side searched through its index. For example, counts 500 and 20 swap the
                    // items and the 20-entry table moves left. A left join becomes a right join and
                    // back, so the same table keeps its unmatched rows.
                    if (leftCount > rightCount)
                    {
                        JoinItem interchangeArea = item.leftItem;
                        item.leftItem = item.rightItem;
                        item.rightItem = interchangeArea;
                        item.joinType = item.joinType == JoinType.Left ? JoinType.Right : item.joinType == JoinType.Right ? JoinType.Left : item.joinType;
                    }
                    // Only an AND list can go to index lookups, since each part must hold on its
                    // own; any other operator leaves every condition to the physical check.
                    if (item.opType == RpnOperationType.And)
                    {
                        SplitConditionsByIndexAndPhysical(item);
                    }
                    else
                    {
                        item.physicalConditions = item.conditions;
                    }
                }
                else if(item.joinType == JoinType.Right && item.opType == RpnOperationType.And)
                {
                    SplitConditionsByIndexAndPhysical(item);
                }
                else
                {
                    item.physicalConditions = item.conditions;
                }
            }
            else if(item.rightItem.itemType == JoinItemType.Single)
            {
                // Left side joined, right side single: every join type other than a right join
                // probes the right side, so the split runs under AND.
                if (item.joinType != JoinType.Right && item.opType == RpnOperationType.And)
                {
                    SplitConditionsByIndexAndPhysical(item);
                }
                else
                {
                    item.physicalConditions = item.conditions;
                }
            }
            else
            {
                // Both sides are joins, so no single table can be probed and every condition is
                // checked physically.
                item.physicalConditions = item.conditions;
            }
        }
        /// <param name="root">Item for which we will find index conditions</param>
        private static void SplitConditionsByIndexAndPhysical(JoinedTable root)
        {
            // Divides root.conditions into index conditions for the probed single table and
            // physical conditions for the rest. The probed side is the right item, or the left
            // item for a right join. A condition that fits is stored in the rewritten form that
            // CanBeResolvedByIndex returns, not as the original. root.conditions itself is read
            // but not changed.
            List<Condition> indexConds = new List<Condition>();
            List<Condition> physicalConds = new List<Condition>();
            bool done = false;
            while (!done)
            {
                // A non-empty list here means this is the second pass after a swap. done is set,
                // so the loop ends after this pass whatever the swap test below decides. If this
                // pass again finds no index condition, the swap runs a second time and the
                // original sides and join type come back.
                if (indexConds.Count > 0 || physicalConds.Count > 0)
                {
                    done = true;
                    physicalConds.Clear();
                    indexConds.Clear();
                }
                foreach (Condition cond in root.conditions)
                {
                    Condition indexCondition;
                    // Each condition is tried only against the probed side, which must be a single
                    // table. Since && binds tighter than ||, this reads as (not a right join,
                    // right side single, resolvable) or (right join, left side single,
                    // resolvable).
                    if (root.joinType != JoinType.Right && root.rightItem.itemType == JoinItemType.Single
                        && RpnOptimizer.CanBeResolvedByIndex((SingleTable)root.rightItem, cond, false, out indexCondition)
                        || root.joinType == JoinType.Right && root.leftItem.itemType == JoinItemType.Single
                        && RpnOptimizer.CanBeResolvedByIndex((SingleTable)root.leftItem, cond, false, out indexCondition))
                    {
                        indexConds.Add(indexCondition);
                    }
                    else
                    {
                        physicalConds.Add(cond);
                    }
                }
                // Nothing matched the index side, so the sides are swapped and tested once more.
                // If the second pass also finds nothing, the swap is kept. A left join becomes a
                // right join and back, so the same table keeps its unmatched rows.
                if (indexConds.Count == 0 && physicalConds.Count > 0)
                {
                    JoinItem interchangeArea = root.leftItem;
                    root.leftItem = root.rightItem;
                    root.rightItem = interchangeArea;
                    root.joinType = root.joinType == JoinType.Left ? JoinType.Right : root.joinType == JoinType.Right ? JoinType.Left : root.joinType;
                }
                else
                {
                    done = true;
                }
            }

            // These lists replace root's lists; with no conditions at all, both end up empty after
            // a single pass.
            root.indexConditions = indexConds;
            root.physicalConditions = physicalConds;
        }

        private static void OptimizeJoinItem(JoinItem jItemForOptimization,
            IndexSearcher Indexes,
            SyncLockDictionary<long, LogicalTable> ltByMask)
        {
            // Joined items recurse through OptimizeJoinedTableItem, which calls back here for its
            // children, so the whole tree is visited.
            if (jItemForOptimization.itemType == JoinItemType.Joined)
            {
                OptimizeJoinedTableItem((JoinedTable)jItemForOptimization,Indexes,ltByMask);
                return;
            }
            SingleTable item = (SingleTable)jItemForOptimization;
            //Physical conditions here in reality no other than index condtions without all tree only. This happens only for single table optimization
            List<Condition> indexConditions = new List<Condition>();
            List<Condition> physicalConditions = new List<Condition>();
            // Conditions already held as physical on the table are sorted again: each one the
            // table's indexes can resolve moves to the index list in its rewritten form. Any
            // earlier indexConditions on the table are replaced below, not merged.
            foreach (Condition cond in item.physicalConditions)
            {
                Condition indexCondition;
                if (RpnOptimizer.CanBeResolvedByIndex(item, cond, false, out indexCondition))
                {
                    indexConditions.Add(indexCondition);
                }
                else
                {
                    physicalConditions.Add(cond);
                }
            }
            //Sorting
            if (physicalConditions.Count > 1)
            {
                PhysConditionComparer comp = new PhysConditionComparer();
                Condition[] items = physicalConditions.ToArray();
                Array.Sort(items, comp);
                item.physicalConditions = new List<Condition>(items);
            }
            else
            {
                item.physicalConditions = physicalConditions;
            }
            IndexConditionComparer comp2;
            // IndexConditionComparer receives the table's type name and the indexes to order the
            // index conditions; as above, one condition or none skips sorting.
            if (indexConditions.Count > 1)
            {
                comp2 = new IndexConditionComparer(item.typeName,Indexes);
                Condition[] items = indexConditions.ToArray();
                Array.Sort(items, comp2);
                item.indexConditions = new List<Condition>(items);
            }
            else
            {
                item.indexConditions = indexConditions;
            }
        }

        /// <summary>
        /// Tests whether a condition on a join node can be answered by the index of its probed
        /// single table, and sets indexCondition to the rewritten form. The probed side follows the
        /// same rule as in SplitConditionsByIndexAndPhysical. After a direct CanBeResolvedByIndex
        /// try, the method handles five-item chains made of one indexed field, two values, an
        /// arithmetic operator and a final comparison. It moves the arithmetic to the value side so
        /// the field stands alone.
        /// </summary>
        internal static bool IsMultitableIndexCondition(JoinedTable conditionOwner, RpnItem[] chain, out Condition indexCondition)
        {
            // indexCondition stays null on the early returns taken when the probed side is not a
            // single table.
            indexCondition = null;
            SingleTable table;
            if (conditionOwner.joinType != JoinType.Right)
            {
                if (conditionOwner.rightItem.itemType != JoinItemType.Single)
                {
                    return false;
                }
                else
                {
                    table = (SingleTable)conditionOwner.rightItem;
                }
            }
            else
            {
                if (conditionOwner.leftItem.itemType != JoinItemType.Single)
                {
                    return false;
                }
                else
                {
                    table = (SingleTable)conditionOwner.leftItem;
                }
            }
            // The chain is reduced first and offered whole to CanBeResolvedByIndex; the five-item
            // patterns below are reached only when that try fails.
            chain = RpnOptimizer.ArithmeticsOptimization(chain);
            if(RpnOptimizer.CanBeResolvedByIndex(table, new Condition(chain), false, out indexCondition))
            {
                return true;
            }
            //findes such conditions: 'l>2.45' and '2.45<f'
            if (chain.Length == 5)
            {
                // Layout field, value, operator, value, comparison: f 2 + 5 < means f + 2 < 5 and
                // becomes f 5 2 - <, that is f < 5 - 2. Operators other than the four arithmetic
                // ones reach the false below.
                if (IsParameterIndexed(chain[0],table))
                {
                    if (IsValue(chain[1]) && chain[2].ItemType == RpnItemTypes.Operation
                        && IsOperation(chain[4], RpnOperationType.BooleanOperations) && IsValue(chain[3]))
                    {
                        RpnOperationType internalOp = ((RpnOperation)chain[2]).OperationType;
                        switch (internalOp)
                        {
                            case  RpnOperationType.Add:
                            case RpnOperationType.Subtract:
                                {
                                    RpnItem[] finalChain = new RpnItem[] { chain[0], chain[3], chain[1], 
                                ReverseRpnOperation(chain[2]), chain[4] };
                                    // The rewritten chain goes through ArithmeticsOptimization,
                                    // and mainOperation is taken from finalChain[4], which is the
                                    // comparison.
                                    indexCondition = new Condition(RpnOptimizer.ArithmeticsOptimization(finalChain));
                                    indexCondition.mainOperation = ((RpnOperation)finalChain[4]).OperationType;
                                    return true;
                                }
                            case RpnOperationType.Multiply:
                            case RpnOperationType.Divide:
                                {
                                    RpnItem[] finalChain;
                                    // Multiplying or dividing both sides by a negative coefficient
                                    // flips the comparison, so the coefficient's sign picks the
                                    // form: f -2 * 6 < becomes f 6 -2 / with the comparison
                                    // reversed, that is f > -3. A zero coefficient returns false;
                                    // for multiply, the rewrite would otherwise divide by zero.
                                    int sign = GetRpnSign(chain[1]);
                                    if (sign > 0)
                                    {
                                        finalChain = new RpnItem[] { chain[0], chain[3], chain[1], 
                                ReverseRpnOperation(chain[2]), chain[4] };
                                    }
                                    else if (sign < 0)
                                    {
                                        finalChain = new RpnItem[] { chain[0], chain[3], chain[1], 
                                ReverseRpnOperation(chain[2]), ReverseRpnOperation(chain[4]) };
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                    indexCondition = new Condition(RpnOptimizer.ArithmeticsOptimization(finalChain));
                                    indexCondition.mainOperation = ((RpnOperation)finalChain[4]).OperationType;
                                    return true;
                                }
                        }
                    }
                    return false;
                }
                else if (IsValue(chain[0]))
                {
                    // A leading value followed by the indexed field takes one of two layouts. One
                    // is value, field, operator, value, comparison, as in 2 f + 5 <, meaning 2 + f
                    // < 5. The other is value, field, value, operator, comparison, as in 5 f 2 +
                    // <, meaning 5 < f + 2.
                    if (IsParameterIndexed(chain[1], table))
                    {
                        if (chain[2].ItemType == RpnItemTypes.Operation && IsValue(chain[3])
                            && IsOperation(chain[4], RpnOperationType.BooleanOperations))
                        {
                            RpnOperationType internalOp = ((RpnOperation)chain[2]).OperationType;
                            switch (internalOp)
                            {
                                case RpnOperationType.Add:
                                case RpnOperationType.Subtract:
                                    {
                                        // 2 + f < 5 becomes f < 5 - 2, and 2 - f < 5 becomes
                                        // f > 2 - 5.
                                        RpnItem[] finalChain = internalOp == RpnOperationType.Add ? new RpnItem[] { chain[1], chain[3], chain[0], 
                                ReverseRpnOperation(chain[2]), chain[4] } : new RpnItem[] { chain[1], chain[0], chain[3], 
                                chain[2], ReverseRpnOperation(chain[4]) };
                                        indexCondition = new Condition(RpnOptimizer.ArithmeticsOptimization(finalChain));
                                        indexCondition.mainOperation = ((RpnOperation)finalChain[4]).OperationType;
                                        return true;
                                    }
                                // Only multiply is handled when a value stands before the field; 2
                                // / f has no case here and ends at the final false.
                                case RpnOperationType.Multiply:
                                    {
                                        RpnItem[] finalChain;
                                        // chain[0] is the coefficient of f here: 3 f * 9 < gives f
                                        // 9 3 / <, that is f < 3, and a negative coefficient also
                                        // reverses the comparison.
                                        int sign = GetRpnSign(chain[0]);
                                        if (sign > 0)
                                        {
                                            finalChain = new RpnItem[] { chain[1], chain[3], chain[0], 
                                ReverseRpnOperation(chain[2]), chain[4] };
                                        }
                                        else if (sign < 0)
                                        {
                                            finalChain = new RpnItem[] { chain[1], chain[3], chain[0], 
                                ReverseRpnOperation(chain[2]), ReverseRpnOperation(chain[4]) };
                                        }
                                        else
                                        {
                                            return false;
                                        }
                                        indexCondition = new Condition(RpnOptimizer.ArithmeticsOptimization(finalChain));
                                        indexCondition.mainOperation = ((RpnOperation)finalChain[4]).OperationType;
                                        return true;
                                    }
                            }
                        }
                        else if (IsValue(chain[2]) && chain[3].ItemType == RpnItemTypes.Operation
                            && IsOperation(chain[4], RpnOperationType.BooleanOperations))
                        {
                            // The field is the left operand of the arithmetic, and the value
                            // chain[0] sits on the left of the comparison. Moving the field to the
                            // left therefore reverses the comparison: 5 < f + 2 becomes f 5 2 -
                            // with the reversed operator, that is f > 3.
                            RpnOperationType internalOp = ((RpnOperation)chain[3]).OperationType;
                            switch (internalOp)
                            {
                                case RpnOperationType.Add:
                                case RpnOperationType.Subtract:
                                    {
                                        RpnItem[] finalChain = new RpnItem[] { chain[1], chain[0], chain[2], 
                                ReverseRpnOperation(chain[3]), ReverseRpnOperation(chain[4]) };
                                        indexCondition = new Condition(RpnOptimizer.ArithmeticsOptimization(finalChain));
                                        indexCondition.mainOperation = ((RpnOperation)finalChain[4]).OperationType;
                                        return true;
                                    }
                                case RpnOperationType.Multiply:
                                case RpnOperationType.Divide:
                                    {
                                        RpnItem[] finalChain;
                                        // Here a positive coefficient reverses the comparison,
                                        // because the field moves to the left of it. A negative
                                        // coefficient reverses it twice and leaves it unchanged.
                                        // For example, 6 < f * 2 becomes f > 6 / 2.
                                        int sign = GetRpnSign(chain[2]);
                                        if (sign > 0)
                                        {
                                            finalChain = new RpnItem[] { chain[1], chain[0], chain[2], 
                                ReverseRpnOperation(chain[3]), ReverseRpnOperation(chain[4]) };
                                        }
                                        else if (sign < 0)
                                        {
                                            finalChain = new RpnItem[] { chain[1], chain[0], chain[2], 
                                ReverseRpnOperation(chain[3]), chain[4] };
                                        }
                                        else
                                        {
                                            return false;
                                        }
                                        indexCondition = new Condition(RpnOptimizer.ArithmeticsOptimization(finalChain));
                                        indexCondition.mainOperation = ((RpnOperation)finalChain[4]).OperationType;
                                        return true;
                                    }
                            }
                        }
                    }
                    else if (IsValue(chain[1]) && IsParameterIndexed(chain[2],table) && chain[3].ItemType == RpnItemTypes.Operation
                            && IsOperation(chain[4], RpnOperationType.BooleanOperations))
                    {
                        // Layout value, value, field, operator, comparison: 5 2 f * < means 5 < 2
                        // * f. The field moves from the right of the comparison, so the comparison
                        // is reversed on top of any sign flip; 2 / f has no case and reaches the
                        // final false.
                        RpnOperationType internalOp = ((RpnOperation)chain[3]).OperationType;
                        switch (internalOp)
                        {
                            // 5 < 2 + f becomes f > 5 - 2, and 5 < 2 - f becomes f < 2 - 5.
                            case RpnOperationType.Add:
                            case RpnOperationType.Subtract:
                                {
                                    RpnItem[] finalChain = internalOp == RpnOperationType.Add ? new RpnItem[] { chain[2], chain[0], chain[1], 
                                ReverseRpnOperation(chain[3]), ReverseRpnOperation(chain[4])} : new RpnItem[] { chain[2], chain[1], chain[0], 
                                chain[3], chain[4] };
                                    indexCondition = new Condition(RpnOptimizer.ArithmeticsOptimization(finalChain));
                                    indexCondition.mainOperation = ((RpnOperation)finalChain[4]).OperationType;
                                    return true;
                                }
                            case RpnOperationType.Multiply:
                                {
                                    RpnItem[] finalChain;
                                    // For 5 < 2 * f the result is f 5 2 / with the comparison
                                    // reversed, that is f > 5 / 2; a negative coefficient leaves
                                    // the comparison as it is, and zero returns false.
                                    int sign = GetRpnSign(chain[1]);
                                    if (sign > 0)
                                    {
                                        finalChain = new RpnItem[] { chain[2], chain[0], chain[1], 
                                ReverseRpnOperation(chain[3]), ReverseRpnOperation(chain[4]) };
                                    }
                                    else if (sign < 0)
                                    {
                                        finalChain = new RpnItem[] { chain[2], chain[0], chain[1], 
                                ReverseRpnOperation(chain[3]), chain[4] };

                                    }
                                    else
                                    {
                                        return false;
                                    }
                                    indexCondition = new Condition(RpnOptimizer.ArithmeticsOptimization(finalChain));
                                    indexCondition.mainOperation = ((RpnOperation)finalChain[4]).OperationType;
                                    return true;
                                }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a new RpnOperation with the same Culture and the opposite operation; the item
        /// passed in is not changed. Operations in the Not through LessEquals range go to
        /// reverseBoolOperation. +, -, * and / swap with their inverses, and any other operator
        /// throws ZentarixException with Text.InvalidOperation.
        /// </summary>
        private static RpnOperation ReverseRpnOperation(RpnItem item)
        {
            RpnOperation op = (RpnOperation)item;
            RpnOperation newOp = new RpnOperation(op.OperationType);
            newOp.Culture = op.Culture;
            if (op.OperationType >= RpnOperationType.Not && op.OperationType <= RpnOperationType.LessEquals)
            {
                newOp.OperationType = RpnOperation.reverseBoolOperation(op.OperationType);
                return newOp;
            }

            switch (op.OperationType)
            {
                case RpnOperationType.Add:
                    newOp.OperationType = RpnOperationType.Subtract;
                    break;
                case RpnOperationType.Subtract:
                    newOp.OperationType = RpnOperationType.Add;
                    break;
                case RpnOperationType.Multiply:
                    newOp.OperationType = RpnOperationType.Divide;
                    break;
                case RpnOperationType.Divide:
                    newOp.OperationType = RpnOperationType.Multiply;
                    break;
                default:
                    throw new ZentarixException(Text.InvalidOperation);
            }
            return newOp;
        }

        /// <summary>
        /// Returns -1, 0 or 1 for a value item's number, converted with Converter.ToDecimal; every
        /// caller in this class checks IsValue on the item first, so the cast to RpnValueItem
        /// holds.
        /// </summary>
        private static int GetRpnSign(RpnItem item)
        {
            return Math.Sign(Converter.ToDecimal((RpnValueItem)item));
        }
        /// <summary>
        /// True only for a parameter of this same table (compared with !=) whose field is indexed.
        /// With no infoChain, FieldInfo needs an IndexKind above 0. With an infoChain, every field
        /// on it needs a nonzero IndexKind, and an empty chain counts as indexed.
        /// </summary>
        private static bool IsParameterIndexed(RpnItem item, SingleTable table)
        {
            if (item.ItemType != RpnItemTypes.Parameter)
            {
                return false;
            }
            RpnParameter param = (RpnParameter)item;
            if (param.baseTable != table)
            {
                return false;
            }
            if (param.infoChain == null)
            {
                return param.FieldInfo.IndexKind > 0;
            }
            else
            {
                foreach (FieldMetatable field in param.infoChain)
                {
                    if (field.IndexKind == 0)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        private static bool IsValue(RpnItem item)
        {
            return item.ItemType == RpnItemTypes.Value;
        }
        private static bool IsOperation(RpnItem item, RpnOperationType operationType)
        {
            // Items that are not operations never match; BooleanOperations acts as a range
            // selector, and any other value needs an exact match.
            if (item.ItemType != RpnItemTypes.Operation)
            {
                return false;
            }
            RpnOperationType opType = ((RpnOperation)item).OperationType;
            switch (operationType)
            {
                case RpnOperationType.BooleanOperations:
                    // BooleanOperations means any operation in the range Not through LessEquals, so
                    // the enum order of that range matters.
                    return opType >= RpnOperationType.Not && opType <= RpnOperationType.LessEquals;
                default:
                    return opType == operationType;
            }
        }
    }
}
