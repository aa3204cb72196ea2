using System;
using System.Text;
namespace Zentarix.Common
{
    /// <summary>
    /// This class describes an IL operation
    /// </summary>
    internal class ILOperation
    {
        /// <summary>
        /// opcode of the operation
        /// </summary>
        public System.Reflection.Emit.OpCode Opcode { get; internal set; }
        /// <summary>
        /// Value-type operand (if any)
        /// </summary>
        public ValueType VTOperand { get; internal set; }
        /// <summary>
        /// Reference-type operand (if any)
        /// </summary>
        public Object RTOperand { get; internal set; }
        /// <summary>
        /// Indicates what kind of operand the operation has
        /// </summary>
        public ILOperandType OperandType { get; internal set; }
        /// <summary>
        /// Constructs the instruction
        /// </summary>
        /// <param name="opcode">Operation code</param>
        public ILOperation(System.Reflection.Emit.OpCode opcode)
        {
            Opcode = opcode;
            // Both operands stay null in this form.
            OperandType = ILOperandType.ilotNone;
        }
        /// <summary>
        /// Constructs the instruction
        /// </summary>
        /// <param name="opcode">Operation code</param>
        /// <param name="vtOperand">Value type operand</param>
        public ILOperation(System.Reflection.Emit.OpCode opcode, ValueType vtOperand)
        {
            // Overload choice follows the static argument type, so a boxed value held in an object
            // variable goes to the reference-type constructor.
            OperandType = ILOperandType.ilotValueType;
            Opcode = opcode;
            VTOperand = vtOperand;
        }
        /// <summary>
        /// Constructs the instruction
        /// </summary>
        /// <param name="opcode">Operation code</param>
        /// <param name="rtOperand">Reference type operand</param>
        public ILOperation(System.Reflection.Emit.OpCode opcode, object rtOperand)
        {
            OperandType = ILOperandType.ilotObjectType;
            Opcode = opcode;
            RTOperand = rtOperand;
        }
        /// <summary>
        /// Serializes IL operation into a readable string
        /// </summary>
        public override string ToString()
        {
            switch (OperandType)
            {
                case ILOperandType.ilotNone:
                    return Opcode.ToString();
                case ILOperandType.ilotValueType:
                    // Opcode names are padded to 16 characters so operands line up in one column;
                    // a null operand prints nothing after the padding.
                    return Opcode.ToString().PadRight(16) + (VTOperand != null ? VTOperand.ToString() : String.Empty);
                case ILOperandType.ilotObjectType:
                    return Opcode.ToString().PadRight(16) + (RTOperand != null ? RTOperand.ToString() : String.Empty);
                default:
                    // Reached only when OperandType holds a value outside the enum.
                    return String.Empty;
            }
        }
        /// <summary>
        /// Serializes an array of IL operations into a readable string
        /// </summary>
        /// <param name="opcodes">Array of operations</param>
        public static string ToString(ILOperation[] opcodes)
        {
            // One operation per line, in array order; a null element throws.
            StringBuilder s = new System.Text.StringBuilder();
            foreach (ILOperation o in opcodes)
            {
                s.AppendLine(o.ToString());
            }
            return s.ToString();
        }
    }
}
