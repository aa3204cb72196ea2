/*
 * Wraps a MultipleKeyTree so it can serve as a dictionary from keys to long values, with one value
 * per key, and adds set algebra over key ranges. Almost every member takes the instance lock
 * through MethodImplOptions.Synchronized and then forwards to the wrapped tree, so callers sharing
 * one instance are serialised on it. Range queries return LeafSet values: a list of leaf page ids,
 * a start key index in the first leaf and an inclusive end key index in the last leaf.
 * LeafSetToLongNatural flattens these by loading each leaf through the tree's loader, and the
 * sorted arrays it yields feed the BTreeUtils set operations. KeyCollection exposes the keys as a
 * read-only view backed by the same tree.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Zentarix.Client;
using Zentarix.Common;
using Zentarix.LogicalTable.BPlusTree;

namespace Zentarix.BPlusTree {

    /// <summary>
    /// Dictionary and set-operation facade over a MultipleKeyTree; it holds no data of its own
    /// apart from the last-lookup flag.
    /// </summary>
    sealed class SingleKeyTree<T> : IDictionary<T, long>, ITree<T>, ITree {
        // ---------------------------------------- Member variables ----------------------------------------

        private readonly MultipleKeyTree<T> Tree;

        /// <summary>
        /// Written by the indexer getter and read back by WasFound, so it reflects only the most
        /// recent this[key] read on this instance, whichever caller made it; WasFound itself takes
        /// no lock.
        /// </summary>
        private bool wasFound;

        // ---------------------------------------- Constructor- --------------------------------------------

        internal SingleKeyTree (MultipleKeyTree<T> Tree) {
            this.Tree = Tree;
            // The constructor itself switches the given tree into single-key mode, so any tree
            // passed in is changed by wrapping it.
            this.Tree.SingleTree = true;
        }

        #region ITree<T> Members

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public long[] GetStartingWith (T key, int limit) {
            return Tree.GetStartingWith (key, limit);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public bool isValid () {
            return Tree.isValid ();
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public long[] GetStartingWithNatural (T key) {
            return Tree.GetStartingWithNatural (key);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public T getLastKey () {
            return Tree.getLastKey ();
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public T getFirstKey () {
            return Tree.getFirstKey ();
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public int Clean (int NodesToClean) {
            return Tree.Clean (NodesToClean);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public bool isClosed () {
            return Tree.isClosed ();
        }

        public long[] Get (T key) {
            // The public array-returning Get is rejected; single lookups go through the private
            // Get with an out flag, reached via the indexer, TryGetValue and Contains.
            throw new ZentarixException (LogicalTable.Text.TheMethodOrOperationIsNotImplemented);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        private long Get (T key, out bool found) {
            // The key is first passed through Tree.Truncate, so the lookup uses the same reduced
            // form of the key that the tree produces.
            key = Tree.Truncate (key);
            LeafKey<T> leafKey = Tree.GetLeaf (key);
            // A missing key returns 0 with found set to false, so callers must check the flag,
            // since 0 can also be a stored value.
            if (!leafKey.Present) {
                found = false;
                return 0;
            } else {
                found = true;
                // The value is read from the leaf's Values array at the index where the key sits.
                return leafKey.Leaf.Values[leafKey.Index];
            }
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public LeafSet Between (T keyA, T keyB) {
            return Tree.Between (keyA, keyB);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public LeafSet GetRightLS (T key, bool includeSelf, int limitRecords) {
            return Tree.GetRightLS (key, includeSelf, limitRecords);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public LeafSet GetLeftLS (T key, bool includeSelf, int limitRecords) {
            return Tree.GetLeftLS (key, includeSelf, limitRecords);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public long[] GetLeft (T key, bool includeSelf, int limitRecords) {
            // SearchNullResult from the range lookup is turned into a null result; a range that is
            // found but holds nothing comes back as an empty array instead.
            try {
                return LeafSetToLong (GetLeftLS (key, includeSelf, limitRecords), false);
            } catch (SearchNullResult) {
                return null;
            }
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public long[] GetRight (T key, bool includeSelf, int limitRecords) {
            try {
                return LeafSetToLong (GetRightLS (key, includeSelf, limitRecords), false);
            } catch (SearchNullResult) {
                return null;
            }
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public LeafSet GetLS (T key) {
            return Tree.GetLS (key);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public long[] GetTop (T key, int limit, bool inverseOrder) {
            try {
                // With inverseOrder the range runs to the right of key, otherwise to the left;
                // both include the key and cap the count at limit. In both cases LeafSetToLong
                // sorts by value, so the returned order is ascending regardless of direction.
                if (inverseOrder) {
                    return LeafSetToLong (GetRightLS (key, true, limit), false);
                } else {
                    return LeafSetToLong (GetLeftLS (key, true, limit), false);
                }
            } catch (SearchNullResult) {
                return null;
            }
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public LeafKey<T> GetLeaf (T key) {
            return Tree.GetLeaf (key);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public long[] LeafSetToLong (LeafSet leafSet, bool getKeys) {
            // Sorting orders the collected values ascending. It orders by value, not by key, and
            // puts the arrays in the form they are handed to BTreeUtils.Intersection, Minus and
            // Union throughout this class.
            long[] results = LeafSetToLongNatural (leafSet, getKeys);
            Array.Sort (results);
            return results;
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public long[] LeafSetToLongNatural (LeafSet leafSet, bool getKeys) {
            // A set with no leaves or a negative first index is an empty range and yields an empty
            // array, not null.
            if (leafSet.Leaves == null || leafSet.FirstLeafKeyIndex < 0) {
                return new long[0];
            }

            int indexFirst;
            int indexLast;
            List<long> results = new List<long> ();
            // Example: Leaves {10, 11, 12} with FirstLeafKeyIndex 3 and LastLeafKeyIndex 1 reads
            // leaf 10 from index 3 to its KeyCount-1, all of leaf 11, then indices 0 and 1 of leaf
            // 12. A one-leaf set applies both bounds to the same leaf.
            for (int leavesIndex = 0; leavesIndex < leafSet.Leaves.Length; leavesIndex++) {
                if (leavesIndex == 0) {
                    indexFirst = leafSet.FirstLeafKeyIndex;
                } else {
                    indexFirst = 0;
                }

                // Each leaf is fetched by page id through the tree's Loader on every call; this
                // method keeps nothing between calls.
                Leaf<T> leaf = Tree.Loader.LoadLeaf (leafSet.Leaves[leavesIndex]);

                if (leavesIndex == leafSet.Leaves.Length - 1) {
                    // LastLeafKeyIndex is inclusive, so the exclusive loop bound is one past it.
                    indexLast = leafSet.LastLeafKeyIndex + 1;
                } else {
                    indexLast = leaf.KeyCount;
                }
                for (int i = indexFirst; i < indexLast; i++) {
                    // With getKeys the leaf is viewed as Leaf<long>, and its keys are collected
                    // instead of its values.
                    if (getKeys) {
                        results.Add (((object) leaf as Leaf<long>).Keys[i]);
                    } else {
                        results.Add (leaf.Values[i]);
                    }
                }
            }

            return results.ToArray ();
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        internal LeafKey<T> GetStartPointToSearch (T key, bool include, bool direction) {
            return Tree.GetStartPointToSearch (key, include, direction);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public long[] Intersection (LeafSet a, LeafSet b) {
            // If either side has no leaves, the result is null rather than the empty array an
            // empty LeafSet would flatten to.
            if (a.Leaves == null || b.Leaves == null) {
                return null;
            }

            return BTreeUtils.Intersection (LeafSetToLong (a, false), LeafSetToLong (b, false));
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public long[] Minus (LeafSet a, LeafSet b) {
            // An empty a gives null. An empty b subtracts nothing, so all of a is returned,
            // flattened and sorted.
            if (a.Leaves == null) {
                return null;
            }

            if (a.Leaves != null && b.Leaves == null) {
                return LeafSetToLong (a, false);
            }
            long[] aleaves = a.Leaves;
            long[] bleaves = b.Leaves;

            LeafSet leafS;
            // The relation between the two leaf-page chains decides how much of a is flattened
            // before subtracting. Where possible, only the parts of a lying outside b's key range
            // are read; b is always flattened in full and subtracted from them.
            LeafSetsChain chainType = FindLeafSetsChain (aleaves, bleaves);

            // When the page chains are disjoint or identical, both sets are flattened whole and b
            // is subtracted from a.
            if (chainType.pageChain == leafSetsPages.DontIntersect) {
                return BTreeUtils.Minus (LeafSetToLong (a, false), LeafSetToLong (b, false));
            }

            if (chainType.pageChain == leafSetsPages.ArrayAIsEqualsArrayB) {
                return BTreeUtils.Minus (LeafSetToLong (a, false), LeafSetToLong (b, false));
            }

            // When a's pages lie within b's, only a's tail in its last leaf (after b's last index)
            // or its head in its first leaf (before b's first index) can remain. Example: a ends
            // at index 7 and b at index 4, so keys 5 to 7 of a's last leaf are kept.
            if (chainType.pageChain == leafSetsPages.ArrayAIsInArrayB) {
                if (chainType.haveOneTail && a.LastLeafKeyIndex > b.LastLeafKeyIndex) {
                    leafS.FirstLeafKeyIndex = b.LastLeafKeyIndex + 1;
                    leafS.LastLeafKeyIndex = a.LastLeafKeyIndex;
                    leafS.Leaves = new long[] { aleaves[aleaves.Length - 1] };
                    return BTreeUtils.Minus (LeafSetToLong (leafS, false), LeafSetToLong (b, false));
                }
                if (chainType.haveOneHead && a.FirstLeafKeyIndex < b.FirstLeafKeyIndex) {
                    leafS.FirstLeafKeyIndex = a.FirstLeafKeyIndex;
                    leafS.LastLeafKeyIndex = b.FirstLeafKeyIndex - 1;
                    leafS.Leaves = new long[] { aleaves[0] };
                    return BTreeUtils.Minus (LeafSetToLong (leafS, false), LeafSetToLong (b, false));
                }
                // With neither a tail nor a head beyond b, a counts as covered by b and null is
                // returned rather than an empty array.
                return null;
            }

            // When b's pages lie within a's, a can keep a head before b and a tail after b.
            // headSet and tailSet start with -1 indices and null leaves, which marks a part as
            // unused.
            if (chainType.pageChain == leafSetsPages.ArrayBIsInArrayA) {
                LeafSet headSet;
                headSet.FirstLeafKeyIndex = -1;
                headSet.LastLeafKeyIndex = -1;
                headSet.Leaves = null;
                LeafSet tailSet;
                tailSet.FirstLeafKeyIndex = -1;
                tailSet.LastLeafKeyIndex = -1;
                tailSet.Leaves = null;
                // With haveOneHead, the head is a's first leaf up to the key before b starts. The
                // tail runs from the page where the shared pages end to a's last page, starting
                // one past b's last index.
                if (chainType.haveOneHead) {
                    if (a.FirstLeafKeyIndex < b.FirstLeafKeyIndex) {
                        headSet.FirstLeafKeyIndex = a.FirstLeafKeyIndex;
                        headSet.LastLeafKeyIndex = b.FirstLeafKeyIndex - 1;
                        headSet.Leaves = new long[] { a.Leaves[0] };
                    }
                    int ia = 0;
                    // ia stops at the position in a of the last shared page, which becomes the
                    // first page of the tail.
                    while (aleaves[ia] != chainType.intersectedPages[chainType.intersectedPages.Length - 1]) {
                        ia++;
                    }
                    long[] tailLeaves = new long[aleaves.Length - ia];
                    BTreeUtils.ArrayCopy (aleaves, ia, tailLeaves, 0, tailLeaves.Length, 8);
                    tailSet.FirstLeafKeyIndex = b.LastLeafKeyIndex + 1;
                    tailSet.LastLeafKeyIndex = a.LastLeafKeyIndex;
                    tailSet.Leaves = tailLeaves;
                } else if (chainType.haveOneTail) {
                    // With haveOneTail, the head runs from a's first page through the first shared
                    // page and ends just before b's first index. A one-leaf tail is added only
                    // when a's last index lies beyond b's last index.
                    int ia = 0;
                    while (aleaves[ia] != chainType.intersectedPages[0]) {
                        ia++;
                    }
                    // Stepping past the first shared page makes the head include it, since that
                    // page holds a's keys before b's first index.
                    ia++;
                    long[] headLeaves = new long[ia];
                    BTreeUtils.ArrayCopy (aleaves, headLeaves, ia, 8);
                    headSet.Leaves = headLeaves;
                    headSet.FirstLeafKeyIndex = a.FirstLeafKeyIndex;
                    headSet.LastLeafKeyIndex = b.FirstLeafKeyIndex - 1;
                    if (a.LastLeafKeyIndex > b.LastLeafKeyIndex) {
                        tailSet.FirstLeafKeyIndex = b.LastLeafKeyIndex + 1;
                        tailSet.LastLeafKeyIndex = a.LastLeafKeyIndex;
                        tailSet.Leaves = new long[] { aleaves[aleaves.Length - 1] };
                    }
                } else {
                    // Otherwise b sits inside a. Example: a pages {1,2,3,4,5}, b pages {2,3,4} and
                    // first shared page 2 give head {1,2} ending at b.FirstLeafKeyIndex-1. The
                    // second scan stops at b's last page 4, so the tail is {5}, starting at
                    // b.LastLeafKeyIndex+1.
                    int ia = 0;
                    while (aleaves[ia] != chainType.intersectedPages[0]) {
                        ia++;
                    }
                    ia++;
                    long[] pageLeaves = new long[ia];
                    BTreeUtils.ArrayCopy (aleaves, pageLeaves, ia, 8);
                    headSet.FirstLeafKeyIndex = a.FirstLeafKeyIndex;
                    headSet.LastLeafKeyIndex = b.FirstLeafKeyIndex - 1;
                    headSet.Leaves = pageLeaves;
                    while (aleaves[ia] != bleaves[bleaves.Length - 1]) {
                        ia++;
                    }
                    ia++;
                    pageLeaves = new long[aleaves.Length - ia];
                    BTreeUtils.ArrayCopy (aleaves, ia, pageLeaves, 0, pageLeaves.Length, 8);
                    tailSet.FirstLeafKeyIndex = b.LastLeafKeyIndex + 1;
                    tailSet.LastLeafKeyIndex = a.LastLeafKeyIndex;
                    tailSet.Leaves = pageLeaves;
                }
                // A part is used only if its FirstLeafKeyIndex was moved off -1. When both parts
                // are set, the LeafSet[] overload flattens each one and unions them.
                if (headSet.FirstLeafKeyIndex != -1) {
                    if (tailSet.FirstLeafKeyIndex != -1) {
                        return BTreeUtils.Minus (LeafSetToLong (new LeafSet[] { headSet, tailSet }), LeafSetToLong (b, false));
                    }
                    return BTreeUtils.Minus (LeafSetToLong (headSet, false), LeafSetToLong (b, false));
                }
                // If neither part was set, control falls through the remaining checks to the final
                // null.
                if (tailSet.FirstLeafKeyIndex != -1) {
                    return BTreeUtils.Minus (LeafSetToLong (tailSet, false), LeafSetToLong (b, false));
                }
            }

            // When the chains overlap with a's pages first, a's head runs from its first page up
            // to the first shared page and ends at the key before b's first index. The shared page
            // itself is included only when b.LastLeafKeyIndex is not -1.
            if (chainType.pageChain == leafSetsPages.IntersectAisHead) {
                leafS.FirstLeafKeyIndex = a.FirstLeafKeyIndex;
                leafS.LastLeafKeyIndex = b.FirstLeafKeyIndex - 1;
                int it = 0;
                while (aleaves[it] != chainType.intersectedPages[0]) {
                    it++;
                }
                if (b.LastLeafKeyIndex != -1) {
                    it++;
                }
                long[] headLeaves = new long[it];
                BTreeUtils.ArrayCopy (aleaves, headLeaves, it, 8);
                leafS.Leaves = headLeaves;
                return BTreeUtils.Minus (LeafSetToLong (leafS, false), LeafSetToLong (b, false));
            }

            // When b's pages come first, a's tail starts at the last shared page, one past b's
            // last index. With b.LastLeafKeyIndex of -1, the shared page is skipped and the tail
            // starts at the next page with index 0.
            if (chainType.pageChain == leafSetsPages.IntersectBisHead) {
                int ia = 0;
                while (aleaves[ia] != chainType.intersectedPages[chainType.intersectedPages.Length - 1]) {
                    ia++;
                }
                if (b.LastLeafKeyIndex == -1) {
                    ia++;
                }
                long[] tailLeaves = new long[aleaves.Length - ia];
                BTreeUtils.ArrayCopy (aleaves, ia, tailLeaves, 0, tailLeaves.Length, 8);
                leafS.FirstLeafKeyIndex = b.LastLeafKeyIndex + 1;
                leafS.LastLeafKeyIndex = a.LastLeafKeyIndex;
                leafS.Leaves = tailLeaves;
                return BTreeUtils.Minus (LeafSetToLong (leafS, false), LeafSetToLong (b, false));
            }

            // Chain relations not handled above, and the inner-b case with neither part set, give
            // null.
            return null;
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public LeafSet[] Union (LeafSet a, LeafSet b) {
            return Tree.Union (a, b);
        }

        private LeafSetsChain FindLeafSetsChain (long[] a, long[] b) {
            return Tree.FindLeafSetsChain (a, b);
        }
        #endregion

        #region ISetOperations Members

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public void Close () {
            Tree.Close ();
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public long[] Intersection (LeafSet a, long[] b) {
            // Only the LeafSet side is flattened and sorted here; b is passed to BTreeUtils
            // exactly as given.
            return BTreeUtils.Intersection (b, LeafSetToLong (a, false));
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public long[] Union (LeafSet a, long[] b) {
            return BTreeUtils.Union (b, LeafSetToLong (a, false));
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public long[] Minus (LeafSet a, long[] b) {
            return BTreeUtils.Minus (LeafSetToLong (a, false), b);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public long[] Minus (long[] b, LeafSet a) {
            return BTreeUtils.Minus (b, LeafSetToLong (a, false));
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public long[] Union (long[][] array) {
            return BTreeUtils.Union (array);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public LeafSet[] Union (LeafSet[] ls) {
            return Tree.Union (ls);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public long[] Intersection (LeafSet[] ls) {
            // Sets are intersected left to right: the first set is flattened, and each further set
            // narrows the running result. A null at any step ends the loop with null.
            if (ls == null) {
                return null;
            }
            if (ls.Length == 1) {
                return LeafSetToLong (ls[0], false);
            }
            long[] result = LeafSetToLong (ls[0], false);
            for (int i = 1; i < ls.Length; i++) {
                result = Intersection (ls[i], result);
                if (result == null) {
                    return null;
                }
            }
            return result;
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public long[] LeafSetToLong (LeafSet[] ls) {
            if (ls == null) {
                return null;
            }

            // Each set is flattened and sorted on its own, then BTreeUtils.Union merges the arrays
            // into one.
            long[][] leafSetsAsLongs = new long[ls.Length][];
            for (int i = 0; i < ls.Length; i++) {
                leafSetsAsLongs[i] = LeafSetToLong (ls[i], false);
            }
            return BTreeUtils.Union (leafSetsAsLongs);
        }

        #endregion

        #region IDictionary<T,long> Members
        // ------- IDictionary Members -------
        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public void Clear () {
            Tree.Reset ();
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public bool Contains (T key) {
            bool found;
            // The value is discarded and only the found flag from the truncating lookup is
            // reported.
            Get (key, out found);
            return found;
        }

        public bool WasFound () {
            return wasFound;
        }
        public long this[T key] {
            [MethodImplAttribute (MethodImplOptions.Synchronized)]
            get {
                // The getter writes the shared wasFound field, then throws SearchNullResult for a
                // missing key instead of returning the 0 placeholder.
                long value = Get (key, out wasFound);
                if (!wasFound) {
                    throw new SearchNullResult ();
                }
                return value;
            }
            [MethodImplAttribute (MethodImplOptions.Synchronized)]
            set {
                // Assignment goes through Tree.Insert, the same path used by Add and Insert.
                Tree.Insert (key, value);
            }
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public bool ContainsKey (T key) {
            // Presence is taken straight from GetLeaf, using the key as passed in.
            LeafKey<T> leafKey = Tree.GetLeaf (key);
            if (!leafKey.Present) {
                return false;
            }

            return true;
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public bool TryGetValue (T key, out long value) {
            bool found;
            value = Get (key, out found);
            return found;
        }

        // ------- ICollection Members -------
        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public void Add (KeyValuePair<T, long> item) {
            Tree.Insert (item.Key, item.Value);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public bool Contains (KeyValuePair<T, long> item) {
            // A pair matches only if its key is present and the value stored at the key's slot
            // equals item.Value.
            LeafKey<T> leafKey = Tree.GetLeaf (item.Key);
            if (!leafKey.Present) {
                return false;
            }
            if (leafKey.Leaf.Values[leafKey.Index] != item.Value) {
                return false;
            }
            return true;
        }

        public int Count {
            get {
                // Count returns the tree's GetDiffKeysIndication and, unlike GetDiffKeysIndication
                // below, takes no lock.
                return Tree.GetDiffKeysIndication ();
            }
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public int GetDiffKeysIndication () {
            return Tree.GetDiffKeysIndication ();
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public bool Remove (KeyValuePair<T, long> item) {
            return Tree.Remove (item.Key, false);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public bool Remove (T key, long value) {
            return Tree.Remove (key, value);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public bool Remove (T key, long value, out bool lastValue) {
            return Tree.Remove (key, value, out lastValue);
        }

        // ------- IEnumerable Members -------

        #region KeyCollection

        public ICollection<T> Keys {
            get {
                // Each access builds a new KeyCollection holding the same tree, so it reads the
                // tree's current state rather than a snapshot.
                return (new KeyCollection<T> (Tree));
            }
        }
        #endregion
        #region ValuesCollection

        public ICollection<long> Values {
            get {
                // Each access builds a new ValueCollection over the wrapped tree.
                return (new ValueCollection<T> (Tree));
            }
        }
        #endregion
        public void CopyTo (KeyValuePair<T, long>[] array, int arrayIndex) {
            throw new ZentarixException (LogicalTable.Text.TheMethodOrOperationIsNotImplemented);
        }

        public bool IsReadOnly {
            get {
                return true;
            }
        }

        #endregion

        #region IEnumerable<KeyValuePair<T,long>> Members
        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public IEnumerator<KeyValuePair<T, long>> GetEnumerator () {
            throw new ZentarixException (LogicalTable.Text.TheMethodOrOperationIsNotImplemented);
        }
        #endregion

        #region IEnumerable Members

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator () {
            throw new ZentarixException (LogicalTable.Text.TheMethodOrOperationIsNotImplemented);
        }

        #endregion

        #region ... Added  ...
        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public long Insert (T key, long value) {
            // Returns whatever Tree.Insert returns; Add and the indexer setter discard that
            // result.
            return Tree.Insert (key, value);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public void Add (T key, long value) {
            Tree.Insert (key, value);
        }
        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public bool Remove (T key) {
            return Tree.Remove (key, false);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public T TypeToT (long value) {
            // The TypeToT overloads and RpnValueToT convert outside values into the key type T
            // through the wrapped tree.
            return Tree.TypeToT (value);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public T TypeToT (double value) {
            return Tree.TypeToT (value);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public T TypeToT (string value) {
            return Tree.TypeToT (value);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public T TypeToT (bool value) {
            return Tree.TypeToT (value);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public T RpnValueToT (RpnValueItem item) {
            return Tree.RpnValueToT (item);
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public int getKeySize () {
            return Tree.getKeySize ();
        }

        [MethodImplAttribute (MethodImplOptions.Synchronized)]
        public int getKeysPerLeaf () {
            return Tree.getKeysPerLeaf ();
        }
        #endregion
    }

    #region Helper classes
    /// <summary>
    /// Read-only view of the tree's keys. Contains and Count query the tree directly, enumeration
    /// uses a KeysEnumerator over the same tree, and the mutating members do nothing, with Remove
    /// always returning false. None of its members take the SingleKeyTree's lock.
    /// </summary>
    class KeyCollection<T> : ICollection<T> {
        private readonly MultipleKeyTree<T> Tree;

        public KeyCollection (MultipleKeyTree<T> Tree) {
            this.Tree = Tree;
        }

        #region ICollection<T> Members

        public void Add (T item) {
        }

        public void Clear () {
        }

        public bool Contains (T item) {
            // Membership is answered by whether GetLeaf finds the key, using the key as given.
            return Tree.GetLeaf (item).Present;
        }

        public void CopyTo (T[] array, int arrayIndex) {
        }

        public int Count {
            get {
                return Tree.GetDiffKeysIndication ();
            }
        }

        public bool IsReadOnly {
            get {
                return true;
            }
        }

        public bool Remove (T item) {
            return false;
        }

        #endregion

        #region IEnumerable<T> Members

        public IEnumerator<T> GetEnumerator () {
            return new KeysEnumerator<T> (Tree);
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator () {
            return new KeysEnumerator<T> (Tree);
        }

        #endregion
    }
    #endregion
}
