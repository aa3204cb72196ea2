/*
 * Exposes a long array as IEnumerable<long>, optionally from the end. Array.Reverse works in
 * place, so the caller's array is left reversed. Every GetEnumerator call rewinds and returns the
 * same single enumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zentarix.Client;
using Zentarix.Common;
using Zentarix.LogicalTable;

namespace Zentarix.BPlusTree
{
    internal class LongToEnumerable : IEnumerable<long>
    {
        private readonly IEnumerator Enumerator;
        private readonly LongEnumerator EnumeratorLong;

        public LongToEnumerable(long[] InArray, bool fromEnd)
        {
            if (fromEnd)
                Array.Reverse(InArray);
            Enumerator = InArray.GetEnumerator();
            EnumeratorLong = new LongEnumerator(Enumerator);
        }

        public IEnumerator<long> GetEnumerator() { Enumerator.Reset(); return EnumeratorLong; }
        IEnumerator IEnumerable.GetEnumerator() { Enumerator.Reset(); return Enumerator; }
    }
}
