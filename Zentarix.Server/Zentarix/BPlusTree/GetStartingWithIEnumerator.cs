/*
 * Yields row values of every string key starting with startKey, driving the cursor stored inside
 * the tree through Reset, HasNext, NextKey and CurrentKey.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Zentarix.BPlusTree
{
    internal class GetStartingWithIEnumerator : IEnumerator<long>
    {
        private readonly MultipleKeyTree<string> Tree;
        private readonly string startKey;
        private long[] CurKeyVal = new long[0];
        private int index;

        internal GetStartingWithIEnumerator(string startKey, MultipleKeyTree<string> Tree)
        {
            this.Tree = Tree;
            Tree.Reset(startKey);//поставить позицию курсору!
            this.startKey = startKey;
        }

        public long Current { get { return CurKeyVal[index]; } }

        public void Dispose()
        { }

        object IEnumerator.Current { get { return CurKeyVal[index]; } }

        public bool MoveNext()
        {
            // The current key's values are returned first; the initial empty array sends the first
            // call straight to the tree.
            if (index < CurKeyVal.Length - 1)
            {
                index++;
                return true;
            }

            if (!Tree.HasNext())
                return false;

            CurKeyVal = Tree.NextKey();
            // Keys come in sorted order, so the first key without the prefix ends the walk.
            if (!Tree.CurrentKey.StartsWith(startKey))
                return false;
            index = 0;
            return true;
        }

        public void Reset()
        {
            Tree.Reset(startKey);
        }
    }
}
