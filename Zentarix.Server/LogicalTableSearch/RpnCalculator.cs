/*
 * Evaluates a reverse Polish expression against one row's raw field bytes and yields a boolean
 * outcome, plus the final stack value for non-boolean results. Calculate walks the items and
 * pushes constants, field values decoded by Binary2Rpn, and the current element of array
 * parameters onto one stack. Each operation goes through PerformOperation to the math, string,
 * logic, date/time or array handler, chosen by where its code falls in the operation enum. Array
 * parameters are tracked in a dictionary keyed by the item that was pushed for them, and handlers
 * use it to enumerate, reset or collapse those arrays. Collapsing with CheckDefaultArray and some
 * In and Contains paths change the parameter's searcher mode or the operation's Params, so that
 * state carries over between operations. Null travels as the shared RpnObjectValue.nullVal, and a
 * handler returning false is treated as an arithmetic failure.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using Zentarix.Common;
using Zentarix.Client;
using Zentarix.LogicalTable;
using Text = Zentarix.LogicalTable.Text;

namespace LogicalTableSearch
{
	/// <summary>
	/// Static class to calcualate values of RPN-expressions
	/// </summary>
	internal static class RpnCalculator
	{
		/// <summary>
		/// Decodes a numeric field of the given type at offset and widens it into one of four
		/// outputs, returning the type of the slot that holds the value. Int, Uint, Short, Ushort,
		/// Byte and Sbyte all go into lngVal and report Long. Float goes into dblVal and reports
		/// Double. Long, Ulong, Double and Decimal keep their own slot. For example, a Ushort of
		/// 65535 sets lngVal to 65535 and returns Long, while the other three slots stay 0.
		/// </summary>
		public static DBTypes CastToValueType(DBTypes typeCode, byte[] rawdata, int offset,
			out double dblVal, out long lngVal, out ulong ulngVal, out decimal decVal)
		{
			// All four outputs are cleared first, so the slots the switch does not set read as
			// zero.
			dblVal = 0;
			lngVal = 0;
			ulngVal = 0;
			decVal = 0;

			switch (typeCode)
			{
				case DBTypes.Long :
					lngVal = Utils.CastToLong(rawdata, offset);
					return DBTypes.Long;
				case DBTypes.Ulong :
					ulngVal = Utils.CastToUlong(rawdata, offset);
					return DBTypes.Ulong;
				case DBTypes.Double :
					dblVal = Utils.CastToDouble(rawdata, offset);
					return DBTypes.Double;
				case DBTypes.Int :
					lngVal = Utils.CastToInt(rawdata, offset);
					return DBTypes.Long;
				case DBTypes.Uint :
					lngVal = Utils.CastToUint(rawdata, offset);
					return DBTypes.Long;
				case DBTypes.Float :
					dblVal =  Utils.CastToFloat(rawdata, offset);
					return DBTypes.Double;
				case DBTypes.Short :
					lngVal = Utils.CastToShort(rawdata, offset);
					return DBTypes.Long;
				case DBTypes.Ushort :
					lngVal = Utils.CastToUshort(rawdata, offset);
					return DBTypes.Long;
				case DBTypes.Decimal :
					decVal = Utils.CastToDecimal(rawdata, offset);
					return DBTypes.Decimal;
				case DBTypes.Byte :
					lngVal = Utils.CastToByte(rawdata, offset);
					return DBTypes.Long;
				case DBTypes.Sbyte :
					lngVal = Utils.CastToSbyte(rawdata, offset);
					return DBTypes.Long;
				// Non-numeric codes such as Bool, String or DateTime are not handled here and
				// throw an internal exception.
				default:
					throw new ZentarixInternalException();
			}
		}

		/// <summary>
		/// Same decoding as the overload above, but the value is wrapped in an RpnNumericValue. The
		/// constructor overload is chosen by the static return type of each Utils cast, so the kind
		/// of the resulting value follows that constructor.
		/// </summary>
		public static RpnNumericValue CastToValueType(DBTypes typeCode, byte[] rawdata, int offset)
		{
			switch (typeCode)
			{
				case DBTypes.Long:
					return new Zentarix.Common.RpnNumericValue(Utils.CastToLong(rawdata, offset));
				case DBTypes.Ulong:
					return new Zentarix.Common.RpnNumericValue(Utils.CastToUlong(rawdata, offset));
				case DBTypes.Double :
					return new RpnNumericValue(Utils.CastToDouble(rawdata, offset));
				case DBTypes.Int :
					return new RpnNumericValue(Utils.CastToInt(rawdata, offset));
				case DBTypes.Uint :
					return new RpnNumericValue(Utils.CastToUint(rawdata, offset));
				case DBTypes.Float :
					return new RpnNumericValue(Utils.CastToFloat(rawdata, offset));
				case DBTypes.Short :
					return new RpnNumericValue(Utils.CastToShort(rawdata, offset));
				case DBTypes.Ushort :
					return new RpnNumericValue(Utils.CastToUshort(rawdata, offset));
				case DBTypes.Decimal :
					return new RpnNumericValue(Utils.CastToDecimal(rawdata, offset));
				case DBTypes.Byte :
					return new RpnNumericValue(Utils.CastToByte(rawdata, offset));
				case DBTypes.Sbyte :
					return new RpnNumericValue(Utils.CastToSbyte(rawdata, offset));
				default:
					throw new ZentarixInternalException();
			}
		}

		/// <summary>
		/// Converts binary value to RPN-value object
		/// </summary>
		internal static RpnValueItem Binary2Rpn(RawField rawField, RpnParameter parameter)
		{
			// A negative offset marks a field with no stored value, and it becomes the shared null
			// item.
			if(rawField.Offset<0)
				return RpnObjectValue.nullVal;

			DBTypes type;
			// Type codes above Object are read as object references, that is, an 8-byte long at
			// the offset. Smaller codes map directly onto the enum.
			if (parameter.FieldInfo.FieldType > (long)DBTypes.Object)
			{
				type = DBTypes.Object;
			}
			else
				type = (DBTypes)parameter.FieldInfo.FieldType;

			switch (type)
			{
				case DBTypes.Bool :
					return new RpnBoolValue(Converter.BoolConvertor(rawField));
				case DBTypes.String :
                    string stringValue = Converter.StringConvertor(rawField);
                    // A null string from the converter is reported as the null item rather than as
                    // a string value, so Exists and the null checks in the handlers see it as
                    // null.
                    if (stringValue == null) return RpnObjectValue.nullVal;
					return new RpnStringValue(stringValue);
                case DBTypes.Guid:
                    // A Guid surfaces as its string form, so it compares and concatenates like a
                    // string operand.
                    return new RpnStringValue(Utils.CastToGuid(rawField.Content, rawField.Offset).ToString());
				case DBTypes.DateTime :
					return new RpnDateTimeValue(Converter.DateTimeConverter(rawField));
				case DBTypes.Object :
					return new RpnObjectValue(Utils.CastToLong(rawField.Content, rawField.Offset));
				default :
					RpnNumericValue numericValue = CastToValueType(type, rawField.Content, rawField.Offset);
					// A Long value of zero is reported as null when any of bits 40 to 62 of the
					// field's type code are set. Any other zero stays a number.
					if (numericValue.type==DBTypes.Long && numericValue.ToLong()==0)
					{
						if ((parameter.FieldInfo.FieldType & 0x7FFFFF0000000000L) != 0)
							return RpnObjectValue.nullVal;
					}
					return numericValue;


			}
		}

		/// <summary>
		/// Calculates expression with regards to specified parameter values
		/// </summary>
		public static DBTypes Calculate(RpnItem[] expr, Dictionary<FieldMetatable, RawField> paramValues,
			List<RpnValueItem> cacheValues, long typeMask, out bool boolRes, out RpnValueItem rpnResult, bool throwOnArithmeticsExceptions)
		{
			// The evaluation stack. Values are pushed in source order, so for a binary operator
			// the right operand is on top and the left operand is below it.
			Stack<RpnValueItem> calc = new Stack<RpnValueItem>(50);
			List<long> appendTypeMasks = new List<long>();
			// Maps the item pushed for each array parameter to that parameter. Handlers look
			// arrays up by the popped item itself, so an array item must reach them unchanged. The
			// map is built afresh on each call.
			Dictionary<RpnValueItem, EnumerableParameter> arrays = new Dictionary<RpnValueItem, EnumerableParameter>();

			int index = 0;
			// Starts as null, so an early return after an arithmetic failure leaves the caller a
			// null result.
			rpnResult = RpnObjectValue.nullVal;

			boolRes = false;
			// Holds the culture of the most recently pushed parameter that declares one, until the
			// next operation uses it.
			CultureInfo fieldCulture = null;

			foreach(RpnItem item in expr)
			{
				++index;
				switch(item.ItemType)
				{
					// Function-call markers do no work here. The matching operation item that
					// follows carries the computation.
					case RpnItemTypes.FunctionCall :
						continue;
					case RpnItemTypes.Value :
						calc.Push((RpnValueItem)item);
						continue;
					case RpnItemTypes.Parameter:
						RpnParameter par = (RpnParameter)item;
						// A parameter named "null", in any letter case, is the null literal and is
						// not looked up as a field.
						if (par.Name.Equals("null", StringComparison.InvariantCultureIgnoreCase))
						{
							calc.Push(RpnObjectValue.nullVal);
							continue;
						}
						else if (par.FieldInfo.Culture != null && par.FieldInfo.Culture != String.Empty)
							fieldCulture = new CultureInfo(par.FieldInfo.Culture);
						// Array-searching parameters and constant arrays push their current
						// element and are registered in arrays under that element, which requires
						// them to be EnumerableParameter instances.
						if (par.ArraySearcherMethod != ArraySearcher.NoneArray ||
							par.ParamType == ParamTypeEnum.ConstantArray)
						{
							EnumerableParameter param = (EnumerableParameter) par;
							calc.Push(param.Current);
							arrays[param.Current] = param;
						}
						else
						{
							FieldMetatable fld = par.FieldInfo;
							// Every plain field in the expression must be present in the row's
							// values. If one is missing, the exception names the parameter.
							if (!paramValues.ContainsKey(fld))
								throw new ZentarixException(String.Format(Text.TableDoesnTContainField0, par.Name));
							calc.Push(Binary2Rpn(paramValues[fld], par));
						}
						if(par.ParamType == ParamTypeEnum.ConstantArray)
							continue;

						if ((int)par.FieldInfo.FieldType > (int)DBTypes.Object)
						{
							appendTypeMasks.Add(par.FieldInfo.FieldType);
						}

						if (par.FieldInfo.FieldOrder == 0)
							appendTypeMasks.Add(par.FieldInfo.Parent.Mask);
						continue;
					case RpnItemTypes.Operation :
						RpnOperation operation = (RpnOperation)item;
						// The thread culture is swapped for the operation and put back after it
						// returns, whether it succeeded or not. An operation's own culture wins
						// over the culture of the preceding field.
						CultureInfo threadCulture = Thread.CurrentThread.CurrentCulture;
						if(operation.Culture!=null)
							Thread.CurrentThread.CurrentCulture = operation.Culture;
						else if(fieldCulture!=null)
							Thread.CurrentThread.CurrentCulture = fieldCulture;
						// Cleared so that a field's culture applies only to the first operation
						// after it.
						fieldCulture = null;
						// False means an arithmetic failure. If throwOnArithmeticsExceptions is
						// set it becomes an exception. Otherwise the whole expression immediately
						// evaluates to false, and rpnResult stays null.
						if (!PerformOperation(calc, operation, paramValues, arrays, throwOnArithmeticsExceptions))
						{
							Thread.CurrentThread.CurrentCulture = threadCulture;
							if(throwOnArithmeticsExceptions)
								throw new ZentarixException(String.Format("Arithmetic exception occurs during calculation of '{0}' operation", item));
							else
							{
								boolRes = false;
								return DBTypes.Bool;
							}
						}
						Thread.CurrentThread.CurrentCulture = threadCulture;
						continue;
				}
			}

			// A well-formed expression leaves exactly one item. Extra items raise
			// MalformedExpression. An empty stack makes Pop throw InvalidOperationException.
			rpnResult = calc.Pop();
			if (calc.Count != 0)
				throw new QueryException(QueryExceptionCode.MalformedExpression, Text.ExpressionWasNotCorrect);
			// Only a boolean result sets boolRes. Numeric, string or date results leave it false
			// and reach the caller only through rpnResult.
			if (rpnResult.ItemSubType == RpnItemTypes.BoolValue) boolRes = ((RpnBoolValue)rpnResult).Value;

			// Every path that returns a value returns Bool. The actual value comes back through
			// the out parameters.
			return DBTypes.Bool;
		}

		/// <summary>
		/// Operations that still run when an operand is null. For any other operation,
		/// LogicOperation answers false as soon as a null operand is seen.
		/// </summary>
		static readonly RpnOperationType[] nullableOperations = 
			new RpnOperationType[]
			{RpnOperationType.Equals, RpnOperationType.NotEquals, RpnOperationType.NotIn, RpnOperationType.In, 
				RpnOperationType.Exists, RpnOperationType.NotExists, RpnOperationType.GreaterEquals,
				RpnOperationType.LessEquals, RpnOperationType.Contains};

		/// <summary>
		/// Executes an operation on top element of calc stack
		/// </summary>
		private static bool PerformOperation(Stack<RpnValueItem> values, RpnOperation operation, Dictionary<FieldMetatable, RawField> paramValues,
			Dictionary<RpnValueItem, EnumerableParameter>  arrays, bool throwOnArithmeticsExceptions)
		{
			try
			{
				// Dispatch relies on the order of the operation enum. Codes up to Arcctn are math,
				// up to Trim are string, up to Xor are logic, up to SubTime are date/time, and up
				// to ArrayEquals are array operations. Reordering the enum would send operations
				// to the wrong handler. Codes past ArrayEquals return false, which is the same as
				// an arithmetic failure.
				if (operation.OperationType <= RpnOperationType.Arcctn)
					return MathOperation(values, operation, throwOnArithmeticsExceptions, arrays);
				else if(operation.OperationType <= RpnOperationType.Trim)
					return StringOperation(values, operation, arrays);
                else if (operation.OperationType <= RpnOperationType.Xor)
					return LogicOperation(values, operation, paramValues, arrays);
                else if (operation.OperationType <= RpnOperationType.SubTime)
					return DateTimeOperation(values, operation, arrays);
                else if (operation.OperationType <= RpnOperationType.ArrayEquals)
					return ArrayOperation(values, operation, paramValues, arrays);
				else
					return false;
			}
			catch (ArithmeticException)
			{
			    // ArithmeticException, which covers integral or decimal division by zero and
			    // checked overflow, becomes a false return. Calculate then throws or yields false,
			    // depending on its flag.
			    return false;
			}
			catch (ZentarixException)
			{
				// ZentarixException and its subclasses pass through unchanged.
				throw;
			}
			catch (Exception)
			{
				// Any other exception is rewrapped as a malformed-expression query error. Examples
				// are an invalid cast from a mistyped operand and a Pop on an empty stack.
				throw new QueryException(QueryExceptionCode.MalformedExpression, string.Format(Text.SyntaxOf0IsCorrupted, operation));
			}
		}


		/// <summary>
		/// Executes an arithmetical operation
		/// </summary>
		private static bool MathOperation(Stack<RpnValueItem> values, RpnOperation operation, bool throwOnArithmeticsExceptions,
			Dictionary<RpnValueItem, EnumerableParameter> arrays)
		{
			// The top of the stack is the right operand, or the only operand of a unary function.
			RpnValueItem res = values.Pop();

			RpnValueItem left = null;


			// Because && binds tighter than ||, a left operand is popped when the operation takes
			// more than one argument, or when it is neither a function nor a unary operator.
			if (SQLParser.FunctionToken.FunctionArgNums(operation.OperationType) > 1 ||
				SQLParser.OperationToken.GetOperatorType(operation.OperationType) != SQLParser.OperatorType.Functions &&
				SQLParser.OperationToken.GetOperatorType(operation.OperationType) != SQLParser.OperatorType.Unary)
			{
				left = values.Pop();
				// A left operand that is an array in Default mode is reduced to its first element.
				left = CheckDefaultArray(arrays, left);
				// A null left operand beside a non-string, non-date right operand is pushed back
				// as the result, so null + 5 evaluates to null. Beside a string or date,
				// evaluation goes on to the operation.
				if (left.EqualsTo(RpnObjectValue.nullVal) &&
					res.ItemSubType != RpnItemTypes.StringValue && res.ItemSubType != RpnItemTypes.DateTimeValue)
				{
					values.Push(left);
					return true;
				}
			}
			// The right operand is reduced in the same way. A null right operand makes null the
			// result.
			res = CheckDefaultArray(arrays, res);
			if (res.EqualsTo(RpnObjectValue.nullVal) && res.ItemSubType != RpnItemTypes.StringValue && res.ItemSubType != RpnItemTypes.DateTimeValue)
			{
				values.Push(res);
				return true;
			}

			RpnItemTypes type;
			RpnNumericValue lnvRes;
			double d;
			RpnNumericValue lnvLeft;
			int shift;

			switch (operation.OperationType)
			{
                case RpnOperationType.Add :
                    // Converter.CutOutTypes brings both operands to one common kind, reported in
                    // type. If it fails, the operand kinds cannot be added.
                    if (Converter.CutOutTypes(ref left, ref res, out type))
                    {
                        switch (type)
                        {
                            case RpnItemTypes.NumericValue:
                                values.Push(RpnNumericValue.ApplyOperation((RpnNumericValue)left, (RpnNumericValue)res, RpnOperationType.Add));
                                break;
                            case RpnItemTypes.BoolValue:
                                throw new QueryException(QueryExceptionCode.OperationWithWrongType, Text.UnableToUseAddOperationWithBooleanTypes); 
                            case RpnItemTypes.DateTimeValue:
                                // Dates add by summing their ticks and taking the absolute value.
                                // A sum beyond the DateTime range makes the constructor throw
                                // ArgumentOutOfRangeException, which PerformOperation reports as a
                                // malformed expression.
                                values.Push(new RpnDateTimeValue(new DateTime(Math.Abs(((RpnDateTimeValue)left).Value.Ticks + ((RpnDateTimeValue)res).Value.Ticks))));
                                break;
                            case RpnItemTypes.StringValue:
                                // Strings concatenate with the left operand first.
                                values.Push(new RpnStringValue(((RpnStringValue)left).Value +
                                    ((RpnStringValue)res).Value));
                                break;
                            default :
                                throw new QueryException(QueryExceptionCode.UnknownType, Text.UnknownType);
                        }
                        return true;
                    }
                    else 
                        throw new QueryException(QueryExceptionCode.OperationWithWrongType, "Unable to use Add operation with this types");
                case RpnOperationType.Subtract :
                    if (Converter.CutOutTypes(ref left, ref res, out type))
                    {
                        switch (type)
                        {
                            case RpnItemTypes.NumericValue:
                                values.Push(RpnNumericValue.ApplyOperation((RpnNumericValue)left, (RpnNumericValue)res, RpnOperationType.Subtract));
                                break;
                            case RpnItemTypes.BoolValue:
                                throw new QueryException(QueryExceptionCode.OperationWithWrongType, Text.UnableToUseSubOperationWithBooleanTypes);
                            case RpnItemTypes.DateTimeValue:
                                // Dates subtract to the absolute difference of their ticks, so the
                                // operand order does not matter. Operands of 10 and 30 ticks give
                                // 20 ticks either way.
                                values.Push(new RpnDateTimeValue(new DateTime(Math.Abs(((RpnDateTimeValue)left).Value.Ticks - ((RpnDateTimeValue)res).Value.Ticks))));
                                break;
                            case RpnItemTypes.StringValue:
                                throw new QueryException(QueryExceptionCode.OperationWithWrongType, Text.UnableToUseSubOperationWithStringTypes);
                            default:
                                throw new QueryException(QueryExceptionCode.UnknownType, Text.UnknownType);
                        }
                        return true;
                    }
                    throw new QueryException(QueryExceptionCode.OperationWithWrongType, Text.UnableToUseSubOperationWithThisTypes);
				case RpnOperationType.Min :
					// Min gives null if either side is null. Otherwise it keeps the smaller value
					// by CompareTo, and keeps the left operand on a tie.
					if (left.EqualsTo(RpnObjectValue.nullVal) || res.EqualsTo(RpnObjectValue.nullVal))
					{
						values.Push(RpnObjectValue.nullVal);
						return true;
					}
					else
					{
						if (left.CompareTo(res) <= 0) values.Push(left);
						else values.Push(res);
						return true;
					}
				case RpnOperationType.Max :
					// A null left operand, which the checks above let through beside a string or
					// date, gives null as in Min.
					if (left.EqualsTo(RpnObjectValue.nullVal) || left.CompareTo(res) >= 0) values.Push(left);
					else values.Push(res);
					return true;
				default:
					{
					DBTypes rightType;
                    // Every remaining operation needs a numeric right operand. Unary functions use
                    // only that operand and return inside the next switch.
                    if (!Converter.ToNumber(res, out rightType, out lnvRes))
                        throw new QueryException(QueryExceptionCode.InvalidArgumentType, Text.WrongTypeOfArgument);

					switch (operation.OperationType)
					{
						case RpnOperationType.UnaryMinus :
							values.Push(lnvRes.UnaryMinus);
							return true;
						case RpnOperationType.Sqr :
							// Squares by multiplying the value by itself through ApplyOperation,
							// so the result keeps the numeric kind that multiplication produces.
							values.Push(RpnNumericValue.ApplyOperation(lnvRes, lnvRes, RpnOperationType.Multiply));
							return true;
						case RpnOperationType.Sqrt :                            
                            values.Push(new RpnNumericValue(Math.Sqrt(lnvRes.ToDouble())));
							return true;
						case RpnOperationType.Abs :
							// A non-negative value is pushed as a clone, so the result is never
							// the same object as the popped operand.
							if (lnvRes.Sign < 0)
								values.Push(lnvRes.UnaryMinus);
							else values.Push((RpnNumericValue)lnvRes.Clone());
							return true;
						case RpnOperationType.Exp :
							values.Push(new RpnNumericValue(Math.Exp(lnvRes.ToDouble())));
							return true;
						case RpnOperationType.Log2 :
							// Logarithms of zero or negative values return false, and Calculate
							// handles that as an arithmetic failure.
							if (lnvRes.Sign <= 0) return false;
							values.Push(new RpnNumericValue(Math.Log(lnvRes.ToDouble(), 2)));
							return true;
						case RpnOperationType.Log10 :
							if (lnvRes.Sign <= 0) return false;
							values.Push(new RpnNumericValue(Math.Log10(lnvRes.ToDouble())));
							return true;
						case RpnOperationType.Ln :
							if (lnvRes.Sign <= 0) return false;
							values.Push(new RpnNumericValue(Math.Log(lnvRes.ToDouble())));
							return true;
						case RpnOperationType.Sin :
							values.Push(new RpnNumericValue(Math.Sin(lnvRes.ToDouble())));
							return true;
						case RpnOperationType.Cos :
							values.Push(new RpnNumericValue(Math.Cos(lnvRes.ToDouble())));
							return true;
						case RpnOperationType.Tan :
							values.Push(new RpnNumericValue(Math.Tan(lnvRes.ToDouble())));
							return true;
						case RpnOperationType.Ctn :
							// Ctn, Sec and Csc at poles divide by zero in double arithmetic,
							// giving infinity, not an error.
							values.Push(new RpnNumericValue(1/Math.Tan(lnvRes.ToDouble())));
							return true;
						case RpnOperationType.Arcsin :
							d = lnvRes.ToDouble();
							// Arcsin and Arccos reject inputs outside [-1, 1] with a false return,
							// instead of pushing NaN.
							if(d<-1 || d>1)
								return false;
							values.Push(new RpnNumericValue(Math.Asin(d)));
							return true;
						case RpnOperationType.Arccos :
							d = lnvRes.ToDouble();
							if(d<-1 || d>1)
								return false;
							values.Push(new RpnNumericValue(Math.Acos(d)));
							return true;
						case RpnOperationType.Arctan :
							values.Push(new RpnNumericValue(Math.Atan(lnvRes.ToDouble())));
							return true;
						case RpnOperationType.Arcctn :
							// Computed as atan(1/x) in double arithmetic. At x = 0 this is
							// atan(+infinity), giving π/2 rather than an error.
							values.Push(new RpnNumericValue(Math.Atan(1/lnvRes.ToDouble())));
							return true;
						case RpnOperationType.Sec :
							values.Push(new RpnNumericValue(1/Math.Cos(lnvRes.ToDouble())));
							return true;
						case RpnOperationType.Csc :
							values.Push(new RpnNumericValue(1/Math.Sin(lnvRes.ToDouble())));
							return true;

						case RpnOperationType.BitwiseNot :
							// Bitwise NOT is defined only for Long and Ulong values. Doubles and
							// decimals fail the step.
							if(lnvRes.type!=DBTypes.Long && lnvRes.type!=DBTypes.Ulong)
								return false;
							switch(lnvRes.type)
							{
								case DBTypes.Long :
									values.Push(new RpnNumericValue(~(long)lnvRes.Value));
									return true;
								case DBTypes.Ulong :
									values.Push(new RpnNumericValue(~(ulong)lnvRes.Value));
									return true;
							}
							return false;
					}

					DBTypes leftType;
					// Binary numeric operations convert the left operand as well. A non-numeric
					// left operand raises WrongTypeOfArgument.
					if (!Converter.ToNumber(left, out leftType, out lnvLeft))
                        throw new QueryException(QueryExceptionCode.InvalidArgumentType, Text.WrongTypeOfArgument);
					switch (operation.OperationType)
					{
						case RpnOperationType.Multiply :
							values.Push(RpnNumericValue.ApplyOperation(lnvLeft, lnvRes, RpnOperationType.Multiply));
							return true;
						case RpnOperationType.Divide :
							// A zero divisor fails the step before ApplyOperation runs. This also
							// applies to doubles, so 1.0 / 0.0 is a failure rather than infinity.
							if(lnvRes.Sign==0) return false;
							values.Push(RpnNumericValue.ApplyOperation(lnvLeft, lnvRes, RpnOperationType.Divide));
							return true;
						case RpnOperationType.Mod :
							if(lnvRes.Sign==0) return false;
							values.Push(RpnNumericValue.ApplyOperation(lnvLeft, lnvRes, RpnOperationType.Mod));
							return true;
						case RpnOperationType.BitwiseAnd :
							// Both operands must be Long or Ulong. When either side is Long, the
							// result is a long that uses ToLong of the other side. Only Ulong with
							// Ulong stays unsigned. Long 5 & Ulong 3 gives long 1.
							if( (leftType!=DBTypes.Long && leftType!=DBTypes.Ulong) || (rightType!=DBTypes.Long && rightType!=DBTypes.Ulong))
								return false;
							if(leftType==DBTypes.Long)
							{
								if(rightType==DBTypes.Long)
									values.Push(new RpnNumericValue((long)lnvLeft.Value & (long)lnvRes.Value));
								else
									values.Push(new RpnNumericValue((long)lnvLeft.Value & lnvRes.ToLong()));

							}
							else
							{
								if(rightType==DBTypes.Long)
									values.Push(new RpnNumericValue(lnvLeft.ToLong() & (long)lnvRes.Value));
								else
									values.Push(new RpnNumericValue((ulong)lnvLeft.Value & (ulong)lnvRes.Value));
							}
							return true;
						case RpnOperationType.BitwiseOr :
							if( (leftType!=DBTypes.Long && leftType!=DBTypes.Ulong) || (rightType!=DBTypes.Long && rightType!=DBTypes.Ulong))
								return false;
							if(leftType==DBTypes.Long)
							{
								if(rightType==DBTypes.Long)
									values.Push(new RpnNumericValue((long)lnvLeft.Value | (long)lnvRes.Value));
								else
									values.Push(new RpnNumericValue((long)lnvLeft.Value | lnvRes.ToLong()));

							}
							else
							{
								if(rightType==DBTypes.Long)
									values.Push(new RpnNumericValue(lnvLeft.ToLong() | (long)lnvRes.Value));
								else
									values.Push(new RpnNumericValue((ulong)lnvLeft.Value | (ulong)lnvRes.Value));
							}
							return true;
						case RpnOperationType.BitwiseXor :
							if( (leftType!=DBTypes.Long && leftType!=DBTypes.Ulong) || (rightType!=DBTypes.Long && rightType!=DBTypes.Ulong))
								return false;
							if(leftType==DBTypes.Long)
							{
								if(rightType==DBTypes.Long)
									values.Push(new RpnNumericValue((long)lnvLeft.Value ^ (long)lnvRes.Value));
								else
									values.Push(new RpnNumericValue((long)lnvLeft.Value ^ lnvRes.ToLong()));

							}
							else
							{
								if(rightType==DBTypes.Long)
									values.Push(new RpnNumericValue(lnvLeft.ToLong() ^ (long)lnvRes.Value));
								else
									values.Push(new RpnNumericValue((ulong)lnvLeft.Value ^ (ulong)lnvRes.Value));
							}
							return true;
						case RpnOperationType.BitwiseLShift :
							if( (leftType!=DBTypes.Long && leftType!=DBTypes.Ulong) || (rightType!=DBTypes.Long && rightType!=DBTypes.Ulong))
								return false;
							// The shift count comes from ToInt on the right operand. C# uses only
							// the low 6 bits of a count for long and ulong, so a shift by 65 acts
							// as a shift by 1.
							shift = lnvRes.ToInt();
							if(leftType==DBTypes.Long)
								values.Push(new RpnNumericValue(lnvLeft.ToLong() << shift));
							else
								values.Push(new RpnNumericValue(lnvLeft.ToUlong() << shift));
							return true;
						case RpnOperationType.BitwiseRShift :
							if( (leftType!=DBTypes.Long && leftType!=DBTypes.Ulong) || (rightType!=DBTypes.Long && rightType!=DBTypes.Ulong))
								return false;
							shift = lnvRes.ToInt();
							// On a long, >> is arithmetic and copies the sign bit. On a ulong it
							// fills with zeros, so the kind of the left operand decides the result
							// for negative values.
							if(leftType==DBTypes.Long)
								values.Push(new RpnNumericValue(lnvLeft.ToLong() >> shift));
							else
								values.Push(new RpnNumericValue(lnvLeft.ToUlong() >> shift));
							return true;
						case RpnOperationType.Power :
							// Power is always computed in double, whatever the kinds of the
							// operands.
							values.Push(new RpnNumericValue(Math.Pow(lnvLeft.ToDouble(), lnvRes.ToDouble())));
							return true;
						default :
							// Any other math code lands here. The exception is not a
							// ZentarixException, so PerformOperation rewraps it as a malformed
							// expression.
							throw new InvalidOperationException(Text.RequestedOperationIsNotSupported);
					}
					}
			}

		}

		/// <summary>
		/// Executes logical operation
		/// </summary>
		private static bool LogicOperation(Stack<RpnValueItem> values, RpnOperation operation,
			Dictionary<FieldMetatable, RawField> paramValues, Dictionary<RpnValueItem, EnumerableParameter>  arrays)
		{
			// An arg count of Int32.MaxValue is taken as 1. A negative count means an operator: 2
			// for binary, 1 for unary. In and NotIn pop one item here, their packed count, and pop
			// the rest of their operands themselves.
			int argnum = SQLParser.FunctionToken.FunctionArgNums(operation.OperationType);
			if (argnum == Int32.MaxValue) argnum = 1;
			else if (argnum < 0)
			{
				if(SQLParser.OperationToken.GetOperatorType(operation.OperationType) != SQLParser.OperatorType.Unary)
					argnum = 2;
				else
					argnum = 1;
			}
			// parameter[0] is the top of the stack. For a binary operator, parameter[1] is the
			// left operand and parameter[0] the right one.
			RpnValueItem[] parameter = new RpnValueItem[argnum];
			bool haveNull = false;
			int i;
			// Equality, in and contains must see whole arrays, so for them array elements are not
			// reduced to their first element here; equality reduces them against a single value.
			var toCheck = operation.OperationType != RpnOperationType.Contains &&
				operation.OperationType != RpnOperationType.NotIn &&
				operation.OperationType != RpnOperationType.In && 
				operation.OperationType != RpnOperationType.Equals && 
				operation.OperationType != RpnOperationType.NotEquals;

			for (i = 0; i < argnum; ++i)
			{
				parameter[i] = values.Pop();
				if(toCheck)
					parameter[i] = CheckDefaultArray(arrays, parameter[i]);
				// Compares against the shared null instance. This flag decides the early false
				// below and the null branches of Equals and NotEquals.
				if (parameter[i] == RpnObjectValue.nullVal) haveNull = true;
			}
			// With a null operand, any operation outside nullableOperations pushes false rather
			// than null. For example, x > 5 with a null x gives false.
			if (haveNull && Array.IndexOf(nullableOperations, operation.OperationType)<0)
			{
				values.Push(new RpnBoolValue(false));
				return true;
			}
			try
			{
				switch (operation.OperationType)
				{
					case RpnOperationType.StaticRegex :
						RpnStaticRegexOperation regexS = (RpnStaticRegexOperation) operation;
						// The pattern is fixed in the operation, and the string form of the top
						// item is tested against it.
						values.Push(new RpnBoolValue(regexS.isMatch(Converter.ToString(parameter[0]))));
						return true;
                    case RpnOperationType.DynamicRegex:
						RpnDynamicRegexOperation regexD = (RpnDynamicRegexOperation)operation;
						// The pattern is the top item and must be a string value. The subject is
						// the item below it. A null on either side fails the step.
						string pattern = ((RpnStringValue)parameter[0]).Value;
                        string value = Converter.ToString(parameter[1]);
                        if (value == null || pattern == null) return false;
						values.Push(new RpnBoolValue(regexD.isMatch(pattern, value)));
						return true;
                    case RpnOperationType.Contains:
                        RpnValueItem valueRight = parameter[1];
                        RpnValueItem valueLeft = parameter[0];
                        // A Params[0] of 1 sets checkAny. In the string case it inverts the
                        // substring result, and for an array left operand with a null right
                        // operand it is the result itself.
                        bool checkAny = operation.Params[0] == 1;
                        // When the operand below the top is a Default-mode array, the top value is
                        // searched for among its elements with Any semantics.
                        if (valueRight.IsArray)
                        {
                            var arParamRight = arrays[valueRight];
                            if (arParamRight.ArraySearcherMethod == ArraySearcher.Default) //CONTAINS without ANY
                            {
                                var valueLeftEnterabale = new RpnValueItem[] { parameter[0] };
                                var valueRightEnterabale = new RpnValueItem[] { arParamRight.Current };
                                values.Push(new RpnBoolValue(Contains(arrays, valueRightEnterabale, valueLeftEnterabale, checkAny, ArraySearcher.Any)));
                                return true;
                            }
                        }
                        else if (valueLeft.IsArray)
                        {
                            // An array on top is only valid beside a null operand. Any other
                            // pairing is reported as an error in CONTAINS.
                            if (valueRight == RpnObjectValue.nullVal)
                            {
                                values.Push(new RpnBoolValue(checkAny));
                                return true;
                            }
                            else
                                throw new ZentarixException(Text.ErrorDetectedInCONTAINSOperation);
                        }

                        // The scalar case tests whether the string form of the top item occurs
                        // inside the string form of the item below it. A null on either side gives
                        // false before checkAny is applied.
                        string operand = Converter.ToString(parameter[0]);
                        string str = Converter.ToString(parameter[1]);

                        values.Push(new RpnBoolValue(Contains(str, operand) ^ checkAny));
                        return true;
					case RpnOperationType.Almost:
						DBTypes leftType;
						RpnNumericValue rpnLeft;
						// parameter[0] selects the measure, and only 1 is accepted. parameter[1]
						// is the threshold, and parameters [2] and [3] are the two values
						// compared.
						Converter.ToNumber(parameter[0], out leftType, out rpnLeft);
						long type = rpnLeft.ToLong();
						if(type!=1)
							throw new QueryException(QueryExceptionCode.OperationWithWrongType, string.Format(Text.MeasureFunction0IsNotImplementedInCurrentVersion, type));
						RpnNumericValue nv1;
						Converter.ToNumber(parameter[1], out leftType, out nv1);
						double lnv = nv1.ToDouble();
						var s1 = parameter[2];
						var s2 = parameter[3];
						if (s1.ItemSubType == RpnItemTypes.StringValue || s2.ItemSubType == RpnItemTypes.StringValue)
						{
							
							long vd = Almost.getDistance(Converter.ToString(s2), Converter.ToString(s1));
							// The string case matches when the distance from Almost.getDistance is
							// at most the threshold truncated to a long.
							var res = vd <= (long)lnv;
							values.Push(new RpnBoolValue(res));
							if (paramValues.ContainsKey(RpnParameter.AlmostOrder.FieldInfo))
							{
								// The distance is folded into the synthetic AlmostOrder field of
								// the caller's row values. The previous value is shifted left 10
								// bits and the new distance added, so a previous 3 and a distance
								// of 2 give 3 × 1024 + 2 = 3074. Each Almost in the row therefore
								// adds to one order key.
								vd = (Utils.CastToLong(paramValues[RpnParameter.AlmostOrder.FieldInfo].Content, 0) << 10) + vd;
							}
							paramValues[RpnParameter.AlmostOrder.FieldInfo] = new RawField(Utils.CastToBytes(vd), 0, Constants.llSizeInBytes);
							return true;
						}
						else
						{
							if (!Converter.ToNumber(s2, out leftType, out nv1))
								throw new QueryException(QueryExceptionCode.InvalidArgumentType, Text.WrongArgumentType);
							var n1 = nv1.ToDouble();

							if (!Converter.ToNumber(s1, out leftType, out nv1))
								throw new QueryException(QueryExceptionCode.InvalidArgumentType, Text.WrongArgumentType);
							var n2 = nv1.ToDouble();

							// The numeric distance is s2 minus s1, truncated toward zero. 5.7 − 2
							// gives 3, and 2 − 5.7 gives −3.
							var vd = (long)(n1 - n2);
							if (paramValues.ContainsKey(RpnParameter.AlmostOrder.FieldInfo))
							{
								vd = (Utils.CastToLong(paramValues[RpnParameter.AlmostOrder.FieldInfo].Content, 0) << 10) + vd;
							}
							paramValues[RpnParameter.AlmostOrder.FieldInfo] = new RawField(Utils.CastToBytes(vd), 0, Constants.llSizeInBytes);

							values.Push(new RpnBoolValue(Almost.isMatch(n1, n2, lnv)));
							return true;
						}
					default:
						// val2 is the top item, which is the right operand of a binary operator.
						RpnValueItem val2 = parameter[0];

						switch(operation.OperationType)
						{
							case RpnOperationType.Or:
								RpnValueItem left = parameter[1];
                                bool leftB, rightB;
                                // Both sides are already on the stack, so Or, And and Xor do not
                                // short-circuit. Each side must convert to a boolean, or the step
                                // throws.
                                if (!Converter.ToBool(left, out leftB) || !Converter.ToBool(val2, out rightB))
                                    throw new QueryException(QueryExceptionCode.InvalidArgumentType, Text.WrongTypeOfArgument);
								values.Push(new RpnBoolValue(leftB || rightB));
								return true;
							case RpnOperationType.And:
								left = parameter[1];
                                if (!Converter.ToBool(left, out leftB) || !Converter.ToBool(val2, out rightB))
									 throw new QueryException(QueryExceptionCode.InvalidArgumentType, Text.WrongTypeOfArgument);
								values.Push(new RpnBoolValue(leftB && rightB));
								return true;
							case RpnOperationType.Xor:
								left = parameter[1];
								if (!Converter.ToBool(left, out leftB) || !Converter.ToBool(val2, out rightB))
									throw new QueryException(QueryExceptionCode.InvalidArgumentType, Text.WrongTypeOfArgument);
								values.Push(new RpnBoolValue(leftB ^ rightB));
								return true;
							case RpnOperationType.Between:
								// Between is pushed as tested, low, high, so high is on top. The
								// range is inclusive: 5 BETWEEN 1 AND 5 is true. Any null operand
								// fails the step.
								RpnValueItem high = val2;
								RpnValueItem low = parameter[1];
								RpnValueItem tested = parameter[2];
								if(high.EqualsTo(RpnObjectValue.nullVal) || low.EqualsTo(RpnObjectValue.nullVal) || tested.EqualsTo(RpnObjectValue.nullVal))
									return false;
								values.Push(new RpnBoolValue(tested.CompareTo(low) >= 0 && tested.CompareTo(high) <= 0));
								return true;
							case RpnOperationType.NotBetween:
								high = val2;
								low = parameter[1];
								tested = parameter[2];
								if(high.EqualsTo(RpnObjectValue.nullVal) || low.EqualsTo(RpnObjectValue.nullVal) || tested.EqualsTo(RpnObjectValue.nullVal))
									return false;
								// NotBetween is the exact complement of the inclusive range: true
								// below low or above high.
								values.Push(new RpnBoolValue(tested.CompareTo(low) < 0 || tested.CompareTo(high) > 0));
								return true;
							case RpnOperationType.NotIn:
							case RpnOperationType.In:
								bool notContains = operation.OperationType == RpnOperationType.NotIn;
								// The top item packs the operand counts. The bits above 8 give
								// len, and the low byte gives the total number of items. With
								// 0x203, len is 2, packed is 3 and expressions is 1.
								int packed = Converter.ToInt(val2);
								int len = packed >> 8;
								packed &= 255;
								int expressions = packed - len;
								// With more than one list item, the first `expressions` items
								// popped are the values searched for, and the next `len` items are
								// the list. Contains then applies the searcher mode from
								// Params[1].
								if (len > 1)
								{
									var arrval = new RpnValueItem[expressions];
									for (var j = 0; j < expressions; j++)
									{
										arrval[j] = values.Pop();
									}
									var arr = new RpnValueItem[len];
									for (var j = 0; j < len; j++)
									{
										arr[j] = values.Pop();
									}
									var sp = (ArraySearcher)operation.Params[1];
									values.Push(new RpnBoolValue(Contains(arrays, arrval, arr, notContains, sp)));
									return true;
								}
								else
								{
									// One slot of the low byte is the tested value. A low byte of
									// 4 with len 1 pops three list items and then the tested
									// value.
									packed--;

									var isNotDefaultArray = false;
									if (packed < 0)
									{
										// A low byte of zero means nothing else was pushed. In
										// gives true only when len is 0, and NotIn gives the
										// inverse.
										values.Push(new RpnBoolValue(notContains ^ (len == 0))); 
										return true;
									}
									var arr = new RpnValueItem[packed];
									for (var j = 0; j < packed; j++)
									{
										arr[j] = values.Pop();
										if (arr[j].IsArray)
											isNotDefaultArray = true;
									}

									var test = values.Pop();
									// With len 0, the list items are popped and then In yields
									// true and NotIn false.
									if (len == 0)
									{
										values.Push(new RpnBoolValue(!notContains));
										return true;
									}

									if (isNotDefaultArray || test.IsArray)
									{
										var sp = (ArraySearcher) operation.Params[1];
										// If the operation has no mode and the tested array has
										// its own mode, that mode is written into
										// operation.Params[1] and the parameter is reset to
										// Default. This changes the compiled operation, so later
										// evaluations use the mode from Params.
										if (sp == ArraySearcher.Default && test.IsArray)
										{
											var p = arrays[test];
											if(p.ArraySearcherMethod != ArraySearcher.Default)
											{
												operation.Params[1] =(int)p.ArraySearcherMethod;
												sp = p.ArraySearcherMethod;
												p.ArraySearcherMethod = ArraySearcher.Default;

											}
										
										} 
										values.Push(new RpnBoolValue(Contains(arrays, arr, new RpnValueItem[]{test}, notContains, sp)));
										return true;
									}
									else
									{

										// A plain scalar search using EqualsTo, where the first
										// match decides. 3 IN (1, 3) is true after the second
										// comparison.
										for (var j = 0; j < packed; j++)
										{
											if (test.EqualsTo(arr[j]))
											{
												values.Push(new RpnBoolValue(!notContains));
												return true;
											}

										}
										values.Push(new RpnBoolValue(notContains)); 
										return true;
									}
								}
						}
						
						switch(operation.OperationType)
						{
							case RpnOperationType.Not:
								// Not requires a boolean operand. Any other kind fails the cast
								// and is rewrapped below.
								values.Push(new RpnBoolValue(!((RpnBoolValue)val2).Value));
								return true;
							
							case RpnOperationType.Exists:
								// Exists is true for any value other than null, including false
								// and zero.
								values.Push(new RpnBoolValue(!val2.EqualsTo(RpnObjectValue.nullVal)));
								return true;
							
							case RpnOperationType.NotExists:
								values.Push(new RpnBoolValue(val2.EqualsTo(RpnObjectValue.nullVal)));
								return true;
						}
						
						RpnValueItem val1B = parameter[1];
						switch(operation.OperationType)
						{
							
							case RpnOperationType.Equals:
								// Two Default-mode arrays compare as sets, each checked against
								// the other, and both are marked as calculated. Element counts are
								// not compared.
								if (val1B.IsArray && val2.IsArray)
								{
									var paramLeft = arrays[val1B];
									var paramRight = arrays[val2];

									if (paramLeft.ArraySearcherMethod == ArraySearcher.Default && paramRight.ArraySearcherMethod == ArraySearcher.Default)
									{
										paramLeft.alreadyCalculated = true;
										paramRight.alreadyCalculated = true;
										values.Push(new RpnBoolValue(ArrayEquals(paramLeft, paramRight) && ArrayEquals(paramRight, paramLeft)));
										return true;
									}

								}
                                if (haveNull)
                                {
                                    // If an array is involved, equality holds only if both
                                    // operands are the shared null instance. Otherwise both must
                                    // equal null by EqualsTo, so null = null is true here.
                                    if (val1B.IsArray || val2.IsArray)
                                        values.Push(new RpnBoolValue(val1B == RpnObjectValue.nullVal && val2 == RpnObjectValue.nullVal));
                                    else
                                        values.Push(new RpnBoolValue(val1B.EqualsTo(RpnObjectValue.nullVal) && val2.EqualsTo(RpnObjectValue.nullVal)));
                                    return true;
                                }
                                else
                                {
								    // Any other operand that is a Default-mode array is first
								    // reduced to a single element.
								    values.Push(new RpnBoolValue(CheckDefaultArray(arrays, val1B).EqualsTo(CheckDefaultArray(arrays, val2))));
								    return true;
                                }
							case RpnOperationType.NotEquals:
								if(val1B.IsArray && val2.IsArray)
								{
									var paramLeft = arrays[val1B];
									var paramRight = arrays[val2];

									if (paramLeft.ArraySearcherMethod == ArraySearcher.Default && paramRight.ArraySearcherMethod == ArraySearcher.Default)
									{
										paramLeft.alreadyCalculated = true;
										paramRight.alreadyCalculated = true;
										values.Push(new RpnBoolValue(!(ArrayEquals(paramLeft, paramRight) && ArrayEquals(paramRight, paramLeft))));
										return true;
									}

								}
                                if (haveNull)
                                {
                                    if (val1B.IsArray || val2.IsArray)
                                    {
                                        // The null case is the exact negation of the Equals rule
                                        // above.
                                        values.Push(new RpnBoolValue(val1B != RpnObjectValue.nullVal || val2 != RpnObjectValue.nullVal));
                                    }
                                    else
                                        values.Push(new RpnBoolValue(!val1B.EqualsTo(RpnObjectValue.nullVal) || !val2.EqualsTo(RpnObjectValue.nullVal)));
                                    return true;
                                }
                                else
                                {
								    values.Push(new RpnBoolValue(!CheckDefaultArray(arrays, val1B).EqualsTo(CheckDefaultArray(arrays, val2))));
								    return true;
                                }
							case RpnOperationType.Greater:
                                if (haveNull)
                                {
                                    return false;
                                }
                                else
                                {
								    values.Push(new RpnBoolValue((val1B.CompareTo(val2) > 0)));
								    return true;
                                }
							case RpnOperationType.GreaterEquals:
                                // Both sides null gives true, unless exactly one of them is an
                                // array item. One null side gives false.
                                if (val2.EqualsTo(RpnObjectValue.nullVal) && val1B.EqualsTo(RpnObjectValue.nullVal))
                                {
                                    values.Push(new RpnBoolValue(!(val2.IsArray ^ val1B.IsArray)));
                                    return true;
                                }
                                else if(val2.EqualsTo(RpnObjectValue.nullVal) || val1B.EqualsTo(RpnObjectValue.nullVal))
                                {
                                    values.Push(new RpnBoolValue(false));
                                    return true;
                                }
                                else if (haveNull)
                                {
                                    if (val1B.EqualsTo(RpnObjectValue.nullVal) && val2.EqualsTo(RpnObjectValue.nullVal))
                                    {
                                        values.Push(new RpnBoolValue(true));
                                        return true;
                                    }
                                    else return false;
                                }
                                else
                                {
								    values.Push(new RpnBoolValue((val1B.CompareTo(val2) >= 0)));
								    return true;
                                }
							case RpnOperationType.Less:
                                if (haveNull)
                                {
                                    return false;
                                }
                                else
                                {
    								values.Push(new RpnBoolValue((val1B.CompareTo(val2) < 0)));
		    						return true;
                                }
							case RpnOperationType.LessEquals:
                                // Same null rules as GreaterEquals.
                                if (val2.EqualsTo(RpnObjectValue.nullVal) && val1B.EqualsTo(RpnObjectValue.nullVal))
                                {
                                    values.Push(new RpnBoolValue(!(val2.IsArray ^ val1B.IsArray)));
                                    return true;
                                }
                                else if (val2.EqualsTo(RpnObjectValue.nullVal) || val1B.EqualsTo(RpnObjectValue.nullVal))
                                {
                                    values.Push(new RpnBoolValue(false));
                                    return true;
                                }
                                else if (haveNull)
                                {
                                    if (val1B.EqualsTo(RpnObjectValue.nullVal) && val2.EqualsTo(RpnObjectValue.nullVal))
                                    {
                                        values.Push(new RpnBoolValue(true));
                                        return true;
                                    }
                                    else return false;
                                }
                                else
                                {
    								values.Push(new RpnBoolValue((val1B.CompareTo(val2) <= 0)));
		    						return true;
                                }
						}

						throw new ZentarixException(Text.RequestedOperationIsNotSupported);
				}
			}
			catch (Exception ex)
			{
				// This catches every exception, so an ArithmeticException raised here reaches
				// PerformOperation as an OperationException. It is not turned into the false
				// return that math operations give.
				throw new Zentarix.Client.OperationException(operation.OperationType, string.Format(Text.Operation0CannotBeCompleted, operation), ex);
			}
		}

		/// <summary>
		/// Sets alreadyCalculated on each array parameter referenced in values. Scalars are
		/// skipped.
		/// </summary>
		private static void MarkArraysAsCalculated(RpnValueItem[] values, Dictionary<RpnValueItem, EnumerableParameter> arrays)
		{
			foreach (var rpnValueItem in values)
				if (rpnValueItem.IsArray)
					arrays[rpnValueItem].alreadyCalculated = true;
		}

		/// <summary>
		/// Concatenates the string forms of every element, with arrays expanded by ArraysEnum and
		/// no separator.
		/// </summary>
		private static string ArrayToStr(Dictionary<RpnValueItem, EnumerableParameter> arrays, RpnValueItem[] values)
		{
			var res = "";
			foreach (var value in ArraysEnum(values, arrays))
				res += value.ToString();
			return res;
		}

		/// <summary>
		/// Walks every element of valuesLeft, expanding arrays, and searches for it in valuesRight.
		/// Any and Default return !not on the first hit. All returns not on the first miss.
		/// Otherwise the result is not ^ sa, where sa is true only if every element was found. For
		/// left [1, 2] and right [2, 3], Any gives true and All gives false.
		/// </summary>
		private static bool Contains(Dictionary<RpnValueItem, EnumerableParameter> arrays, RpnValueItem[] valuesLeft,
			RpnValueItem[] valuesRight, bool not, ArraySearcher type)
		{
			bool sa = true;
			bool emptyAr = true;
			MarkArraysAsCalculated(valuesLeft, arrays);
			MarkArraysAsCalculated(valuesRight, arrays);
			foreach (var leftVal in ArraysEnum(valuesLeft, arrays))
			{
				emptyAr = false;
				if (ArraySearch(valuesRight, leftVal, arrays))
				{
					if(type == ArraySearcher.Any || type == ArraySearcher.Default)
						return !not; 
				}
				else
				{
					sa = false;
					if (type == ArraySearcher.All)
					{
						return not;
					}
				}
			}
			// An empty left side gives `not`, so In over no values is false and NotIn is true.
			if (emptyAr) return not;
			return not ^ sa;
		}

        private static bool Contains(string str, string operand)
        {
            // A null on either side gives false. string.Contains compares ordinally and is
            // case-sensitive.
            if (str == null || operand == null) return false;
            return str.Contains(operand);
        }

		/// <summary>
		/// Checks that each element of param1 is found in param2. The inner enumerator is reset
		/// only after a hit; after a miss param2 stays at its end. When all are found param1 is
		/// reset too, so the reverse direction can be checked next; the counts are not checked.
		/// </summary>
		private static bool ArrayEquals(EnumerableParameter param1, EnumerableParameter param2)
		{
			while (param1.MoveNext())
			{
				var found = false;
				while (param2.MoveNext())
				{
					if (param1.Current.EqualsTo(param2.Current))
					{
						param2.Reset();
						found = true;
						break;
					}
				}
				if (!found)
					return false;
			}
			param1.Reset();
			return true;
		}

		private static bool ArrayOperation(Stack<RpnValueItem> values, RpnOperation operation,
			Dictionary<FieldMetatable, RawField> paramValues, Dictionary<RpnValueItem, EnumerableParameter>  arrays)
		{
			// At an arg count of Int32.MaxValue no array is popped and param stays null. In that
			// case only Contains, ArrayContains and ArrayEquals, which read the stack themselves,
			// have what they need.
			int argnum = SQLParser.FunctionToken.FunctionArgNums(operation.OperationType);
			EnumerableParameter param = null;			
			if (argnum == Int32.MaxValue) argnum = 1;
			else
			{
				RpnValueItem res = values.Pop();
				// Null arrays give null and a failed step, except for Contains and ArrayContains,
				// which treat null as an empty match.
				if (res.EqualsTo(RpnObjectValue.nullVal))
				{
					switch (operation.OperationType)
					{
						case RpnOperationType.Contains:
						case RpnOperationType.ArrayContains:
							break;
						default:
							{
								values.Push(RpnObjectValue.nullVal);
								return false;
							}
					}

				}
				// Apart from the null case above, the argument must be an array item registered in
				// arrays.
				if (!res.IsArray)
				{
					throw new ZentarixException(String.Format(Text.MustGetAnArrayAsParameter, operation));
				}
				// The popped array's parameter is marked as calculated before the aggregate case
				// reads it.
				param = arrays[res];
				param.alreadyCalculated = true;
			}
			try
			{
				switch (operation.OperationType)
				{
					case RpnOperationType.Contains:
					case RpnOperationType.ArrayContains:
					{
						
							// The packed count holds len in bits 8 to 15 and the total in the low
							// byte. With 0x0103, len is 1, packed is 3 and expressions is 2. The
							// first `expressions` items popped are searched for, and the next
							// `len` items are searched in.
							var count = Converter.ToInt(values.Pop());
							// Here len sits in bits 8-15 only, unlike the In operation, which
							// takes every bit above 8.
							var len = (count >> 8) & 255;
							var packed = (count & 255);
							var expressions = packed - len;
							var arrval = new RpnValueItem[expressions];
							for (var i = 0; i < expressions; i++)
							{
								arrval[i] = values.Pop();
							}
							var arr = new RpnValueItem[len];
							for (var i = 0; i < len; i++)
							{
								arr[i] = values.Pop();
							}
							// Params[0] gives the searcher mode. A non-Default mode carried by the
							// first searched-for array replaces it.
							var sp = (ArraySearcher)operation.Params[0];
							if (arrval != null && arrval.Length > 0)
							{
								EnumerableParameter pvals = null;
								arrays.TryGetValue(arrval[0], out pvals);
								if (pvals != null && pvals.ArraySearcherMethod != ArraySearcher.NoneArray && pvals.ArraySearcherMethod != ArraySearcher.Default)
									sp = pvals.ArraySearcherMethod;
							}
							// A Params[1] of 1 negates every result in this case.
							var notContains = operation.Params[1] == 1;
							if (arr.Length == 1 && arrval.Length == 1)
							{
								// A single null container gives notContains, so CONTAINS on null
								// is false.
								if (arr[0].EqualsTo(RpnObjectValue.nullVal))
								{
									values.Push(new RpnBoolValue(notContains));
									return true;
								}
								if (!arr[0].IsArray && !arrval[0].IsArray)
								{
									if (arrval.Length == 1)
									{
										// With one scalar on each side this is a substring test of
										// the searched value inside the container string, xor
										// notContains.
										values.Push(new RpnBoolValue(notContains ^ Contains(Converter.ToString(arr[0]), Converter.ToString(arrval[0]))));
										return true;
									}
									else
										throw new ZentarixException(Text.TooManyParametersForCONTAINSOperation);
								}
							}

							values.Push(new RpnBoolValue(Contains(arrays, arr, arrval, notContains, sp)));
							return true;
					}
					case RpnOperationType.ArrayAverage:
					{
						double res = 0;
						int len = 0;
						// Averages in double. An empty array pushes null and fails the step, so
						// Calculate either throws or makes the whole expression false.
						while (param.MoveNext())
						{
							res += Converter.ToDouble(param.Current);
							len++;

						}
						if (len == 0)
						{
							values.Push(RpnObjectValue.nullVal);
							return false;
						}
						values.Push(new RpnNumericValue(res / len));
						return true;
					}
					case RpnOperationType.ArrayLen:
					{
						// Pushes the element count that GetLength reports for the array.
						values.Push(new RpnNumericValue(param.GetLength()));
						return true;
					}
					case RpnOperationType.ArrayMax:
					{
						// Starts from a clone of the first element and skips null elements. A
						// leading null is replaced by the first non-null element, so [null, 3, 7]
						// gives 7.
						if (param.MoveNext())
						{
							var max = (RpnValueItem)param.Current.Clone();
							while (param.MoveNext())
							{
								if (param.Current.ItemSubType != RpnItemTypes.NullValue && (max.ItemSubType == RpnItemTypes.NullValue || param.Current.CompareTo(max) > 0)) max = (RpnValueItem)param.Current.Clone();
							}
							max = (RpnValueItem)max.Clone();
							// The result is marked as a scalar, so later handlers do not look it
							// up in arrays.
							max.IsArray = false;
							values.Push(max);
							return true;
						}
						else
						{
							values.Push(RpnObjectValue.nullVal);
							return false;
						}
					}
					case RpnOperationType.ArrayMedian:
					{
						List<double> arval = new List<double>();
						if (param.MoveNext())
						{
							arval.Add(Converter.ToDouble(param.Current));
							while (param.MoveNext())
							{
								arval.Add(Converter.ToDouble(param.Current));

							}
							double[] ar = arval.ToArray();
							// Passes the full index range and the middle index n >> 1 to
							// Utils.GetMedian. With 4 values the index is 2, and with 5 it is also
							// 2.
							values.Push(new RpnNumericValue(Utils.GetMedian(ar, 0, ar.Length - 1, ar.Length >> 1)));
							return true;
						}
						else
						{
							values.Push(RpnObjectValue.nullVal);
							return false;
						}
					}
					case RpnOperationType.ArrayMin:
					{
						if (param.MoveNext())
						{
							var min = (RpnValueItem)param.Current.Clone();
							while (param.MoveNext())
							{
								// Mirrors ArrayMax: null elements are skipped, and a leading null
								// is replaced by the first non-null element.
								if (param.Current.ItemSubType != RpnItemTypes.NullValue && (min.ItemSubType == RpnItemTypes.NullValue || param.Current.CompareTo(min) < 0)) min = (RpnValueItem)param.Current.Clone();
							}
							min.IsArray = false;
							values.Push(min);
							return true;
						}
						else
						{
							values.Push(RpnObjectValue.nullVal);
							return false;
						}
					}
					case RpnOperationType.ArraySum:
					{
						if (param.MoveNext())
						{
							// Sums in decimal. A sum beyond the decimal range throws
							// OverflowException, which is rewrapped as OperationException below.
							var sum = Converter.ToDecimal(param.Current);
							while (param.MoveNext())
							{
								sum += Converter.ToDecimal(param.Current);
							}
							values.Push(new RpnNumericValue(sum));
							return true;
						}
						else
						{
							values.Push(RpnObjectValue.nullVal);
							return false;
						}
					}
					case RpnOperationType.ArrayEquals:
					{
						var count = Converter.ToInt(values.Pop());
						var len = (count >> 8) & 255;
						var packed = (count & 255);
						var expressions = packed - len;
						// Same count packing as Contains. A Params[1] of 1 negates the result.
						var notContains = operation.Params[1] == 1;
						if (len == 1 && expressions == 1)
						{
							var val1 = values.Pop();
							var val2 = values.Pop();
							if (!val1.IsArray && !val2.IsArray)
							{
								// Two scalars compare with EqualsTo. If either side is an array,
								// the set comparison below is used instead.
								values.Push(new RpnBoolValue(notContains ^ val1.EqualsTo(val2)));
								return true;
							}
							else
							{
								values.Push(new RpnBoolValue(notContains ^ ArrayEquals(new[] { val1 }, new[] { val2 }, arrays)));
								return true;
							}
						}

						var arr = new RpnValueItem[expressions];
						for (var j = 0; j < expressions; j++)
						{
							arr[j] = values.Pop();
						}
						var arrval = new RpnValueItem[len];
						for (var j = 0; j < len; j++)
						{
							arrval[j] = values.Pop();
						}
						// The comparison runs both ways, so it does not matter which group was
						// popped first.
						values.Push(new RpnBoolValue(notContains ^ ArrayEquals(arrval, arr, arrays)));
						return true;
					}
				}
				throw new ZentarixException(Text.RequestedOperationIsNotSupported);
			}
			catch (Exception ex)
			{
				throw new Zentarix.Client.OperationException(operation.OperationType, string.Format(Text.Operation0CannotBeCompleted, operation), ex);
			}
		}


		private static bool ArrayEquals(RpnValueItem[] leftAr, RpnValueItem[] rightAr, Dictionary<RpnValueItem, EnumerableParameter> arrays)
		{
			// Two nulls are equal, and a single null is unequal.
			if (leftAr == null || rightAr == null) return leftAr == null && rightAr == null;
			// Called only for its side effect: Default-mode arrays on each side are marked as
			// calculated and their cursors reset. The returned lengths are discarded.
			ArrayTotalLength(leftAr, arrays);
			ArrayTotalLength(rightAr, arrays);
			// Set equality by mutual containment, ignoring counts and order. [1, 1, 2] equals [1,
			// 2, 2].
			foreach (var leftValue in ArraysEnum(leftAr, arrays))
			{
				if (!ArraySearch(rightAr, leftValue, arrays))
					return false;
			}
			foreach (var rightValue in ArraysEnum(rightAr, arrays))
			{
				if (!ArraySearch(leftAr, rightValue, arrays))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Flattens a mix of scalars and arrays into one sequence. Each array is reset before it is
		/// walked, so it always starts from its first element, and an empty array adds nothing. The
		/// cursor belongs to the shared parameter, so an inner enumeration of the same parameter
		/// moves the outer one's position.
		/// </summary>
		private static IEnumerable<RpnValueItem> ArraysEnum(RpnValueItem[] arValues, Dictionary<RpnValueItem, EnumerableParameter> arrays)
		{
			for (int i = 0; i < arValues.Length; )
			{
				var currItem = arValues[i];
				EnumerableParameter cur = null;
				bool next;

				if (currItem.IsArray)
				{
					cur = arrays[currItem];
					cur.Reset();
					next = cur.MoveNext();
				}
				else
					next = true;

				while (next)
				{
					if (cur == null)
					{
						yield return currItem;
						next = false;
					}
					else
					{
						yield return cur.Current;
						next = cur.MoveNext();
					}
				}

				i++;
			}

		}

		/// <summary>
		/// Default-mode arrays count all their elements and are reset afterward. Scalars and arrays
		/// in other modes count as 1. A Default array of 3 plus one scalar gives 4.
		/// </summary>
		private static int ArrayTotalLength(RpnValueItem[] arValues, Dictionary<RpnValueItem, EnumerableParameter> arrays)
		{
			int len = 0;

			foreach (var item in arValues)
			{
				if (item.IsArray)
				{
					var oper = arrays[item];
					if (oper.ArraySearcherMethod == ArraySearcher.Default)
					{
						oper.alreadyCalculated = true;
						len += oper.GetLength();
						oper.Reset();
					}
					else
					    len++;
				}
				else len++;
			}

			return len;
		}

		/// <summary>
		/// A linear search with EqualsTo over the flattened elements, returning at the first match.
		/// </summary>
		private static bool ArraySearch(RpnValueItem[] arValues, RpnValueItem value, Dictionary<RpnValueItem, EnumerableParameter> arrays)
		{
			foreach (var item in ArraysEnum(arValues, arrays))
			{
				if (item.EqualsTo(value)) return true;
			}
			return false;
		}

		/// <summary>
		/// Performs operation both on simple types and strings
		/// </summary>
		private static bool StringOperation(Stack<RpnValueItem> values, RpnOperation operation, Dictionary<RpnValueItem, EnumerableParameter> arrays)
		{
			DBTypes aType;

			// A negative arg count means an operator: 2 for binary, 1 for unary.
			int argnum = SQLParser.FunctionToken.FunctionArgNums(operation.OperationType);
			if (argnum < 0)
			{
				if (SQLParser.OperationToken.GetOperatorType(operation.OperationType) != SQLParser.OperatorType.Unary)
					argnum = 2;
				else
					argnum = 1;
			}
			RpnValueItem[] parameter = new RpnValueItem[argnum];
			bool haveNull = false;
			for (int i = 0; i < argnum; ++i)
			{
				parameter[i] = values.Pop();
				parameter[i] = CheckDefaultArray(arrays, parameter[i]);
				if (parameter[i].EqualsTo(RpnObjectValue.nullVal)) haveNull = true;
			}
			// Unlike the logic operations, any null operand makes null the result here, not false.
			if (haveNull)
			{
				values.Push(RpnObjectValue.nullVal);
				return true;
			}
			try
			{
				switch (operation.OperationType)
				{

					case RpnOperationType.ConcatStrings :
						string val1 = ((RpnStringValue) parameter[0]).Value;
						string val2 = ((RpnStringValue) parameter[1]).Value;

						// parameter[0] is the top item, so val2 + val1 keeps the source order,
						// left then right. Both operands must be string values.
						values.Push(new RpnStringValue(val2+val1));
						return true;
					case RpnOperationType.SubString :
						RpnNumericValue len, pos;
						// The order on the stack, from the top, is length, then start position,
						// then the source value.
						Converter.ToNumber(parameter[0], out aType, out len);
						Converter.ToNumber(parameter[1], out aType, out pos);
						string val = parameter[2].ToString();
                        if (val == null)
                            return false;
						// SubString takes parameters as length, start, then string; a range past the
						// string's end throws and is reported as an operation error.
						values.Push(new RpnStringValue(val.Substring(pos.ToInt(), len.ToInt())));
						return true;
					case RpnOperationType.StringLength :
                        string val4 = ((RpnStringValue)parameter[0]).Value;
                        if (val4 == null)
                            return false;
						// Length counts UTF-16 code units, so a character outside the Basic
						// Multilingual Plane counts as 2.
						values.Push(new RpnNumericValue(val4.Length));
						return true;
					case RpnOperationType.ToLower :
                        val = ((RpnStringValue)parameter[0]).Value;
                        if (val == null)
                            return false;
                        // ToLower and ToUpper use the current thread culture, which Calculate may
                        // have set from the operation's or the field's culture.
                        values.Push(new RpnStringValue(val.ToLower()));
						return true;
					case RpnOperationType.ToUpper :
                        val = ((RpnStringValue)parameter[0]).Value;
                        if (val == null)
                            return false;
						values.Push(new RpnStringValue(val.ToUpper()));
						return true;
					case RpnOperationType.Trim :
                        val = ((RpnStringValue)parameter[0]).Value;
                        if (val == null)
                            return false;
						// String.Trim removes leading and trailing white space only.
						values.Push(new RpnStringValue(val.Trim()));
						return true;
				}
				throw new ZentarixException(Text.RequestedOperationIsNotSupported);
			}
			catch (Exception ex)
			{
				// Every failure, including a failed cast of a non-string operand, is rewrapped
				// with the operation as context.
				throw new Zentarix.Client.OperationException(operation.OperationType, string.Format(Text.Operation0CannotBeCompleted, operation), ex);
			}
		}

		/// <summary>
		/// Executes operation on date/time values
		/// </summary>
		private static bool DateTimeOperation(Stack<RpnValueItem> values, RpnOperation operation, Dictionary<RpnValueItem, EnumerableParameter> arrays)
		{
			int argnum = SQLParser.FunctionToken.FunctionArgNums(operation.OperationType);
			if (argnum < 0)
			{
				if (SQLParser.OperationToken.GetOperatorType(operation.OperationType) != SQLParser.OperatorType.Unary)
					argnum = 2;
				else
					argnum = 1;
			}
			RpnValueItem[] parameter = new RpnValueItem[argnum];
			bool haveNull = false;
			int i;

			for (i = 0; i < argnum; ++i)
			{
				parameter[i] = values.Pop();
				// Array operands are collapsed to their first element, and any null operand makes
				// null the result, as in string operations.
				parameter[i] = CheckDefaultArray(arrays, parameter[i]);
				if (parameter[i].EqualsTo(RpnObjectValue.nullVal)) haveNull = true;
			}
			if (haveNull)
			{
				values.Push(RpnObjectValue.nullVal);
				return true;
			}
			double milliseconds, seconds, minutes, hours, days, month, year;
			DateTime value;
		    switch (operation.OperationType)
			{
				case RpnOperationType.Today :
					// Uses local time from DateTime.Now, taken at the moment the expression is
					// evaluated.
					values.Push(new RpnDateTimeValue(DateTime.Now));
					return true;
				case RpnOperationType.AddDate :
					// From the top of the stack: days, months, years, then the date. Days may be
					// fractional. Months and years are truncated to whole numbers and applied in
					// that order, and AddMonths clamps to the last day of a shorter month.
					days	= Converter.ToDouble(parameter[0]);
		            month	= Converter.ToDouble(parameter[1]);
					year	= Converter.ToDouble(parameter[2]);
				    value	= Converter.ToDateTime(parameter[3]);
					value = value.AddDays(days).AddMonths((int)month).AddYears((int)year);
					values.Push(new RpnDateTimeValue(value));
					return true;
				case RpnOperationType.AddTime :
					milliseconds	= Converter.ToDouble(parameter[0]);
		            seconds	= Converter.ToDouble(parameter[1]);
					minutes	= Converter.ToDouble(parameter[2]);
		            hours	= Converter.ToDouble(parameter[3]);
					value	= Converter.ToDateTime(parameter[4]);
					// From the top: milliseconds, seconds, minutes, hours, then the date. Each
					// part is truncated to int, so 1.5 hours adds one hour.
					value = value.Add(new TimeSpan(0, (int)hours, (int)minutes, (int)seconds, (int)milliseconds));
					values.Push(new RpnDateTimeValue(value));
					return true;
				case RpnOperationType.SubDate :
					days	= Converter.ToDouble(parameter[0]);
		            month	= Converter.ToDouble(parameter[1]);
					year	= Converter.ToDouble(parameter[2]);
					value	= Converter.ToDateTime(parameter[3]);
					// Builds a date from year, month and day and subtracts it, then turns the
					// difference into a DateTime of that many ticks. A month or day of zero, or a
					// negative difference, throws ArgumentOutOfRangeException, which
					// PerformOperation reports as a malformed expression.
					value = new DateTime(value.Subtract(new DateTime((int)year, (int)month, (int)days)).Ticks);
					values.Push(new RpnDateTimeValue(value));
					return true;
				case RpnOperationType.SubTime :
					milliseconds	= Converter.ToDouble(parameter[0]);
		            seconds	= Converter.ToDouble(parameter[1]);
					minutes	= Converter.ToDouble(parameter[2]);
		            hours	= Converter.ToDouble(parameter[3]);
		            value	= Converter.ToDateTime(parameter[4]);
					// Same argument order as AddTime, with each part truncated to int before it is
					// subtracted.
					value = value.Subtract(new TimeSpan(0, (int)hours, (int)minutes, (int)seconds, (int)milliseconds));
					values.Push(new RpnDateTimeValue(value));
					return true;
			}
			// Not rewrapped here, so PerformOperation passes it through as a ZentarixException.
			throw new ZentarixException(Text.RequestedOperationIsNotSupported);
		}
		
		/// <summary>
		/// A Default-mode array collapses to its next element, which is the first one on a fresh
		/// cursor, or to null if it is empty. Its mode is switched to Any, and that change stays on
		/// the parameter. A later call with the same item therefore returns the array item
		/// unchanged. Scalars and arrays in other modes pass through as they are.
		/// </summary>
		private static RpnValueItem CheckDefaultArray(Dictionary<RpnValueItem, EnumerableParameter> arrays, RpnValueItem value)
		{
			if (value.IsArray)
			{
				var param = arrays[value];
				if (param.ArraySearcherMethod == ArraySearcher.Default)
				{
					param.ArraySearcherMethod = ArraySearcher.Any;
					if (param.MoveNext()) return param.Current;
					return RpnObjectValue.nullVal;
				}
			}
			return value;
		}
	}
}
