/*
 * Turns a method's raw IL bytes into an array of ILOperation records, one per instruction. The
 * static constructor builds a table from opcode value to OpCode out of the public static OpCode
 * fields of OpCodes. DecodeIL then walks the byte array with one cursor, _pos, reading a one- or
 * two-byte opcode and sizing its operand from the OpCode's OperandType. The operand becomes a
 * value, a member, string or signature resolved against the declaring type's module, a Label or
 * Label array for branches, or a copy of its raw bytes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
namespace Zentarix.Common
{
    /// <summary>
    /// This class decodes a method's IL into an array of operation codes
    /// </summary>
    internal class ILDecoder
    {
        /// <summary>
        /// Shared by all decoders and filled once; keys are OpCode.Value, so two-byte opcodes have
        /// the first byte in their high eight bits.
        /// </summary>
        private static Dictionary<Int16, OpCode> _opcodes;
        private List<ILOperation> _output;
        private Module _module;
        private byte[] _il;
        private int _pos;
        /// <summary>
        /// Each call builds a fresh decoder, so the cursor and output list are never shared between
        /// methods.
        /// </summary>
        public static ILOperation[] DecodeIL(MethodBase method)
        {
            return new ILDecoder(method).DecodeIL();
        }
        static ILDecoder()
        {
            _opcodes = new Dictionary<Int16, OpCode>();
            foreach (FieldInfo f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (typeof(OpCode).IsAssignableFrom(f.FieldType))
                {
                    OpCode o = (OpCode)f.GetValue(null);
                    // Opcodes whose OpCodeType is Nternal stay out of the table and fail to decode
                    // as unknown opcodes.
                    if (o.OpCodeType != OpCodeType.Nternal)
                    {
                        _opcodes.Add(o.Value, o);
                    }
                }
            }
        }
        private ILDecoder(MethodBase method)
        {
            _module = method.DeclaringType.Module;
            _il = method.GetMethodBody().GetILAsByteArray();
        }
        private ILOperation[] DecodeIL()
        {
            _output = new List<ILOperation>();
            // Each step consumes exactly one opcode and its operand, so _pos lands on the next
            // instruction's first byte.
            while (_pos < _il.Length)
            {
                DisassembleNextInstruction();
            }
            return _output.ToArray();
        }
        private void DisassembleNextInstruction()
        {
            ValueType vtOperand;
            Object rtOperand;
            OpCode code = ReadOpCode();
            ILOperandType type = ReadOperand(code, out vtOperand, out rtOperand);
            switch (type)
            {
                case ILOperandType.ilotNone:
                    _output.Add(new ILOperation(code));
                    break;
                case ILOperandType.ilotValueType:
                    _output.Add(new ILOperation(code, vtOperand));
                    break;
                case ILOperandType.ilotObjectType:
                    _output.Add(new ILOperation(code, rtOperand));
                    break;
            }
        }
        private ILOperandType ReadOperand(OpCode code, out ValueType vtOperand, out Object rtOperand)
        {
            int operandLength;
            switch (code.OperandType)
            {
                case OperandType.InlineNone:
                    operandLength = 0;
                    break;
                case OperandType.ShortInlineBrTarget:
                case OperandType.ShortInlineI:
                case OperandType.ShortInlineVar:
                    operandLength = 1;
                    break;
                case OperandType.InlineI8:
                case OperandType.InlineR:
                    operandLength = 8;
                    break;
                case OperandType.InlineSwitch:
                    // A switch operand is a 4-byte count N followed by N 4-byte targets, e.g. N =
                    // 3 gives 4 * 4 = 16 bytes.
                    operandLength = 4 * (BitConverter.ToInt32(_il, _pos) + 1);
                    break;
                case OperandType.InlineVar:
                    operandLength = 2;
                    break;
                default:
                    operandLength = 4;
                    break;
            }
            // An operand running past the end of the IL means truncated input, so decoding stops
            // with an exception.
            if ((_pos + operandLength) > _il.Length)
            {
                throw new ZentarixInternalException(Text.UnexpectedEndOfIL);
            }
            ILOperandType stype = FormatOperand(code, operandLength, out vtOperand, out rtOperand);
            // Operands that FormatOperand leaves uninterpreted (ShortInlineI, ShortInlineVar,
            // InlineVar, InlineI8, InlineR, or a token that did not resolve) are kept as a copy of
            // their raw bytes.
            if ((stype == ILOperandType.ilotNone) && (operandLength > 0))
            {
                stype = ILOperandType.ilotObjectType;
                Byte[] bytes = new Byte[operandLength];
                for (int i = 0; i < operandLength; i++)
                {
                    bytes[i] = _il[_pos + i];
                }
                rtOperand = bytes;
            }
            // The cursor moves only now because FormatOperand and its helpers all read from _pos
            // as the operand's first byte.
            _pos += operandLength;
            return stype;
        }
        private OpCode ReadOpCode()
        {
            byte code = _il[_pos++];
            // One-byte opcodes are looked up directly; a byte that is not in the table is taken as
            // the first byte of a two-byte opcode.
            if (_opcodes.ContainsKey(code))
            {
                return _opcodes[code];
            }
            else if (_pos == _il.Length)
            {
                throw new ZentarixInternalException(Text.CannotFindOpcode + code);
            }
            // The cast to Int16 wraps, so the combined value matches the negative Value of a
            // two-byte OpCode, e.g. bytes 0xFE and 0x01 give (Int16)0xFE01.
            Int16 correctCode = (Int16)(code * 0x100 + _il[_pos++]);
            if (!_opcodes.ContainsKey(correctCode))
            {
                throw new ZentarixInternalException(Text.CannotFindOpcode + correctCode);
            }
            return _opcodes[correctCode];
        }
        private ILOperandType FormatOperand(OpCode code, int operandLength, out ValueType vtOperand, out Object rtOperand)
        {
            vtOperand = null;
            rtOperand = null;
            if (operandLength == 0)
            {
                return ILOperandType.ilotNone;
            }
            if (operandLength == 4)
            {
                return Get4ByteOperand(code, out vtOperand, out rtOperand);
            }
            if (code.OperandType == OperandType.ShortInlineBrTarget)
            {
                return GetShortRelativeTarget(out rtOperand);
            }
            if (code.OperandType == OperandType.InlineSwitch)
            {
                return GetSwitchTarget(operandLength, out rtOperand);
            }
            return ILOperandType.ilotNone;   
        }
        private ILOperandType Get4ByteOperand(OpCode code, out ValueType vtOperand, out Object rtOperand)
        {
            vtOperand = null;
            rtOperand = null;
            Int32 iOperand = BitConverter.ToInt32(_il, _pos);
            switch (code.OperandType)
            {
                case OperandType.InlineField:
                case OperandType.InlineMethod:
                case OperandType.InlineTok:
                case OperandType.InlineType:
                    MemberInfo mi;
                    try
                    {
                        // A token that cannot be resolved becomes null and then ilotNone, so
                        // ReadOperand keeps its raw four bytes instead.
                        mi = _module.ResolveMember(iOperand);
                    }
                    catch
                    {
                        mi = null;
                    }
                    if (mi == null)
                    {
                        return ILOperandType.ilotNone;
                    }
                    if (mi.ReflectedType != null)
                    {
                        rtOperand = mi;
                        return ILOperandType.ilotObjectType;
                    }
                    if (mi is Type)
                    {
                        rtOperand = (Type)mi;
                    }
                    else
                    {
                        rtOperand = mi;
                    }
                    return ILOperandType.ilotObjectType;
                case OperandType.InlineString:
                    rtOperand = _module.ResolveString(iOperand);
                    return ILOperandType.ilotObjectType;
                case OperandType.InlineBrTarget:
                    // Branch offsets count from the end of the instruction, which is the operand
                    // start plus 4, e.g. operand at 10 with offset 6 targets byte 20.
                    rtOperand = CreateLabel(_pos + iOperand + 4);
                    return ILOperandType.ilotObjectType;
                case OperandType.InlineI:
                    vtOperand = iOperand;
                    rtOperand = null;
                    return ILOperandType.ilotValueType;
                case OperandType.ShortInlineR:
                    vtOperand = BitConverter.ToSingle(_il, _pos);
                    return ILOperandType.ilotValueType;
                case OperandType.InlineSig:
                    rtOperand = _module.ResolveSignature(iOperand);
                    return ILOperandType.ilotObjectType;
                default:
                    return ILOperandType.ilotNone;
            }
        }
        private ILOperandType GetShortRelativeTarget(out Object rtOperand)
        {
            // Same rule with a signed one-byte offset, e.g. operand at 7 holding -2 gives 7 - 2 +
            // 1 = 6.
            rtOperand = CreateLabel(_pos + ((sbyte)_il[_pos]) + 1);
            return ILOperandType.ilotObjectType;
        }
        private Label CreateLabel(int target)
        {
            // Black magic follows
            Object oLabel = new Label();
            // Label has no public constructor taking a position, so the target offset is written
            // into its private m_label field by reflection.
            typeof(Label).GetField("m_label", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(oLabel, target);
            return (Label)oLabel;
        }
        private ILOperandType GetSwitchTarget(int operandLength, out Object rtOperand)
        {
            // It is a set of CLS compliant Int32 offsets
            int length = BitConverter.ToInt32(_il, _pos);
            Label[] labels = new Label[length];
            for (int i = 0; i < length; ++i)
            {
                int value = BitConverter.ToInt32(_il, _pos + ((i + 1) * 4));
                // Switch targets count from the end of the whole table, e.g. two targets make
                // operandLength 12, so an operand at 20 with value 5 targets 37.
                labels[i] = CreateLabel(_pos + value + operandLength);
            }
            rtOperand = labels;
            return ILOperandType.ilotObjectType;
        }
    }
}
