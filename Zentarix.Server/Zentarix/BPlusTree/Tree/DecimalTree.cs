/*
 * Adapts the multi-key tree to decimal keys: it turns keys into bytes and back through Utils,
 * gives the tree its lower and upper bounds, and converts long, double, string, bool and query
 * values into decimals for lookups.
 */
using System;
using Zentarix.BPlusTree.Loaders;
using Zentarix.Common;
using Zentarix.LogicalTable;
using Zentarix.Client;
using System.Collections.Generic;

namespace Zentarix.BPlusTree.Tree
{
    /// <summary>
    /// Tree that indexes Decimals
    /// </summary>
    internal sealed class DecimalTree : MultipleKeyTree<decimal>
    {
        internal DecimalTree(TreeHeader Head, AbstractIndexTreeLoader<decimal> Loader, AbstractDataTreeLoader DataLoader, IComparer<decimal> Comparer)
            : base(Head, Loader, DataLoader, Comparer)
        {
        }

        /// <summary>
        /// Without a comparer, keys are ordered by ComparerNumber.
        /// </summary>
        internal DecimalTree(TreeHeader Head, AbstractIndexTreeLoader<decimal> Loader, AbstractDataTreeLoader DataLoader)
            : base(Head, Loader, DataLoader, new Comparers.ComparerNumber())
        {
        }

        /// <summary>
        /// TToBytes and BytesToT must agree on the byte layout, since keys written here are read
        /// back at the same offset.
        /// </summary>
        internal override void TToBytes(decimal value, byte[] buffer, int offset)
        {
            Utils.CastToBytes(value, buffer, offset);
        }

        internal override decimal BytesToT(byte[] value, int offset)
        {
            return Utils.CastToDecimal(value, offset);
        }

        protected override decimal MaxValue()
        {
            // All 96 mantissa bits set at scale 0: decimal.MaxValue, and below it
            // decimal.MinValue.
            return new decimal(-1, -1, -1, false, 0);
        }

        protected override decimal MinValue()
        {
            return new decimal(-1, -1, -1, true, 0);
        }

        public override decimal TypeToT(long value)
        {
            // Every long fits in a decimal, so this conversion is implicit and exact.
            return value;
        }

        public override decimal TypeToT(double value)
        {
            // Casting a double outside the decimal range, or NaN, throws OverflowException.
            return (decimal)value;
        }

        public override decimal TypeToT(string value)
        {
            decimal dec;
            // TryParse uses the current culture's number format, so separators depend on the
            // server's settings.
            if (!decimal.TryParse(value, out dec))
            {
                // A string that does not parse is reported with the long-conversion message.
                throw new ZentarixException(string.Format(Zentarix.LogicalTable.Text.CannotConvert0ToLong, value));
            }
            return dec;
        }

        public override decimal TypeToT(bool value)
        {
            // True becomes 1 and false becomes 0.
            return value ? 1 : 0;
        }

        public override decimal RpnValueToT(RpnValueItem item)
        {
            // "$max" and "$min" give the current last and first keys in the tree, not the bounds
            // from MaxValue and MinValue.
            if (item.ParamName == "$max")
            {
                return getLastKey();
            }
            else if (item.ParamName == "$min")
            {
                return getFirstKey();
            }
            else
                return Converter.ToDecimal(item);
        }
    }
}
