/*
 * Defines the value items of an RPN expression model, with their rules for arithmetic, comparison
 * and copying. RpnItem tags each item with an ItemType and requires Clone. RpnValueItem adds a
 * subtype tag and the constant-versus-parameter state, and setting ParamName turns a constant into
 * a named parameter. RpnNumericValue keeps one field per numeric kind plus a type tag that decides
 * which field is live, and ApplyOperation and CompareTo switch on both operands' tags to choose a
 * result type or a common type to compare in. RpnObjectValue compares by uid and RpnStringValue by
 * text, while RpnZero and nullVal are static instances shared by every caller that uses them.
 */
using System;

namespace Zentarix.Common {
	/// <summary>
	/// Marks a slice of a byte array by start offset and length. The constructor stores the array
	/// reference and both numbers as given, without range checks, so Offset and Length only mean
	/// something relative to Content.
	/// </summary>
	internal struct RawField
	{
		public byte[] Content;
		public int Offset;
		public int Length;

		public RawField(byte[] content, int offset, int length)
		{
			Content = content;
			Offset = offset;
			Length = length;
		}
	}
	
    /// <summary>
    /// Root of the item hierarchy. Derived constructors set ItemType (every value item sets Value),
    /// and Clone returns a copy, though RpnObjectValue returns its shared null instance unchanged.
    /// </summary>
    internal abstract class RpnItem{
        
        public RpnItemTypes ItemType {get;protected set;}

        protected RpnItem(){}

        public abstract RpnItem Clone();
    }
    
    /// <summary>
    /// Adds a finer ItemSubType tag and the state that tells a literal from a named parameter.
    /// EqualsTo and CompareTo take any value item, and each subclass decides which other subtypes
    /// it can handle and which ones throw.
    /// </summary>
    internal abstract class RpnValueItem : RpnItem, IComparable<RpnValueItem>{
        
        public RpnItemTypes ItemSubType { get; protected set; }
        
        /// <summary>
        /// Starts true, and the ParamName setter clears it. Clone methods therefore assign
        /// IsConstant after ParamName to restore the source's value.
        /// </summary>
        public bool IsConstant = true;
        /// <summary>
        /// The field is written before the check, and the setter throws only when the item's
        /// subtype is NullValue and the new value is true. Setting false on a null item is allowed.
        /// </summary>
        public bool IsArray { get{return isArray;} set{
            isArray = value;
            if (ItemSubType == RpnItemTypes.NullValue) {
                if (value)
                    throw new ZentarixInternalException(Zentarix.LogicalTable.Text.NullIsArrayChanged);
            }
        } }
        /// <summary>
        /// Backing field for IsArray. Writing to it directly skips the NullValue check in the
        /// setter.
        /// </summary>
        public bool isArray;
        private string paramName = "";
        /// <summary>
        /// Any assignment, even of the current name, marks the item as non-constant. ToString then
        /// returns the name instead of the value.
        /// </summary>
        public string ParamName { get{return paramName;} set{
                                                                     paramName = value;
                                                                     IsConstant = false;
                                                                 } }

        protected RpnValueItem(){
            ItemType = RpnItemTypes.Value;
        }
        public abstract bool EqualsTo(RpnValueItem other);
        public abstract int CompareTo(RpnValueItem other);
    }

    /// <summary>
    /// Numeric literal or parameter whose live value sits in one of four fields, chosen by type.
    /// Arithmetic and conversions switch on that tag, and a tag outside Decimal, Double, Long and
    /// Ulong makes most members throw or return a fixed fallback.
    /// </summary>
    internal class RpnNumericValue :   RpnValueItem    {

        /// <summary>
        /// Only the field that matches type holds the current value. The other three keep whatever
        /// they held before, which is why every reader switches on type instead of reading a field
        /// directly.
        /// </summary>
        private double dblValue;
        private decimal decValue;
        private long lngValue;
        public DBTypes type;
        private ulong ulngValue;
        /// <summary>
        /// One instance shared by every user, holding long 0. Calling SetValue on it changes the
        /// value everyone else sees.
        /// </summary>
        public static RpnNumericValue RpnZero = new RpnNumericValue(0L);

        /// <summary>
        /// Sets only the tag, so every field starts at zero: new RpnNumericValue(DBTypes.Long)
        /// reads as 0. The other constructors chain here so the subtype is always NumericValue.
        /// </summary>
        public RpnNumericValue(DBTypes type) {
            this.type = type;
            ItemSubType = RpnItemTypes.NumericValue;
        }

        public RpnNumericValue(double value) : this(DBTypes.Double){
            dblValue = value;   
        }

        public RpnNumericValue(decimal value) : this(DBTypes.Decimal)
        {
            decValue = value;
        }

        public RpnNumericValue(long value): this(DBTypes.Long){
            lngValue = value;
        }

        public RpnNumericValue(ulong value) : this(DBTypes.Ulong)
        {
            ulngValue = value;
        }

        /// <summary>
        /// Each overload switches the tag to its own kind and writes only the matching field,
        /// leaving the old value in the previous field.
        /// </summary>
        public void SetValue(double value){
            type = DBTypes.Double;
            dblValue = value;
        }

        public void SetValue(decimal value){
            type = DBTypes.Decimal;
            decValue = value;
        }

        public void SetValue(long value){
            type = DBTypes.Long;
            lngValue = value;
        }

        public void SetValue(ulong value){
            type = DBTypes.Ulong;
            ulngValue = value;
        }

        /// <summary>
        /// Ulong can only be 0 or positive, so it maps to 0 or 1. A tag outside the four kinds
        /// returns 0, and Math.Sign throws ArithmeticException for a double NaN.
        /// </summary>
        public int Sign{
            get{
                switch(type){
                    case DBTypes.Decimal:
                        return Math.Sign(decValue);
                    case DBTypes.Double:
                        return Math.Sign(dblValue);
                    case DBTypes.Long:
                        return Math.Sign(lngValue);
                    case DBTypes.Ulong:
                        return ulngValue == 0 ? 0 : 1;
                        default:
                            return 0;
                }
            }
        }

        /// <summary>
        /// Returns a new constant item, without this item's ParamName. Long negation is unchecked,
        /// so long.MinValue negates to itself.
        /// </summary>
        public RpnNumericValue UnaryMinus{
            get{
                switch (type){
                    case DBTypes.Decimal:
                        return new RpnNumericValue(-decValue);
                    case DBTypes.Double:
                        return new RpnNumericValue(-dblValue);
                    case DBTypes.Long:
                        return new RpnNumericValue(-lngValue);
                    case DBTypes.Ulong:
                        // A ulong cannot hold a negative value, so it is widened to decimal first:
                        // 5UL becomes -5m and the result's tag is Decimal.
                        return new RpnNumericValue(-(decimal)ulngValue);
                }
                throw new ZentarixInternalException();
            }
        }

        /// <summary>
        /// Boxes the live field, so the runtime type of the result follows the tag. Any other tag
        /// throws.
        /// </summary>
        public ValueType Value{
            get{
                switch (type){
                    case DBTypes.Decimal:
                        return decValue;
                    case DBTypes.Double:
                        return dblValue;
                    case DBTypes.Long:
                        return lngValue;
                    case DBTypes.Ulong:
                        return ulngValue;
                }
                throw new ZentarixInternalException(Zentarix.LogicalTable.Text.NumericValueError);
            }
        }

        /// <summary>
        /// A parameter prints its name. A constant prints its live field with the current culture's
        /// formatting, so a double 1.5 can come out as "1,5".
        /// </summary>
        public override string ToString(){
            if (!IsConstant)
                return ParamName;
            switch (type){
                case DBTypes.Decimal:
                    return decValue.ToString();
                case DBTypes.Double:
                    return dblValue.ToString();
                case DBTypes.Long:
                    return lngValue.ToString();
                case DBTypes.Ulong:
                    return ulngValue.ToString();
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Only numeric subtypes are accepted, and anything else throws. Mixed kinds are compared
        /// in a common type chosen per pair: double whenever a double is involved, decimal for
        /// decimal with an integer kind, and double for long against ulong.
        /// </summary>
        public override int CompareTo(RpnValueItem other)
        {
            if (other.ItemSubType != RpnItemTypes.NumericValue)
                throw new ZentarixInternalException(Zentarix.LogicalTable.Text.UncomparableTypes);

            var othercasted = (RpnNumericValue)other;
            switch (type)
            {
                case DBTypes.Decimal:
                    switch (othercasted.type)
                    {
                        case DBTypes.Decimal:
                            return decValue.CompareTo(othercasted.decValue);
                        case DBTypes.Double:
                            // The decimal is converted to double, so digits past double precision
                            // are lost before the comparison.
                            return decimal.ToDouble(decValue).CompareTo(othercasted.dblValue);
                        case DBTypes.Long:
                            return decValue.CompareTo(othercasted.lngValue);
                        case DBTypes.Ulong:
                            return decValue.CompareTo(othercasted.ulngValue);
                    }
                    break;
                case DBTypes.Double:
                    switch (othercasted.type){
                        case DBTypes.Decimal:
                            return dblValue.CompareTo(decimal.ToDouble(othercasted.decValue));
                        case DBTypes.Double:
                            return dblValue.CompareTo(othercasted.dblValue);
                        case DBTypes.Long:
                            return dblValue.CompareTo(othercasted.lngValue);
                        case DBTypes.Ulong:
                            return dblValue.CompareTo(othercasted.ulngValue);
                    }
                    break;
                case DBTypes.Long:
                    switch (othercasted.type)
                    {
                        case DBTypes.Decimal:
                            return ((decimal) lngValue).CompareTo(othercasted.decValue);
                        case DBTypes.Double:
                            return ((double)lngValue).CompareTo(othercasted.dblValue);
                        case DBTypes.Long:
                            return lngValue.CompareTo(othercasted.lngValue);

                        case DBTypes.Ulong:
                            // Going through double merges nearby large values. Long
                            // 9007199254740993 and ulong 9007199254740992 both become
                            // 9007199254740992.0 and compare as equal.
                            return ((double)lngValue).CompareTo(othercasted.ulngValue);
                    }
                    break;
                case DBTypes.Ulong:
                    switch (othercasted.type)
                    {
                        case DBTypes.Decimal:
                            return ((decimal) ulngValue).CompareTo(othercasted.decValue);
                        case DBTypes.Double:
                            return ((double) ulngValue).CompareTo(othercasted.dblValue);
                        case DBTypes.Long:
                            return ((double)ulngValue).CompareTo(othercasted.lngValue);
                        case DBTypes.Ulong:
                            return ulngValue.CompareTo(othercasted.ulngValue);
                    }
                    break;
            }
            // Reached when either tag is outside the four numeric kinds.
            throw new ZentarixInternalException(Zentarix.LogicalTable.Text.UnableToCompareValues);
        }

        /// <summary>
        /// A non-numeric subtype returns false here instead of throwing as CompareTo does. Numeric
        /// kinds are equal when they compare equal, so long 1, double 1.0 and decimal 1m all match.
        /// </summary>
        public override bool EqualsTo(RpnValueItem obj){
            if (obj.ItemSubType != ItemSubType)
                return false;
            return CompareTo(obj) == 0;
        }

        /// <summary>
        /// The constructor with only a type sets the tag, and all four fields are copied so that
        /// stale values carry over as well.
        /// </summary>
        public override RpnItem Clone()
        {
            var resObj = new RpnNumericValue(type);
            resObj.decValue = decValue;
            resObj.dblValue = dblValue;
            resObj.lngValue = lngValue;
            resObj.ulngValue = ulngValue;
            // The ParamName setter clears IsConstant, so IsConstant must be restored on the next
            // line. Swapping the two would turn every cloned constant into a parameter.
            resObj.ParamName = ParamName;
            resObj.IsConstant = IsConstant;
            resObj.IsArray = IsArray;
            return resObj;
        }


        /// <summary>
        /// The result type follows the operands. Double with anything gives double; long with long
        /// stays long except for Divide.
        /// </summary>
        public static RpnNumericValue ApplyOperation(RpnNumericValue a, RpnNumericValue b, RpnOperationType op)
        {
            // Switches first on a's kind, then on b's, then on op. Any combination that does not
            // match, such as an unknown tag or an operator other than the five arithmetic ones,
            // breaks out to the throw at the end.
            switch (a.type)
            {
                case DBTypes.Double:
                    switch (b.type)
                    {
                        case DBTypes.Double:
                            switch (op)
                            {
                                case RpnOperationType.Add:
                                    return new RpnNumericValue((a.dblValue + b.dblValue));
                                case RpnOperationType.Subtract:
                                    return new RpnNumericValue((a.dblValue - b.dblValue));
                                case RpnOperationType.Multiply:
                                    return new RpnNumericValue((a.dblValue * b.dblValue));
                                case RpnOperationType.Divide:
                                    // Double division does not throw on zero: 1.0 / 0 gives
                                    // Infinity and 0.0 / 0 gives NaN, and Mod by zero gives NaN.
                                    return new RpnNumericValue((a.dblValue / b.dblValue));
                                case RpnOperationType.Mod:
                                    return new RpnNumericValue((a.dblValue % b.dblValue));
                                    
                            }
                            break;
                        case DBTypes.Long:
                            switch (op)
                            {
                                case RpnOperationType.Add:
                                    return new RpnNumericValue((a.dblValue + b.lngValue));
                                case RpnOperationType.Subtract:
                                    return new RpnNumericValue((a.dblValue - b.lngValue));
                                case RpnOperationType.Multiply:
                                    return new RpnNumericValue((a.dblValue * b.lngValue));
                                case RpnOperationType.Divide:
                                    return new RpnNumericValue((a.dblValue / b.lngValue));
                                case RpnOperationType.Mod:
                                    return new RpnNumericValue((a.dblValue % b.lngValue));

                            }
                            break;
                        case DBTypes.Ulong:
                            switch (op)
                            {
                                case RpnOperationType.Add:
                                    return new RpnNumericValue((a.dblValue + b.ulngValue));
                                case RpnOperationType.Subtract:
                                    return new RpnNumericValue((a.dblValue - b.ulngValue));
                                case RpnOperationType.Multiply:
                                    return new RpnNumericValue((a.dblValue * b.ulngValue));
                                case RpnOperationType.Divide:
                                    return new RpnNumericValue((a.dblValue / b.ulngValue));
                                case RpnOperationType.Mod:
                                    return new RpnNumericValue((a.dblValue % b.ulngValue));

                            }
                            break;
                        case DBTypes.Decimal:
                            switch (op)
                            {
                                case RpnOperationType.Add:
                                    return new RpnNumericValue((a.dblValue + decimal.ToDouble(b.decValue)));
                                case RpnOperationType.Subtract:
                                    return new RpnNumericValue((a.dblValue - decimal.ToDouble(b.decValue)));
                                case RpnOperationType.Multiply:
                                    return new RpnNumericValue((a.dblValue * decimal.ToDouble(b.decValue)));
                                case RpnOperationType.Divide:
                                    return new RpnNumericValue((a.dblValue / decimal.ToDouble(b.decValue)));
                                case RpnOperationType.Mod:
                                    return new RpnNumericValue((a.dblValue % decimal.ToDouble(b.decValue)));

                            }
                            break;
                    }
                    break;
                case DBTypes.Long:
                    switch (b.type){
                        case DBTypes.Double:
                            switch (op)
                            {
                                case RpnOperationType.Add:
                                    return new RpnNumericValue((a.lngValue + b.dblValue));
                                case RpnOperationType.Subtract:
                                    return new RpnNumericValue((a.lngValue - b.dblValue));
                                case RpnOperationType.Multiply:
                                    return new RpnNumericValue((a.lngValue * b.dblValue));
                                case RpnOperationType.Divide:
                                    return new RpnNumericValue((a.lngValue / b.dblValue));
                                case RpnOperationType.Mod:
                                    return new RpnNumericValue((a.lngValue % b.dblValue));

                            }
                            break;
                        case DBTypes.Long:
                            switch (op)
                            {
                                case RpnOperationType.Add:
                                    return new RpnNumericValue((a.lngValue + b.lngValue));
                                case RpnOperationType.Subtract:
                                    return new RpnNumericValue((a.lngValue - b.lngValue));
                                case RpnOperationType.Multiply:
                                    // Long Add, Subtract and Multiply are unchecked and wrap on overflow.
                                    return new RpnNumericValue((a.lngValue * b.lngValue));
                                case RpnOperationType.Divide:
                                    // Both operands become double, so 7 / 2 gives 3.5 with a
                                    // Double tag, and 1 / 0 gives Infinity instead of throwing.
                                    return new RpnNumericValue(((double)a.lngValue / (double)b.lngValue));


                                case RpnOperationType.Mod:
                                    // Mod stays long and takes the dividend's sign: -7 % 2 gives
                                    // -1. A zero divisor throws DivideByZeroException.
                                    return new RpnNumericValue((a.lngValue % b.lngValue));

                            }
                            break;
                        case DBTypes.Ulong:
                            switch (op)
                            {
                                case RpnOperationType.Add:
                                    // Widening to decimal holds every long plus ulong sum:
                                    // long.MinValue + ulong.MaxValue fits, so the result tag is
                                    // Decimal.
                                    return new RpnNumericValue(((decimal)a.lngValue + b.ulngValue));
                                case RpnOperationType.Subtract:
                                    return new RpnNumericValue(((decimal)a.lngValue - b.ulngValue));
                                case RpnOperationType.Multiply:
                                    return new RpnNumericValue(((decimal)a.lngValue * b.ulngValue));
                                case RpnOperationType.Divide:
                                    // Divide and Mod for this mix go through double instead and can
                                    // lose precision above 2^53.
                                    return new RpnNumericValue(((double)a.lngValue / (double)b.ulngValue));


                                case RpnOperationType.Mod:
                                    return new RpnNumericValue(((double)a.lngValue % (double)b.ulngValue));

                            }
                            break;
                        case DBTypes.Decimal:
                            switch (op)
                            {
                                case RpnOperationType.Add:
                                    // Decimal arithmetic is always checked. A result beyond the
                                    // decimal range throws OverflowException, and Divide or Mod by
                                    // 0m throws DivideByZeroException.
                                    return new RpnNumericValue((a.lngValue + b.decValue));
                                case RpnOperationType.Subtract:
                                    return new RpnNumericValue((a.lngValue - b.decValue));
                                case RpnOperationType.Multiply:
                                    return new RpnNumericValue((a.lngValue * b.decValue));
                                case RpnOperationType.Divide:
                                    return new RpnNumericValue((a.lngValue / b.decValue));
                                case RpnOperationType.Mod:
                                    return new RpnNumericValue((a.lngValue % b.decValue));

                            }
                            break;
                    }
                    break;
                case DBTypes.Ulong:
                    switch (b.type){
                        case DBTypes.Double:
                            switch (op){
                                case RpnOperationType.Add:
                                    return new RpnNumericValue((a.ulngValue + b.dblValue));
                                case RpnOperationType.Subtract:
                                    return new RpnNumericValue((a.ulngValue - b.dblValue));
                                case RpnOperationType.Multiply:
                                    return new RpnNumericValue((a.ulngValue * b.dblValue));
                                case RpnOperationType.Divide:
                                    return new RpnNumericValue((a.ulngValue / b.dblValue));
                                case RpnOperationType.Mod:
                                    return new RpnNumericValue((a.ulngValue % b.dblValue));
                            }
                            break;
                        case DBTypes.Long:
                            switch (op)
                            {
                                case RpnOperationType.Add:
                                    // All five operations stay in decimal, Divide included: 7UL /
                                    // 2L gives 3.5m, while ulong with ulong divides as integers.
                                    return new RpnNumericValue(((decimal)a.ulngValue + b.lngValue));
                                case RpnOperationType.Subtract:
                                    return new RpnNumericValue(((decimal)a.ulngValue - b.lngValue));
                                case RpnOperationType.Multiply:
                                    return new RpnNumericValue(((decimal)a.ulngValue * b.lngValue));
                                case RpnOperationType.Divide:
                                    return new RpnNumericValue(((decimal)a.ulngValue / b.lngValue));
                                case RpnOperationType.Mod:
                                    return new RpnNumericValue(((decimal)a.ulngValue % b.lngValue));

                            }
                            break;
                        case DBTypes.Ulong:
                            switch (op)
                            {
                                case RpnOperationType.Add:
                                    return new RpnNumericValue((a.ulngValue + b.ulngValue));
                                case RpnOperationType.Subtract:
                                    // ulong Subtract wraps below zero under unchecked arithmetic, so 1
                                    // - 2 gives 18446744073709551615.
                                    return new RpnNumericValue((a.ulngValue - b.ulngValue));
                                case RpnOperationType.Multiply:
                                    return new RpnNumericValue((a.ulngValue * b.ulngValue));
                                case RpnOperationType.Divide:
                                    // Integer division truncates, so 7 / 2 gives 3 with a Ulong
                                    // tag, unlike long with long, which gives 3.5. A zero divisor
                                    // throws DivideByZeroException.
                                    return new RpnNumericValue((a.ulngValue / b.ulngValue));

                                case RpnOperationType.Mod:
                                    return new RpnNumericValue((a.ulngValue % b.ulngValue));

                            }
                            break;
                        case DBTypes.Decimal:
                            switch (op)
                            {
                                case RpnOperationType.Add:
                                    return new RpnNumericValue((a.ulngValue + b.decValue));
                                case RpnOperationType.Subtract:
                                    return new RpnNumericValue((a.ulngValue - b.decValue));
                                case RpnOperationType.Multiply:
                                    return new RpnNumericValue((a.ulngValue * b.decValue));
                                case RpnOperationType.Divide:
                                    // Only this Divide converts the decimal to double. The other
                                    // operations in this branch stay in decimal.
                                    return new RpnNumericValue((a.ulngValue / decimal.ToDouble(b.decValue)));
                                case RpnOperationType.Mod:
                                    return new RpnNumericValue((a.ulngValue % b.decValue));

                            }
                            break;
                    }
                    break;
                
                case DBTypes.Decimal:
                    switch (b.type){
                        case DBTypes.Double:
                            switch (op)
                            {
                                case RpnOperationType.Add:
                                    // The decimal is converted to double before the operation, so
                                    // a decimal mixed with a double always gives a Double result.
                                    return new RpnNumericValue((decimal.ToDouble(a.decValue) + b.dblValue));
                                case RpnOperationType.Subtract:
                                    return new RpnNumericValue((decimal.ToDouble(a.decValue) - b.dblValue));
                                case RpnOperationType.Multiply:
                                    return new RpnNumericValue((decimal.ToDouble(a.decValue) * b.dblValue));
                                case RpnOperationType.Divide:
                                    return new RpnNumericValue((decimal.ToDouble(a.decValue) / b.dblValue));
                                case RpnOperationType.Mod:
                                    return new RpnNumericValue((decimal.ToDouble(a.decValue) % b.dblValue));

                            }
                            break;
                        case DBTypes.Long:
                            switch (op){
                                case RpnOperationType.Add:
                                    return new RpnNumericValue((a.decValue + b.lngValue));
                                case RpnOperationType.Subtract:
                                    return new RpnNumericValue((a.decValue - b.lngValue));
                                case RpnOperationType.Multiply:
                                    return new RpnNumericValue((a.decValue * b.lngValue));
                                case RpnOperationType.Divide:
                                    return new RpnNumericValue((a.decValue / b.lngValue));
                                case RpnOperationType.Mod:
                                    return new RpnNumericValue((a.decValue % b.lngValue));

                            }
                            break;
                        case DBTypes.Ulong:
                            switch (op)
                            {
                                case RpnOperationType.Add:
                                    return new RpnNumericValue((a.decValue + b.ulngValue));
                                case RpnOperationType.Subtract:
                                    return new RpnNumericValue((a.decValue - b.ulngValue));
                                case RpnOperationType.Multiply:
                                    return new RpnNumericValue((a.decValue * b.ulngValue));
                                case RpnOperationType.Divide:
                                    return new RpnNumericValue((a.decValue / b.ulngValue));

                                case RpnOperationType.Mod:
                                    return new RpnNumericValue((a.decValue % b.ulngValue));

                            }
                            break;
                        case DBTypes.Decimal:
                            switch (op)
                            {
                                case RpnOperationType.Add:
                                    return new RpnNumericValue((a.decValue + b.decValue));
                                case RpnOperationType.Subtract:
                                    return new RpnNumericValue((a.decValue - b.decValue));
                                case RpnOperationType.Multiply:
                                    return new RpnNumericValue((a.decValue * b.decValue));
                                case RpnOperationType.Divide:
                                    // Decimal division rounds to decimal precision, so 1m / 3m
                                    // gives 0.3333333333333333333333333333m.
                                    return new RpnNumericValue((a.decValue / b.decValue));

                                case RpnOperationType.Mod:
                                    return new RpnNumericValue((a.decValue % b.decValue));

                            }
                            break;
                    }
                    break;
            }
            
            // Reached for any kind or operator pair that is not handled above.
            throw new ZentarixInternalException(Zentarix.LogicalTable.Text.OperationError);
        }

        /// <summary>
        /// Explicit casts. A decimal out of long range throws OverflowException and is otherwise
        /// truncated toward zero. An out-of-range double or NaN gives an unspecified value in an
        /// unchecked context, and ulong.MaxValue wraps to -1.
        /// </summary>
        public long ToLong()
        {
            switch (type){
                case DBTypes.Decimal:
                    return (long)decValue;
                case DBTypes.Double:
                    return (long)dblValue;
                case DBTypes.Long:
                    return lngValue;
                case DBTypes.Ulong:
                    return (long)ulngValue;
            }
            // A tag outside the four kinds returns long.MaxValue instead of throwing.
            return long.MaxValue;
        }
        /// <summary>
        /// Long and ulong widen implicitly and can lose precision above 2^53. A tag outside the
        /// four kinds returns double.MaxValue.
        /// </summary>
        public double ToDouble()
        {
            switch (type)
            {
                case DBTypes.Decimal:
                    return (double)decValue;
                case DBTypes.Double:
                    return dblValue;
                case DBTypes.Long:
                    return lngValue;
                case DBTypes.Ulong:
                    return ulngValue;
            }
            return double.MaxValue;
        }
        /// <summary>
        /// Negative numbers wrap under unchecked conversion: long -1 gives 18446744073709551615. A
        /// negative decimal throws OverflowException.
        /// </summary>
        public ulong ToUlong()
        {
            switch (type)
            {
                case DBTypes.Decimal:
                    return (ulong)decValue;
                case DBTypes.Double:
                    return (ulong)dblValue;
                case DBTypes.Long:
                    return (ulong)lngValue;
                case DBTypes.Ulong:
                    return ulngValue;
            }
            // A tag outside the four kinds returns ulong.MaxValue.
            return ulong.MaxValue;
        }
        public decimal ToDecimal()
        {
            switch (type)
            {
                case DBTypes.Decimal:
                    return decValue;
                case DBTypes.Double:
                    // Throws OverflowException for NaN, Infinity or a double too large for
                    // decimal.
                    return (decimal)dblValue;
                case DBTypes.Long:
                    return (decimal)lngValue;
                case DBTypes.Ulong:
                    return ulngValue;
            }
            // A tag outside the four kinds returns Decimal.MaxValue.
            return Decimal.MaxValue;
        }

        /// <summary>
        /// Narrows to int. A tag outside the four kinds returns 0.
        /// </summary>
        public int ToInt()
        {
            switch (type)
            {
                case DBTypes.Decimal:
                    // Truncates toward zero, so 2.9m gives 2. A decimal beyond int range throws
                    // OverflowException.
                    return (int)decValue;
                case DBTypes.Double:
                    return (int)dblValue;
                case DBTypes.Long:
                    // Keeps only the low 32 bits under unchecked conversion: 4294967297 gives 1.
                    return (int)lngValue;
                case DBTypes.Ulong:
                    return (int)ulngValue;
            }
            return 0;
        }
    }

    /// <summary>
    /// Reference to an object by uid. It only supports equality, and ordering always throws.
    /// </summary>
    internal class RpnObjectValue : RpnValueItem{

        /// <summary>
        /// -1 is what the parameterless constructor leaves.
        /// </summary>
        public long uid = -1L;

        public RpnObjectValue(){
            ItemSubType = RpnItemTypes.ObjectValue;
        }

        public RpnObjectValue(long uid): this()
        {
            this.uid = uid;
        }

        
        /// <summary>
        /// Objects have no ordering, so this throws for every argument.
        /// </summary>
        public override int CompareTo(RpnValueItem other)
        {
            throw new ZentarixInternalException(Zentarix.LogicalTable.Text.UncomparableTypes);
        }

        /// <summary>
        /// Shared null value with uid 0. Because its subtype is NullValue, setting IsArray to true
        /// on it throws.
        /// </summary>
        public static RpnObjectValue nullVal = new RpnObjectValue { ItemSubType = RpnItemTypes.NullValue, uid = 0L };

        /// <summary>
        /// Null and object values are both RpnObjectValue, so they compare by uid alone: an object
        /// whose uid is 0 equals nullVal. For any other subtype the &amp;&amp; stops before the
        /// cast and the result is false.
        /// </summary>
        public override bool EqualsTo(RpnValueItem other){
            return ( other.ItemSubType == RpnItemTypes.ObjectValue ||
                    other.ItemSubType == RpnItemTypes.NullValue ) 
                    && uid == ((RpnObjectValue)other).uid;
        }

        public override RpnItem Clone()
        {
            // The shared null instance is returned instead of copied, so a change made through the
            // returned item changes nullVal itself.
            if (ItemSubType == RpnItemTypes.NullValue)
                return this;
            return new RpnObjectValue(uid) {
                ParamName = ParamName, 
                IsConstant = IsConstant, 
                IsArray = IsArray
            };
        }
    }

    /// <summary>
    /// Text literal or named parameter. Value may be null when the parameterless constructor is
    /// used and nothing is assigned afterwards.
    /// </summary>
    internal sealed class RpnStringValue : RpnValueItem{
        string value;

        public RpnStringValue(string value){
            Value = value;
            ItemSubType = RpnItemTypes.StringValue;
        }

        public RpnStringValue(){
            ItemSubType = RpnItemTypes.StringValue;
        }

        public string Value { get { return value; } set { this.value = value; } }

        public override string ToString(){
            if (IsConstant)
                return Value;
            return ParamName;
        }

        /// <summary>
        /// A null or object argument throws. A string compares text with string.CompareTo, which
        /// uses the current culture, and a kind that is not handled returns 1, placing this string
        /// after it.
        /// </summary>
        public override int CompareTo(RpnValueItem other){
            if (other.ItemSubType == RpnItemTypes.NullValue)
                throw new ZentarixInternalException(Zentarix.LogicalTable.Text.UncomparableTypes);
            switch (other.ItemSubType){
                case RpnItemTypes.NumericValue:
                case RpnItemTypes.BoolValue:
                    // Numbers are compared as text, so "10" sorts before 9. A non-constant numeric
                    // argument prints its ParamName, so the comparison is made against the name. A
                    // null Value throws NullReferenceException.
                    return Value.CompareTo(other.ToString());
                case RpnItemTypes.StringValue:
                    return Value.CompareTo(((RpnStringValue)other).Value);
                case RpnItemTypes.DateTimeValue:
                    // Hands the comparison to the date item and negates its answer so the sign
                    // still reads from this string's side.
                    return -other.CompareTo(this);
                case RpnItemTypes.ObjectValue:
                    throw new ZentarixInternalException(Zentarix.LogicalTable.Text.UncomparableTypes);
            }
            return 1;
        }

        /// <summary>
        /// Equality is ordinal text equality against the other item's ToString, so "5" equals long
        /// 5 but "5.0" does not equal double 5, which prints "5".
        /// </summary>
        public override bool EqualsTo(RpnValueItem obj){

            switch (obj.ItemSubType){
                case RpnItemTypes.NullValue:
                    // Only a string whose Value is null counts as equal to the null value.
                    return value == null;
                case RpnItemTypes.NumericValue:
                case RpnItemTypes.StringValue:
                case RpnItemTypes.BoolValue:
                case RpnItemTypes.DateTimeValue:
                    // Throws NullReferenceException when this Value is null.
                    return value.Equals(obj.ToString());
                case RpnItemTypes.ObjectValue:
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Strings are immutable, so sharing the reference is enough. ParamName is set before
        /// IsConstant for the same reason as in the numeric Clone.
        /// </summary>
        public override RpnItem Clone()
        {
            return new RpnStringValue(value) {
                ParamName = ParamName, 
                IsConstant = IsConstant, 
                IsArray = IsArray
            };
        }
    }

}
