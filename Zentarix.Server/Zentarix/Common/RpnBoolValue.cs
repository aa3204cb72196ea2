using System;
using Zentarix.LogicalTable;

namespace Zentarix.Common
{
    /// <summary>
    /// Boolean value in Reverse Polish Notation
    /// </summary>
    internal class RpnBoolValue : RpnValueItem
    {
        /// <summary>
        /// Boolean value
        /// </summary>
        private bool value;

        /// <summary>
        /// Constructs new boolean value by boolean
        /// </summary>
        /// <param name="value">Boolean value</param>
        public RpnBoolValue(bool value)
        {
            // Setting the value before the subtype matches the order used by RpnDateTimeValue, so
            // a constructed item is fully typed before anyone can compare it.
            Value = value;
            this.ItemSubType = RpnItemTypes.BoolValue;
        }

        /// <summary>
        /// Boolean value
        /// </summary>
        public bool Value
        {
            get
            {
                return value;
            }
            set
            {
                this.value = value;
            }
        }

        /// <summary>
        /// Returns string parametr name or encapsulated string value
        /// </summary>
        /// <returns>String boolean value</returns>
        public override string ToString()
        {
            if (IsConstant)
                return Value.ToString();
            else
                return ParamName;
        }

        /// <summary>
        /// Compares boolean value with other value
        /// </summary>
        /// <param name="other">Pointer to value for compare</param>
        /// <returns>
        /// 0 if values are equals
        /// -1 if value less than item
        /// 1 if value greather than item
        /// </returns>
        public override int CompareTo(RpnValueItem other)
        {
            // Types not listed below, such as object or null values, fall through and compare
            // against false, so a true value sorts after them.
            bool otherValue = false;
            switch (other.ItemSubType)
            {
                case RpnItemTypes.BoolValue:
                    otherValue = ((RpnBoolValue)other).Value;
                    break;
                case RpnItemTypes.NumericValue:
                    throw new QueryException(QueryExceptionCode.QueryError, Text.UncomparableTypes);
                case RpnItemTypes.StringValue:
                    // A string is accepted only when Boolean.TryParse reads it, which takes "True"
                    // or "False" in any letter case with surrounding white space; anything else
                    // raises an error instead of returning an order.
                    if (!Boolean.TryParse(((RpnStringValue)other).Value, out otherValue))
                        throw new QueryException(QueryExceptionCode.IncompatableTypesException,
                            String.Format(Text.UnableConvertString0ToBool,
                            ((RpnStringValue)other).Value));
                    break;
                case RpnItemTypes.DateTimeValue:
                    throw new QueryException(QueryExceptionCode.QueryError, Text.UncomparableTypes);
            }
            // bool.CompareTo puts false before true, so false compares as less.
            return value.CompareTo(otherValue);
        }

        /// <summary>
        /// Complex equality compare
        /// </summary>
        /// <param name="obj">RpnValueItem object instance</param>
        /// <returns>
        /// Equalitiy boolean result
        /// </returns>
        public override bool EqualsTo(RpnValueItem obj)
        {
            // Unlike CompareTo, equality never throws: numeric and date values and unparsable
            // strings simply count as not equal.
            switch (obj.ItemSubType)
            {
                case RpnItemTypes.BoolValue:
                    return CompareTo(obj) == 0;
                case RpnItemTypes.StringValue:
                    bool cond;
                    if (Boolean.TryParse(((RpnStringValue)obj).Value, out cond))
                        return value == cond;
                    else
                        return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Clones current RpnBoolValue 
        /// </summary>
        /// <returns>External copy of RpnValue</returns>
        public override RpnItem Clone()
        {
            // A parameter name and constant flag are copied so a clone prints and evaluates like
            // its source.
            RpnBoolValue v = new RpnBoolValue(this.value);
            v.ParamName = this.ParamName;
            v.IsConstant = this.IsConstant;
            return v;
        }
    }
}
