/*
 * Enumerable over the row values of string keys that share a prefix; each GetEnumerator call makes
 * a GetStartingWithIEnumerator, which moves the tree's own cursor to that prefix.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Zentarix.BPlusTree
{
    internal class GetStartingWithIEnum : IEnumerable<long>
    {
        private readonly Func<IEnumerator<long>> NewEnumerator;

        internal GetStartingWithIEnum(string key, MultipleKeyTree<string> Tree)
        {
            NewEnumerator = () => new GetStartingWithIEnumerator(key, Tree);
        }

        public IEnumerator<long> GetEnumerator() { return NewEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return NewEnumerator(); }
    }
}
