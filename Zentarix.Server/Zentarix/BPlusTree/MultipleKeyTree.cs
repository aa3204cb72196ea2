/*
 * Implements an abstract B+ tree index that maps keys of type T to long values. Leaves are linked
 * to their left and right neighbours by page number, and when a data loader is supplied a DataTree
 * expands each leaf value into an array of longs. Insert and Remove descend from Root through
 * IndexNode.GetNextNode to a leaf and hand the work to the Leaf methods. Range queries build a
 * LeafSet, which is a page list plus a first and last key index, and LeafSetToLong turns it into
 * values; the set operations compare page lists through FindLeafSetsChain. Reset(T), HasNext,
 * NextKey, HasPrevious, PreviousKey and StartsWithBasic share one cursor held in CurLeafTraverse,
 * CurLeafOffset and currentKey, and most public methods lock the instance through
 * MethodImplOptions.Synchronized.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Zentarix.Client;
using Zentarix.BPlusTree.Loaders;
using Zentarix.Common;
using System.Runtime.CompilerServices;
using Zentarix.LogicalTable;
using Zentarix.LogicalTable.BPlusTree;

namespace Zentarix.BPlusTree
{
    abstract class MultipleKeyTree<T> : ITree<T>, ITree
    {
        /// <summary>
        /// Created only when a data loader is passed to a constructor. Get, LeafSetToLong,
        /// LeafSetToLongNatural and the iterator (when SingleTree is false) call its GetAllValues
        /// on leaf values, so those paths need it to be set.
        /// </summary>
        internal DataTree DTree;
        /// <summary>
        /// Starts as BTreeUtils.NullPage and is read and written only through the Page property.
        /// </summary>
        protected long page = BTreeUtils.NullPage;
        /// <summary>
        /// Persisted tree state: the root page, the Opened flag, fill parameters, MaxKeyCount,
        /// KeySize and DiffKeys. Serialize turns it into bytes, and the Root property keeps
        /// Header.Root in step with the cached root node.
        /// </summary>
        public TreeHeader Header;
        /// <summary>
        /// Set by Close so that the loaders are flushed and closed once; isClosed reports it.
        /// </summary>
        private bool closed;
        /// <summary>
        /// Fixed by the constructors: true when the stored header's Opened flag was 0. A header
        /// still marked as opened leaves the tree invalid.
        /// </summary>
        private readonly bool valid;
        /// <summary>
        /// When true, the iterator returns the leaf value itself rather than resolving it through
        /// DTree.
        /// </summary>
        internal bool SingleTree;
        public IComparer<T> comparer;
        internal AbstractDataTreeLoader DataLoader;
        /// <summary>
        /// Cached root node. The Root property reloads it whenever Header.Root names a different
        /// page, and it moves the node's isUsed pin as it does so.
        /// </summary>
        internal Node<T> root;
        protected AbstractIndexTreeLoader<T> loader;
        internal ObjectType Type;

        /// <summary>
        /// Cursor state for Reset(T), NextKey and PreviousKey. CurLeafOffset is the index, within
        /// CurLeafTraverse, of the key last returned, and currentKey is that key.
        /// </summary>
        private Leaf<T> CurLeafTraverse;
        private int CurLeafOffset = 0;
        private T currentKey;

        /// <summary>
        /// Base constructor from an in-memory header. Validity comes from the Opened flag, and
        /// nothing is saved here; the internal constructors that chain to it do the saving.
        /// </summary>
        MultipleKeyTree(TreeHeader Head, IComparer<T> Comparer, 
            AbstractIndexTreeLoader<T> Loader)
        {
            Header = Head;
            comparer = Comparer;
            loader = Loader;
            if (Head.Opened == 0)
                valid = true;
            else
                valid = false;
        }

        /// <summary>
        /// Reads the header from the page bytes at offset 0. A header marked as opened has its flag
        /// cleared and is saved, and the tree is flagged invalid. The tree is saved again at the
        /// end in either case.
        /// </summary>
        MultipleKeyTree(byte[] pageContent, IComparer<T> Comparer, 
            AbstractIndexTreeLoader<T> Loader )
        {
            Header = (TreeHeader)Utils.CastToObject(pageContent, 0, Header.GetType());
            if (Header.Opened == 1) 
            {
                Header.Opened = 0;
                Loader.SaveTree(this);
                valid = false;
            } else
                valid = true;
            comparer = Comparer;
            loader = Loader;
            Loader.SaveTree(this);
        }

        MultipleKeyTree() { }

        /// <summary>
        /// Builds the data tree only when a data loader is given. It then marks the object as an
        /// index tree and saves it through the index loader.
        /// </summary>
        internal MultipleKeyTree(TreeHeader Head, AbstractIndexTreeLoader<T> Loader,  
            AbstractDataTreeLoader DataLoader, IComparer<T> Comparer) : this(Head, Comparer, Loader)
        {
            if (DataLoader != null) 
            {
                this.DataLoader = DataLoader;
                DTree = new DataTree(DataLoader, Head);
            }
            Type = ObjectType.IndexTree;
            Loader.SaveTree(this);
        }

        /// <summary>
        /// Stores the given root page in the header after the chained constructors have already
        /// saved the tree.
        /// </summary>
        internal MultipleKeyTree(TreeHeader Head, AbstractIndexTreeLoader<T> Loader,
            AbstractDataTreeLoader DataLoader, IComparer<T> Comparer,
            long RootPage) : this(Head, Loader, DataLoader, Comparer)
        {
            Header.Root = RootPage;
        }

        /// <summary>
        /// Page-content counterpart of the header constructor above. The DataTree is built from the
        /// header just read from the bytes.
        /// </summary>
        internal MultipleKeyTree(byte[] pageContent, AbstractIndexTreeLoader<T> Loader,
            AbstractDataTreeLoader DataLoader, IComparer<T> Comparer)
            : this(pageContent, Comparer, Loader)
        {
            if (DataLoader != null) 
            {
                this.DataLoader = DataLoader;
                DTree = new DataTree(DataLoader, Header);
            }
            Type = ObjectType.IndexTree;
            Loader.SaveTree(this);
        }

        /// <summary>
        /// Adds one key/value pair and returns the page of the leaf that received it, or -1 when no
        /// leaf could be reached. The key is passed through Truncate first so that stored and
        /// searched keys agree.
        /// </summary>
        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public long Insert(T key, long value)
        {
            key = Truncate(key);
            Leaf<T> l;
            // Reading the Root property here also refreshes the root field, which the else branch
            // reads directly.
            if (Root == null)
            {
                // In an empty tree a new leaf becomes the root. Its isUsed count is raised while
                // it is filled and saved, and the Root setter then takes its own pin before the
                // local one is released.
                l = new Leaf<T>(this);
                l.isUsed++;
                l.Insert(key, value);
                loader.SaveLeaf(l);
                Root = l;
                l.isUsed--;
                return l.Page;
            }
            else
            {
                if (root.Type == ObjectType.IndexNode)
                {
                    IndexNode<T> inode = root as IndexNode<T>;
                    long page;
                    // Descends one level per pass. LoadIndexNode returns null once the page is not
                    // an index node, so the last page from GetNextNode is the leaf to load.
                    do
                    {
                        page = inode.GetNextNode(key);
                        inode = loader.LoadIndexNode(page);
                    } while (inode != null);
                    l = loader.LoadLeaf(page);
                }
                else
                    l = root as Leaf<T>;

                if (l != null)
                {
                    // isUsed is held across Leaf.Insert, which may rewrite or split the leaf. The
                    // returned page is that of the leaf the descent reached.
                    l.isUsed++;
                    l.Insert(key, value);
                    l.isUsed--;
                    return l.Page;
                }
            }
            return -1;
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public bool Remove(T key, long value)
        {
            bool lastValue;
            return Remove(key, value, out lastValue);
        }

        /// <summary>
        /// Removes one value under a key. lastValue is set by the leaf. The method returns true
        /// whenever a leaf was reached, whether or not the pair existed, and false for an empty
        /// tree.
        /// </summary>
        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public bool Remove(T key, long value, out bool lastValue)
        {
            key = Truncate(key);
            lastValue = false;
            if (Root == null)
                return false;

            Leaf<T> l;

            if( root.Type == ObjectType.IndexNode)
            {
                IndexNode<T> inode = root as IndexNode<T>;
                long page;

                do
                {
                    page = inode.GetNextNode(key);
                    inode = loader.LoadIndexNode(page);
                } while (inode != null);
                
                l = loader.LoadLeaf(page);
            } else
                l = root as Leaf<T>;

            if (l != null)
            {
                l.isUsed++;
                // A true result from Leaf.Remove empties the tree. The header root is set to
                // NullPage and the Root setter releases its pin on the old root, so the local
                // isUsed increment is only undone in the else branch.
                if (l.Remove(key, value, out lastValue))
                {
                    Header.Root = BTreeUtils.NullPage;
                    Root = null;
                }
                else
                    l.isUsed--;
                return true;
            }
            return false;
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public void Remove(T key)
        {
            Remove(key, true);
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        internal bool Remove(T key, bool DelTree)
        {
            key = Truncate(key);
            if (Root == null)
                return false;

            Leaf<T> l;

            if (root.Type == ObjectType.IndexNode)
            {
                IndexNode<T> inode = root as IndexNode<T>;
                long page;

                do
                {
                    page = inode.GetNextNode(key);
                    inode = loader.LoadIndexNode(page);
                } while (inode != null);

                l = loader.LoadLeaf(page);
            }
            else
                l = root as Leaf<T>;

            if (l != null)
            {
                l.isUsed++;
                l.RemoveKey(key, DelTree);
                l.isUsed--;
                return true;
            }
            return false;
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public IEnumerable<long> GetLeftNaturalEnum(T key, bool fromEnd)
        {
            LeafKey<T> lk = GetLeaf(key);
            if (lk.Leaf == null)
                return new long[0];
            LeafKey<T> empty;
            empty.Index = -1;
            empty.Present = false;
            empty.Leaf = null;
            return BetweenNaturalEnum(empty, lk, fromEnd);
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public IEnumerable<long> GetRightNaturalEnum(T key, bool fromEnd)
        {
            LeafKey<T> lk = GetLeaf(key);
            if (lk.Leaf == null)
                return new long[0];
            LeafKey<T> empty;
            empty.Index = -1;
            empty.Present = false;
            empty.Leaf = null;
            return BetweenNaturalEnum(lk, empty, fromEnd);
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public IEnumerable<long> BetweenNaturalEnum(T key1, T key2, bool fromEnd)
        {
            LeafKey<T> lk1 = GetLeaf(key1);
            if (lk1.Leaf == null)
                return new long[0];

            LeafKey<T> lk2= GetLeaf(key2);
            return BetweenNaturalEnum(lk1, lk2, fromEnd);
        }

        /// <summary>
        /// Callers return early when GetLeaf finds no leaf, so Root is non-null here. Forward
        /// enumeration fills an open start with index 0 of the leftmost leaf, reached through
        /// LowNodes[0]. Backward enumeration fills an open end with the last key of the rightmost
        /// leaf, reached through DownNode, and passes the end first to EnumerableForGet with the
        /// direction flag set to false.
        /// </summary>
        IEnumerable<long> BetweenNaturalEnum(LeafKey<T> key1, LeafKey<T> key2, bool fromEnd)
        {
            if (!fromEnd)
            {
                if (key1.Leaf == null)
                {
                    if (Root.Type == ObjectType.Leaf)
                        key1.Leaf = Root as Leaf<T>;
                    else
                    {
                        IndexNode<T> inode = Root as IndexNode<T>;
                        long page = 0;

                        while (inode != null)
                        {
                            page = inode.LowNodes[0];
                            inode = Loader.LoadIndexNode(page);
                        }

                        key1.Leaf = Loader.LoadLeaf(page);
                    }

                    key1.Index = 0;
                    key1.Present = true;
                }

                return(new EnumerableForGet<T>(key1, key2, true, Loader, DTree));
            }
            else
            {
                if (key2.Leaf == null)
                {
                    if (Root.Type == ObjectType.Leaf)
                        key2.Leaf = Root as Leaf<T>;
                    else
                    {
                        IndexNode<T> inode = Root as IndexNode<T>;
                        long page = 0;

                        while (inode != null)
                        {
                            page = inode.DownNode;
                            inode = Loader.LoadIndexNode(page);
                        }

                        key2.Leaf = Loader.LoadLeaf(page);
                    }

                    key2.Index = key2.Leaf.KeyCount - 1;
                    key2.Present = true;
                }
                return (new EnumerableForGet<T>(key2, key1, false, Loader, DTree));
            }
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public T getLastKey()
        {
            if (Root == null)
                return MaxValue();
            
            if( Root is Leaf<T> )
                return Root.Keys[Root.KeyCount - 1];
            else
            {
                IndexNode<T> inode = (IndexNode<T>)Root;
                long page = 0;
                while (inode != null)
                {
                    page = inode.DownNode;
                    inode = Loader.LoadIndexNode(page);
                }
                Leaf<T> l = Loader.LoadLeaf(page);
                return l.Keys[l.KeyCount - 1];
            }
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public T getFirstKey()
        {
            if (Root == null)
                return MinValue();

            if (Root is Leaf<T>)
                return Root.Keys[0];
            else
            {
                IndexNode<T> inode = (IndexNode<T>)Root;
                long page = 0;
                while (inode != null)
                {
                    page = inode.LowNodes[0];
                    inode = Loader.LoadIndexNode(page);
                }
                Leaf<T> l = Loader.LoadLeaf(page);
                return l.Keys[0];
            }
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public long[] Get(T key) 
        {
            key = Truncate(key);
            LeafKey<T> lk = GetLeaf(key);
            if(lk.Present)
                return DTree.GetAllValues(lk.Leaf.Values[lk.Index]);
            return BTreeUtils.EmptyArray;
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public LeafSet GetLS(T key) {
            key = Truncate(key);
            LeafSet ls;
            LeafKey<T> lk = GetLeaf(key);
            if(lk.Leaf==null)
            {
                ls.Leaves = new long[0];
                ls.FirstLeafKeyIndex = -1;
                ls.LastLeafKeyIndex = -1;
                return ls;
            }

            ls.Leaves = new long[] { lk.Leaf.Page };
            ls.FirstLeafKeyIndex = lk.Index;
            if (!lk.Present)
                ls.LastLeafKeyIndex = lk.Index - 1;
            else
                ls.LastLeafKeyIndex = lk.Index;
            return ls;
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public LeafSet Between(T keyA, T keyB) {
            keyA = Truncate(keyA);
            keyB = Truncate(keyB);
            LeafKey<T> first, second;
            LeafSet ls;
            int compare = Comparer.Compare(keyA, keyB);
            // With equal keys only a single leaf position is returned. An absent key gives an
            // empty range there, as in GetLS.
            if (compare == 0){
                LeafKey<T> lk = GetLeaf(keyA);
                if (lk.Leaf != null)
                {
                    ls.Leaves = new long[] { lk.Leaf.Page };
                    ls.FirstLeafKeyIndex = lk.Index;
                    ls.LastLeafKeyIndex = lk.Present ? lk.Index : lk.Index - 1; 
                    return ls;
                }
                else
                {
                    ls.Leaves = null;
                    ls.FirstLeafKeyIndex = -1;
                    ls.LastLeafKeyIndex = -1;
                    return ls;
                }
            }
            else if (compare >0)
            {
                first = GetLeaf(keyB);
                second = GetLeaf(keyA);
            }
            else
            {
                first = GetLeaf(keyA);
                second = GetLeaf(keyB);
            }

            if (first.Leaf == null)
            {
                ls.Leaves = null;
                ls.FirstLeafKeyIndex = -1;
                ls.LastLeafKeyIndex = -1;
                return ls;
            }

            // Example: upper key absent at insertion index 0 of page 9 gives Last -1. With pages
            // [5,7,9] and First 2, page 5 is read from index 2, page 7 in full, and page 9 not at
            // all.
            if (!second.Present)
                second.Index = second.Index - 1;

            ls.FirstLeafKeyIndex = first.Index;
            ls.LastLeafKeyIndex = second.Index;

            Leaf<T> l = first.Leaf;
            List<long> leaves= new List<long>();
            // Follows RightNode links from the first leaf until the second leaf's page is reached.
            // The second leaf must lie to the right of the first for the walk to end.
            while (l.Page != second.Leaf.Page)
            {
                leaves.Add(l.Page);
                l = Loader.LoadLeaf(l.RightNode);
            }
            leaves.Add(l.Page);
            ls.Leaves = leaves.ToArray();
            return ls;
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public LeafSet GetRightLS(T key, bool includeSelf, int limitRecords)
        {
            key = Truncate(key);
            LeafSet ls;
            LeafKey<T> lk = GetStartPointToSearch(key, includeSelf, true);
            if (lk.Leaf == null)
            {
                ls.Leaves = null;
                ls.FirstLeafKeyIndex = -1;
                ls.LastLeafKeyIndex = -1;
                return ls;
            }

            ls.FirstLeafKeyIndex = lk.Index;
            bool checklimit;
            int limit = limitRecords;
            if (limit > 0)
            {
                checklimit = true;
                limit =limit+ lk.Index;
            }
            else
                checklimit = false;

            List<long> leaves= new List<long>();

            Leaf<T> l = lk.Leaf;
            // Example: limit 5 starting at index 2 of a 4-key leaf gives limit 7. After that leaf
            // limit is 3, and after a 6-key leaf it is -3, so the loop breaks and LastLeafKeyIndex
            // = 6 - 3 - 1 = 2. That returns 2 keys plus 3 keys, which is 5.
            while (l.RightNode != BTreeUtils.NullPage)
            {
                leaves.Add(l.Page);
                if (checklimit)
                {
                    limit -= l.KeyCount;
                    if (limit <= 0)
                        break;
                }
                l = Loader.LoadLeaf(l.RightNode);
            }
            // A positive limit here means the rightmost leaf was reached before the cap. That leaf
            // has not been added yet and is cut at the remaining count.
            if (limit > 0)
            {
                leaves.Add(l.Page);
                if (limit < l.KeyCount)
                    ls.LastLeafKeyIndex = limit - 1;
                else
                    ls.LastLeafKeyIndex = l.KeyCount - 1;
            }
            else if (limit == 0 && checklimit)
                ls.LastLeafKeyIndex = l.KeyCount - 1;
            else
            {
                // With a cap, a negative limit counts keys past the cap inside the last added
                // leaf. Without a cap, the loop stopped at the rightmost leaf, which still has to
                // be added in full.
                if (checklimit)
                    ls.LastLeafKeyIndex = l.KeyCount + limit - 1;
                else
                {
                    leaves.Add(l.Page);
                    ls.LastLeafKeyIndex = l.KeyCount - 1;
                }
            }
                
            ls.Leaves = leaves.ToArray();
            return ls;
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public LeafSet GetLeftLS(T key, bool includeSelf, int limitRecords)
        {
            key = Truncate(key);
            bool checklimit;
            int limit;
            LeafSet ls = new LeafSet();
            LeafKey<T> lk = GetStartPointToSearch(key, includeSelf, false);
            if (lk.Leaf == null)
            {
                ls.Leaves = null;
                ls.FirstLeafKeyIndex = -1;
                ls.LastLeafKeyIndex = -1;
                return ls;
            }

            limit = limitRecords;
            if (limit > 0)
            {
                // The keys after the start index in the start leaf are added to the limit, because
                // the loop subtracts that leaf's full KeyCount. Example: limit 3 at index 1 of a
                // 5-key leaf gives 3 + 5 - 1 - 1 = 6. After that leaf 1 is left, and a 4-key leaf
                // to its left takes it to -3, so FirstLeafKeyIndex is 3. That returns one key
                // there plus indices 0 and 1 of the start leaf.
                limit = limit+lk.Leaf.KeyCount - lk.Index -1;
                checklimit = true;
            } 
            else
                checklimit = false;

            List<long> leaves= new List<long>();
            ls.LastLeafKeyIndex = lk.Index;
            Leaf<T> l = lk.Leaf;
            while (l.LeftNode != BTreeUtils.NullPage)
            {
                leaves.Add(l.Page);
                if (checklimit)
                {
                    limit -= l.KeyCount;
                    if (limit <= 0)
                        break;
                }
                l = Loader.LoadLeaf(l.LeftNode);
            }
            // The leftmost leaf was reached with room left. It is added and cut to its last limit
            // keys, with the start clamped at 0.
            if (limit > 0)
            {
                leaves.Add(l.Page);
                ls.FirstLeafKeyIndex = l.KeyCount - limit;
                if (ls.FirstLeafKeyIndex < 0)
                    ls.FirstLeafKeyIndex= 0;
            }
            else if (limit == 0 && checklimit)
                ls.FirstLeafKeyIndex = 0;
            else
                if (checklimit)
                    ls.FirstLeafKeyIndex = -limit;
                else
                {
                    leaves.Add(l.Page);
                    ls.FirstLeafKeyIndex = 0;
                }

            leaves.Reverse();

            ls.Leaves = leaves.ToArray();
            return ls;
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public long[] GetLeft(T key, bool includeSelf, int limitRecords)
        {
            try
            {
                return LeafSetToLong(GetLeftLS(key, includeSelf, limitRecords),false);
            }
            catch (SearchNullResult)
            {
                return BTreeUtils.EmptyArray;
            }
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public long[] GetRight(T key, bool includeSelf, int limitRecords)
        {
            try
            {
                return LeafSetToLong(GetRightLS(key, includeSelf, limitRecords), false);
            }
            catch (SearchNullResult)
            {
                return BTreeUtils.EmptyArray;
            }
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public long[] GetTop(T key, int limit, bool inverseOrder)
        {
            try
            {
                if (inverseOrder)
                    return LeafSetToLong(GetRightLS(key, true, limit), false);
                else
                    return LeafSetToLong(GetLeftLS(key, true, limit), false);
            }
            catch (SearchNullResult)
            {
                return BTreeUtils.EmptyArray;
            }
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public LeafKey<T> GetLeaf(T key)
        {
            LeafKey<T> lk = new LeafKey<T>();
            if (Root == null)
            {
                lk.Present = false;
                lk.Leaf = null;
                lk.Index = -1;
                return lk;
            }
            Leaf<T> l;
            if (Root.Type == ObjectType.IndexNode)
            {
                IndexNode<T> inode = Root as IndexNode<T>;
                long page = 0;

                while (inode!=null) 
                {
                    page = inode.GetNextNode(key);
                    inode = Loader.LoadIndexNode(page);
                }
                l = Loader.LoadLeaf(page);
            }
            else
                l = Root as Leaf<T>;

            if (l != null)
            {
                lk.Leaf = l;
                // BinarySearch uses negative results for misses. int.MinValue maps to index 0, and
                // other results are negated. Example: keys [10,20,30] and 25 gives -2, so Index is
                // 2. The key 40 gives -3, so Index is 3, which equals KeyCount and points past the
                // leaf.
                int index = BinarySearch(l.Keys, key, 0, l.KeyCount, KeysComparer);
                if (index >= 0)
                {
                    lk.Present = true;
                    lk.Index = index;
                }
                else
                {
                    lk.Present = false;
                    if (index == int.MinValue)
                        lk.Index = 0;
                    else
                        lk.Index = -index;
                }
                return lk;
            }
            else
            {
                lk.Present = false;
                lk.Leaf = null;
                lk.Index = -1;
                return lk;
            }
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public long[] LeafSetToLong(LeafSet leafSet, bool getKeys)
        {
            if (leafSet.Leaves == null || leafSet.FirstLeafKeyIndex < 0)
                return BTreeUtils.EmptyArray;
            List<long[]> result = new List<long[]>();
            int start, count;
            Leaf<T> l;
            for (int i = 0; i < leafSet.Leaves.Length; i++)
            {
                if (i == 0)
                    start = leafSet.FirstLeafKeyIndex;
                else 
                    start=0;
                l = Loader.LoadLeaf(leafSet.Leaves[i]);
                if(i==leafSet.Leaves.Length-1)
                    count = leafSet.LastLeafKeyIndex+1;
                else
                    count = l.KeyCount;

                while(start<count)
                {
                        result.Add(DTree.GetAllValues(l.Values[start]));
                        start++;
                }
            }
            if (result.Count == 0)
                return new long[0];
            return BTreeUtils.Union(result.ToArray());
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public long[] LeafSetToLongNatural(LeafSet leafSet, bool getKeys)
        {
            if (leafSet.Leaves == null || leafSet.FirstLeafKeyIndex < 0)
                return BTreeUtils.EmptyArray;
            int start, count;
            int resultLen=0;
            List<long[]> result= new List<long[]>();
            Leaf<T> l;
            for (int i = 0; i < leafSet.Leaves.Length; i++)
            {
                if (i == 0)
                    start = leafSet.FirstLeafKeyIndex;
                else 
                    start=0;
                l = Loader.LoadLeaf(leafSet.Leaves[i]);
                if(i==leafSet.Leaves.Length-1)
                    count = leafSet.LastLeafKeyIndex+1;
                else
                    count = l.KeyCount;

                while(start<count)
                {
                    long[] arr = DTree.GetAllValues(l.Values[start]);
                    result.Add(arr);
                    start++;
                    resultLen += arr.Length;
                }
            }

            long[] ret = new long[resultLen];
            int im = 0;
            foreach(long[] lr in result)
            {
                BTreeUtils.ArrayCopy(lr, 0, ret, im, lr.Length);
                im += lr.Length;
            }

            return ret;
        }

        /// <summary>
        /// Moves GetLeaf's position to the first key to return. direction true means rightward and
        /// include keeps an exact match. Exactly one of the four blocks below runs, and each steps
        /// into the neighbouring leaf when the index leaves the current one. No neighbour gives a
        /// null leaf. Example: with keys [10,20,30] and an absent key 25 at Index 2, both rightward
        /// modes start at 30 and both leftward modes start at 20.
        /// </summary>
        internal LeafKey<T> GetStartPointToSearch(T key, bool include, bool direction)
        {
            LeafKey<T> lk = GetLeaf(key);
            LeafKey<T> result;

            int start = lk.Index;
            Leaf<T> l = lk.Leaf;
            if (l == null)
            {
                result.Present = false;
                result.Index = -1;
                result.Leaf = null;
                return result;
            }

            if(include)
            {
                // Only an insertion index at KeyCount can leave the leaf here, since a found key
                // keeps its own index.
                if(direction)
                    if (start >= l.KeyCount)
                        if (l.RightNode == BTreeUtils.NullPage)
                        {
                            result.Present = false;
                            result.Index = 0;
                            result.Leaf = null;
                            return result;
                        }
                        else
                        {
                            lk.Leaf = Loader.LoadLeaf(l.RightNode);
                            lk.Index = 0;
                        }
            }

            if(!include)
            {
                if (direction)
                {
                    // An exact match is skipped by stepping one place right. An absent key already
                    // points at the next larger key.
                    if (lk.Present)
                        lk.Index = lk.Index + 1;
                    if (lk.Index >= l.KeyCount)
                        if (l.RightNode == BTreeUtils.NullPage)
                        {
                            result.Present = false;
                            result.Index = 0;
                            result.Leaf = null;
                            return result;
                        }
                        else
                        {
                            lk.Leaf = Loader.LoadLeaf(l.RightNode);
                            lk.Index = 0;
                        }
                }
            }

            if (include && !direction)
            {
                // An absent key's insertion index points at the next larger key, so one step left
                // gives the largest smaller key.
                if (!lk.Present)
                    lk.Index = lk.Index - 1;
                if (lk.Index < 0)
                    if (l.LeftNode == BTreeUtils.NullPage)
                    {
                        result.Present = false;
                        result.Index = 0;
                        result.Leaf = null;
                        return result;
                    }
                    else
                    {
                        lk.Leaf = Loader.LoadLeaf(l.LeftNode);
                        lk.Index = lk.Leaf.KeyCount - 1;
                    }
            }

            if (!include && !direction)
            {
                // Stepping left happens whether or not the key was found. A found key is excluded,
                // and an absent key moves to the largest smaller key.
                lk.Index = lk.Index - 1;
                if (lk.Index < 0)
                    if (l.LeftNode == BTreeUtils.NullPage)
                    {
                        result.Present = false;
                        result.Index = 0;
                        result.Leaf = null;
                        return result;
                    }
                    else
                    {
                        lk.Leaf = Loader.LoadLeaf(l.LeftNode);
                        lk.Index = lk.Leaf.KeyCount - 1;
                    }
            }
            result = lk;
            return result;
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public long[] Intersection(LeafSet a, LeafSet b)
        {
            if (a.Leaves == null || b.Leaves == null)
                return BTreeUtils.EmptyArray;

            return BTreeUtils.Intersection(LeafSetToLong(a,false), LeafSetToLong(b,false));            
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public long[] Minus(LeafSet a, LeafSet b)
        {
            if (a.Leaves == null)
                return BTreeUtils.EmptyArray;
            if (a.Leaves != null && b.Leaves == null)
                return LeafSetToLong(a, false);

            long[] arraya = a.Leaves;
            long[] arrayb = b.Leaves;

            int lena = arraya.Length;
            int lenb = arrayb.Length;

            LeafSet r;

            LeafSetsChain chain = FindLeafSetsChain(arraya, arrayb);

            // With disjoint or identical page lists no trimming is done, and both sets are
            // expanded whole.
            if (chain.pageChain == leafSetsPages.DontIntersect)
                return BTreeUtils.Minus(LeafSetToLong(a, false), LeafSetToLong(b, false));

            if (chain.pageChain == leafSetsPages.ArrayAIsEqualsArrayB)
                return BTreeUtils.Minus(LeafSetToLong(a, false), LeafSetToLong(b, false));

            // All of a's pages are among b's. What can remain of a is the part of its last leaf
            // after b's last key when the tails match, or the part of its first leaf before b's
            // first key when the heads match. Otherwise the result is empty.
            if (chain.pageChain == leafSetsPages.ArrayAIsInArrayB)
            {
                if (chain.haveOneTail && a.LastLeafKeyIndex > b.LastLeafKeyIndex)
                {
                    r.FirstLeafKeyIndex = b.LastLeafKeyIndex + 1;
                    r.LastLeafKeyIndex = a.LastLeafKeyIndex;
                    r.Leaves = new long[] { arraya[arraya.Length - 1] };
                    return BTreeUtils.Minus(LeafSetToLong(r, false), LeafSetToLong(b, false));
                }
                if (chain.haveOneHead && a.FirstLeafKeyIndex < b.FirstLeafKeyIndex)
                {
                    r.FirstLeafKeyIndex = a.FirstLeafKeyIndex;
                    r.LastLeafKeyIndex = b.FirstLeafKeyIndex - 1;
                    r.Leaves = new long[] { arraya[0] };
                    return BTreeUtils.Minus(LeafSetToLong(r, false), LeafSetToLong(b, false));
                }
                return BTreeUtils.EmptyArray;
            }

            // b lies inside a. ls1 is a's part before b's first key and ls2 is a's part after b's
            // last key. Each is left with index -1 when it does not apply, and whatever pieces
            // were built are combined before b is subtracted.
            if (chain.pageChain == leafSetsPages.ArrayBIsInArrayA)
            {
                LeafSet ls1, ls2;
                ls1.FirstLeafKeyIndex = -1;
                ls1.LastLeafKeyIndex = -1;
                ls1.Leaves = null;
                ls2.FirstLeafKeyIndex = -1;
                ls2.LastLeafKeyIndex = -1;
                ls2.Leaves = null;
                if (chain.haveOneHead)
                {
                    if (a.FirstLeafKeyIndex < b.FirstLeafKeyIndex)
                    {
                        ls1.FirstLeafKeyIndex = a.FirstLeafKeyIndex;
                        ls1.LastLeafKeyIndex = b.FirstLeafKeyIndex-1;
                        ls1.Leaves = new long[] { a.Leaves[0]};
                    }
                    int i = 0;
                    while (arraya[i] != chain.intersectedPages[chain.intersectedPages.Length - 1]) i++;

                    long[] arr2 = new long[arraya.Length - i];
                    BTreeUtils.ArrayCopy(arraya, i, arr2, 0, arr2.Length, 8);

                    ls2.FirstLeafKeyIndex = b.LastLeafKeyIndex + 1;
                    ls2.LastLeafKeyIndex = a.LastLeafKeyIndex;
                    ls2.Leaves = arr2;
                }
                else if (chain.haveOneTail)
                {
                    // With a shared tail, ls1 takes a's pages up to and including the first shared
                    // page. ls2 is only the last page's keys after b's last key.
                    int i = 0;
                    while (arraya[i] != chain.intersectedPages[0]) i++;
                    i++;

                    long[] arr1 = new long[i];
                    BTreeUtils.ArrayCopy(arraya, arr1, i, 8);
                    ls1.Leaves = arr1;
                    ls1.FirstLeafKeyIndex = a.FirstLeafKeyIndex;
                    ls1.LastLeafKeyIndex = b.FirstLeafKeyIndex-1;


                    if (a.LastLeafKeyIndex > b.LastLeafKeyIndex)
                    {
                        ls2.FirstLeafKeyIndex = b.LastLeafKeyIndex+1;
                        ls2.LastLeafKeyIndex = a.LastLeafKeyIndex;
                        ls2.Leaves = new long[] { arraya[arraya.Length - 1] };
                    }
                }
                else
                {
                    // Neither end is shared. ls1 runs up to the first shared page, and ls2 runs
                    // from b's last page to a's end.
                    int i = 0;
                    while (arraya[i] != chain.intersectedPages[0]) i++;
                    i++;
                    long[] arr1 = new long[i];
                    BTreeUtils.ArrayCopy(arraya, arr1, i, 8);
                    ls1.FirstLeafKeyIndex = a.FirstLeafKeyIndex;
                    ls1.LastLeafKeyIndex = b.FirstLeafKeyIndex-1;
                    ls1.Leaves = arr1;

                    while (arraya[i] != arrayb[arrayb.Length - 1]) i++;
                    arr1 = new long[arraya.Length - i];
                    BTreeUtils.ArrayCopy(arraya, i, arr1, 0, arr1.Length, 8);

                    ls2.FirstLeafKeyIndex = b.LastLeafKeyIndex+1;
                    ls2.LastLeafKeyIndex = a.LastLeafKeyIndex;
                    ls2.Leaves = arr1;
                }
                // When neither piece was built, no return is reached in this branch and the method
                // continues to the final return of null.
                if (ls1.FirstLeafKeyIndex != -1)
                    if (ls2.FirstLeafKeyIndex != -1)
                        return BTreeUtils.Minus(LeafSetToLong(new LeafSet[] { ls1, ls2 }), LeafSetToLong(b, false));
                    else
                        return BTreeUtils.Minus(LeafSetToLong(ls1, false), LeafSetToLong(b, false));
                else
                    if (ls2.FirstLeafKeyIndex != -1)
                        return BTreeUtils.Minus(LeafSetToLong(ls2, false), LeafSetToLong(b, false));


            }

            // a starts before b. a's pages up to the first shared page are kept, including that
            // page only when b.LastLeafKeyIndex is not -1, and are cut before b's first key.
            if (chain.pageChain == leafSetsPages.IntersectAisHead)
            {
                r.FirstLeafKeyIndex = a.FirstLeafKeyIndex;
                r.LastLeafKeyIndex = b.FirstLeafKeyIndex - 1;
                int i = 0;
                while (arraya[i] != chain.intersectedPages[0]) i++;
                if (b.LastLeafKeyIndex != -1)
                    i++;
                long[] arr = new long[i];
                BTreeUtils.ArrayCopy(arraya, arr, i, 8);
                r.Leaves = arr;
                 return BTreeUtils.Minus(LeafSetToLong(r, false), LeafSetToLong(b, false));
            }

            // b starts before a. a's pages from the last shared page onward are kept and start
            // after b's last key, and the shared page itself is skipped when b.LastLeafKeyIndex is
            // -1.
            if (chain.pageChain == leafSetsPages.IntersectBisHead)
            {
                int i = 0;
                while (arraya[i] != chain.intersectedPages[chain.intersectedPages.Length - 1]) i++;
                if (b.LastLeafKeyIndex == -1)
                    i++;
                long[] arr = new long[arraya.Length - i];
                BTreeUtils.ArrayCopy(arraya, i, arr, 0, arr.Length, 8);
                r.FirstLeafKeyIndex = b.LastLeafKeyIndex + 1;
                r.LastLeafKeyIndex = a.LastLeafKeyIndex;
                r.Leaves = arr;
                return BTreeUtils.Minus(LeafSetToLong(r, false), LeafSetToLong(b, false));
            }

            return null;
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public LeafSet[] Union(LeafSet a, LeafSet b) {
            long[] arraya = a.Leaves;
            long[] arrayb = b.Leaves;

            if (a.Leaves == null && b.Leaves != null)
                return new LeafSet[] { b };
            if (a.Leaves != null && b.Leaves == null)
                return new LeafSet[] {a};
            if (a.Leaves == null && b.Leaves == null)
                return new LeafSet[0];

            int lena = arraya.Length;
            int lenb = arrayb.Length;

            LeafSet r;

            LeafSetsChain chain = FindLeafSetsChain(arraya, arrayb);

            if (chain.pageChain == leafSetsPages.DontIntersect)
                return new LeafSet[] { a, b };

            if (chain.pageChain == leafSetsPages.ArrayAIsEqualsArrayB)
            {
                // Same single page: two staggered ranges with no adjacency are kept apart.
                // Example: indices 1..2 and 5..7 stay as two sets, while 1..4 and 5..7 merge into
                // 1..7.
                if (a.Leaves.Length == 1 && b.Leaves.Length == 1)
                    if ((a.FirstLeafKeyIndex < b.FirstLeafKeyIndex && a.LastLeafKeyIndex < b.LastLeafKeyIndex) ||
                        (b.FirstLeafKeyIndex < a.FirstLeafKeyIndex && b.LastLeafKeyIndex < a.LastLeafKeyIndex))
                        if (b.LastLeafKeyIndex + 1 != a.FirstLeafKeyIndex && a.LastLeafKeyIndex + 1 != b.FirstLeafKeyIndex)
                            return new LeafSet[] { a, b };

                r.FirstLeafKeyIndex = Math.Min(a.FirstLeafKeyIndex, b.FirstLeafKeyIndex);
                r.LastLeafKeyIndex = Math.Max(a.LastLeafKeyIndex, b.LastLeafKeyIndex);
                r.Leaves = a.Leaves;
                return new LeafSet[] { r };
            }

            // a's pages lie inside b, so b's first index is used unless the heads match, and the
            // same holds for the last index and the tails.
            if (chain.pageChain == leafSetsPages.ArrayAIsInArrayB)
            {
                if (chain.haveOneHead)
                    r.FirstLeafKeyIndex = Math.Min(a.FirstLeafKeyIndex, b.FirstLeafKeyIndex);
                else
                    r.FirstLeafKeyIndex = b.FirstLeafKeyIndex;
                if (chain.haveOneTail)
                    r.LastLeafKeyIndex = Math.Max(a.LastLeafKeyIndex, b.LastLeafKeyIndex);
                else
                    r.LastLeafKeyIndex = b.LastLeafKeyIndex;
                // Page lists are joined by taking all of the list that holds the other's pages (b
                // here) and then the rest of the other past the shared pages, which is empty.
                long[] arr = new long[lena + lenb - chain.intersectedPages.Length];
                BTreeUtils.ArrayCopy(arrayb, 0, arr, 0, lenb,8);
                BTreeUtils.ArrayCopy(arraya, chain.intersectedPages.Length, arr, lenb, lena - chain.intersectedPages.Length,8);
                r.Leaves = arr;
                return new LeafSet[] { r };
            }

            if (chain.pageChain == leafSetsPages.ArrayBIsInArrayA)
            {
                if (chain.haveOneHead)
                    r.FirstLeafKeyIndex = Math.Min(a.FirstLeafKeyIndex, b.FirstLeafKeyIndex);
                else
                    r.FirstLeafKeyIndex = a.FirstLeafKeyIndex;
                if (chain.haveOneTail)
                    r.LastLeafKeyIndex = Math.Max(a.LastLeafKeyIndex, b.LastLeafKeyIndex);
                else
                    r.LastLeafKeyIndex = a.LastLeafKeyIndex;
                long[] arr = new long[lenb + lena - chain.intersectedPages.Length];
                BTreeUtils.ArrayCopy(arraya, 0, arr, 0, lena, 8);
                BTreeUtils.ArrayCopy(arrayb, chain.intersectedPages.Length, arr, lena, lenb - chain.intersectedPages.Length, 8);
                r.Leaves = arr;
                return new LeafSet[] { r };
            }

            // a's pages come first. When b's first page is a's last page and at least one key lies
            // between a's last index and b's first, the two sets stay separate. Otherwise b's
            // pages past the shared count are appended to a's. Example: [3,4,5] and [5,6] with one
            // shared page give [3,4,5,6].
            if (chain.pageChain == leafSetsPages.IntersectAisHead)
            {
                if (chain.headBisTailA && b.FirstLeafKeyIndex - 1 > a.LastLeafKeyIndex)
                    return new LeafSet[]{a,b};
                r.FirstLeafKeyIndex = a.FirstLeafKeyIndex;
                r.LastLeafKeyIndex = b.LastLeafKeyIndex;
                long[] arr = new long[lenb + lena - chain.intersectedPages.Length];
                BTreeUtils.ArrayCopy(arraya, 0, arr, 0, lena, 8);
                BTreeUtils.ArrayCopy(arrayb, chain.intersectedPages.Length, arr, lena, lenb - chain.intersectedPages.Length, 8);
                r.Leaves = arr;
                return new LeafSet[]{r};
            }

            // Mirror of the previous case, with b's pages first and a's pages past the shared
            // count appended.
            if (chain.pageChain == leafSetsPages.IntersectBisHead)
            {
                if (chain.headAisTailB && a.FirstLeafKeyIndex-1>b.LastLeafKeyIndex)
                    return new LeafSet[] { a, b };
                r.FirstLeafKeyIndex = b.FirstLeafKeyIndex;
                r.LastLeafKeyIndex = a.LastLeafKeyIndex;
                long[] arr = new long[lenb + lena - chain.intersectedPages.Length];
                BTreeUtils.ArrayCopy(arrayb, 0, arr, 0, lenb, 8);
                BTreeUtils.ArrayCopy(arraya, chain.intersectedPages.Length, arr, lenb, lena - chain.intersectedPages.Length, 8);
                r.Leaves = arr;
                return new LeafSet[] { r };
            }

            // Reached when FindLeafSetsChain returns no category handled above.
            return null;
        }

        /// <summary>
        /// Returns the index in a of the first page that also occurs in b, or -1 when there is
        /// none. The search is quadratic in the list lengths.
        /// </summary>
        int firstCommonPageIndex(long[] a, long[] b)
        {
            int lena = a.Length;
            int lenb = b.Length;
            for (int i = 0; i < lena; i++)
                for (int j = 0; j < lenb; j++)
                    if (a[i] == b[j])
                        return i;
            return -1;
        }

        /// <summary>
        /// Classifies how two page lists overlap. The four end flags record matching heads,
        /// matching tails and heads matching the other's tail. The category comes from comparing
        /// the shared-page count with each list's length, on the assumption that a page appears
        /// only once per list. In a partial overlap, b is taken to come first when the first shared
        /// page is a's first page.
        /// </summary>
        internal LeafSetsChain FindLeafSetsChain(long[] a, long[] b)
        {
            LeafSetsChain chain;
            chain.haveOneHead = false;
            chain.haveOneTail = false;
            chain.headAisTailB = false;
            chain.headBisTailA = false;
            chain.pageChain = leafSetsPages.DontIntersect;
            int lena = a.Length;
            int lenb = b.Length;

            long[] intersected = BTreeUtils.IntersectionUnsorted(a, b);
            chain.intersectedPages = intersected;
            if (intersected == null || intersected.Length == 0)
                return chain;

            int len = intersected.Length;

            if (a[0] == b[0]) 
            {
                chain.haveOneHead = true; 
            }

            if(a[lena-1] == b[lenb-1] )
            {
                chain.haveOneTail = true; 
            }

            if(a[0] == b[lenb-1] )
            { 
                chain.headAisTailB = true; 
            }

            if (a[lena-1] == b[0] )
            { 
                chain.headBisTailA = true; 
            }

            if (len == lena)
                if (len == lenb)
                {
                    chain.pageChain = leafSetsPages.ArrayAIsEqualsArrayB;
                    return chain;
                }
                else
                {
                    chain.pageChain = leafSetsPages.ArrayAIsInArrayB;
                    return chain;
                }
            if (len == lenb)
            {
                chain.pageChain = leafSetsPages.ArrayBIsInArrayA;
                return chain;
            }
            if (intersected[0] == a[0])
                chain.pageChain = leafSetsPages.IntersectBisHead;
            else
                chain.pageChain = leafSetsPages.IntersectAisHead;
            return chain;
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public void Close()
        {
            if (!closed)
            {
                Loader.Flush();
                Loader.SaveStorageInfo();
                Loader.Close();
                if (DataLoader != null)
                {
                    DataLoader.Flush();
                    DataLoader.SaveStorageInfo();
                    DataLoader.Close();
                }
                closed = true;
            }
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public long[] Intersection(LeafSet a,long[] b)
        {
            return BTreeUtils.Intersection(b, LeafSetToLong(a, false));
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public long[] Union(LeafSet a, long[] b)
        {
            return BTreeUtils.Union(b,LeafSetToLong(a,false));
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public long[] Minus(LeafSet a, long[] b)
        {
            return BTreeUtils.Minus(LeafSetToLong(a, false), b);
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public long[] Minus(long[] b, LeafSet a)
        {
            return BTreeUtils.Minus(b,LeafSetToLong(a,false));
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public long[] Union(long[][] array)
        {
            return BTreeUtils.Union(array);
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public LeafSet[] Union(LeafSet[] ls)
        {
            if (ls == null || ls.Length == 0)
                return new LeafSet[0];
            
            LeafSet a;

            List<LeafSet> ret = new List<LeafSet>();
            int i = 0, j = 0, len = ls.Length;
            while (i < len-1)
            {
                j = i + 1;
                LeafSet[] pair = new LeafSet[2];
	            a = ls[i];
        	    bool found=true;
                while(j<len)
                {
                    found = false;
                	pair = Union(a,ls[j]);
                    if(pair.Length==1)
                    {
                    	ls[i]=pair[0];
                        for(int k=j; k<len-1; k++)
                        	ls[k] =ls[k+1];
                        len--;
                        break;
                    }
                    j++;
                }
                if (found || pair.Length != 1)
                {
                    ret.Add(ls[i]);
                    i++;
                }
            }
            ret.Add(ls[i]);
            return ret.ToArray();
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public long[] Intersection(LeafSet[] ls)
        {
            if (ls == null || ls.Length == 0)
                return BTreeUtils.EmptyArray;
            if (ls.Length == 1)
                return LeafSetToLong(ls[0], false);

            long[] longSet = LeafSetToLong(ls[0],false);

            for (int i = 1; i < ls.Length; i++)
            {
                longSet = Intersection(ls[i], longSet);
                if (longSet == null)
                    return BTreeUtils.EmptyArray;
            }
            return longSet;
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public long[] LeafSetToLong(LeafSet[] ls)
        {
            if (ls == null || ls.Length == 0)
                return BTreeUtils.EmptyArray;
            long[][] longSet = new long[ls.Length][];
            for(int i=0; i<ls.Length; i++)
                   longSet[i] = LeafSetToLong(ls[i],false);
            return BTreeUtils.Union(longSet);
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public void Reset()
        {
            Loader.Reset();
            if (DataLoader != null)
                DataLoader.Reset();
        }

        # region technicalFuncs
        [ MethodImpl(MethodImplOptions.Synchronized) ]
        internal byte[] Serialize()
        {
            return Utils.CastToBytes(Header);
        }

        /// <summary>
        /// Copies count elements from src at srcOffset into dest at destOffset, in the order dest
        /// then src, which is the reverse of Array.Copy.
        /// </summary>
        virtual internal void ArrayCopy(T[] dest, T[] src, int destOffset, int srcOffset, int count, int size)
        {
            Array.Copy(src, srcOffset, dest, destOffset, count);
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        virtual internal void RemoveFromArray(T[] a, int pos, int newLen, int size)
        {
            if(newLen >= a.Length)
                throw new ZentarixException(LogicalTable.Text.CantBeLongerOrEqualToArraySize);
            Array.Copy(a, pos + 1, a, pos, newLen - pos);
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        virtual internal void InsertIntoSortedArray(T[] a, T value, int pos, int arLen)
        {
            if (arLen > a.Length)
                throw new ZentarixException(LogicalTable.Text.ArrayIsFull);
            arLen--;
            Array.Copy(a, pos, a, pos + 1, arLen - pos);
            a[pos] = value;
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        virtual internal T Truncate(T Value)
        {
            return Value;
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        virtual internal int BinarySearch(T[] a, T value, int startFrom, int arLen, IComparer<T> comparer)
        {
            if (startFrom >= arLen || startFrom < 0 || arLen > a.Length)
                throw new ZentarixException(LogicalTable.Text.StartFromIsOutOfRange);
            int compare = comparer.Compare(value, a[0]);
            if (compare == 0)
                return 0;
            if (compare < 0)
                return int.MinValue; // special value: this value should be inserted at the beginning

            int lo = startFrom;
            int hi = arLen; hi--;
            compare = comparer.Compare(value, a[hi]);
            if (compare == 0)
                return hi;
            if (compare > 0)
                return -arLen; // negative value: means that this value should be inserted at the end
            // Example: [10,20,30] and 25. Neither end matches, then mid 1 (20) sets lo 2 and mid 2
            // (30) sets hi 1. The loop exits with a[1] below 25, so -(1+1) = -2 is returned.
            do
            {
                int mid = (lo + hi) >> 1;
                int cmp = comparer.Compare(a[mid], value);
                if (cmp == 0)
                    return mid;
                if (cmp > 0)
                    hi = mid - 1;
                else
                    lo = mid + 1;
            } while (lo <= hi);
            int cmp1 = comparer.Compare(a[hi], value);
            if (cmp1 == 0)
                return hi;
            hi++; 
            return -hi;
        }

        #endregion
        [MethodImpl(MethodImplOptions.Synchronized)]
        public int GetDiffKeysIndication()
        {
            return (int)Header.DiffKeys;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SetFillParameters(int IndexTreeFillFactor,int DataTreeFillFactor,
                int IndexTreeLeafFillCoefficient, int DataTreeLeafFillFactor)
        {
            Header.IndexTreeFillFactor = Header.MaxKeyCount * IndexTreeFillFactor / 100;
            Header.DataTreeFillFactor = Header.MaxKeyCount * DataTreeFillFactor / 100;
            Header.IndexTreeLeafFillCoefficient = Header.MaxKeyCount * IndexTreeLeafFillCoefficient / 100;
            Header.DataTreeLeafFillCoefficient = Header.MaxKeyCount * DataTreeLeafFillFactor / 100;
            if (Header.IndexTreeFillFactor < 1)
                Header.IndexTreeFillFactor = 1;
            if (Header.DataTreeFillFactor < 1)
                Header.DataTreeFillFactor = 1;
            if (Header.IndexTreeLeafFillCoefficient < 1)
                Header.IndexTreeLeafFillCoefficient = 1;
            if (Header.DataTreeLeafFillCoefficient < 1)
                Header.DataTreeLeafFillCoefficient = 1;
        }

        /// <summary>
        /// Any negative Header.Root means an empty tree. When the header names another page, the
        /// old node's isUsed pin is released and the newly loaded node is pinned. The setter moves
        /// the pin the same way and writes NullPage to the header for null.
        /// </summary>
        internal Node<T> Root
        {
            get 
            {
                if (Header.Root < 0)
                    return null;
                if (root == null || Header.Root != root.Page) {
                    if (root!=null)
                        root.isUsed--;
                    root = this.loader.LoadNode(this.Header.Root);
                    root.isUsed++;
                }          
                return root;
            }
            set { 
                if(root!=null)
                root.isUsed--;
                root = value;
                if(root!=null)
                root.isUsed++;
                this.Header.Root = value != null ? value.Page : BTreeUtils.NullPage;
            }
        }

        internal long Page { get { return this.page;} set { this.page = value; } }
        /// <summary>
        /// Both read the index-tree values that SetFillParameters derives from MaxKeyCount.
        /// </summary>
        internal int FillFactor { get { return Header.IndexTreeFillFactor; } }
        internal int FillCoefficient { get { return Header.IndexTreeLeafFillCoefficient; } }

        /// <summary>
        /// Assignments are ignored. The key changes only through Reset(T), NextKey and PreviousKey.
        /// </summary>
        public T CurrentKey { 
            get{ return currentKey;}
            set{}
        }

        /// <summary>
        /// Resets the iterator to the passed posistion, so that the next
        /// call to next will return the next value in the list
        /// </summary>
        /// <param name="key">The starting key</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool Reset(T key)
        {
            // The offset is set one before the key's index so that the next NextKey returns the
            // key, or the next larger key when it is absent. At index 0 the read of Keys[-1]
            // throws and false is returned, but the leaf and offset assignments already made stay
            // in place.
            try
            {
                LeafKey<T> lk = GetLeaf(key);
                if (lk.Leaf == null)
                    return false;
                CurLeafTraverse = lk.Leaf;
                CurLeafOffset = lk.Index - 1;
                currentKey = CurLeafTraverse.Keys[CurLeafOffset];
                return lk.Present;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Determines whether the iterator has more elements
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool HasNext()
        {
            // Reports more elements while the leaf has keys past the offset or has a right
            // neighbour page above 0. An empty tree has none.
            if (Root == null)
                return false;
            // CurLeafTraverse must have been set by Reset(T), or this dereferences null.
            if (CurLeafOffset < CurLeafTraverse.KeyCount - 1)
                return true;
            else if (CurLeafTraverse.RightNode > 0)
                return true;
            return false;
        }

        /// <summary>
        /// returns the next key value
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public long[] NextKey()
        {
                // Steps one key right and crosses into the right leaf at the end of the current
                // one. At the last leaf an empty array comes back and the offset stays past the
                // end.
                CurLeafOffset++;
                if (CurLeafOffset >= CurLeafTraverse.KeyCount)
                {
                    if (CurLeafTraverse.RightNode == BTreeUtils.NullPage)
                        return new long[0];
                    CurLeafTraverse = Loader.LoadLeaf(CurLeafTraverse.RightNode);
                    CurLeafOffset = 0;
                }
                currentKey = CurLeafTraverse.Keys[CurLeafOffset];
                // With SingleTree the leaf value is returned as the value itself, otherwise DTree
                // expands it.
                if (SingleTree)
                    return new long[] { CurLeafTraverse.Values[CurLeafOffset] };
                else
                    return DTree.GetAllValues(CurLeafTraverse.Values[CurLeafOffset]);
        }

        /// <summary>
        /// Determines whether the iterator has a previous element
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool HasPrevious()
        {
            if (Root == null)
                return false;
            if (CurLeafOffset > 0)
                return true;
            else if (CurLeafTraverse.LeftNode > 0)
                return true;
            return false;
        }

        /// <summary>
        /// Returns the previous key value
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public long[] PreviousKey()
        {
                // Mirror of NextKey that moves left and lands on the last key of the left leaf
                // when crossing pages.
                CurLeafOffset--;
                if (CurLeafOffset < 0)
                {
                    if (CurLeafTraverse.LeftNode == BTreeUtils.NullPage)
                        return new long[0];
                    CurLeafTraverse = Loader.LoadLeaf(CurLeafTraverse.LeftNode);
                    CurLeafOffset = CurLeafTraverse.KeyCount - 1;
                }
                currentKey = CurLeafTraverse.Keys[CurLeafOffset];
                if (SingleTree)
                    return new long[] { CurLeafTraverse.Values[CurLeafOffset] };
                else
                    return DTree.GetAllValues(CurLeafTraverse.Values[CurLeafOffset]);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public long[] GetStartingWithNatural(T key)
        {
            long[][] src = StartsWithBasic(key, -1);
            
            if (src.Length == 0)
                return new long[0];

            int size = 0;
            foreach (long[] arr in src)
                size += arr.Length;
            long[] ret = new long[size];

            int lenl = 0;
            int index = 0;
            foreach (long[] lr in src)
            {
                lenl = lr.Length;
                BTreeUtils.ArrayCopy(lr, 0, ret, index, lenl);
                index += lenl;
            }

            return ret;

        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public long[] GetStartingWith(T key,int limit)
        {
            return BTreeUtils.Union(StartsWithBasic(key,limit));
        }

        /// <summary>
        /// Prefix search that works only when a string can be stored in T and otherwise throws. It
        /// moves the shared cursor to key, collects values while keys carry the prefix, and then
        /// returns the cursor to the previous CurrentKey. Callers that are iterating see the cursor
        /// moved through Reset(oldKey).
        /// </summary>
        long[][] StartsWithBasic(T key,int limit)
        {
            if (limit < 0)
                limit = int.MaxValue;
            if (typeof(T).IsAssignableFrom(typeof(string)))
            {
                T oldKey = CurrentKey;
                this.Reset(key);
                int cut = 0;
                string skey = key as string;
                long[] l;

                List<long[]> ret = new List<long[]>();

                if (HasNext())
                {
                    l = NextKey();
                    // The loop stops at the first key without the prefix. The final value fetched
                    // is kept only if its key still carries the prefix and the limit has room.
                    while (HasNext()&& cut++<limit && (CurrentKey as string).StartsWith(skey))
                    {
                        ret.Add(l);
                        l = NextKey();
                    }
                    if (ret.Count < limit && (CurrentKey as string).StartsWith(skey))
                        ret.Add(l);
                }
                else
                    return new long[0][];
                this.Reset(oldKey);
                if (ret.Count == 0)
                    return new long[0][];
                return ret.ToArray();
            }
            else
                throw new ZentarixException(LogicalTable.Text.SupportedStringOnly);
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public int Clean(int NodesToClean)
        {
            int ret = Loader.ClearCollection(NodesToClean);
            if (DataLoader != null)
                ret += DataLoader.ClearCollection(NodesToClean);
            return ret;
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public bool isClosed()
        {
            return closed;
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public bool isValid()
        {
            return valid;
        }

        internal IComparer<T> Comparer { get { return comparer; } }
        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public int getKeySize()
        {
            return this.Header.KeySize;
        }

        [ MethodImpl(MethodImplOptions.Synchronized) ]
        public int getKeysPerLeaf()
        {
            return this.Header.MaxKeyCount;
        }

        /// <summary>
        /// MaxValue and MinValue are what getLastKey and getFirstKey return for an empty tree.
        /// </summary>
        protected abstract T MaxValue();
        protected abstract T MinValue();
        /// <summary>
        /// Subclasses write a key into a byte buffer at an offset here, and BytesToT reads it back.
        /// </summary>
        internal abstract void TToBytes(T value, byte[] buffer, int offset);
        public abstract T TypeToT(long value);
        public abstract T TypeToT(double value);
        public abstract T TypeToT(string value);
        public abstract T TypeToT(bool value);
        public abstract T RpnValueToT(RpnValueItem item);
        internal abstract T BytesToT(byte[] value, int offset);
        internal AbstractIndexTreeLoader<T> Loader { get { return loader; } }
        /// <summary>
        /// The comparer GetLeaf passes to BinarySearch. It returns the same instance as Comparer.
        /// </summary>
        internal IComparer<T> KeysComparer { get { return Comparer; } }
    }
}
