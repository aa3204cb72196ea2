/*
 * Defines the token classes an SQL expression parser works with. Each token keeps its payload in
 * the shared Value field, and each subclass exposes a typed view of it by casting Value. Every
 * constructor sets TokenType, and code such as EqualsOperation relies on it to choose the subclass
 * to cast to. OperationToken sorts an operation into a precedence class with GetOperatorType,
 * FunctionToken looks up an argument count with FunctionArgNums, FieldToken wraps a name, and
 * ValueToken reads a type letter and an index from its text.
 */
using System;
using Zentarix.Common;
using Zentarix.Client;
namespace SQLParser
{
    internal class SqlToken
    {
        /// <summary>
        /// Each subclass constructor sets this, so it must match the concrete class;
        /// EqualsOperation casts to OperationToken on the strength of this value alone.
        /// </summary>
        internal QueryTokenType TokenType;
        /// <summary>
        /// Single storage behind every typed property. A getter casts it, so a Value stored as one
        /// item type and read through another subclass's property throws InvalidCastException,
        /// while a null Value reads back as null.
        /// </summary>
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
                // Yields null for function-class operators, since the constructor stores null for
                // them.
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
            // The class is worked out first because it decides whether an RpnOperation is built.
            // For example, Add gives ArithmeticAdditive and gets an operation, while Power is not
            // listed, falls to Functions, and leaves Operation null.
            Type = GetOperatorType(operationType);
            if (Type != OperatorType.Functions)
                Operation = new LogicalTableSearch.RpnOperation(operationType);
            else
                Operation = null;
        }

        /// <summary>
        /// Maps an operation type to its precedence class. Any type not listed falls to Functions.
        /// </summary>
        public static OperatorType GetOperatorType(RpnOperationType operation)
        {

            // The same symbol can land in different classes. Subtract and UnaryMinus are both
            // written '-', yet the first is ArithmeticAdditive and the second is Unary.
            switch (operation)
            {
                case RpnOperationType.Add: // '+'
                case RpnOperationType.Subtract: // '-'
                    return OperatorType.ArithmeticAdditive;
                case RpnOperationType.Multiply: // '*'
                case RpnOperationType.Divide: // '/'
                case RpnOperationType.Mod: // '%'
                    return OperatorType.ArithmeticMultiplicative;
                case RpnOperationType.BitwiseNot: // '~'
                case RpnOperationType.UnaryMinus: // '-'
                case RpnOperationType.Not: //not
                case RpnOperationType.NotExists:
                case RpnOperationType.Exists:
                    return OperatorType.Unary;
                case RpnOperationType.Equals: // '='
                case RpnOperationType.NotEquals: // '!='
                    return OperatorType.Equality;
                case RpnOperationType.Greater: // '>'
                case RpnOperationType.Less: // '<'
                case RpnOperationType.GreaterEquals: // '>='
                case RpnOperationType.LessEquals: // '<='
                case RpnOperationType.Between:
                case RpnOperationType.NotIn:
                case RpnOperationType.In:
                case RpnOperationType.Like:
                case RpnOperationType.NotLike:
                case RpnOperationType.NotBetween:
                case RpnOperationType.Regex:
                case RpnOperationType.Contains:
                    return OperatorType.Relational;

                // BitwiseXor and BitwiseAnd share one class, above BitwiseOr, which is separate
                // from the word operators under Logical.
                case RpnOperationType.BitwiseXor: // '~~', '^^'
                case RpnOperationType.BitwiseAnd: // '&'
                    return OperatorType.ConditionalMultiplicative;
                case RpnOperationType.BitwiseOr: // '|'
                    return OperatorType.ConditionalAdditive;
                // Comma has a class of its own, so argument lists are kept apart from every other
                // operator class.
                case RpnOperationType.Comma: // ','
                    return OperatorType.Comma;
                case RpnOperationType.Or: // or
                case RpnOperationType.And: // and
                case RpnOperationType.Xor: // xor
                    return OperatorType.Logical;
                case RpnOperationType.BitwiseLShift:
                case RpnOperationType.BitwiseRShift:
                    return OperatorType.Shift;
                // This default also catches None and every function type, which is what makes the
                // constructor skip building an operation for them.
                default:
                    return OperatorType.Functions;
            }
        }

        /// <summary>
        /// Cast is safe only because tokens of type Operation are built as OperationToken. A token
        /// without an Operation matches no type.
        /// </summary>
        internal static bool EqualsOperation(SqlToken token, RpnOperationType type)
        {
            if (token.TokenType != QueryTokenType.Operation)
                return false;
            // The null check comes first, so a function-class operator token returns false instead
            // of throwing NullReferenceException.
            return ((OperationToken)token).Operation != null && ((OperationToken)token).Operation.OperationType == type;
        }
    }

    /// <summary>
    /// Marks the break between arguments and keeps the operation whose arguments it divides. Its
    /// Value is never assigned here, so it stays null.
    /// </summary>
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
    /// Function token. An unknown name keeps IsFunction false and FunctionType None, and leaves
    /// Function null.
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
            // Value is cleared first, so the non-function branch below leaves Function null.
            Function = null;
            // A negative count is kept as -1 even after the name is rejected. Greater gives -1, so
            // FunctionType becomes None and IsFunction false. In gives Int32.MaxValue, which is
            // not negative, so it becomes a function.
            ArgumentNums = FunctionArgNums(functionType);
            if (ArgumentNums < 0)
            {
                FunctionType = RpnOperationType.None;
                IsFunction = false;
            }
            else
            {
                IsFunction = true;
                FunctionType = functionType;
                // Only a recognised function gets an RpnOperation, built with the same type that
                // FunctionArgNums accepted.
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
                case RpnOperationType.Power:
                case RpnOperationType.Max:
                case RpnOperationType.Min:
                    return 2;
                // UnaryMinus takes one argument here, and GetOperatorType also classes it as
                // Unary, so it can be used either as an operator or as a function.
                case RpnOperationType.UnaryMinus:
                case RpnOperationType.Abs:
                case RpnOperationType.Sqr:
                case RpnOperationType.Sqrt:
                case RpnOperationType.Exp:
                case RpnOperationType.Log2:
                case RpnOperationType.Log10:
                case RpnOperationType.Trim:
                case RpnOperationType.Ln:
                case RpnOperationType.Sin:
                case RpnOperationType.Cos:
                case RpnOperationType.ToUpper:
                case RpnOperationType.ToLower:
                case RpnOperationType.Tan:
                case RpnOperationType.ArrayLen:
                case RpnOperationType.StringLength:
                case RpnOperationType.Ctn:
                case RpnOperationType.Sec:
                case RpnOperationType.StaticRegex:
                case RpnOperationType.Csc:
                case RpnOperationType.Arcsin:
                case RpnOperationType.Arccos:
                case RpnOperationType.Arctan:
                case RpnOperationType.Arcctn:
                    return 1;
                case RpnOperationType.SubString:
                    return 3;
                case RpnOperationType.ArrayAverage:
                case RpnOperationType.ArrayMedian:
                    return 1;
                // Comparison operators reach here as names, so they are marked as non-functions.
                case RpnOperationType.Greater:
                case RpnOperationType.Less:
                case RpnOperationType.GreaterEquals:
                case RpnOperationType.LessEquals:
                    return -1;
                case RpnOperationType.ArraySum:
                case RpnOperationType.ArrayMin:
                case RpnOperationType.ArrayMax:
                    return 1;
                // Between and NotBetween are also Relational in GetOperatorType. Read as
                // functions, they take three arguments.
                case RpnOperationType.Between:
                case RpnOperationType.NotBetween:
                    return 3;
                case RpnOperationType.Almost:
                case RpnOperationType.AddDate:
                case RpnOperationType.SubDate:
                    return 4;
                case RpnOperationType.SubTime:
                case RpnOperationType.AddTime:
                    return 5;
                case RpnOperationType.ArrayContains:
                case RpnOperationType.ArrayEquals:
                case RpnOperationType.In:
                case RpnOperationType.NotIn:
                    // In and NotIn likewise double as Relational operators. As functions they
                    // accept any number of arguments.
                    return Int32.MaxValue;
                case RpnOperationType.Any:
                case RpnOperationType.All:
                    return 1;
                // Zero is not negative, so Today still counts as a function, one whose token takes
                // no arguments.
                case RpnOperationType.Today:
                    return 0;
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
            // The name is handed to RpnParameter as given, with no check for null or empty here.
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
            // Null constants and named parameters share one token type. TypeOfValue and index tell
            // them apart.
            TokenType = QueryTokenType.ValueOrNamedParameter;
            // A null token stands for the SQL null constant and has no parameter index.
            if (token == null)
            {
                TypeOfValue = RpnItemTypes.ObjectValue;
                Value = RpnObjectValue.nullVal;
                // The index -1 sets the null constant apart from parsed parameter indexes.
                index = -1;
                return;
            }
            // An index that fails to parse aborts the whole query.
            if (!Utils.InternalParse(token, 2, out index))
                throw new ZentarixException();

            // The letter is read only after the index has parsed. For a text whose second
            // character is 'b' and whose rest reads 3, index becomes 3 and TypeOfValue becomes
            // BoolValue.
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
                    // This fallback means a text with an unexpected letter still yields a token
                    // instead of an error, and it is typed as a string.
                    TypeOfValue = RpnItemTypes.StringValue;
                    break;
            }
        }
    }
}
