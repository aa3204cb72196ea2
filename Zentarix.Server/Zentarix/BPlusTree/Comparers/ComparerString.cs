/*
 * Compares string keys either ordinally or by a given culture, with case sensitivity fixed at
 * construction.
 */
namespace Zentarix.BPlusTree.Comparers
{
    using Client;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;

    internal sealed class ComparerString : IComparer<string>
    {
        /// <summary>
        /// Passing no culture leaves it null, which selects the ordinal path in Compare.
        /// </summary>
        public ComparerString(bool ignoreCase)
            : this(ignoreCase, null)
        {
        }
        readonly bool ignoreCase = true;

        private readonly CultureInfo culture;

        public ComparerString(bool ignoreCase, CultureInfo culture)
        {
            this.ignoreCase = ignoreCase;
            this.culture = culture;
        }

        int IComparer<string>.Compare(string x, string y)
        {
            if (culture == null)
            {
                // Without a culture the comparison is ordinal, and ignores case when ignoreCase is
                // set.
                return ignoreCase ? string.Compare(x, y, StringComparison.OrdinalIgnoreCase) : string.CompareOrdinal(x, y);
            }
            // With a culture set, the comparison follows that culture's collation rules and folds
            // case when ignoreCase is set.
            return (String.Compare(x, y, ignoreCase, culture));
        }
    }
}
