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
        SyntaxError
    }
}
