using System;
using System.Collections.Generic;
namespace Zentarix.Common
{
    /// <summary>
    /// This class represents a container for long-type array.
    /// </summary>
    internal class LongArray : IList<long>
    {
        /// <summary>
            /// Initializes a new instance of the <see cref="LongArray"/> class.
            /// </summary>
            /// <param name="storageVar">The storage var.</param>
            /// <param name="columnCount">The column count.</param>
        public LongArray(long[] storageVar, int columnCount)
        {
            // The array is held by reference, not copied, so writes through this list reach the
            // caller's array and the reverse.
            this.storageVar = storageVar;
            this.columnCount = columnCount;
        }
        public long[] storageVar { get; set; }
        /// <summary>
        /// Row width used by the two-index indexer.
        /// </summary>
        public int columnCount { get; set; }
        #region IList<long> Members
        /// <summary>
            /// Determines the index of a specific item in the <see cref="T:System.Collections.Generic.IList`1"/>.
            /// </summary>
            /// <param name="item">The object to locate in the <see cref="T:System.Collections.Generic.IList`1"/>.</param>
            /// <returns>
            /// The index of <paramref name="item"/> if found in the list; otherwise, -1.
            /// </returns>
        public int IndexOf(long item)
        {
            throw new NotImplementedException();
        }
        /// <summary>
            /// Inserts an item to the <see cref="T:System.Collections.Generic.IList`1"/> at the specified index.
            /// </summary>
            /// <param name="index">The zero-based index at which <paramref name="item"/> should be inserted.</param>
            /// <param name="item">The object to insert into the <see cref="T:System.Collections.Generic.IList`1"/>.</param>
        public void Insert(int index, long item)
        {
            throw new NotImplementedException();
        }
        /// <summary>
            /// Removes the <see cref="T:System.Collections.Generic.IList`1"/> item at the specified index.
            /// </summary>
            /// <param name="index">The zero-based index of the item to remove.</param>
        public void RemoveAt(int index)
        {
            throw new NotImplementedException();
        }
        /// <summary>
            /// Gets or sets the element at the specified index.
            /// </summary>
            /// <param name="index">The index.</param>
        public long this[int index]
        {
            get
            {
                // A single index addresses the flat array directly and ignores columnCount.
                return storageVar[index];
            }
            set
            {
                storageVar[index] = value;
            }
        }
        #endregion
        #region ICollection<long> Members
        /// <summary>
            /// Adds an item to the <see cref="T:System.Collections.Generic.ICollection`1"/>.
            /// </summary>
            /// <param name="item">The object to add to the <see cref="T:System.Collections.Generic.ICollection`1"/>.</param>
        public void Add(long item)
        {
            throw new NotImplementedException();
        }
        /// <summary>
            /// Removes all items from the <see cref="T:System.Collections.Generic.ICollection`1"/>.
            /// </summary>
        public void Clear()
        {
            throw new NotImplementedException();
        }
        /// <summary>
            /// Determines whether the <see cref="T:System.Collections.Generic.ICollection`1"/> contains a specific value.
            /// </summary>
            /// <param name="item">The object to locate in the <see cref="T:System.Collections.Generic.ICollection`1"/>.</param>
            /// <returns>
            /// true if <paramref name="item"/> is found in the <see cref="T:System.Collections.Generic.ICollection`1"/>; otherwise, false.
            /// </returns>
        public bool Contains(long item)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Gets the range of items in array.
        /// </summary>
        /// <param name="from">From.</param>
        /// <param name="to">To.</param>
        public long[] GetRange(int from, int to)
        {
            // to is exclusive and is clamped to the array length: with 10 items, from 2 and to 15
            // give 8 items (indexes 2 to 9). from is not clamped, so callers must keep 0 <= from
            // <= to before the raw copy below.
            int len = to > storageVar.Length ? storageVar.Length - from : to - from;
            long[] dest = new long[len];
            unsafe
            {
                fixed (long* lptrSrc = storageVar, lptrDest = dest)
                {
                    // Pointer arithmetic on long* steps by whole elements, while the copy length
                    // is in bytes, len * 8.
                    Utils.MemCopy((byte*)(lptrSrc + from), (byte*)lptrDest, len * sizeof(long));
                }
            }
            return dest;
        }
        /// <summary>
            /// Copies to.
            /// </summary>
            /// <param name="array">The array.</param>
            /// <param name="arrayIndex">Index of the array.</param>
        public void CopyTo(long[] array, int arrayIndex)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Gets the count.
        /// </summary>
        public int Count
        {
            // Counts every stored value, not rows.
            get { return storageVar.Length; }
        }
        /// <summary>
            /// Gets a value indicating whether this instance is read only.
            /// </summary>
        public bool IsReadOnly
        {
            get { throw new NotImplementedException(); }
        }
        /// <summary>
            /// Removes the specified item.
            /// </summary>
            /// <param name="item">The item.</param>
        public bool Remove(long item)
        {
            throw new NotImplementedException();
        }
        #endregion
        #region IEnumerable<long> Members
        /// <summary>
            /// Gets or sets the element at row i, column j.
            /// </summary>
            /// <param name="i">Index i.</param>
            /// <param name="j">Index j.</param>
        public long this[int i, int j]
        {
            get
            {
                // Row-major layout: with columnCount 3, [2, 1] maps to flat index 2 * 3 + 1 = 7.
                return storageVar[(i * columnCount) + j];
            }
            set
            {
                storageVar[(i * columnCount) + j] = value;
            }
        }
        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.IEnumerator"/> object that can be used to iterate through the collection.
        /// </returns>
        public IEnumerator<long> GetEnumerator()
        {
            throw new NotImplementedException();
        }
        #endregion
        #region IEnumerable Members
        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.IEnumerator"/> object that can be used to iterate through the collection.
        /// </returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
