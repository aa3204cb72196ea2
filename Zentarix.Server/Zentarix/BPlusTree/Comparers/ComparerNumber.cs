/*
 * Supplies one comparer object for the numeric and date key types, with each overload delegating
 * to the value type's own CompareTo.
 */
namespace Zentarix.BPlusTree.Comparers
{
    using LogicalTable;
    using System;
    using System.Collections;
    using System.Collections.Generic;

    internal sealed class ComparerNumber : IComparer<ulong>, IComparer<long>, IComparer<int>, IComparer<double>, IComparer<decimal>, IComparer<DateTime>
    {
        public int Compare(long x, long y)
        {
            return x.CompareTo(y);
        }

        public int Compare(ulong x, ulong y)
        {
            return x.CompareTo(y);
        }

        public int Compare(int x, int y)
        {
            return x.CompareTo(y);
        }

        /// <summary>
        /// Double.CompareTo treats NaN as equal to NaN and less than every other value, so NaN keys
        /// still sort consistently.
        /// </summary>
        public int Compare(double x, double y)
        {
            return x.CompareTo(y);
        }

        public int Compare(decimal x, decimal y)
        {
            return x.CompareTo(y);
        }

        public int Compare(DateTime x, DateTime y)
        {
            // Both sides are converted to UTC first, so a local time and a UTC time naming the
            // same instant compare as equal.
            return x.ToUniversalTime().CompareTo(y.ToUniversalTime());
        }
    }
}
