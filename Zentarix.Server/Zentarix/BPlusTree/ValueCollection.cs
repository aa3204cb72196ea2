/*
 * Exposes the values of a MultipleKeyTree as a read-only collection and hands enumeration to
 * ValueEnumerator, which walks the leaves from left to right.
 */
namespace Zentarix.BPlusTree
{
    using System.Collections;
    using System.Collections.Generic;

    internal class ValueCollection<T> : ICollection<long>, IEnumerable<long>, IEnumerable
    {
        private readonly MultipleKeyTree<T> Tree;

        public ValueCollection(MultipleKeyTree<T> Tree)
        {
            this.Tree = Tree;
        }

        public void Add(long item)
        {
        }

        public void Clear()
        {
        }

        public bool Contains(long item)
        {
            return false;
        }

        public void CopyTo(long[] array, int arrayIndex)
        {
        }

        public int Count
        {
            get
            {
                // Count comes from the tree's GetDiffKeysIndication, not from counting the
                // enumerated values.
                return this.Tree.GetDiffKeysIndication();
            }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public bool Remove(long item)
        {
            return false;
        }

        public IEnumerator<long> GetEnumerator()
        {
            // Each call builds a fresh enumerator, which its constructor has already positioned
            // before the first value.
            return new ValueEnumerator<T>(this.Tree);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new ValueEnumerator<T>(this.Tree);
        }
    }
}
