using System;
using Zentarix.LogicalTable;

namespace Zentarix.Common
{
    /// <summary>
    /// Converter for different types
    /// </summary>
    internal class Converter
    {
        /// <summary>
        /// Converts raw content of record assigned by Cursor
        /// into string value
        /// </summary>
        /// <param name="field">Raw field object</param>
        /// <returns>String value or null</returns>
        public static string StringConvertor(RawField field)
        {
            // A length of -1 marks a field with no value, and is treated like missing content so
            // the caller gets null rather than an empty string.
            if (field.Content == null || field.Length == -1)
                return null;
            return Utils.CastToString(field.Content,field.Offset,field.Length);
        }

        /// <summary>
        /// Converts raw field content into boolean value
        /// </summary>
        /// <param name="field">Raw content</param>
        /// <returns>Boolean value</returns>
        public static bool BoolConvertor(RawField field)
        {
            // Any non-zero first byte reads as true; only a byte of 0 gives false. The field must
            // hold at least one byte past Offset.
            return field.Content[field.Offset] > 0;
        }

        /// <summary>
        /// Converts raw field content into datetime value
        /// </summary>
        /// <param name="field">Raw field instance</param>
        /// <returns>DateTime value</returns>
        public static DateTime DateTimeConverter(RawField field)
        {
            return Utils.CastToDateTime(field.Content, field.Offset);
        }

        /// <summary>
        /// Obtains string presentation of RpnValueItem
        /// </summary>
        /// <param name="value">RPN value</param>
        /// <returns>String presentation of the value</returns>
        public static String ToString(RpnValueItem value)
        {
            // A bool value yields an empty string here, so when a bool and a string are mixed and
            // fall back to string comparison, the bool side compares as "".
            switch (value.ItemSubType)
            {
                case RpnItemTypes.BoolValue:
                    return String.Empty;
                case RpnItemTypes.NumericValue:
                    return value.ToString();
                case RpnItemTypes.DateTimeValue:
                    return ((RpnDateTimeValue)value).Value.ToString();
                case RpnItemTypes.ObjectValue:
                    // Every object value prints as the same fixed word, so object values are
                    // indistinguishable after this conversion.
                    return "OBJECT";
                case RpnItemTypes.NullValue:
                    // Null values return null, which the null-to-string path in CutOutTypes wraps
                    // as a string value holding null.
                    return null;
                default:
                    return ((RpnStringValue)value).Value;
            }
        }

        /// <summary>
        /// Converts RpnValueItem to Guid, returns an empty Guid for non string types
        /// </summary>
        /// <param name="value">RPN RpnValueItem object instnace that contains guid</param>
        /// <returns>Guid instance from passed RpnValueItem</returns>
        public static Guid ToGuid(RpnValueItem value)
        {
            switch (value.ItemSubType)
            {
                case RpnItemTypes.NumericValue:
                    return System.Guid.Empty;
                case RpnItemTypes.BoolValue:
                    return System.Guid.Empty;
                case RpnItemTypes.DateTimeValue:
                    return System.Guid.Empty;
                case RpnItemTypes.ObjectValue:
                    return System.Guid.Empty;
                case RpnItemTypes.NullValue:
                    return System.Guid.Empty;
                // Any subtype not listed is assumed to be a string; a string that is not a
                // well-formed Guid makes the Guid constructor throw.
                default: return new Guid(((RpnStringValue)value).Value);
            }
        }

        /// <summary>
        /// Tries to convert according RPN value to number value
        /// </summary>
        /// <param name="value">RPN value</param>
        /// <param name="type">DBType outcomes</param>
        /// <param name="numValue">Numeric value outcomes</param>
        /// <returns>True if conversion was successful</returns>
        public static bool ToNumber(RpnValueItem value, out DBTypes type, out RpnNumericValue numValue)
        {
            // These defaults are what callers see when the method returns false.
            type = DBTypes.String;
            numValue = null;

            switch (value.ItemSubType)
            {
                case RpnItemTypes.BoolValue:
                    return false;
                case RpnItemTypes.NumericValue:
                    numValue = (RpnNumericValue)value;
                    type = numValue.type;
                    return true;
                case RpnItemTypes.StringValue:
                    string strValue = ((RpnStringValue)value).Value;
                    // A dot selects the double path, so "1.5" becomes a double and "15" a long;
                    // "1,5" or "1e3" take the integer path and fail to parse.
                    if (strValue.IndexOf('.') >= 0)
                    {
                        double val;
                        if (Double.TryParse(strValue, out val))
                        {
                            type = DBTypes.Double;
                            numValue = new RpnNumericValue(val);
                            return true;
                        }
                    }
                    else
                    {
                        long val;
                        // A string parsed as a long leaves type as DBTypes.String, unlike the
                        // double path, which sets DBTypes.Double.
                        if (Int64.TryParse(strValue, out val))
                        {
                            numValue = new RpnNumericValue(val);
                            return true;
                        }
                    }
                    break;
                default: return false;
            }
            return false;
        }

        /// <summary>
        /// Tries cast RpnValueItem value to dateTime (converts to dateTime value, 
        /// or convert string to dateTime)
        /// </summary>
        /// <param name="value">RpnValueItem to convert</param>
        /// <param name="dtValue">Returns out value</param>
        /// <returns>
        /// True if cast was succesfull
        /// </returns>
        public static bool ToDateTime(RpnValueItem value, out DateTime dtValue)
        {
            switch (value.ItemSubType)
            {
                case RpnItemTypes.StringValue:
                    if (DateTime.TryParse(((RpnStringValue)value).Value, out dtValue))
                        return true;
                    break;
                case RpnItemTypes.DateTimeValue:
                    dtValue = ((RpnDateTimeValue)value).Value;
                    return true;
            }
            // On failure the out value is DateTime's default (ticks 0), never a partial parse.
            dtValue = new DateTime();
            return false;
        }

        /// <summary>
        /// Tries cast RpnValueItem value to bool (converts to bool value, 
        /// or convert string to bool)
        /// </summary>
        /// <param name="value">RpnValueItem to convert</param>
        /// <param name="boolValue">Returns out value</param>
        /// <returns>
        /// True if cast was succesfull
        /// </returns>
        public static bool ToBool(RpnValueItem value, out Boolean boolValue)
        {
            // The default only stands where the method also returns true; failed conversions leave
            // it meaningless.
            boolValue = true;
            switch (value.ItemSubType)
            {
                case RpnItemTypes.StringValue:
                    string strVal = ((RpnStringValue)value).Value;
                    // The comparison uses the current culture, unlike Boolean.TryParse elsewhere,
                    // and does not trim white space, so " true" is rejected here.
                    if (strVal.Equals("TRUE", StringComparison.CurrentCultureIgnoreCase))
                        return true;
                    else if (strVal.Equals("FALSE", StringComparison.CurrentCultureIgnoreCase))
                    {
                        boolValue = false; return true;
                    }
                    else
                        return false;
                case RpnItemTypes.NumericValue:
                    // Only values that compare greater than zero count as true, so negatives
                    // become false: 5 gives true, 0 and -3 give false.
                    boolValue = value.CompareTo(new RpnNumericValue(0L)) == 1;
                    return true;
                case RpnItemTypes.BoolValue:
                    boolValue = ((RpnBoolValue)value).Value;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Converts rpn value to native int
        /// </summary>
        /// <param name="item">Rpn value</param>
        /// <returns>Int value</returns>
        public static int ToInt(RpnValueItem item)
        {
            switch (item.ItemSubType)
            {
                case RpnItemTypes.BoolValue:
                    if (((RpnBoolValue)item).Value)
                        return 1;
                    else
                        return 0;
                case RpnItemTypes.NumericValue:
                    return ((RpnNumericValue)item).ToInt();
                case RpnItemTypes.StringValue:
                    int v;
                    // Strings outside the int range, such as "3000000000", fail parsing and raise
                    // a conversion error rather than wrapping.
                    if (!Int32.TryParse(((RpnStringValue)item).Value, out v))
                        throw new QueryException(QueryExceptionCode.ConversionError,String.Format(Text.CannotConvert0ToInt, ((RpnStringValue)item).Value));
                    return v;
                default:
                    throw new QueryException(QueryExceptionCode.UnsupportedConversion, String.Format(Text.CannotConvert0ToARequiredType,item));
            }
        }

        /// <summary>
        /// Converts rpn value to native long
        /// </summary>
        /// <param name="item">Rpn value</param>
        /// <returns>Long value</returns>
        public static long ToLong(RpnValueItem item)
        {
            switch (item.ItemSubType)
            {
                case RpnItemTypes.BoolValue:
                    return ((RpnBoolValue)item).Value ? 1 : 0;
                case RpnItemTypes.NumericValue:
                    return ((RpnNumericValue)item).ToLong();
                case RpnItemTypes.StringValue:
                    long v;
                    if (!Int64.TryParse(((RpnStringValue)item).Value, out v))
                        throw new QueryException(QueryExceptionCode.ConversionError,String.Format(Text.CannotConvert0ToLong, ((RpnStringValue)item).Value));
                    return v;
                case RpnItemTypes.ObjectValue:
                    // Object values convert to their uid, which lets object references be used
                    // where a long is required.
                    return ((RpnObjectValue)item).uid;
                default:
                    throw new QueryException(QueryExceptionCode.UnsupportedConversion, String.Format(Text.CannotConvert0ToARequiredType, item));
            }
        }

        /// <summary>
        /// Converts rpn value to native ulong
        /// </summary>
        /// <param name="item">Rpn value</param>
        /// <returns>ULong value</returns>
        public static ulong ToULong(RpnValueItem item)
        {
            switch (item.ItemSubType)
            {
                case RpnItemTypes.BoolValue:
                    return ((RpnBoolValue)item).Value ? 1ul : 0;
                case RpnItemTypes.NumericValue:
                    return ((RpnNumericValue)item).ToUlong();
                case RpnItemTypes.StringValue:
                    ulong v;
                    // Negative strings such as "-1" fail UInt64 parsing and raise a conversion
                    // error.
                    if (!UInt64.TryParse(((RpnStringValue)item).Value, out v))
                        throw new QueryException(QueryExceptionCode.ConversionError, String.Format(Text.CannotConvert0ToUlong, ((RpnStringValue)item).Value));
                    return v;
                default:
                    throw new QueryException(QueryExceptionCode.UnsupportedConversion,String.Format(Text.CannotConvert0ToARequiredType, item));
            }
        }

        /// <summary>
        /// Converts rpn value to native double
        /// </summary>
        /// <param name="item">Rpn value</param>
        /// <returns>Double value</returns>
        public static double ToDouble(RpnValueItem item)
        {
            switch (item.ItemSubType)
            {
                case RpnItemTypes.BoolValue:
                    return ((RpnBoolValue)item).Value ? 1.0 : 0;
                case RpnItemTypes.NumericValue:
                    return ((RpnNumericValue)item).ToDouble();
                case RpnItemTypes.StringValue:
                    double v;
                    // The string is parsed with the current culture, so the decimal separator
                    // depends on server settings.
                    if (!Double.TryParse(((RpnStringValue)item).Value, out v))
                        throw new QueryException(QueryExceptionCode.ConversionError, String.Format(Text.CannotConvert0ToDouble, ((RpnStringValue)item).Value));
                    return v;
                default:
                    throw new QueryException(QueryExceptionCode.UnsupportedConversion, String.Format(Text.CannotConvert0ToARequiredType, item));
            }
        }

        /// <summary>
        /// Converts rpn value to natice decimal
        /// </summary>
        /// <param name="item">Rpn value</param>
        /// <returns>Decimal value</returns>
        public static decimal ToDecimal(RpnValueItem item)
        {
            switch (item.ItemSubType)
            {
                case RpnItemTypes.BoolValue:
                    return ((RpnBoolValue)item).Value ? 1.0m : 0.0m;
                case RpnItemTypes.NumericValue:
                    return ((RpnNumericValue)item).ToDecimal();
                case RpnItemTypes.StringValue:
                    decimal v;
                    // Parsing uses the current culture, so "1.5" and "1,5" are read differently
                    // depending on regional settings.
                    if (!Decimal.TryParse(((RpnStringValue)item).Value, out v))
                        throw new QueryException(QueryExceptionCode.ConversionError, String.Format(Text.CannotConvert0ToDecimal, ((RpnStringValue)item).Value));
                    return v;
                default:
                    throw new QueryException(QueryExceptionCode.UnsupportedConversion,String.Format(Text.CannotConvert0ToARequiredType, item));
            }
        }

        /// <summary>
        /// Converts rpn value to native DateTime
        /// </summary>
        /// <param name="item">Rpn value</param>
        /// <returns>DateTime value</returns>
        public static DateTime ToDateTime(RpnValueItem item)
        {
            switch (item.ItemSubType)
            {
                case RpnItemTypes.StringValue:
                    DateTime v;
                    if (!DateTime.TryParse(((RpnStringValue)item).Value, out v))
                        throw new QueryException(QueryExceptionCode.ConversionError, String.Format(Text.CannotConvert0ToDateTime, ((RpnStringValue)item).Value));
                    return v;
                case RpnItemTypes.DateTimeValue:
                    return ((RpnDateTimeValue)item).Value;
                // Bool values are named with default to show they are rejected like any
                // unsupported type.
                case RpnItemTypes.BoolValue:
                default:
                    throw new QueryException(QueryExceptionCode.UnsupportedConversion, String.Format(Text.CannotConvert0ToARequiredType, item));
            }
        }

        /// <summary>
        /// Cuts out types. Ensures what this two different values will compare at same rpnTypes
        /// </summary>
        /// <param name="firstRpn">First value</param>
        /// <param name="secondRpn">Second value. After invoken this value will has the same type
        /// as first value. Because of thix after invoke function you can safety use CompareTo() method
        /// for value values comparsion</param>
        /// <param name="type">Returns cuted type as RpnItemsTypes value</param>
        /// <returns>True if typecutting operation was successfull, False otherwise</returns>
        public static bool CutOutTypes(ref RpnValueItem firstRpn, ref RpnValueItem secondRpn, out RpnItemTypes type)
        {
            // This value is returned only with false, when no pairing rule applies.
            type = RpnItemTypes.BoolValue;
            RpnItemTypes first = firstRpn.ItemSubType;
            RpnItemTypes second = secondRpn.ItemSubType;

            // Any pairing of object and null values is reported as an object comparison without
            // converting either side.
            if((first == RpnItemTypes.ObjectValue || first == RpnItemTypes.NullValue)
                    && (second == RpnItemTypes.NullValue || second == RpnItemTypes.ObjectValue))
            {
                type = RpnItemTypes.ObjectValue;
                return true;
            }

            //Like types. Nothing to do
            if (first == RpnItemTypes.BoolValue && second == RpnItemTypes.BoolValue)
            {
                type = RpnItemTypes.BoolValue;
                return true;
            }
            if (first == RpnItemTypes.DateTimeValue && second == RpnItemTypes.DateTimeValue)
            {
                type = RpnItemTypes.DateTimeValue;
                return true;
            }
            if (first == RpnItemTypes.NumericValue && second == RpnItemTypes.NumericValue)
            {
                type = RpnItemTypes.NumericValue;
                return true;
            }
            if (first == RpnItemTypes.StringValue && second == RpnItemTypes.StringValue)
            {
                type = RpnItemTypes.StringValue;
                return true;
            }

            //Null to string valule. Convert nulls to null strings
            if ((first == RpnItemTypes.NullValue && second == RpnItemTypes.StringValue)
                    || (first == RpnItemTypes.StringValue && second == RpnItemTypes.NullValue))
            {
                // The null side becomes a string value holding null, so the pair can be compared
                // as strings.
                firstRpn = new RpnStringValue(Converter.ToString(firstRpn));
                secondRpn = new RpnStringValue(Converter.ToString(secondRpn));
                type = RpnItemTypes.StringValue;
                return true;
            }

            //Convert according bool and string values to bools
            //using TRUE|FALSE obtained static strings
            if ((first == RpnItemTypes.StringValue && second == RpnItemTypes.BoolValue)
                    || (first == RpnItemTypes.BoolValue && second == RpnItemTypes.StringValue))
            {
                //Convert to bools
                bool firstBoolValue, secondBoolValue;
                // Both sides must convert; a string such as "yes" fails and the pair falls back to
                // string comparison, where the bool side becomes "".
                if (
                    Converter.ToBool(firstRpn, out firstBoolValue)
                                       && Converter.ToBool(secondRpn, out secondBoolValue))
                {
                    firstRpn = new RpnBoolValue(firstBoolValue);
                    secondRpn = new RpnBoolValue(secondBoolValue);
                    type = RpnItemTypes.BoolValue;
                    return true;
                }

                //Continue go to string version 
                firstRpn = new RpnStringValue(Converter.ToString(firstRpn));
                secondRpn = new RpnStringValue(Converter.ToString(secondRpn));
                type = RpnItemTypes.StringValue;
                return true;
            }

            //Numerics and strings to numeric - it will work if string is number definition
            if (first == RpnItemTypes.NumericValue && second == RpnItemTypes.StringValue
                    || first == RpnItemTypes.StringValue && second == RpnItemTypes.NumericValue)
            {
                //Convert to number
                RpnNumericValue firstNumericValue, secondNumericValue;
                DBTypes numType;
                // numType is overwritten by the second call and is not used afterwards.
                if (
                    Converter.ToNumber(firstRpn, out numType, out firstNumericValue)
                    && Converter.ToNumber(secondRpn, out numType, out secondNumericValue))
                {
                    // Either side can come back as a long-based or double-based number, for
                    // example 7 and "7.5" as a double.
                    firstRpn = firstNumericValue;
                    secondRpn = secondNumericValue;
                    type = RpnItemTypes.NumericValue;
                    return true;
                }

                //Continue go to string version 
                firstRpn = new RpnStringValue(Converter.ToString(firstRpn));
                secondRpn = new RpnStringValue(Converter.ToString(secondRpn));
                type = RpnItemTypes.StringValue;
                return true;
            }

            //Convert according string and dateTime values to dateTime
            //using static dateTime.TryParse convertor result
            if ((first == RpnItemTypes.DateTimeValue && second == RpnItemTypes.StringValue)
                    || (first == RpnItemTypes.StringValue && second == RpnItemTypes.DateTimeValue))
            {
                //Convert to DateTime
                DateTime firstDT, secondDT;
                // A string that does not parse as a date sends the pair to string comparison, with
                // the date side printed in the current culture.
                if (
                    Converter.ToDateTime(firstRpn, out firstDT) && Converter.ToDateTime(secondRpn, out secondDT))
                {
                    firstRpn = new RpnDateTimeValue(firstDT);
                    secondRpn = new RpnDateTimeValue(secondDT);
                    type = RpnItemTypes.DateTimeValue;
                    return true;
                }
                //Continue go to string version 
                firstRpn = new RpnStringValue(Converter.ToString(firstRpn));
                secondRpn = new RpnStringValue(Converter.ToString(secondRpn));
                type = RpnItemTypes.StringValue;
                return true;
            }
            // Remaining pairings, such as bool with numeric or date with numeric, are not
            // convertible.
            return false;
        }
    }
}
