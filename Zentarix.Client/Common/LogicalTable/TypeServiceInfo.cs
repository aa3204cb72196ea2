/*
 * Describes how one field type is stored in a table record: its byte size, the methods that
 * convert it to and from byte[], the IL opcode that loads it onto the evaluation stack, and its
 * position in the record.
 */
using System.Reflection;
using System.Reflection.Emit;



namespace Zentarix.Common.LogicalTable
{
    internal class TypeServiceInfo
    {
        /// <summary>
        ///     Size in bytes. 0 indicates variable size type.
        /// </summary>
        internal int Size;
        /// <summary>
        ///     MethodInfo of method that converts the type into a byte[].
        /// </summary>
        internal MethodInfo CastToBytes;
        /// <summary>
        ///     MethodInfo of method that converts the type from a byte[].
        /// </summary>
        internal MethodInfo UncastFromBytes;
        /// <summary>
        ///     Opcode for loading type on the evaluation stack.
        /// </summary>
        internal OpCode LoadInstruction;
        /// <summary>
        ///     The position where this type appears in the table record.
        /// </summary>
        internal int Position;

        /// <summary>
        /// Position is not set by this constructor and must be assigned separately; otherwise it
        /// stays 0.
        /// </summary>
        internal TypeServiceInfo(int size, MethodInfo castToBytes, MethodInfo uncastFromBytes, OpCode instruction)
        {
            Size = size;
            CastToBytes = castToBytes;
            UncastFromBytes = uncastFromBytes;
            LoadInstruction = instruction;
        }

        /// <summary>
        /// Leaves every field at its default: Size is 0, which marks a variable-size type, and both
        /// MethodInfo fields are null.
        /// </summary>
        internal TypeServiceInfo() { }
    }
}
