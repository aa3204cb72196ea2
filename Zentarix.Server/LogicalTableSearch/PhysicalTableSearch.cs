/*
 * Filters the rows of one physical table against WHERE conditions. The second Find overload also
 * computes ORDER BY values for each accepted row. Find builds a ReEntrantPhysSearch and passes its
 * isValid method, plus WeightCalculator for ordering, to PhysicalTable.Get as callbacks, over
 * either the whole table or the given sectors. isValid is re-entrant: it requests one condition's
 * fields per call, evaluates that condition on the following call, and keeps its place in
 * currentCondition. Before each evaluation, SetInsideFieldValues positions array iterators and
 * follows reference chains into other tables to fill the field cache.
 */
using System.Collections.Generic;
using Zentarix.Common;
using Zentarix.LogicalTable;
using Zentarix.LogicalTable.LogicalTableSearch;
using Zentarix.LogicalTable.SQLJoin;
using LogicalTableSearch;
using Zentarix.FileSystem;
using System;
using Text = Zentarix.LogicalTable.Text;

namespace LogicalTableSearch
{
    static class PhysicalTableSearch
    {
        /// <summary>
        /// Returns whatever PhysicalTable.Get yields for rows that isValid accepts; a null sectors
        /// value reads the whole table, otherwise only the listed sectors are passed on.
        /// </summary>
        public static IEnumerable<long> Find(
            SingleTable table,
            IEnumerable<long> sectors,
            Condition[] conditions, 
            RpnOperationType condsConn,
            bool exceptionOnWhereError,
            Database curDb)
        {
            // One searcher per call; its currentCondition carries a row's progress from one
            // isValid invocation to the next, so the delegate is stateful.
            ReEntrantPhysSearch searcher = new ReEntrantPhysSearch(conditions, condsConn, exceptionOnWhereError, curDb, table);
            // The physical table is found through the logical table registered under the table
            // type's mask.
            PhysicalTable pTable = curDb.LTbyMask[table.type.Mask].pTable;
            if(sectors == null)
                return pTable.Get(new PhysicalTable.ColumnValidator(searcher.isValid));
            else
                return pTable.Get(sectors, new PhysicalTable.ColumnValidator(searcher.isValid));
        }

        /// <summary>
        /// Same filtering as the first overload, plus an OrderedRecord per accepted row built from
        /// orderCond; exceptionOnOrderError governs errors while those expressions are calculated.
        /// </summary>
        public static OrderedRecord[] Find(
            SingleTable table,
            IEnumerable<long> sectors,
            Condition[] whereConds, 
            RpnOperationType condsConn,
            Condition[] orderCond, //order by
            bool exceptionOnWhereError,
            bool exceptionOnOrderError,
            Database curDb)
        {
            ReEntrantPhysSearch searcher = new ReEntrantPhysSearch(whereConds, orderCond, condsConn, exceptionOnWhereError, exceptionOnOrderError, curDb, table);
            PhysicalTable pTable = curDb.LTbyMask[table.type.Mask].pTable;

            if(sectors == null)
                return pTable.Get(new PhysicalTable.ColumnValidator(searcher.isValid), new PhysicalTable.WeightCalculator(searcher.WeightCalculator));
            else
                return pTable.Get(sectors, new PhysicalTable.ColumnValidator(searcher.isValid), new PhysicalTable.WeightCalculator(searcher.WeightCalculator));
        }
    }

    /// <summary>
    /// Holds the state of one search: the conditions, how they are joined (And or Or), the two
    /// error modes and currentCondition, which links the successive isValid calls made for one row.
    /// </summary>
    class ReEntrantPhysSearch
    {
        private readonly Condition[] Conditions;
        private readonly bool exceptionOnWhereError;
        private readonly bool exceptionOnOrderError;
        private readonly RpnOperationType condsConn;
        private readonly Database curDb;

        /// <summary>
        /// Mask of the searched table's type, used to type condition parameters and passed to every
        /// calculation.
        /// </summary>
        private readonly long typeMask;

        /// <summary>
        /// ORDER BY expressions; only the second constructor sets it, and WeightCalculator needs it
        /// non-null.
        /// </summary>
        internal Condition[] Order { get; set; }

        /// <summary>
        /// -1 means no condition is pending; otherwise it is the index of the condition whose
        /// fields the last isValid call requested.
        /// </summary>
        int currentCondition = -1;

        internal ReEntrantPhysSearch(Condition[] conditions, RpnOperationType condsConn, bool exceptionOnWhereError, Database curDb, SingleTable table)
        {
            this.Conditions = conditions;
            this.exceptionOnWhereError = exceptionOnWhereError;
            this.condsConn = condsConn;
            this.curDb = curDb;
            typeMask = table.type.Mask;
        }

        internal ReEntrantPhysSearch(Condition[] conditions, Condition[] order, RpnOperationType condsConn, bool exceptionOnWhereError, bool exceptionOnOrderError, Database curDb, SingleTable table)
            : this(conditions, condsConn, exceptionOnWhereError, curDb, table)
        {
            this.Order = order;
            this.exceptionOnOrderError = exceptionOnOrderError;
        }

        /// <summary>
        /// Each call either decides the row or asks for more data. true with stopFlag false means
        /// undecided: nextFields holds the next unprocessed condition's fields, and the next call
        /// evaluates that condition against fieldValues. stopFlag true means the return value is
        /// the verdict and the index is back at -1. Example with And over A and B: call one returns
        /// A's fields; call two evaluates A and returns false if it fails, else B's fields; call
        /// three evaluates B and returns its result as final.
        /// </summary>
        internal bool isValid(out List<FieldMetatable> nextFields, Dictionary<FieldMetatable, RawField> fieldValues, out bool stopFlag, List<RpnValueItem> calcCache)
        {
            nextFields = null;
            stopFlag = true;
            bool doesHold = false;
            
            // Every path in the body returns, so it runs once per call; the condition only guards
            // entry.
            while (currentCondition < Conditions.Length)
            {
                if (currentCondition != -1)
                {
                    doesHold = CheckCondition(Conditions[currentCondition], fieldValues, calcCache);
                    // Short-circuit: under And one false condition rejects the row, under Or one
                    // true condition accepts it; the index is reset for the next row.
                    if (!doesHold && condsConn == RpnOperationType.And)
                    {
                        currentCondition = -1;
                        return false;
                    }
                    else if (doesHold && condsConn == RpnOperationType.Or)
                    {
                        stopFlag = true;
                        currentCondition = -1;
                        return true;
                    }
                }

                currentCondition++;
                // Conditions flagged IsProcessed are skipped and never evaluated here.
                while (currentCondition < Conditions.Length && Conditions[currentCondition].IsProcessed)
                    currentCondition++;

                // No conditions left. Under And every evaluated condition held, since a failure
                // returned earlier, so the row passes; under Or none held. If every condition was
                // already processed, doesHold stays false, so Or rejects the row and And accepts
                // it.
                if (currentCondition >= Conditions.Length)
                {
                    if (condsConn == RpnOperationType.Or && !doesHold)
                    {
                        currentCondition = -1;
                        return false;
                    }
                    else
                    {
                        currentCondition = -1;
                        return true;
                    }
                }

                // Parameter types are set for this table's mask before the condition's Fields are
                // handed out.
                Conditions[currentCondition].SetParametersType(typeMask, -1);

                nextFields = Conditions[currentCondition].Fields;

                stopFlag = false;
                return true;
            }

            // Reached only when currentCondition is already at or past the end on entry; the row
            // is accepted and the state reset.
            currentCondition = -1;
            return true;
        }

        /// <summary>
        /// getColumns true only reports through rowFields the fields every ORDER BY expression
        /// needs and returns an empty record. getColumns false evaluates each expression against
        /// fieldValues and returns the values in Order's sequence, so ORDER BY a, b yields value[0]
        /// from a and value[1] from b.
        /// </summary>
        internal OrderedRecord WeightCalculator(out List<FieldMetatable> rowFields, Dictionary<FieldMetatable, RawField> fieldValues, bool getColumns, List<RpnValueItem> calcCache)
        {
            if (getColumns)
            {
                rowFields = new List<FieldMetatable>();
                foreach (Condition cond in Order)
                {
                    cond.SetParametersType(typeMask, -1);
                    rowFields.AddRange(cond.Fields);
                }
                return new OrderedRecord();
            }
            else
            {
                rowFields = null;

                int i = 0;
                RpnValueItem[] row = new RpnValueItem[Order.Length];
                foreach (Condition cond in Order)
                {
                    // Array iterators and chained fields are prepared before each expression;
                    // isTrue is ignored and only the computed item is kept.
                    SetInsideFieldValues(fieldValues, cond);
                    bool isTrue;
                    RpnCalculator.Calculate(Order[i].RpnValues, fieldValues, 
                        calcCache, typeMask, out isTrue, out row[i++],exceptionOnOrderError);
                }

                return new OrderedRecord{value = row };
            }
        }

        /// <summary>
        /// The result is the isTrue flag returned by the calculator, not the computed item; the
        /// calculator's out value is what this method treats as the truth of the condition.
        /// </summary>
        private bool CheckCondition(Condition cond, Dictionary<FieldMetatable, RawField> FieldCache, List<RpnValueItem> calcCache)
        {
            // Chained fields are loaded and array iterators positioned before the first
            // calculation.
            SetInsideFieldValues(FieldCache, cond);

            bool isTrue;
            RpnValueItem item;

            DBTypes vtype = RpnCalculator.Calculate(cond.RpnValues, FieldCache, calcCache, typeMask, out isTrue, out item,exceptionOnWhereError);

            // The reported position is 1-based: a non-boolean result from Conditions[0] reports 1.
            if (vtype != DBTypes.Bool)
                throw new Zentarix.Client.RPNChainException(Text.ConditionDoesNotProduceBooleanValue, currentCondition + 1); 

            // The outer loop walks OR alternatives. For each one, the inner loop steps through AND
            // elements and recalculates while the result stays true; an alternative whose elements
            // all keep isTrue returns true. Otherwise the AND state is reset and the next OR
            // alternative is calculated. When none remain, the last result is returned.
            if (cond.ContainsArrays)
            {
                bool holds = true;
                while (holds)
                {
                    bool doAndCondHold = true;
                    while (doAndCondHold && isTrue != false)
                    {
                        doAndCondHold = cond.NextAndArrayCond();
                        if (doAndCondHold)
                            RpnCalculator.Calculate(cond.RpnValues, FieldCache, calcCache, typeMask, out isTrue, out item, exceptionOnWhereError);
                    }
                    if (isTrue)
                        return true;
                    cond.ResetAndConditions();
                    holds = cond.NextOrArrayCondition();
                    if (holds)
                        vtype = RpnCalculator.Calculate(cond.RpnValues, FieldCache, calcCache, typeMask, out isTrue, out item, exceptionOnWhereError);
                }

                return isTrue;
            }
            else
                return isTrue;
        }

        /// <summary>
        /// Walks the condition's RPN items and prepares each parameter. Array parameters get an
        /// iterator positioned at their source; parameters reached through a reference chain get
        /// their final field loaded into FieldCache. Other parameters are not touched here.
        /// </summary>
        private void SetInsideFieldValues(Dictionary<FieldMetatable, RawField> FieldCache, Condition cond)
        {
            for (int i = 0; i < cond.RpnValues.Length; i++)
            {
                RpnItem item = cond.RpnValues[i];
                if (item.ItemType == RpnItemTypes.Parameter)
                {
                    RpnParameter param = (RpnParameter)item;
                    if (param.ArraySearcherMethod != ArraySearcher.NoneArray)
                    {
                        EnumerableParameter arrayCont = cond.MakeArray(param, i, false);
                        arrayCont.SetDatabase(curDb);
                        // Constant arrays restart from the beginning; for All and Any the iterator
                        // is also advanced to its first element.
                        if (arrayCont.isConstant)
                        {
                            arrayCont.Reset();
                            if (arrayCont.ArraySearcherMethod == ArraySearcher.All || arrayCont.ArraySearcherMethod == ArraySearcher.Any)
                                arrayCont.MoveNext();
                        }
                        else
                        {
                            RawField field;
                            // A non-constant array starts from the row: the content of the chain's
                            // first link, or of the field itself, read as a long.
                            if (param.infoChain != null)
                                field = FieldCache[arrayCont.infoChain[0]];
                            else
                                field = FieldCache[arrayCont.FieldInfo];

                            arrayCont.StartIteration(Utils.CastToLong(field.Content, field.Offset));
                        }

                    }
                    else if (param.infoChain != null)
                    {
                        RawField field;
                        Zentarix.LogicalTable.LogicalTable table;
                        long tableId = -1L, rowId = -1L;
                        int lastItem = param.infoChain.Count - 1;
                        int chainItem;

                        // If the final field is already in FieldCache, the chain is not followed
                        // again.
                        if (!FieldCache.ContainsKey(param.FieldInfo))
                        {
                            // Each link comes either from the cache or from the row the previous
                            // link points to; the value read from a link becomes tableId for the
                            // next step.
                            for (chainItem = 0; chainItem <= lastItem; chainItem++)
                            {
                                FieldMetatable info;

                                if (chainItem < lastItem)
                                    info = param.infoChain[chainItem];
                                else
                                    info = param.FieldInfo;

                                if (FieldCache.ContainsKey(info))
                                {
                                    field = FieldCache[info];
                                    tableId = Utils.CastToLong(field.Content, field.Offset);
                                }
                                else
                                {
                                    // A zero reference ends the chain and stores an empty
                                    // RawField(null, -1, -1) under the final field. tableId starts
                                    // at -1, so this test only triggers after a link has been
                                    // read.
                                    if (tableId == 0)
                                    {
                                        FieldCache[param.FieldInfo] = new RawField(null, -1, -1);
                                        break;
                                    }
                                    else
                                    {
                                        // The same reference value selects the logical table by
                                        // uid and the row through that table's pk map; an unknown
                                        // uid raises an internal server error.
                                        if (!curDb.GetLTbyUid(tableId, out table))
                                            throw new Zentarix.Client.ZentarixException(Text.InternalServerError);
                                        rowId = table.pk[tableId];
                                        if (chainItem < lastItem)
                                        {
                                            field = table.pTable.GetColumn(info.FieldOrder, rowId);
                                            FieldCache[info] = field;
                                        }
                                        else
                                        {
                                            // When the row's table mask differs from the field's
                                            // parent mask, the field is swapped for the matching
                                            // entry in lastFieldByType. The swap is written to
                                            // param.FieldInfo, so it persists for later rows, and
                                            // any exception here is reported as an unsupported
                                            // operation.
                                            try
                                            {
                                                if (table.tableInfo.Mask != param.FieldInfo.Parent.Mask) //the field above may contain/reference in different tables and objects
                                                    param.FieldInfo = param.lastFieldByType[table.tableInfo.Mask];
                                            }
                                            catch (Exception)
                                            {
                                                throw new Zentarix.Client.ZentarixException(Text.RequestedOperationIsNotSupported);
                                            }

                                            field = table.pTable.GetColumn(param.FieldInfo.FieldOrder, rowId);
                                            FieldCache[param.FieldInfo] = field;
                                        }
                                        // Only intermediate links produce the next reference.
                                        if (chainItem < lastItem)
                                            tableId = Utils.CastToLong(field.Content, field.Offset);
                                    }
                                }

                            }
                        }
                    }
                }
            }

        }
    }
}
