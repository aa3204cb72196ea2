using System;
using Zentarix.Common;
using Zentarix.Client;
namespace SQLParser
{
    internal class SqlToken
    {
        internal QueryTokenType TokenType;
        internal RpnItem Value;
    }

    /// <summary>
    /// Operator token. Function-class operation types get no RpnOperation, so Operation is null for
    /// them.
    /// </summary>
    internal sealed class OperationToken : SqlToken
    {
        internal LogicalTableSearch.RpnOperation Operation
        {
            get
            {
                return (LogicalTableSearch.RpnOperation)Value;
            }
            set
            {
                Value = value;
            }
        }
        internal OperatorType Type;
        internal int CultureNo;

        internal OperationToken(RpnOperationType operationType, int culture)
        {
            TokenType = QueryTokenType.Operation;
            CultureNo = culture;
            Type = IsOperation(operationType);
            if (Type != OperatorType.Functions)
                Operation = new LogicalTableSearch.RpnOperation(operationType);
            else
                Operation = null;
        }

        /// <summary>
        /// Maps an operation type to its precedence class. Any type not listed falls to Functions.
        /// </summary>
        public static OperatorType IsOperation(RpnOperationType operation)
        {

            switch (operation)
            {
                case RpnOperationType.Plus: // '+'
                case RpnOperationType.Minus: // '-'
                    return OperatorType.ArithmeticAdditive;
                case RpnOperationType.Multiply: // '*'
                case RpnOperationType.Divide: // '/'
                case RpnOperationType.Modulo: // '%'
                    return OperatorType.ArithmeticMultiplicative;
                case RpnOperationType.BitNot: // '~'
                case RpnOperationType.UnaryMinus: // '-'
                case RpnOperationType.UnaryPlus: // '+'
                case RpnOperationType.Not: //not
                case RpnOperationType.SpecialIs:
                case RpnOperationType.SpecialIsNull:
                case RpnOperationType.SpecialIsNotNull:
                    return OperatorType.Unary;
                // Minus2 groups with Plus and Minus as additive.
                case RpnOperationType.Minus2:
                    return OperatorType.ArithmeticAdditive;
                case RpnOperationType.Equal: // '='
                case RpnOperationType.NotEqual: // '!='
                    return OperatorType.Equality;
                case RpnOperationType.Greater: // '>'
                case RpnOperationType.Less: // '<'
                case RpnOperationType.GreaterOrEqual: // '>='
                case RpnOperationType.LessOrEqual: // '<='
                case RpnOperationType.BetweenOp:
                case RpnOperationType.NotInOp:
                case RpnOperationType.InOp:
                case RpnOperationType.PatternOp:
                case RpnOperationType.NotPatternOp:
                    return OperatorType.Relational;

                // And and BitAnd share one class, above BitOr, which is separate from the word
                // operators under Logical.
                case RpnOperationType.And: // '&&'
                case RpnOperationType.BitAnd: // '&'
                    return OperatorType.ConditionalMultiplicative;
                case RpnOperationType.BitOr: // '|'
                    return OperatorType.ConditionalAdditive;
                case RpnOperationType.ArgumentsSplitter: // ','
                    return OperatorType.Comma;
                case RpnOperationType.LogicalOr: // or
                case RpnOperationType.LogicalAnd: // and
                case RpnOperationType.LogicalNot: // not
                    return OperatorType.Logical;
                case RpnOperationType.LeftShift:
                case RpnOperationType.RightShift:
                    return OperatorType.Shift;
                default:
                    return OperatorType.Functions;
            }
        }

        /// <summary>
        /// Cast is safe only because tokens of type Operation are built as OperationToken. The
        /// check also throws if Operation is null.
        /// </summary>
        internal static bool EqualsOperation(SqlToken token, RpnOperationType type)
        {
            if (token.TokenType != QueryTokenType.Operation)
                return false;
            return ((OperationToken)token).Operation.OperationType == type;
        }
    }

    internal class ArgumentSplitter : SqlToken
    {
        internal LogicalTableSearch.RpnOperation Parent;
        internal ArgumentSplitter(LogicalTableSearch.RpnOperation parentOperation)
        {
            TokenType = QueryTokenType.ArgumentsSplitter;
            Parent = parentOperation;
        }
    }

    /// <summary>
    /// Function token. An unknown name keeps IsFunction false and FunctionType UnknownFunctionName,
    /// and leaves Function null.
    /// </summary>
    internal class FunctionToken : SqlToken
    {
        internal LogicalTableSearch.RpnOperation Function
        {
            get
            {
                return (LogicalTableSearch.RpnOperation)Value;
            }
            set
            {
                Value = value;
            }
        }
        internal RpnOperationType FunctionType;
        internal bool IsFunction;
        internal int ArgumentNums;
        internal int CultureNo;
        public FunctionToken(RpnOperationType functionType, int culture)
        {
            TokenType = QueryTokenType.Function;
            CultureNo = culture;
            Function = null;
            ArgumentNums = FunctionArgNums(functionType);
            if (ArgumentNums < 0)
            {
                FunctionType = RpnOperationType.UnknownFunctionName;
                IsFunction = false;
            }
            else
            {
                IsFunction = true;
                FunctionType = functionType;
                Function = new LogicalTableSearch.RpnOperation(functionType);
            }
        }

        /// <summary>
        /// Expected argument count. -1 marks a name that is not a function, and Int32.MaxValue
        /// marks a variadic function.
        /// </summary>
        public static int FunctionArgNums(RpnOperationType function)
        {
            switch (function)
            {
                case RpnOperationType.StringType:
                case RpnOperationType.DateType:
                case RpnOperationType.DateTimeType:
                    return 2;
                case RpnOperationType.UnaryMinus:
                case RpnOperationType.UnaryPlus:
                case RpnOperationType.GuidType:
                case RpnOperationType.IntType:
                case RpnOperationType.Int64Type:
                case RpnOperationType.DoubleType:
                case RpnOperationType.BooleanType:
                case RpnOperationType.DecimalType:
                case RpnOperationType.TrimFunction:
                case RpnOperationType.TrimLeftFunction:
                case RpnOperationType.TrimRightFunction:
                case RpnOperationType.SubStrLengthFunction:
                case RpnOperationType.UpperFunction:
                case RpnOperationType.LowerFunction:
                case RpnOperationType.ReverseFunction:
                case RpnOperationType.ArrayLengthFunction:
                case RpnOperationType.StringLengthFunction:
                case RpnOperationType.Metaphone:
                case RpnOperationType.Soundex:
                case RpnOperationType.RegexMatch:
                case RpnOperationType.RegexName:
                case RpnOperationType.RegexNumber:
                case RpnOperationType.RegexSum:
                case RpnOperationType.RegexDateTime:
                case RpnOperationType.RegexGroup:
                    return 1;
                case RpnOperationType.SubStrFunction:
                    return 3;
                case RpnOperationType.Size:
                case RpnOperationType.GuidKey:
                    return 1;
                // Comparison operators reach here as names, so they are marked as non-functions.
                case RpnOperationType.Greater:
                case RpnOperationType.Less:
                case RpnOperationType.GreaterOrEqual:
                case RpnOperationType.BetweenOp:
                    return -1;
                case RpnOperationType.Year:
                case RpnOperationType.Month:
                case RpnOperationType.Day:
                    return 1;
                case RpnOperationType.RegexReplace:
                case RpnOperationType.RegexReplace2:
                    return 3;
                case RpnOperationType.CurrentStamp:
                case RpnOperationType.DatePart:
                case RpnOperationType.DateDiff:
                    return 4;
                case RpnOperationType.DatePartS:
                case RpnOperationType.DateAdd:
                    return 5;
                case RpnOperationType.ArrayTypes:
                case RpnOperationType.Null:
                case RpnOperationType.Concat:
                case RpnOperationType.Coalesce:
                    return Int32.MaxValue;
                case RpnOperationType.Culture:
                case RpnOperationType.CultureTrue:
                    return 1;
                case RpnOperationType.Now:
                    return 0;
                case RpnOperationType.SpecialIs:
                    return 1;
                default:
                    return -1;
            }
        }
    }

    internal class FieldToken : SqlToken
    {
        internal LogicalTableSearch.RpnParameter Field
        {
            get
            {
                return (LogicalTableSearch.RpnParameter)Value;
            }
            set
            {
                Value = value;
            }
        }
        internal FieldToken(string name)
        {
            TokenType = QueryTokenType.Field;
            Field = new LogicalTableSearch.RpnParameter(name);
        }
    }

    internal class ValueToken : SqlToken
    {

        /// <summary>
        /// Constant or named parameter. Its text carries a type letter at index 1 and a numeric
        /// index from position 2 on.
        /// </summary>
        internal RpnValueItem constValue
        {
            get
            {
                return (RpnValueItem)Value;
            }
            set
            {
                Value = value;
            }
        }
        internal RpnItemTypes TypeOfValue;
        internal int index;
        internal ValueToken(string token)
        {
            TokenType = QueryTokenType.ValueOrNamedParameter;
            // A null token stands for the SQL null constant and has no parameter index.
            if (token == null)
            {
                TypeOfValue = RpnItemTypes.ObjectValue;
                Value = RpnObjectValue.nullVal;
                index = -1;
                return;
            }
            // An index that fails to parse aborts the whole query.
            if (!Utils.InternalParse(token, 2, out index))
                throw new ZentarixException();

            switch (token[1])
            {
                case 'd':
                    TypeOfValue = RpnItemTypes.NumericValue;
                    break;
                case 'b':
                    TypeOfValue = RpnItemTypes.BoolValue;
                    break;
                // 'c' and any unknown letter are both treated as strings.
                case 'c':
                default:
                    TypeOfValue = RpnItemTypes.StringValue;
                    break;
            }
        }
    }
}
