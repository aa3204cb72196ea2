/*
 * Specializes MultipleKeyTree for Guid keys. Keys pass to and from byte buffers through
 * Utils.CastToBytes and Utils.CastToGuid, and the three-argument constructor supplies
 * Comparers.ComparerGuid for ordering. Conversions from long, double and bool always throw
 * ZentarixException, and a string is parsed as a Guid. A query value resolves "$max" and "$min"
 * through getLastKey and getFirstKey, and anything else through Converter.ToGuid.
 */
using System;
using Zentarix.BPlusTree.Loaders;
using Zentarix.Common;
using Zentarix.LogicalTable;
using Zentarix.Client;

namespace Zentarix.BPlusTree.Tree
{
    using System.Collections.Generic;

    /// <summary>
    /// Tree that indexes Guids
    /// </summary>
    internal sealed class GuidTree : MultipleKeyTree<Guid>
    {
        internal GuidTree(TreeHeader Head, AbstractIndexTreeLoader<Guid> Loader, AbstractDataTreeLoader DataLoader, IComparer<Guid> Comparer)
            : base(Head, Loader, DataLoader, Comparer)
        {
        }

        /// <summary>
        /// Uses Comparers.ComparerGuid when no comparer is passed.
        /// </summary>
        internal GuidTree(TreeHeader Head, AbstractIndexTreeLoader<Guid> Loader, AbstractDataTreeLoader DataLoader)
            : base(Head, Loader, DataLoader, new Comparers.ComparerGuid())
        {
        }

        internal override void TToBytes(Guid value, byte[] buffer, int offset)
        {
            Utils.CastToBytes(value, buffer, offset);
        }

        internal override Guid BytesToT(byte[] value, int offset)
        {
            return Utils.CastToGuid(value, offset);
        }

        public override Guid TypeToT(long value)
        {
            throw new ZentarixException(string.Format(Zentarix.LogicalTable.Text.CannotConvert0ToGuid, value));
        }

        protected override Guid MinValue()
        {
            // All fields zero, the same value as Guid.Empty.
            return new Guid(0,
                (short)0, (short)0,
                byte.MinValue,
                byte.MinValue,
                byte.MinValue,
                byte.MinValue,
                byte.MinValue,
                byte.MinValue,
                byte.MinValue,
                byte.MinValue);
        }

        protected override Guid MaxValue()
        {
            // The int and short fields take their signed maximum, not all bits set, while every
            // byte field is 255.
            return new Guid(Int32.MaxValue,
                Int16.MaxValue, Int16.MaxValue,
                byte.MaxValue,
                byte.MaxValue,
                byte.MaxValue,
                byte.MaxValue,
                byte.MaxValue,
                byte.MaxValue,
                byte.MaxValue,
                byte.MaxValue);
        }

        public override Guid TypeToT(double value)
        {
            throw new ZentarixException(string.Format(Zentarix.LogicalTable.Text.CannotConvert0ToGuid, value));
        }

        public override Guid TypeToT(string value)
        {
            try
            {
                // new Guid(string) throws for null and badly formed text. Any such exception
                // becomes a ZentarixException naming the value, and the original exception is
                // dropped.
                return new Guid(value);
            }
            catch (Exception)
            {
                throw new ZentarixException(string.Format(Zentarix.LogicalTable.Text.CannotConvert0ToGuid, value));
            }
        }

        public override Guid TypeToT(bool value)
        {
            throw new ZentarixException(string.Format(Zentarix.LogicalTable.Text.CannotConvert0ToGuid, value));
        }

        public override Guid RpnValueToT(RpnValueItem item)
        {
            if (item.ParamName == "$max")
            {
                return getLastKey();
            }
            else if (item.ParamName == "$min")
            {
                return getFirstKey();
            }
            else
                return Converter.ToGuid(item);
        }
    }
}
