using System.Collections;
using System.Collections.Generic;
using Zentarix.BPlusTree.Loaders;

namespace Zentarix.BPlusTree
{
    internal class EnumerableForGet<T> : IEnumerable<long>
    {
        private readonly EnumeratorForGet<T> Enumerator;

        internal EnumerableForGet(LeafKey<T> FromLeafKey, LeafKey<T> ToLeafKey, bool Direction, AbstractIndexTreeLoader<T> Loader, DataTree DTree)
        {
            Enumerator = new EnumeratorForGet<T>(FromLeafKey, ToLeafKey, Direction, Loader, DTree);
        }

        public IEnumerator<long> GetEnumerator() { return Enumerator; }
        IEnumerator IEnumerable.GetEnumerator() { return Enumerator; }
    }
}
