/*
 * Specializes MultipleKeyTree for long keys. It supplies the array shifting and copying the tree
 * uses on node arrays, byte conversion for storage, the min and max sentinels, and conversions
 * from query values into keys. Without an explicit comparer it orders keys with ComparerNumber.
 */
namespace Zentarix.BPlusTree.Tree
{
    using Zentarix.BPlusTree;
    using Zentarix.BPlusTree.Comparers;
    using Zentarix.BPlusTree.Loaders;
    using Client;
    using Common;
    using LogicalTable;
    using System;
    using System.Collections.Generic;
    using Text = Zentarix.LogicalTable.Text;

    internal sealed class LongTree : MultipleKeyTree<long>
    {
        internal LongTree(TreeHeader Head, AbstractIndexTreeLoader<long> Loader, AbstractDataTreeLoader DataLoader, IComparer<long> Comparer)
            : base( Head, Loader, DataLoader, Comparer)
        {
        }

        internal LongTree(TreeHeader Head, AbstractIndexTreeLoader<long> Loader, AbstractDataTreeLoader DataLoader)
            : base( Head, Loader, DataLoader, new ComparerNumber())
        {
        }

        internal override void InsertIntoSortedArray(long [] a, long value, int pos, int arLen)
        {
            // arLen is the element count after the insert. Example: a=[1,3,5,_], pos 1, arLen 4.
            // arLen becomes 3, and 16 bytes move index 1..2 to 2..3, giving [1,3,3,5]; then a[1]
            // receives the value.
            arLen--;
            Buffer.BlockCopy(a, pos << 3,  // as long 8 bytes
                a, (pos + 1) << 3, (arLen - pos) << 3);
            a[pos] = value;
        }

        protected override long MaxValue()
        {
            return long.MaxValue;
        }

        protected override long MinValue()
        {
            return long.MinValue;
        }

        internal override void RemoveFromArray(long [] a, int pos, int newLen, int size)
        {
            if (newLen >= a.Length)
            {
                throw new ZentarixException(Text.CantBeLongerOrEqualToArraySize);
            }
            // size is the element width in bytes. Example: a=[1,3,5,7], pos 1, newLen 3, size 8
            // copies 16 bytes from index 2 down to index 1. The result is [1,5,7,7], whose first
            // three slots hold the remaining elements.
            System.Buffer.BlockCopy(a, (pos + 1) * size, a, pos * size, (newLen - pos) * size);

        }

        internal unsafe override void ArrayCopy(long[] dest, long[] src, int destOffset, int srcOffset, int count, int size)
        {
            // Both arrays are pinned while count longs, that is count times 8 bytes, are copied
            // from src at srcOffset to dest at destOffset.
            fixed(long* sr = src, destp = dest)
                Utils.MemCopy((byte*)(sr + srcOffset), (byte*)(destp + destOffset), count << 3);
        }

        internal override void TToBytes(long value, byte[] buffer, int offset)
        {
            Utils.CastToBytes(value, buffer, offset);
        }

        internal override long BytesToT(byte[] value, int offset)
        {
            return Utils.CastToLong(value, offset);
        }

        public override long TypeToT(long value)
        {
            return value;
        }

        public override long TypeToT(double value)
        {
            // The cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
            return (long)value;
        }

        public override long TypeToT(string value)
        {
            long v;
            if (!long.TryParse(value, out v))
                throw new ZentarixException(String.Format(Text.CannotConvert0ToLong, value));
            return v;
        }

        public override long TypeToT(bool value)
        {
            return (value == true ? 1L : 0L);
        }

        public override long RpnValueToT(RpnValueItem item)
        {
            // The $max and $min parameters resolve to the tree's current last and first key, and a
            // null value maps to 0. Anything else goes through Converter.ToLong.
            if (item.ParamName == "$max")
               return getLastKey();
            if (item.ParamName == "$min")
               return getFirstKey();
            if (item.EqualsTo(RpnObjectValue.nullVal))
               return 0L;
            return Converter.ToLong(item);
        }
    }
}
