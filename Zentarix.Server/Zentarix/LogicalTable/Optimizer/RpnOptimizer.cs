using System;
using System.Collections.Generic;
using Zentarix.Client;
using Zentarix.Common;
using Zentarix.LogicalTable.LogicalTableSearch;
using Zentarix.LogicalTable.SQLJoin;
using LogicalTableSearch;

namespace Zentarix.LogicalTable.Optimizer
{
    /// <summary>
    /// Plans the WHERE and ORDER BY chains of a query: binds their field parameters to the
    /// queried table, folds constant parts, splits the WHERE on its top-level AND/OR and sorts
    /// the parts into those an index can answer and those a scan of the rows must check.
    /// </summary>
    /// <remarks>
    /// The number of operands an operation takes is read the way RpnCalculator pops them. A chain
    /// whose shape cannot be followed that way is left whole, so the scan evaluates it as it is.
    /// </remarks>
    internal static class RpnOptimizer
    {
        /// <summary>
        /// Binds the field parameters of the ORDER BY conditions to the fields of the table.
        /// </summary>
        /// <param name="table">The queried table</param>
        /// <param name="orderConditions">The ORDER BY keys, one condition each; may be null</param>
        /// <param name="ltByMask">Logical tables of the database by uid mask</param>
        public static void SetFieldInfo(SingleTable table, Condition[] orderConditions, SyncLockDictionary<long, LogicalTable> ltByMask)
        {
            if (orderConditions == null)
            {
                return;
            }
            foreach (Condition cond in orderConditions)
            {
                BindParameters(table, cond.RpnValues, ltByMask);
            }
        }

        /// <summary>
        /// Optimizes the WHERE of a single table query.
        /// </summary>
        /// <param name="table">The queried table</param>
        /// <param name="indexes">The open indexes of the database</param>
        /// <param name="mainCondition">The WHERE condition; null when the query has none</param>
        /// <param name="normalizedQuery">Normalized query text, for debugging purposes</param>
        /// <param name="ltByMask">Logical tables of the database by uid mask</param>
        /// <param name="whereClause">The parts a scan of the rows must check</param>
        /// <param name="orderClause">The parts the indexes answer (IndexedTableSearch.Find)</param>
        /// <param name="additionalNextOrOperation">How the parts are joined: And or Or</param>
        /// <param name="containsDistinctArray">True when the indexes answer the whole WHERE (an
        /// AND of index parts only), so the rows can be taken in the order of the first index</param>
        public static void OptimizeSingle(SingleTable table, IndexSearcher indexes, Condition mainCondition,
            string normalizedQuery, SyncLockDictionary<long, LogicalTable> ltByMask,
            out Condition[] whereClause, out Condition[] orderClause,
            out RpnOperationType additionalNextOrOperation, out bool containsDistinctArray)
        {
            whereClause = new Condition[0];
            orderClause = new Condition[0];
            additionalNextOrOperation = RpnOperationType.And;
            containsDistinctArray = false;
            if (mainCondition == null)
            {
                return;
            }

            RpnItem[] chain = ArithmeticsOptimization(mainCondition.RpnValues);
            bool constant;
            if (IsBoolConstant(chain, out constant))
            {
                // The scan answers a constant WHERE: all rows or none.
                whereClause = new Condition[] { new Condition(chain) };
                return;
            }

            RpnOperationType mainOperation;
            Condition[] parts = SplitRpnChain(table, chain, ltByMask, out mainOperation);

            // A constant part decides an OR when true and an AND when false; otherwise it is
            // dropped, because it cannot change the result of the other parts.
            List<Condition> rest = new List<Condition>(parts.Length);
            foreach (Condition part in parts)
            {
                if (IsBoolConstant(part.RpnValues, out constant))
                {
                    if (constant == (mainOperation == RpnOperationType.Or))
                    {
                        whereClause = new Condition[] { part };
                        return;
                    }
                    continue;
                }
                rest.Add(part);
            }
            if (rest.Count == 0)
            {
                whereClause = new Condition[] { new Condition(new RpnItem[] { new RpnBoolValue(mainOperation != RpnOperationType.Or) }) };
                return;
            }

            List<Condition> indexConditions = new List<Condition>();
            List<Condition> physicalConditions = new List<Condition>();
            foreach (Condition part in rest)
            {
                Condition indexCondition;
                if (CanBeResolvedByIndex(table, part, true, out indexCondition)
                    && indexes[indexCondition.mainParameter.FieldInfo] != null)
                {
                    indexConditions.Add(indexCondition);
                }
                else
                {
                    physicalConditions.Add(part);
                }
            }

            additionalNextOrOperation = mainOperation;
            if (mainOperation == RpnOperationType.Or && physicalConditions.Count > 0)
            {
                // The scan is limited to the rows the index parts give, so an OR that has a part
                // no index answers is checked by the scan as a whole.
                whereClause = rest.ToArray();
                return;
            }

            Condition[] items = physicalConditions.ToArray();
            if (items.Length > 1)
            {
                Array.Sort(items, new PhysConditionComparer());
            }
            whereClause = items;
            items = indexConditions.ToArray();
            if (items.Length > 1)
            {
                Array.Sort(items, new IndexConditionComparer(table.typeName, indexes));
            }
            orderClause = items;
            containsDistinctArray = mainOperation == RpnOperationType.And
                && whereClause.Length == 0 && orderClause.Length > 0;
        }

        /// <summary>
        /// Checks that the operands of the comparisons in a chain can be ordered against each
        /// other, and for an ORDER BY key that it uses no array.
        /// </summary>
        /// <param name="chain">The RPN chain of one condition</param>
        /// <param name="isOrder">True for an ORDER BY key</param>
        /// <param name="ltByMask">Logical tables of the database by uid mask</param>
        public static void TypeCompatibilityCheck(RpnItem[] chain, bool isOrder, SyncLockDictionary<long, LogicalTable> ltByMask)
        {
            for (int i = 0; i < chain.Length; i++)
            {
                if (chain[i].ItemType == RpnItemTypes.Parameter)
                {
                    if (isOrder && IsArrayParameter((RpnParameter)chain[i]))
                    {
                        throw new ZentarixException(Text.ArraysAreNotSupportedInORDERBYStatement);
                    }
                    continue;
                }
                if (chain[i].ItemType != RpnItemTypes.Operation)
                {
                    continue;
                }
                int operands;
                switch (((RpnOperation)chain[i]).OperationType)
                {
                    case RpnOperationType.Greater:
                    case RpnOperationType.GreaterEquals:
                    case RpnOperationType.Less:
                    case RpnOperationType.LessEquals:
                        operands = 2;
                        break;
                    case RpnOperationType.Between:
                    case RpnOperationType.NotBetween:
                        operands = 3;
                        break;
                    default:
                        continue;
                }
                // Only operands that are single items (a field or a value) have a type known
                // before the rows are read.
                if (i < operands)
                {
                    continue;
                }
                RpnItemTypes[] kinds = new RpnItemTypes[operands];
                bool known = true;
                for (int k = 0; k < operands && known; k++)
                {
                    known = GetValueKind(chain[i - operands + k], out kinds[k]);
                }
                if (!known)
                {
                    continue;
                }
                for (int a = 0; a < operands; a++)
                {
                    for (int b = a + 1; b < operands; b++)
                    {
                        if (!CanBeOrdered(kinds[a], kinds[b]))
                        {
                            throw new QueryException(QueryExceptionCode.QueryError, Text.UncomparableTypes);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tells whether an index of the table answers the condition: a comparison (=, &gt;,
        /// &gt;=, &lt;, &lt;=) between an indexed field of the table and a constant, or a BETWEEN
        /// of such a field and two constants. The parameters of the condition must be bound.
        /// </summary>
        /// <param name="table">The table whose indexes are tried</param>
        /// <param name="cond">The condition</param>
        /// <param name="acceptPrefilter">Also accept string fields, whose index only narrows the
        /// rows down (keys are truncated and compared by the index culture), so the rows it gives
        /// are checked again by the scan</param>
        /// <param name="indexCondition">The condition in the form the index search takes: field,
        /// value(s), operation, with mainParameter and mainOperation set</param>
        public static bool CanBeResolvedByIndex(SingleTable table, Condition cond, bool acceptPrefilter, out Condition indexCondition)
        {
            indexCondition = null;
            RpnItem[] chain = cond.RpnValues;
            RpnItem[] items;
            RpnOperation op;
            if (chain.Length == 3 && IsOperation(chain[2], out op))
            {
                switch (op.OperationType)
                {
                    case RpnOperationType.Equals:
                    case RpnOperationType.Greater:
                    case RpnOperationType.GreaterEquals:
                    case RpnOperationType.Less:
                    case RpnOperationType.LessEquals:
                        break;
                    default:
                        return false;
                }
                if (chain[0].ItemType == RpnItemTypes.Parameter)
                {
                    items = new RpnItem[] { chain[0], chain[1], op };
                }
                else
                {
                    // value op field is turned into field op' value
                    op = new RpnOperation(RpnOperation.reverseBoolOperation(op.OperationType), op.Culture);
                    items = new RpnItem[] { chain[1], chain[0], op };
                }
            }
            else if (chain.Length == 4 && IsOperation(chain[3], out op) && op.OperationType == RpnOperationType.Between)
            {
                items = chain;
            }
            else
            {
                return false;
            }

            if (items[0].ItemType != RpnItemTypes.Parameter)
            {
                return false;
            }
            RpnParameter param = (RpnParameter)items[0];
            if (param.ParamType != ParamTypeEnum.Field || param.ArraySearcherMethod != ArraySearcher.NoneArray
                || param.infoChain != null || param.FieldInfo == null
                || param.FieldInfo.IndexKind <= 0 || param.FieldInfo.IsArray > 0
                || (param.baseTable != null && param.baseTable != table))
            {
                return false;
            }
            for (int i = 1; i < items.Length - 1; i++)
            {
                if (!IsIndexKey(param.FieldInfo, items[i], acceptPrefilter))
                {
                    return false;
                }
            }

            indexCondition = new Condition(items);
            indexCondition.mainParameter = param;
            indexCondition.mainOperation = op.OperationType;
            indexCondition.IsWhereCond = cond.IsWhereCond;
            return true;
        }

        /// <summary>
        /// Folds the parts of a chain whose operands are all constants into their values.
        /// </summary>
        /// <param name="chain">The RPN chain</param>
        /// <returns>The folded chain; the chain itself, copied, when its shape cannot be followed</returns>
        public static RpnItem[] ArithmeticsOptimization(RpnItem[] chain)
        {
            List<RpnItem> output = new List<RpnItem>(chain.Length);
            // start in output and constness of every operand waiting on the stack
            Stack<KeyValuePair<int, bool>> operands = new Stack<KeyValuePair<int, bool>>();
            foreach (RpnItem item in chain)
            {
                switch (item.ItemType)
                {
                    case RpnItemTypes.Value:
                        operands.Push(new KeyValuePair<int, bool>(output.Count,
                            ((RpnValueItem)item).IsConstant && !((RpnValueItem)item).IsArray));
                        output.Add(item);
                        break;
                    case RpnItemTypes.Parameter:
                        operands.Push(new KeyValuePair<int, bool>(output.Count, false));
                        output.Add(item);
                        break;
                    case RpnItemTypes.Operation:
                        output.Add(item);
                        int count = GetArgumentsCount(output, output.Count - 1);
                        if (count < 0 || count > operands.Count)
                        {
                            return (RpnItem[])chain.Clone();
                        }
                        int start = output.Count - 1;
                        bool allConstant = count > 0 && ((RpnOperation)item).OperationType != RpnOperationType.Almost;
                        for (int i = 0; i < count; i++)
                        {
                            KeyValuePair<int, bool> operand = operands.Pop();
                            start = operand.Key;
                            allConstant &= operand.Value;
                        }
                        RpnValueItem folded = null;
                        if (allConstant)
                        {
                            folded = Calculate(output.GetRange(start, output.Count - start).ToArray());
                        }
                        if (folded != null)
                        {
                            output.RemoveRange(start, output.Count - start);
                            output.Add(folded);
                        }
                        operands.Push(new KeyValuePair<int, bool>(start, folded != null));
                        break;
                    default:
                        // items the calculator skips take no operand and give none
                        output.Add(item);
                        break;
                }
            }
            if (operands.Count != 1)
            {
                return (RpnItem[])chain.Clone();
            }
            return output.ToArray();
        }

        /// <summary>
        /// Splits a chain on its top-level AND (or OR): "a b AND c AND" gives the conditions a, b
        /// and c. A chain with another operation on top gives one condition, joined by And.
        /// </summary>
        /// <param name="owner">The table the parameters of the parts are bound to; null leaves
        /// them as they are</param>
        /// <param name="chain">The RPN chain</param>
        /// <param name="ltByMask">Logical tables of the database by uid mask</param>
        /// <param name="mainOperation">And or Or: how the returned conditions are joined</param>
        public static Condition[] SplitRpnChain(SingleTable owner, RpnItem[] chain, SyncLockDictionary<long, LogicalTable> ltByMask, out RpnOperationType mainOperation)
        {
            mainOperation = RpnOperationType.And;
            if (chain.Length == 0)
            {
                return new Condition[0];
            }
            List<RpnItem[]> parts = new List<RpnItem[]>();
            int[] starts = GetExpressionStarts(chain);
            RpnOperation top;
            if (starts != null && IsOperation(chain[chain.Length - 1], out top)
                && (top.OperationType == RpnOperationType.And || top.OperationType == RpnOperationType.Or)
                && GetArgumentsCount(chain, chain.Length - 1) == 2)
            {
                mainOperation = top.OperationType;
                CollectParts(chain, starts, chain.Length - 1, mainOperation, parts);
            }
            else
            {
                parts.Add(chain);
            }

            Condition[] result = new Condition[parts.Count];
            for (int i = 0; i < result.Length; i++)
            {
                if (owner != null)
                {
                    BindParameters(owner, parts[i], ltByMask);
                }
                result[i] = new Condition(parts[i]);
            }
            return result;
        }

        /// <summary>
        /// Number of operands the operation at index takes from the calculator stack, or -1 when
        /// it cannot be told. Operations that take a list (IN, array comparisons) have the count of
        /// the list items packed in the low byte of the value on top.
        /// </summary>
        internal static int GetArgumentsCount(IList<RpnItem> chain, int index)
        {
            RpnOperationType type = ((RpnOperation)chain[index]).OperationType;
            int args = global::SQLParser.FunctionToken.FunctionArgNums(type);
            global::SQLParser.OperatorType kind = global::SQLParser.OperationToken.GetOperatorType(type);
            if (args == Int32.MaxValue)
            {
                if (index == 0 || chain[index - 1].ItemType != RpnItemTypes.Value
                    || ((RpnValueItem)chain[index - 1]).ItemSubType != RpnItemTypes.NumericValue)
                {
                    return -1;
                }
                return 1 + (Converter.ToInt((RpnValueItem)chain[index - 1]) & 255);
            }
            if (type <= RpnOperationType.Arcctn)
            {
                // arithmetic: the left operand is taken for functions of two arguments and for
                // operators that are not unary
                return args > 1 || (kind != global::SQLParser.OperatorType.Functions
                    && kind != global::SQLParser.OperatorType.Unary) ? 2 : 1;
            }
            if (args < 0)
            {
                return kind != global::SQLParser.OperatorType.Unary ? 2 : 1;
            }
            return args;
        }

        /// <summary>
        /// For every position of the chain, the index where the expression ending there begins;
        /// null when the chain is not one well formed expression.
        /// </summary>
        private static int[] GetExpressionStarts(RpnItem[] chain)
        {
            int[] starts = new int[chain.Length];
            Stack<int> operands = new Stack<int>();
            for (int i = 0; i < chain.Length; i++)
            {
                starts[i] = i;
                switch (chain[i].ItemType)
                {
                    case RpnItemTypes.Value:
                    case RpnItemTypes.Parameter:
                        operands.Push(i);
                        break;
                    case RpnItemTypes.Operation:
                        int count = GetArgumentsCount(chain, i);
                        if (count < 0 || count > operands.Count)
                        {
                            return null;
                        }
                        for (int k = 0; k < count; k++)
                        {
                            starts[i] = operands.Pop();
                        }
                        operands.Push(starts[i]);
                        break;
                    default:
                        return null;
                }
            }
            return operands.Count == 1 ? starts : null;
        }

        /// <summary>
        /// Adds the operands of the operation at end, left first, descending into operands that
        /// are the same operation.
        /// </summary>
        private static void CollectParts(RpnItem[] chain, int[] starts, int end, RpnOperationType operation, List<RpnItem[]> parts)
        {
            RpnOperation op;
            if (IsOperation(chain[end], out op) && op.OperationType == operation && GetArgumentsCount(chain, end) == 2)
            {
                int rightStart = starts[end - 1];
                CollectParts(chain, starts, rightStart - 1, operation, parts);
                CollectParts(chain, starts, end - 1, operation, parts);
                return;
            }
            int start = starts[end];
            RpnItem[] part = new RpnItem[end - start + 1];
            Array.Copy(chain, start, part, 0, part.Length);
            parts.Add(part);
        }

        /// <summary>
        /// Binds the field parameters of a chain to the fields of the table. Constant arrays and
        /// named parameters are not fields of the table; the ALMOST weight (also a copy of it, as
        /// the query cache hands out) gets its own column.
        /// </summary>
        private static void BindParameters(SingleTable table, RpnItem[] chain, SyncLockDictionary<long, LogicalTable> ltByMask)
        {
            foreach (RpnItem item in chain)
            {
                if (item.ItemType != RpnItemTypes.Parameter)
                {
                    continue;
                }
                RpnParameter param = (RpnParameter)item;
                if (IsAlmostWeight(param))
                {
                    param.FieldInfo = RpnParameter.AlmostOrder.FieldInfo;
                    continue;
                }
                if (param.ParamType == ParamTypeEnum.ConstantArray || param.Name.StartsWith("@"))
                {
                    continue;
                }
                table.GetField(param, true, ltByMask);
            }
        }

        private static bool IsAlmostWeight(RpnParameter param)
        {
            return param.Name == RpnParameter.AlmostOrder.Name;
        }

        /// <summary>
        /// Evaluates a chain of constants; null when the calculator cannot.
        /// </summary>
        private static RpnValueItem Calculate(RpnItem[] chain)
        {
            try
            {
                bool boolResult;
                RpnValueItem result;
                RpnCalculator.Calculate(chain, new Dictionary<FieldMetatable, RawField>(), null, 0,
                    out boolResult, out result, true);
                return (RpnValueItem)result.Clone();
            }
            catch (Exception)
            {
                // left for the scan, which meets the same error there
                return null;
            }
        }

        private static bool IsOperation(RpnItem item, out RpnOperation operation)
        {
            operation = item.ItemType == RpnItemTypes.Operation ? (RpnOperation)item : null;
            return operation != null;
        }

        private static bool IsBoolConstant(RpnItem[] chain, out bool value)
        {
            value = false;
            if (chain.Length != 1 || chain[0].ItemType != RpnItemTypes.Value
                || ((RpnValueItem)chain[0]).ItemSubType != RpnItemTypes.BoolValue
                || !((RpnValueItem)chain[0]).IsConstant)
            {
                return false;
            }
            value = ((RpnBoolValue)chain[0]).Value;
            return true;
        }

        private static bool IsArrayParameter(RpnParameter param)
        {
            if (IsAlmostWeight(param))
            {
                return false;
            }
            if (param.ArraySearcherMethod != ArraySearcher.NoneArray || param.ParamType != ParamTypeEnum.Field
                || (param.FieldInfo != null && param.FieldInfo.IsArray > 0))
            {
                return true;
            }
            if (param.infoChain != null)
            {
                foreach (FieldMetatable field in param.infoChain)
                {
                    if (field.IsArray > 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when the value can be looked up as a key of the index on the field and the index
        /// gives the same rows as comparing it with the stored values.
        /// </summary>
        private static bool IsIndexKey(FieldMetatable field, RpnItem item, bool acceptPrefilter)
        {
            if (item.ItemType != RpnItemTypes.Value)
            {
                return false;
            }
            RpnValueItem value = (RpnValueItem)item;
            if (!value.IsConstant || value.IsArray
                || field.FieldType < (long)DBTypes.Long || field.FieldType > (long)DBTypes.Object)
            {
                return false;
            }
            switch ((DBTypes)field.FieldType)
            {
                // integer keys: only whole numbers in the range of the field
                case DBTypes.Long:
                    return IsWholeNumber(value, long.MinValue, long.MaxValue);
                case DBTypes.Ulong:
                    return IsWholeNumber(value, ulong.MinValue, ulong.MaxValue);
                case DBTypes.Int:
                    return IsWholeNumber(value, int.MinValue, int.MaxValue);
                case DBTypes.Uint:
                    return IsWholeNumber(value, uint.MinValue, uint.MaxValue);
                case DBTypes.Short:
                    return IsWholeNumber(value, short.MinValue, short.MaxValue);
                case DBTypes.Ushort:
                    return IsWholeNumber(value, ushort.MinValue, ushort.MaxValue);
                case DBTypes.Byte:
                    return IsWholeNumber(value, byte.MinValue, byte.MaxValue);
                case DBTypes.Sbyte:
                    return IsWholeNumber(value, sbyte.MinValue, sbyte.MaxValue);
                case DBTypes.Double:
                case DBTypes.Float:
                    return value.ItemSubType == RpnItemTypes.NumericValue;
                case DBTypes.Decimal:
                    // a double would be compared as a double by the scan
                    return value.ItemSubType == RpnItemTypes.NumericValue
                        && ((RpnNumericValue)value).type != DBTypes.Double;
                case DBTypes.DateTime:
                    return value.ItemSubType == RpnItemTypes.DateTimeValue;
                case DBTypes.String:
                    return acceptPrefilter && value.ItemSubType == RpnItemTypes.StringValue
                        && ((RpnStringValue)value).Value != null;
                default:
                    return false;
            }
        }

        private static bool IsWholeNumber(RpnValueItem value, decimal min, decimal max)
        {
            if (value.ItemSubType != RpnItemTypes.NumericValue)
            {
                return false;
            }
            RpnNumericValue number = (RpnNumericValue)value;
            decimal d;
            switch (number.type)
            {
                case DBTypes.Long:
                    d = number.ToLong();
                    break;
                case DBTypes.Ulong:
                    d = number.ToUlong();
                    break;
                case DBTypes.Decimal:
                    d = number.ToDecimal();
                    break;
                case DBTypes.Double:
                    double x = number.ToDouble();
                    // beyond the decimal range no integer field can hold it anyway
                    if (double.IsNaN(x) || double.IsInfinity(x) || Math.Abs(x) >= 7.9e28)
                    {
                        return false;
                    }
                    d = (decimal)x;
                    break;
                default:
                    return false;
            }
            return d == decimal.Truncate(d) && d >= min && d <= max;
        }

        /// <summary>
        /// The kind of value a single item gives: the type of a field, or the kind of a constant.
        /// </summary>
        private static bool GetValueKind(RpnItem item, out RpnItemTypes kind)
        {
            kind = RpnItemTypes.Value;
            if (item.ItemType == RpnItemTypes.Value)
            {
                RpnValueItem value = (RpnValueItem)item;
                kind = value.ItemSubType;
                return value.IsConstant && !value.IsArray && kind != RpnItemTypes.NullValue;
            }
            if (item.ItemType != RpnItemTypes.Parameter)
            {
                return false;
            }
            RpnParameter param = (RpnParameter)item;
            if (param.FieldInfo == null || IsArrayParameter(param))
            {
                return false;
            }
            long type = param.FieldInfo.FieldType;
            if (type < (long)DBTypes.Long)
            {
                return false;
            }
            if (type >= (long)DBTypes.Object)
            {
                kind = RpnItemTypes.ObjectValue;
                return true;
            }
            switch ((DBTypes)type)
            {
                case DBTypes.Bool:
                    kind = RpnItemTypes.BoolValue;
                    return true;
                case DBTypes.DateTime:
                    kind = RpnItemTypes.DateTimeValue;
                    return true;
                case DBTypes.String:
                case DBTypes.Guid:
                    kind = RpnItemTypes.StringValue;
                    return true;
                default:
                    kind = RpnItemTypes.NumericValue;
                    return true;
            }
        }

        /// <summary>
        /// False for kinds whose values never compare with each other: objects, and numbers,
        /// booleans and dates with each other. Strings are read as the other kind when compared.
        /// </summary>
        private static bool CanBeOrdered(RpnItemTypes a, RpnItemTypes b)
        {
            if (a == RpnItemTypes.ObjectValue || b == RpnItemTypes.ObjectValue)
            {
                return false;
            }
            return a == b || a == RpnItemTypes.StringValue || b == RpnItemTypes.StringValue;
        }
    }
}
