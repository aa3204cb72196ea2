/*
 * Specializes MultipleKeyTree for string keys, stored as a 4-byte length equal to twice the
 * character count plus four, followed by the string. MaxLen, derived from the header's key size,
 * is the longest string that fits, and Truncate cuts longer values to it. Numbers and booleans
 * convert through ToString.
 */
using Zentarix.BPlusTree.Loaders;
using Zentarix.Common;
using System.Collections.Generic;

namespace Zentarix.BPlusTree.Tree
{
    /// <summary>
    /// Tree that indexes Strings
    /// </summary>
    internal sealed class StringTree : MultipleKeyTree<string>
    {
        /// <summary>
        /// Avaliable bytes for S in keys
        /// </summary>
        private readonly int MaxLen;

        internal StringTree(TreeHeader Head, AbstractIndexTreeLoader<string> Loader, AbstractDataTreeLoader DataLoader, IComparer<string> Comparer)
            : base(Head, Loader, DataLoader, Comparer)
        {
            // Each character takes two bytes and four bytes hold the length, so half the key size
            // minus two gives the character budget. A KeySize of 64 gives 30 characters, written
            // as 60 bytes plus the 4-byte length.
            MaxLen = (Header.KeySize >> 1) - (2);
        }

        internal override void TToBytes(string value, byte[] buffer, int offset)
        {
            if (value == null)
            {
                // A null value writes nothing, so it reads back as null only if the four length
                // bytes at offset are already zero.
                return;
            }
            // Example: "abc" stores a length of 10, its own 4 bytes included.
            int len = ((value.Length << 1) + 4);
            Utils.CastToBytes(len, buffer, offset);
            Utils.CastToBytes(value, buffer, offset + 4);
        }

        protected override string MaxValue()
        {
            return string.Empty; //CONTRA-SENSE
        }

        protected override string MinValue()
        {
            return string.Empty; //CONTRA-SENSE
        }

        internal override string BytesToT(byte[] value, int offset)
        {
            int len = Utils.CastToInt(value, offset);
            if (len == 0)
            {
                return null;
            }
            // The stored length counts its own 4 bytes, so 4 is subtracted to get the string's
            // byte count.
            return Utils.CastToString(value, offset + 4, len - 4);
        }

        internal override string Truncate(string Value)
        {
            if (Value != null && Value.Length > MaxLen)
            {
                return Value.Substring(0, MaxLen);
            }
            else
                return Value;
        }

        public override string TypeToT(long value)
        {
            return value.ToString();
        }

        public override string TypeToT(double value)
        {
            // Formats with the current culture, so the decimal separator in the key depends on the
            // thread's culture.
            return value.ToString();
        }

        public override string TypeToT(string value)
        {
            return value;
        }

        public override string TypeToT(bool value)
        {
            return value.ToString();
        }

        /// <summary>
        /// Conversions, stuff and magicabilia.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public override string RpnValueToT(RpnValueItem item)
        {
            // "$max" and "$min" resolve to the largest and smallest keys now in the tree.
            if (item.ParamName == "$max")
            {
                return getLastKey();
            }
            else if (item.ParamName == "$min")
            {
                return getFirstKey();
            }
            else
                return Converter.ToString(item);
        }
    }
}
