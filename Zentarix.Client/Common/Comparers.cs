/*
 * Wraps comparisons as comparer objects for generic IComparable values, byte arrays and strings;
 * the byte-array and string versions hand off to Utils helpers, passing along the case flag and
 * culture that the string comparer keeps.
 */
using System.Globalization;
using System;
using System.Collections.Generic;
namespace Zentarix.Common
{
    internal class NumericComparer<T> : Comparer<T> where T : IComparable
    {
        public override int Compare(T x, T y)
        {
            return x.CompareTo(y);
        }
    }
    internal class ByteArrayComparer : IComparer<byte[]>
    {
        public int Compare(byte[] x, byte[] y)
        {
            // Passes the shorter length as the count, e.g. 3 for arrays of 3 and 5 bytes; a null
            // argument throws here on Length before Utils is reached.
            return Utils.CompareByteArrays(x, y, Math.Min(x.Length, y.Length));
        }
    }
    internal class StringComparer : IComparer<string>
    {
        private bool CaseInsensitive;
        private CultureInfo Culture;
        public StringComparer(bool CaseInsensitive, CultureInfo Culture)
        {
            this.CaseInsensitive = CaseInsensitive;
            this.Culture = Culture;
        }
        public int Compare(string x, string y)
        {
            return Utils.CompareStrings(x, y, CaseInsensitive, Culture);
        }
    }
}
