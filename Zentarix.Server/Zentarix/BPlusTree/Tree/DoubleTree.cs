/*
 * Specializes MultipleKeyTree for double keys. It shifts and copies key arrays in 8-byte units,
 * serializes through Utils, uses double.MaxValue and double.MinValue as sentinels and converts
 * query literals and Rpn items to double; without an explicit comparer, ComparerNumber orders
 * keys.
 */
using System.Collections.Generic;
using Zentarix.Client;
using Zentarix.Common;
using Zentarix.BPlusTree.Comparers;
using Zentarix.BPlusTree.Loaders;
using Zentarix.LogicalTable;
using Text = Zentarix.LogicalTable.Text;

namespace Zentarix.BPlusTree.Tree
{
    internal sealed class DoubleTree : MultipleKeyTree<double>
    {
        internal DoubleTree(TreeHeader Head, AbstractIndexTreeLoader<double> Loader, AbstractDataTreeLoader DataLoader, IComparer<double> Comparer)
            : base(Head, Loader, DataLoader, Comparer)
        { }

        internal DoubleTree(TreeHeader Head, AbstractIndexTreeLoader<double> Loader, AbstractDataTreeLoader DataLoader)
            : base(Head, Loader, DataLoader, new ComparerNumber())
        { }

        internal override void InsertIntoSortedArray(double[] a, double value, int pos, int arLen)
        {
            // arLen counts slots including the new value, so after the decrement arLen - pos
            // doubles shift right. Example: pos 1, arLen 4 moves indices 1..2 to 2..3. BlockCopy
            // offsets are in bytes, hence the factor 8.
            --arLen;
            System.Buffer.BlockCopy(a, pos * 8, a, (pos + 1) * 8, (arLen - pos) * 8);
            // Insert value at index
            a[pos] = value;
        }

        protected override double MaxValue() { return double.MaxValue; }

        protected override double MinValue() { return double.MinValue; }

        internal override void RemoveFromArray(double[] a, int pos, int newLen, int size)
        {
            // newLen is the count after removal and must stay below a.Length; elements
            // pos+1..newLen shift left over pos, in units of size bytes.
            if (newLen >= a.Length)
                throw new ZentarixException(Text.CantBeLongerOrEqualToArraySize);
            System.Buffer.BlockCopy(a, (pos + 1) * size, a, pos * size, (newLen - pos) * size);
        }

        internal override void ArrayCopy(double[] dest, double[] src, int destOffset, int srcOffset, int count, int size)
        {
            // The arrays are pinned for the raw copy; arithmetic on double* counts offsets in
            // elements, while the length passed is in bytes.
            unsafe
            {
                fixed (double* rsrc = src, rdest = dest)
                    Utils.MemCopy((byte*)(rsrc + srcOffset), (byte*)(rdest + destOffset), count * 8);
            }
        }

        internal override void TToBytes(double value, byte[] buffer, int offset)
        {
            Utils.CastToBytes(value, buffer, offset);
        }

        internal override double BytesToT(byte[] value, int offset)
        { return Utils.CastToDouble(value, offset); }

        public override double TypeToT(long value)
        { return value; }

        public override double TypeToT(double value)
        { return value; }

        public override double TypeToT(string value)
        {
            double res;
            // Parsing follows the current culture's number format.
            if (!double.TryParse(value, out res))
                throw new ZentarixException(string.Format(Text.CannotConvert0ToDouble, value));
            return res;
        }

        public override double TypeToT(bool value)
        { return value ? 1 : 0; }

        public override double RpnValueToT(RpnValueItem item)
        {
            // $max and $min resolve to the tree's last and first key.
            if (item.ParamName == "$max")
                return getLastKey();
            if (item.ParamName == "$min")
                return getFirstKey();
            return Converter.ToDouble(item);
        }
    }
}
