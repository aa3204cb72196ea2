using System;
using Zentarix.LogicalTable;

namespace Zentarix.Common
{
    /// <summary>
    /// DateTimeTypeValue in Reverse Polish Notation
    /// </summary>
    internal class RpnDateTimeValue : RpnValueItem
    {
        /// <summary>
        /// DateTime value
        /// </summary>
        private DateTime value;

        /// <summary>
        /// Constructs new dateTime value by long value of DateTime
        /// </summary>
        /// <param name="value">Long value of date</param>
        public RpnDateTimeValue(long value) : this(new DateTime(value)) { }

        /// <summary>
        /// Constructs new dateTime value by dateTime
        /// </summary>
        /// <param name="value">DateTime value</param>
        public RpnDateTimeValue(DateTime value)
        {
            Value = value;
            this.ItemSubType = RpnItemTypes.DateTimeValue;
        }

        /// <summary>
        /// DateTime value
        /// </summary>
        public DateTime Value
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
        /// <returns>String dateTime value</returns>
        public override string ToString()
        {
            if (IsConstant)
                return Value.ToString();
            else
                return ParamName;
        }

        /// <summary>
        /// Compares this value with other value
        /// </summary>
        /// <param name="other">Pointer to value for compare</param>
        /// <returns>
        /// 0 if values are equals
        /// -1 if value less than item
        /// 1 if value greather than item
        /// </returns>
        public override int CompareTo(RpnValueItem other)
        {
            // This start value only matters for subtypes not named in the switch, which then
            // compare against the moment of the call rather than raising an error.
            DateTime otherValue = DateTime.Now;
            switch (other.ItemSubType)
            {
                case RpnItemTypes.BoolValue:
                    throw new QueryException(QueryExceptionCode.QueryError, Text.UncomparableTypes);
                case RpnItemTypes.NumericValue:
                    throw new QueryException(QueryExceptionCode.QueryError, Text.UncomparableTypes);
                case RpnItemTypes.StringValue:
                    // DateTime.TryParse follows the current culture, so the same string can parse
                    // to different dates, or fail, on servers with different regional settings.
                    if (!DateTime.TryParse(((RpnStringValue)other).Value, out otherValue))
                        throw new QueryException(QueryExceptionCode.IncompatableTypesException,
                            String.Format(Text.UnableConvertString0ToDateTime,
                            ((RpnStringValue)other).Value));
                    break;
                case RpnItemTypes.DateTimeValue:
                    otherValue = ((RpnDateTimeValue)other).Value;
                    break;
            }
            // Equality here compares ticks only; the DateTimeKind of the two values is not taken
            // into account.
            if (value > otherValue) return 1;
            else if (value == otherValue) return 0;
            else return -1;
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
            DateTime val;
            // Only date values and strings that parse as dates can be equal; every other subtype
            // returns false without throwing.
            switch (obj.ItemSubType)
            {
                case RpnItemTypes.BoolValue:
                    return false;
                case RpnItemTypes.DateTimeValue:
                    return CompareTo(obj) == 0;
                case RpnItemTypes.NumericValue:
                    return false;
                case RpnItemTypes.StringValue:
                    if (DateTime.TryParse(((RpnStringValue)obj).Value, out val))
                        return value == val;
                    else
                        return false;
                default:
                    return false;
                case RpnItemTypes.ObjectValue:
                    return false;
                case RpnItemTypes.NullValue:
                    return false;
            }
        }

        /// <summary>
        /// Clones current RpnDateTimeValue 
        /// </summary>
        /// <returns>External copy of RpnDateTimeValue</returns>
        public override RpnItem Clone()
        {
            // The new item receives the same DateTime, so the kind and ticks are preserved
            // exactly.
            RpnDateTimeValue v = new RpnDateTimeValue(value);
            v.ParamName = this.ParamName;
            v.IsConstant = this.IsConstant;
            return v;
        }
    }
}
