/*
 * Walks a B+ tree key range leaf by leaf and yields every row value the data tree stores under
 * each key. Reset places the cursor on FromLeafKey and detects an empty range. MoveNext uses up
 * the current key's values, then moves the key index one step in Direction (true steps right), and
 * calls NextLeaf to follow RightNode or LeftNode once the index leaves the leaf.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zentarix.Client;
using Zentarix.Common;
using Zentarix.BPlusTree.Loaders;

namespace Zentarix.BPlusTree
{
    internal class EnumeratorForGet<T> : IEnumerator<long>
    {
        private LeafKey<T> FromLeafKey;
        private LeafKey<T> ToLeafKey;
        private readonly bool Direction;
        private readonly AbstractIndexTreeLoader<T> Loader;
        private readonly DataTree DTree;

        /// <summary>
        /// CurLeaf and LeafValues are the leaf being read and CurKeyIndex the key in it;
        /// DataTreeValues holds that key's values from DTree and CurDataValuesIndex the one Current
        /// returns.
        /// </summary>
        private Leaf<T> CurLeaf;
        private long[] LeafValues;
        private int CurKeyIndex;
        private long[] DataTreeValues;
        private int CurDataValuesIndex;
        /// <summary>
        /// True once CurLeaf is ToLeafKey's page; NextLeaf then loads no further leaf.
        /// </summary>
        private bool LastLeaf;

        internal EnumeratorForGet(LeafKey<T> FromLeafKey, LeafKey<T> ToLeafKey, bool Direction, AbstractIndexTreeLoader<T> Loader, DataTree DTree)
        {
            this.FromLeafKey = FromLeafKey;
            this.ToLeafKey = ToLeafKey;
            this.Direction = Direction;
            this.Loader = Loader;
            this.DTree = DTree;
            Reset();
        }

        long IEnumerator<long>.Current { get { return DataTreeValues[CurDataValuesIndex]; } }

        public bool MoveNext()
        {
            CurDataValuesIndex++;

            if (CurDataValuesIndex >= DataTreeValues.Length)
            {
                if (Direction) CurKeyIndex++;
                else CurKeyIndex--;

                // On the end leaf a present ToLeafKey is inclusive, while an absent one gives its
                // insertion point: forward stops before it, backward still takes it. Example:
                // forward from index 2, absent To.Index 4, yields keys 2 and 3.
                if (LastLeaf && ToLeafKey.Present)
                {
                    if ((Direction && CurKeyIndex > ToLeafKey.Index) || (!Direction && CurKeyIndex < ToLeafKey.Index))
                        return false;
                }

                if ((LastLeaf && !ToLeafKey.Present))
                {
                    if ((Direction && CurKeyIndex >= ToLeafKey.Index) || (!Direction && CurKeyIndex < ToLeafKey.Index))
                        return false;
                }

                // The index has left the leaf, so NextLeaf loads the neighbour and its first
                // value, or ends the walk.
                if (CurKeyIndex >= CurLeaf.KeyCount || CurKeyIndex < 0)
                    return NextLeaf();

                CurDataValuesIndex = 0;
                DataTreeValues = DTree.GetAllValues(CurLeaf.Values[CurKeyIndex]);
            }
            return true;
        }

        public void Reset()
        {
            CurLeaf = FromLeafKey.Leaf;
            LeafValues = CurLeaf.Values;
            CurKeyIndex = FromLeafKey.Index;
            // An absent FromLeafKey index is an insertion point, so a backward walk starts one key
            // lower, e.g. 3 becomes 2.
            if (!Direction && !FromLeafKey.Present)
                CurKeyIndex--;

            // If the start index lies outside the leaf, the neighbour is tried; failing that, an
            // empty cursor is set up whose next MoveNext returns false.
            if (CurKeyIndex < 0 || CurKeyIndex >= CurLeaf.KeyCount)
                if (!NextLeaf())
                {
                    CurDataValuesIndex = -1;
                    DataTreeValues = new long[0];
                    CurKeyIndex = Direction ? CurLeaf.KeyCount : -1;
                    LeafValues = new long[0];
                    return;
                }

            // When start and end share a page, the range is empty if the start already lies past
            // the end bound, under the rule MoveNext applies.
            if (ToLeafKey.Leaf != null && CurLeaf.Page == ToLeafKey.Leaf.Page)
            {
                LastLeaf = true;
                if ((Direction && (CurKeyIndex > ToLeafKey.Index || (CurKeyIndex == ToLeafKey.Index && !ToLeafKey.Present))) || (!Direction && CurKeyIndex < ToLeafKey.Index))
                {
                    CurDataValuesIndex = -1;
                    DataTreeValues = new long[0];
                    CurKeyIndex = Direction ? CurLeaf.KeyCount : -1;
                    LeafValues = new long[0];
                    return;
                }
            }

            DataTreeValues = DTree.GetAllValues(LeafValues[CurKeyIndex]);

            CurDataValuesIndex = -1;
        }

        private bool NextLeaf()
        {
            if (Direction)
            {
                if (CurLeaf.RightNode == -1 || LastLeaf)
                    return false;
                CurLeaf = Loader.LoadLeaf(CurLeaf.RightNode);
                if (ToLeafKey.Leaf != null && CurLeaf.Page == ToLeafKey.Leaf.Page)
                {
                    LastLeaf = true;
                    // A negative end index leaves no key to take on this leaf going right.
                    if (ToLeafKey.Index < 0)
                        return false;
                }
                CurKeyIndex = 0;
                LeafValues = CurLeaf.Values;
                DataTreeValues = DTree.GetAllValues(CurLeaf.Values[0]);
                CurDataValuesIndex = 0;

                // The end key is absent and its insertion point is 0, so even key 0 lies beyond
                // it.
                if (LastLeaf && ToLeafKey.Index == 0 && !ToLeafKey.Present)
                    return false;
            }
            else
            {
                if (CurLeaf.LeftNode == -1 || LastLeaf)
                    return false;
                CurLeaf = Loader.LoadLeaf(CurLeaf.LeftNode);
                if (ToLeafKey.Leaf != null && CurLeaf.Page == ToLeafKey.Leaf.Page)
                {
                    LastLeaf = true;
                    // Going left, an end index at or past KeyCount leaves no key of this leaf
                    // within the bound.
                    if (ToLeafKey.Index >= ToLeafKey.Leaf.KeyCount)
                        return false;
                }
                CurKeyIndex = CurLeaf.KeyCount - 1;
                LeafValues = CurLeaf.Values;
                DataTreeValues = DTree.GetAllValues(LeafValues[CurKeyIndex]);
                CurDataValuesIndex = 0;
            }
            return true;
        }

        public void Dispose()
        { }

        public object Current { get { return DataTreeValues[CurDataValuesIndex]; } }
    }
}
