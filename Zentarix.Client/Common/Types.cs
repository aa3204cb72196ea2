using System;
namespace Zentarix
{
    namespace Common
    {
        #region Misc enums
        /// <summary>
        /// Kind of operand an IL operation has
        /// </summary>
        internal enum ILOperandType
        {
            /// <summary>
            /// No operand
            /// </summary>
            ilotNone = 0,
            /// <summary>
            /// Value-type operand
            /// </summary>
            ilotValueType = 1,
            /// <summary>
            /// Reference-type operand
            /// </summary>
            ilotObjectType = 2
        }
        /// <summary>
        /// Type of formula operation
        /// </summary>
        public enum RpnOperationType
        {
            /// <summary>
            /// Arithmetic operation +
            /// </summary>
            Add,
            /// <summary>
            /// Arithmetic operation -
            /// </summary>
            Subtract,
            /// <summary>
            /// Arithmetic operation *
            /// </summary>
            Multiply,
            /// <summary>
            /// Arithmetic operation /
            /// </summary>
            Divide,
            /// <summary>
            /// Arithmetic operation -
            /// </summary>
            UnaryMinus,
            /// <summary>
            /// An operation that is applied to one operand array and returns true if
            /// at least one item in the array meet another operand
            /// </summary>
            Any,
            /// <summary>
            /// An operation that is applied to one operand array and returns true if
            /// all items in the array meet another operand
            /// </summary>
            All,
            /// <summary>
            /// Modulo
            /// </summary>
            Mod,
            /// <summary>
            /// Absolute
            /// </summary>
            Abs,
            /// <summary>
            /// Bitwise and
            /// </summary>
            BitwiseAnd,
            /// <summary>
            /// Bitwise or
            /// </summary>
            BitwiseOr,
            /// <summary>
            /// Bitwise xor
            /// </summary>
            BitwiseXor,
            /// <summary>
            /// Bitwise not
            /// </summary>
            BitwiseNot,
            /// <summary>
            /// Bitwise left shift
            /// </summary>
            BitwiseLShift,
            /// <summary>
            /// Bitwise right shift
            /// </summary>
            BitwiseRShift,
            /// <summary>
            /// Square
            /// </summary>
            Sqr,
            /// <summary>
            /// Sqrt
            /// </summary>
            Sqrt,
            /// <summary>
            /// Max
            /// </summary>
            Max,
            /// <summary>
            /// Min
            /// </summary>
            Min,
            /// <summary>
            /// Exp
            /// </summary>
            Exp,
            /// <summary>
            /// Power
            /// </summary>
            Power,
            /// <summary>
            /// Log2
            /// </summary>
            Log2,
            /// <summary>
            /// Log10
            /// </summary>
            Log10,
            /// <summary>
            /// Ln
            /// </summary>
            Ln,
            /// <summary>
            /// Sine
            /// </summary>
            Sin,
            /// <summary>
            /// Cosine
            /// </summary>
            Cos,
            /// <summary>
            /// Tangent
            /// </summary>
            Tan,
            /// <summary>
            /// Cotangent
            /// </summary>
            Ctn,
            /// <summary>
            /// Secant
            /// </summary>
            Sec,
            /// <summary>
            /// Cosecant
            /// </summary>
            Csc,
            /// <summary>
            /// Arcsine
            /// </summary>
            Arcsin,
            /// <summary>
            /// Arccosine
            /// </summary>
            Arccos,
            /// <summary>
            /// Arctangent
            /// </summary>
            Arctan,
            /// <summary>
            /// Arccotangent
            /// </summary>
            Arcctn,
            /// <summary>
            /// String operations
            /// </summary>
            StringOperations,
            /// <summary>
            /// Concationation of strings operation
            /// </summary>
            ConcatStrings,
            /// <summary>
            /// Sub-string operation
            /// </summary>
            SubString,
            /// <summary>
            /// Length
            /// </summary>
            StringLength,
            /// <summary>
            /// To uppercase operation
            /// </summary>
            ToUpper,
            /// <summary>
            /// To lowercase operation
            /// </summary>
            ToLower,
            /// <summary>
            /// Trim
            /// </summary>
            Trim,
            /// <summary>
            /// Boolean operations
            /// </summary>
            BooleanOperations,
            /// <summary>
            /// SQL Like operation
            /// </summary>
            Like,
            /// <summary>
            /// NotLike
            /// </summary>
            NotLike,
            /// <summary>
            /// RegEx
            /// </summary>
            Regex,
            /// <summary>
            /// Contains
            /// </summary>
            Contains,
            /// <summary>
            /// In
            /// </summary>
            In,
            /// <summary>
            /// Not in
            /// </summary>
            NotIn,
            /// <summary>
            /// Almost
            /// </summary>
            Almost,
            /// <summary>
            /// Static regex
            /// </summary>
            StaticRegex,
            /// <summary>
            /// Dynamic regex
            /// </summary>
            DynamicRegex,
            /// <summary>
            /// Negative operation
            /// </summary>
            Not,
            /// <summary>
            /// Not equals operation
            /// </summary>
            NotEquals,
            /// <summary>
            /// Equals operation
            /// </summary>
            Equals,
            /// <summary>
            /// Greater operation
            /// </summary>
            Greater,
            /// <summary>
            /// Greater equals operation
            /// </summary>
            GreaterEquals,
            /// <summary>
            /// Less operation
            /// </summary>
            Less,
            /// <summary>
            /// Less equals operation
            /// </summary>
            LessEquals,
            /// <summary>
            /// Between operation
            /// </summary>
            Between,
            /// <summary>
            /// Not between
            /// </summary>
            NotBetween,
            /// <summary>
            /// Exists
            /// </summary>
            Exists,
            /// <summary>
            /// Not exists
            /// </summary>
            NotExists,
            /// <summary>
            /// And
            /// </summary>
            And,
            /// <summary>
            /// Or
            /// </summary>
            Or,
            /// <summary>
            /// Xor
            /// </summary>
            Xor,
            /// <summary>
            /// DT operations
            /// </summary>
            DateTimeOperations,
            /// <summary>
            /// Today
            /// </summary>
            Today,
            /// <summary>
            /// AddDate
            /// </summary>
            AddDate,
            /// <summary>
            /// AddTime
            /// </summary>
            AddTime,
            /// <summary>
            /// SubDate
            /// </summary>
            SubDate,
            /// <summary>
            /// SubTime
            /// </summary>
            SubTime,
            /// <summary>
            /// Array operations
            /// </summary>
            Array,
            /// <summary>
            /// Array min
            /// </summary>
            ArrayMin,
            /// <summary>
            /// Array max
            /// </summary>
            ArrayMax,
            /// <summary>
            /// Array avg
            /// </summary>
            ArrayAverage,
            /// <summary>
            /// Array median
            /// </summary>
            ArrayMedian,
            /// <summary>
            /// Array sum
            /// </summary>
            ArraySum,
            /// <summary>
            /// Array length
            /// </summary>
            ArrayLen,
            /// <summary>
            /// Array includes
            /// </summary>
            ArrayContains,
            /// <summary>
            /// Array equals
            /// </summary>
            ArrayEquals,
            /// <summary>
            /// Utility
            /// </summary>
            Utility,
            /// <summary>
            /// (
            /// </summary>
            LeftParenthesis,
            /// <summary>
            /// )
            /// </summary>
            RightParenthesis,
            /// <summary>
            /// ,
            /// </summary>
            Comma,
            /// <summary>
            /// Order
            /// </summary>
            Order,
            /// <summary>
            /// No operation
            /// </summary>
            None
        }
        #endregion
    }
}
