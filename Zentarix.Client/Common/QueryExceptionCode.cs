using System;
using Zentarix.Common;

namespace Zentarix.Common
{
    /// <summary>
    /// Serializable so error codes can be sent from server to client.
    /// </summary>
    [Serializable]
    public enum QueryExceptionCode
    {
        UncomparableTypes,
        CannotConvertString,
        CannotConvert,
        UnsupportedRPNItem,
        UnsupportedFieldType,
        CorruptedRPNChain,
        UnknownOperation,
        UnsupportedOperation,
        CannotProcessWithIndexes,
        NumParametersMismatch,
        WrongRpnItemType,
        /// <summary>Chars unacceptable in Field Names</summary>
        ProhibitedSymbolsUsed,
        SyntaxError,
        /// <summary>A string value could not be read as the required type</summary>
        ConversionError,
        /// <summary>No conversion exists from the value's type to the required one</summary>
        UnsupportedConversion,
        /// <summary>A string could not be read as the type it is compared with</summary>
        IncompatableTypesException,
        /// <summary>Two values of types that cannot be compared</summary>
        QueryError,
        /// <summary>An operation got an argument of a type it does not take</summary>
        InvalidArgumentType,
        /// <summary>The expression is not well formed</summary>
        MalformedExpression,
        /// <summary>An operation cannot be applied to values of these types</summary>
        OperationWithWrongType,
        /// <summary>A value of a type no operation knows</summary>
        UnknownType,
        /// <summary>The number of sort parameters differs from the number of ORDER BY values</summary>
        OrderParametersMismatch,
        /// <summary>The query text is not a SELECT ... WHERE statement</summary>
        QueryIsNotSelectWhere,
        /// <summary>A column is written in a form that is not allowed, e.g. with a culture</summary>
        WrongColumnSpec
    }
}
