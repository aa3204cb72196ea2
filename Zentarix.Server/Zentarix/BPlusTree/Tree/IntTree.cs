/*
 * Specializes the multiple-key B+ tree for 32-bit int keys, supplying the array shifting and
 * copying, byte serialization and value conversions that the generic base calls for a concrete key
 * type. Byte offsets are derived from element indexes by shifting left by 2, because each int is
 * four bytes. Keys taken from query items go through RpnValueToT, where the parameter names $max
 * and $min resolve to the tree's current last and first keys instead of a literal value.
 */
using System;
using System.Collections.Generic;
using Zentarix.BPlusTree.Comparers;
using Zentarix.BPlusTree.Loaders;
using Zentarix.Common;
using Zentarix.LogicalTable;
using Zentarix.Client;
using Text = Zentarix.LogicalTable.Text;

namespace Zentarix.BPlusTree.Tree
{
    internal sealed class IntTree : MultipleKeyTree<int>
    {
        internal IntTree(TreeHeader Head, AbstractIndexTreeLoader<int> Loader, AbstractDataTreeLoader DataLoader, IComparer<int> Comparer) 
            : base(Head, Loader, DataLoader, Comparer) {}

        /// <summary>
        /// Without an explicit comparer, ComparerNumber orders the keys.
        /// </summary>
        internal IntTree(TreeHeader Head, AbstractIndexTreeLoader<int> Loader, AbstractDataTreeLoader DataLoader) 
            : base(Head, Loader, DataLoader, new ComparerNumber()) {}
        
        /// <summary>
        /// Shifts the elements from pos onward one slot to the right and writes value at pos. arLen
        /// is the count after insertion, so index arLen-1 must be spare. Example: a = {1,3,5,_},
        /// value 2, pos 1, arLen 4 copies 2 ints (8 bytes) from byte offset 4 to offset 8, giving
        /// {1,3,3,5}, and then {1,2,3,5}.
        /// </summary>
        internal override void InsertIntoSortedArray(int[] a, int value, int pos, int arLen)
        {
            arLen--; //correct index against size
            Buffer.BlockCopy(a, pos << 2, a, (pos + 1) << 2, ((arLen - pos) << 2));
            a[pos] = value;
        }

        /// <summary>
        /// Gives the base class the largest possible key.
        /// </summary>
        protected override int MaxValue()
        {
            return Int32.MaxValue;
        }

        /// <summary>
        /// Gives the base class the smallest possible key.
        /// </summary>
        protected override int MinValue()
        {
            return Int32.MinValue;
        }

        /// <summary>
        /// Closes the gap at pos by moving newLen - pos elements one slot to the left. size is the
        /// element width in bytes and is used as given, unlike the other methods, which assume 4. A
        /// newLen at or above the array length throws.
        /// </summary>
        internal override void RemoveFromArray(int[] a, int pos, int newLen, int size)
        {
            if(newLen >= a.Length) { throw new ZentarixException(Text.CantBeLongerOrEqualToArraySize); }

            Buffer.BlockCopy(a, (pos + 1) * size, a, pos * size, (newLen - pos) * size);
        }

        /// <summary>
        /// The arrays are pinned so pointer arithmetic can be used. Adding an offset to an int*
        /// already scales it by four, and count &lt;&lt; 2 turns the element count into bytes.
        /// </summary>
        internal unsafe override void ArrayCopy(int[] dest, int[] src, int destOffset, int srcOffset, int count, int size)
        {
            fixed(int* srcP = src, destP = dest) 
            {
                Utils.MemCopy((byte*)(srcP + srcOffset), (byte*)(destP + destOffset), count << 2);
            }
        }

        internal override void TToBytes(int value, byte[] buffer, int offset)
        {
            Utils.CastToBytes(value, buffer, offset);
        }

        internal override int BytesToT(byte[] value, int offset)
        {
            return Utils.CastToInt(value, offset);
        }

        /// <summary>
        /// In an unchecked context the cast keeps only the low 32 bits, so 4294967297 becomes 1.
        /// </summary>
        public override int TypeToT(long value)
        {
            return (int)value;
        }

        /// <summary>
        /// Any fractional part is truncated toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
        /// </summary>
        public override int TypeToT(double value)
        {
            return (int)value;
        }

        /// <summary>
        /// A parse failure raises ZentarixException carrying the offending text instead of
        /// returning a default.
        /// </summary>
        public override int TypeToT(string value)
        {
            int convertedValue;
            if (!Int32.TryParse(value, out convertedValue))
            {
                throw new ZentarixException(string.Format(Text.CannotConvert0ToInt, value));
            }
            return convertedValue;
        }

        public override int TypeToT(bool value)
        {
            if(!value)
            { 
                return 0; 
            }
            return 1;
        }

        /// <summary>
        /// $max and $min are looked up in the tree at call time through getLastKey and getFirstKey.
        /// Any other item goes through Converter.ToInt.
        /// </summary>
        public override int RpnValueToT(RpnValueItem item)
        {
            if(item.ParamName == "$max")
            {
                return getLastKey();
            }
            else if(item.ParamName == "$min")
            {
                return getFirstKey();
            }
            return Converter.ToInt(item);
        }
    }
}
