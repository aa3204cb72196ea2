using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
namespace Zentarix.Common
{
    /// <summary>
    /// The logical column types.
    /// </summary>
    public enum DBTypes
    {
        /// <summary>
        /// Null
        /// </summary>
        Null = -1,
        /// <summary>
        /// Long
        /// </summary>
        Long = 0,
        /// <summary>
        /// Ulong
        /// </summary>
        Ulong = 1,
        /// <summary>
        /// Double
        /// </summary>
        Double = 2,
        /// <summary>
        /// Int
        /// </summary>
        Int = 3,
        /// <summary>
        /// Uint
        /// </summary>
        Uint = 4,
        /// <summary>
        /// Float
        /// </summary>
        Float = 5,
        /// <summary>
        /// Short
        /// </summary>
        Short = 6,
        /// <summary>
        /// Ushort
        /// </summary>
        Ushort = 7,
        /// <summary>
        /// Decimal
        /// </summary>
        Decimal = 8,
        /// <summary>
        /// Byte
        /// </summary>
        Byte = 9,
        /// <summary>
        /// Sbyte
        /// </summary>
        Sbyte = 10,
        /// <summary>
        /// Bool
        /// </summary>
        Bool = 11,
        /// <summary>
        /// DateTime
        /// </summary>
        DateTime = 12,
        /// <summary>
        /// Guid
        /// </summary>
        Guid = 13,
        /// <summary>
        /// String
        /// </summary>
        String = 14,
        /// <summary>
        /// Object
        /// </summary>
        Object = 15,
    }
    /// <summary>
    /// Numbering differs from DBTypes for the same kinds, e.g. LongType is 3 where DBTypes.Long is
    /// 0, so values cannot be cast from one enum to the other. VariableType and the array kinds
    /// have no DBTypes counterpart, and DBTypes.Null and String have none here.
    /// </summary>
    public enum LooseTypes
    {
        VariableType = 0,
        IntType = 1,
        UIntType = 2,
        LongType = 3,
        ULongType = 4,
        ShortType = 5,
        UShortType = 6,
        ByteType = 7,
        SByteType = 8,
        BoolType = 9,
        DoubleType = 10,
        FloatType = 11,
        DateTimeType = 12,
        GuidType = 13,
        DecimalType = 14,
        SimpleArray = 15,
        ComplexArray = 16,
        Object = 17,
        /// <summary>
        /// An array of strings, packed with SerializationUtils.PackStrings.
        /// </summary>
        StringArray = 18
    }
}
