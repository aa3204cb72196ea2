using System;
using System.Collections.Generic;
using Zentarix.BPlusTree.Loaders;
using Zentarix.Client;
using Zentarix.LogicalTable;
using Zentarix.Common;
using Zentarix.BPlusTree.Comparers;
using Text = Zentarix.LogicalTable.Text;

namespace Zentarix.BPlusTree.Tree
{
    /// <summary>
    /// Класс реализует Б-Дерево для типа DateTime
    /// </summary>
    sealed class DateTimeTree : MultipleKeyTree<DateTime>
    {
        internal DateTimeTree(TreeHeader Head, AbstractIndexTreeLoader<DateTime> Loader, AbstractDataTreeLoader DataLoader, IComparer<DateTime> Comparer)
            : base(Head, Loader, DataLoader, Comparer)
        {
        }

        /// <summary>
        /// Without a comparer, the numeric comparer is used. BinarySearch below ignores the
        /// comparer anyway.
        /// </summary>
        internal DateTimeTree(TreeHeader Head, AbstractIndexTreeLoader<DateTime> Loader, AbstractDataTreeLoader DataLoader)
            : base(Head, Loader, DataLoader, new ComparerNumber())
        {
        }

        /// <summary>
        /// Keys are compared as UTC ticks, so equal instants of different DateTimeKind match.
        /// </summary>
        internal override int BinarySearch(DateTime[] aDT, DateTime valueDT, int startFrom, int arLen, IComparer<DateTime> comparer)
        {
            long value = valueDT.ToUniversalTime().Ticks;

            // An empty range throws, so callers must not search an empty array.
            if ((startFrom >= arLen) || (startFrom < 0) || (arLen > aDT.Length))
            {
                throw new ZentarixException(LogicalTable.Text.StartFromIsOutOfRange);
            }

            // Below the first key, int.MinValue is returned instead of -0, which could not be told
            // apart from a match at index 0.
            if (value < aDT[0].ToUniversalTime().Ticks)
            {
                return int.MinValue;
            }

            int l = startFrom;//low (for index)
            int u = arLen; //up (for index)
            u--;

            // Above the last key, -arLen is returned: the insertion point is the end. For example,
            // 3 keys gives -3.
            if (value > aDT[u].ToUniversalTime().Ticks)
            {
                return -arLen;
            }

            //BinarySearch
            int i;//current
            long diff;

            do
            {
                i = l + u >> 1;

                // Ticks differences cannot overflow a long because both are within the DateTime
                // range.
                diff = aDT[i].ToUniversalTime().Ticks - value;
                if (diff == 0)
                {
                    return i;
                }
                else
                    if (diff > 0)
                    {
                        u = i;
                        u--;
                    }
                    else
                    {
                        l = i;
                        l++;
                    }
            }
            while (l <= u);

            // On exit u is the last index below the value, so the insertion point is u + 1. For
            // example, keys 10, 20, 30 and value 25 gives -2.
            if(aDT[u].ToUniversalTime().Ticks == value)
            {
                return u;
            }
            else
            {
                u++;
                return -u;
            }
        }
        internal override void TToBytes(DateTime value, byte[] buffer, int offset)
        {
            Utils.CastToBytes(value, buffer, offset);
        }

        internal override DateTime BytesToT(byte[] value, int offset)
        {
            return Utils.CastToDateTime(value, offset);
        }

        /// <summary>
        /// Converts QBF fileds to real K types
        /// </summary>
        /// <param name="value">QBF field</param>
        /// <returns>converted K value</returns>
        public override DateTime TypeToT(long value)
        {
            return Utils.CastToDateTime(value);
        }
        /// <summary>
        /// return K[] min value
        /// </summary>
        /// <returns>value</returns>
        protected override DateTime MinValue()
        {
            return System.DateTime.MinValue;
        }

        /// <summary>
        /// return K[] max value
        /// </summary>
        /// <returns>value</returns>
        protected override DateTime MaxValue()
        {
            return System.DateTime.MaxValue;
        }

        /// <summary>
        /// Converts QBF fileds to real K types
        /// </summary>
        /// <param name="value">QBF field</param>
        /// <returns>converted K value</returns>
        public override DateTime TypeToT(double value)
        {
            // Fractional parts of the double are truncated before conversion.
            return Utils.CastToDateTime((long)value);
        }
        /// <summary>
        /// Converts QBF fileds to real K types
        /// </summary>
        /// <param name="value">QBF field</param>
        /// <returns>converted K value</returns>
        public override DateTime TypeToT(string value)
        {
            DateTime dt;
            // Parsing uses the current culture.
            if (!DateTime.TryParse(value, out dt))
            {
                throw new ZentarixException(string.Format(Text.CannotConvert0ToDateTime, value));
            }

            return dt;
        }

        /// <summary>
        /// Converts QBF fileds to real K types
        /// </summary>
        /// <param name="value">QBF field</param>
        /// <returns>converted K value</returns>
        public override DateTime TypeToT(bool value)
        {
            // A boolean never converts to a date. The call always throws.
            throw new ZentarixException(string.Format(Text.CannotConvert0ToDateTime, value));
        }

        /// <summary>
        /// Converts QBF ValueItem to real K types
        /// </summary>
        /// <param name="item">RPN value item</param>
        /// <returns>converted K value</returns>
        public override DateTime RpnValueToT(RpnValueItem item)
        {
            // $max and $min stand for the tree's current last and first keys instead of literal
            // values.
            if (item.ParamName == "$max")
            {
                return this.getLastKey();
            }
            else if (item.ParamName == "$min")
            {
                return this.getFirstKey();
            }
            return Converter.ToDateTime(item);
        }
    }
}
