/*
 * Makes a B+ tree key range enumerable more than once: each GetEnumerator call builds a new
 * EnumeratorForGet from the captured bounds, direction, leaf loader and data tree, so every
 * enumeration has its own cursor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zentarix.BPlusTree.Loaders;

namespace Zentarix.BPlusTree
{
    internal class EnumerableForGet<T> : IEnumerable<long>
    {
        private readonly Func<EnumeratorForGet<T>> NewEnumerator;

        internal EnumerableForGet(LeafKey<T> FromLeafKey, LeafKey<T> ToLeafKey, bool Direction, AbstractIndexTreeLoader<T> Loader, DataTree DTree)
        {
            NewEnumerator = () => new EnumeratorForGet<T>(FromLeafKey, ToLeafKey, Direction, Loader, DTree);
        }

        public IEnumerator<long> GetEnumerator() { return NewEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return NewEnumerator(); }
    }
}
