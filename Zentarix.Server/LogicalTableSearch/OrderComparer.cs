using System;
using System.Collections.Generic;
using Zentarix.LogicalTable;
using Zentarix.Common;
using System.Globalization;
using System.Threading;
using Zentarix.FileSystem;
using Text = Zentarix.LogicalTable.Text;

namespace LogicalTableSearch
{
    /// <summary>
    /// Order parameter
    /// </summary>
    public struct OrderParameter
    {
        /// <summary>
        /// Sort direction
        /// </summary>
        public bool Ascend;
        /// <summary>
        /// Indicates whether case should be ignored while sorting
        /// </summary>
        public bool ignoreCase;
        /// <summary>
        /// Culture to use for comparison
        /// </summary>
        public CultureInfo culture;
        /// <summary>
        /// Defines a comparer to be used by this order parameter
        /// </summary>
        internal IComparer<RpnValueItem> comparer;

        /// <summary>
        /// Criteria for sorting the order set.
        /// </summary>
        /// <param name="Ascend">if true, the order is ascending; otherwise, the order is descending.</param>
        /// <param name="ignoreCase">if true, comparisons should ignore casing.</param>
        /// <param name="culture">CultureInfo to use for comparison.</param>
        public OrderParameter(bool Ascend, bool ignoreCase,CultureInfo culture)
        {
            this.Ascend = Ascend;
            this.ignoreCase = ignoreCase;
            this.culture=culture;
            comparer = null;
        }

        /// <summary>
        /// Criteria for sorting the order set.
        /// </summary>
        /// <param name="Ascend">if true, the order is ascending; otherwise, the order is descending.</param>
        /// <param name="ignoreCase">if true, comparisons should ignore casing.</param>
        public OrderParameter(bool Ascend, bool ignoreCase)
            :this(Ascend,ignoreCase,Thread.CurrentThread.CurrentCulture)
        {
        }

        /// <summary>
        /// Criteria for sorting the order set.
        /// </summary>
        /// <param name="Ascend">if true, the order is ascending; otherwise, the order is descending.</param>
        public OrderParameter(bool Ascend)
            : this(Ascend, false,Thread.CurrentThread.CurrentCulture)
        {
        }
    }
    /// <summary>
    /// Sorter for ordered records
    /// </summary>
    internal class OrderWeightSorter
    {
        /// <summary>
        /// Sorts list of weight by default IComparator
        /// </summary>
        /// <param name="unsorted">List of unsorted weights</param>
        /// <param name="parameters">List of sort paramters, its length must be equal to
        /// the number of values of each record</param>
        /// <returns>List of sorted Objs by their weight</returns>
        public static OrderedRecord[] SortByOrder(OrderedRecord[] unsorted, OrderParameter[] parameters)
        {
            // Empty and single-record arrays are returned as they are, without checking the
            // parameters.
            if (unsorted.Length <= 1) return unsorted;

            //Ensure how param length is equals to weights lenght
            if (parameters.Length != unsorted[0].value.Length)
                throw new QueryException(QueryExceptionCode.OrderParametersMismatch, Text.NumberOfParametersNotEqualWithNumberOfWeights);
           
            //Define which IComparer must be used for sorting
            for (int paramIndex = 0; paramIndex < parameters.Length; paramIndex++)
            {
                // Each parameter's comparer is chosen from the first record whose value in that
                // column is not null, so all values in a column must share that subtype or be
                // null.
                int valueIndex = 0;
                //Find first non null value for this parameter ("if possible")
                while (valueIndex < unsorted.Length 
                    && unsorted[valueIndex].value[paramIndex].EqualsTo(RpnObjectValue.nullVal))
                    valueIndex++;
                // When a whole column is null the first record's subtype is used, and a subtype
                // not handled below raises an error.
                if (valueIndex == unsorted.Length)//Unable to find non null - wipe out
                    valueIndex = 0;

                switch (unsorted[valueIndex].value[paramIndex].ItemSubType)
                {
                    case RpnItemTypes.BoolValue:
                        parameters[paramIndex].comparer = new RpnBoolComparer(parameters[paramIndex]);
                        break;
                    case RpnItemTypes.NumericValue:
                        parameters[paramIndex].comparer = new RpnNumericComparer(parameters[paramIndex]);
                        break;
                    case RpnItemTypes.StringValue:
                        parameters[paramIndex].comparer = new RpnStringComparer(parameters[paramIndex]);
                        break;
                    case RpnItemTypes.DateTimeValue:
                        parameters[paramIndex].comparer = new RpnDateTimeComparer(parameters[paramIndex]);
                        break;
                    default:
                        throw new Zentarix.Client.ZentarixException(Text.NotSupportedType);
                }
            }
            OrderedRecordComparer comparer = new OrderedRecordComparer(parameters);
            // Array.Sort is not stable, so records equal on every parameter may come out in any
            // order; the input array is sorted in place and returned.
            Array.Sort<OrderedRecord>(unsorted, comparer);
            
            return unsorted;
        }
    }

    /// <summary>
    /// Comparer for ordered records
    /// </summary>
    class OrderedRecordComparer : IComparer<OrderedRecord>
    {
        /// <summary>
        /// Parameters readonly array
        /// </summary>
        readonly OrderParameter[] parameters;
        /// <summary>
        /// Constructs a comparer
        /// </summary>
        /// <param name="parameters">Order parameters</param>
        public OrderedRecordComparer(OrderParameter[] parameters)
        {
            this.parameters = parameters;
        }
        /// <summary>
        /// Compares two ordered records
        /// </summary>
        /// <param name="x">First record</param>
        /// <param name="y">Second record</param>
        /// <returns>Comparsion</returns>
        public int Compare(OrderedRecord x, OrderedRecord y)
        {
            int cd = 0;
            // Parameters are tried in order and the first non-zero result decides, so later
            // parameters only break ties.
            for(int i = 0; cd == 0 && i < x.value.Length; i++)
            {
                cd = parameters[i].comparer.Compare(x.value[i], y.value[i]);
            }
            return cd;
        }
    }

    /// <summary>
    /// Compares string implementation
    /// </summary>
    class RpnStringComparer:IComparer<RpnValueItem>
    {
        //Sort order params
        private OrderParameter parameter;

        /// <summary>
        /// Constructs a comparer
        /// </summary>
        /// <param name="parameter">Parameter</param>
        public RpnStringComparer(OrderParameter parameter)
        {
            this.parameter=parameter;
        }
        /// <summary>
        /// Compares two values according parameter
        /// </summary>
        /// <param name="x">First value</param>
        /// <param name="y">Second value</param>
        /// <returns>Comparsion</returns>
        public int Compare(RpnValueItem x,RpnValueItem y)
        {
            // Nulls become empty strings, so in ascending order they sort with empty values at the
            // front.
            if (x.EqualsTo(RpnObjectValue.nullVal)) x = new RpnStringValue(string.Empty);
            if (y.EqualsTo(RpnObjectValue.nullVal)) y = new RpnStringValue(string.Empty);

            if (parameter.Ascend)
            {
                return String.Compare(((RpnStringValue)x).Value, ((RpnStringValue)y).Value,
                    parameter.ignoreCase,parameter.culture);
            }
            else
            {
                return -String.Compare(((RpnStringValue)x).Value, ((RpnStringValue)y).Value,
                    parameter.ignoreCase, parameter.culture);
            }
        }
    }

    /// <summary>
    /// Compares numerics implementation
    /// </summary>
    class RpnNumericComparer : IComparer<RpnValueItem>
    {
        private OrderParameter parameter;

        /// <summary>
        /// Constructs a comparer
        /// </summary>
        /// <param name="parameter">Parameter</param>
        public RpnNumericComparer(OrderParameter parameter)
        {
            this.parameter = parameter;
        }
        /// <summary>
        /// Compares two values according parameter
        /// </summary>
        /// <param name="x">First value</param>
        /// <param name="y">Second value</param>
        /// <returns>Comparsion</returns>
        public int Compare(RpnValueItem x, RpnValueItem y)
        {
            // Nulls become decimal.MinValue, so they sort before every number when ascending and
            // after them when descending.
            if (x.EqualsTo(RpnObjectValue.nullVal)) x = new RpnNumericValue(decimal.MinValue);
            if (y.EqualsTo(RpnObjectValue.nullVal)) y = new RpnNumericValue(decimal.MinValue);
            if (parameter.Ascend)
                return x.CompareTo(y);
            else
                return -x.CompareTo(y);
        }
    }

    /// <summary>
    /// Compares dateTimes implementation
    /// </summary>
    class RpnDateTimeComparer : IComparer<RpnValueItem>
    {
        private OrderParameter parameter;

        /// <summary>
        /// Constructs a comparer
        /// </summary>
        /// <param name="parameter">Parameter</param>
        public RpnDateTimeComparer(OrderParameter parameter)
        {
            this.parameter = parameter;
        }
        /// <summary>
        /// Compares two values according parameter
        /// </summary>
        /// <param name="x">First value</param>
        /// <param name="y">Second value</param>
        /// <returns>Comparsion</returns>
        public int Compare(RpnValueItem x, RpnValueItem y)
        {
            // Nulls become DateTime.MinValue and sort first when ascending.
            if (x.EqualsTo(RpnObjectValue.nullVal)) x = new RpnDateTimeValue(DateTime.MinValue);
            if (y.EqualsTo(RpnObjectValue.nullVal)) y = new RpnDateTimeValue(DateTime.MinValue);

            if (parameter.Ascend)
            {
                // Both sides are converted to UTC before comparing, so values of local kind are
                // shifted by the server's offset while UTC values are unchanged.
                return ((RpnDateTimeValue)x).Value.ToUniversalTime().CompareTo(((RpnDateTimeValue)y).Value.ToUniversalTime());
            }
            else
            {
                return -((RpnDateTimeValue)x).Value.ToUniversalTime().CompareTo(((RpnDateTimeValue)y).Value.ToUniversalTime());
            }
        }
    }

    /// <summary>
    /// Compares bools implementation
    /// </summary>
    class RpnBoolComparer : IComparer<RpnValueItem>
    {
        private OrderParameter parameter;

        /// <summary>
        /// Constructs a comparer
        /// </summary>
        /// <param name="parameter">Parameter</param>
        public RpnBoolComparer(OrderParameter parameter)
        {
            this.parameter = parameter;
        }
        /// <summary>
        /// Compares two values according parameter
        /// </summary>
        /// <param name="x">First value</param>
        /// <param name="y">Second value</param>
        /// <returns>Comparsion</returns>
        public int Compare(RpnValueItem x, RpnValueItem y)
        {
            // Nulls sort as false, so they fall among the false values rather than in a group of
            // their own.
            if (x.EqualsTo(RpnObjectValue.nullVal)) x = new RpnBoolValue(false);
            if (y.EqualsTo(RpnObjectValue.nullVal)) y = new RpnBoolValue(false);

            if (parameter.Ascend)
            {
                return ((RpnBoolValue)x).Value.CompareTo(((RpnBoolValue)y).Value);
            }
            else
            {
                return -((RpnBoolValue)x).Value.CompareTo(((RpnBoolValue)y).Value);
            }
        }
    }
}
