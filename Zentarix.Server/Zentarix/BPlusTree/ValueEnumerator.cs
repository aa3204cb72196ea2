/*
 * Yields the long value stored at the same leaf index as each key of a MultipleKeyTree, in key
 * order. Reset finds the leftmost leaf by repeatedly taking the first child of each index node
 * from the root downward. MoveNext then steps through that leaf's entries and follows RightNode
 * links to later leaves. Each member locks the tree, so reads serialize with other code holding
 * that lock.
 */
namespace Zentarix.BPlusTree
{
    using Client;
    using System;
    using System.Collections;
    using System.Collections.Generic;

    internal class ValueEnumerator<T> : IEnumerator<long>, IDisposable
    {
        protected Leaf<T> CurLeaf;
        protected int curIndex;
        protected MultipleKeyTree<T> Tree;

        public ValueEnumerator(MultipleKeyTree<T> Tree)
        {
            this.Tree = Tree;
            this.Reset();
        }

        public long Current
        {
            get
            {
                lock (this.Tree)
                {
                    // Values are read with KeyCount as the bound, so only the entries holding keys
                    // are ever returned.
                    if ((this.curIndex >= 0) && (this.curIndex < this.CurLeaf.KeyCount))
                    {
                        return this.CurLeaf.Values[this.curIndex];
                    }
                    throw new ZentarixException();
                }
            }
        }

        public void Dispose()
        {
        }

        object IEnumerator.Current
        {
            get
            {
                lock (this.Tree)
                {
                    if (this.curIndex >= 0)
                    {
                        return this.CurLeaf.Values[this.curIndex];
                    }
                    throw new ZentarixException();
                }
            }
        }

        public long GetDiffKeysIndication()
        {
            return this.Tree.GetDiffKeysIndication();
        }

        public bool MoveNext()
        {
            lock (this.Tree)
            {
                if (this.CurLeaf == null)
                {
                    return false;
                }
                this.curIndex++;
                if (this.curIndex >= this.CurLeaf.KeyCount)
                {
                    // Example: after the last of two entries, curIndex becomes 2 and the walk
                    // loads the right sibling at index 0. It ends when the link is zero or
                    // negative, or when that sibling holds no keys.
                    long rightNode = this.CurLeaf.RightNode;
                    if (rightNode <= 0L)
                    {
                        return false;
                    }
                    this.CurLeaf = this.Tree.Loader.LoadLeaf(rightNode);
                    if (this.CurLeaf.KeyCount <= 0)
                    {
                        return false;
                    }
                    this.curIndex = 0;
                    return true;
                }
                return true;
            }
        }

        public void Reset()
        {
            lock (this.Tree)
            {
                // No root, or a root whose page is -1, leaves CurLeaf null, which makes MoveNext
                // report false.
                if ((this.Tree.Root == null) || (this.Tree.Root.Page == -1L))
                {
                    this.CurLeaf = null;
                    this.curIndex = -1;
                }
                else
                {
                    long page = this.Tree.Root.Page;
                    IndexNode<T> node = this.Tree.Loader.LoadIndexNode(page);
                    // Descent continues while LoadIndexNode returns a node; the final page is
                    // loaded as a leaf.
                    while (node != null)
                    {
                        page = node.LowNodes[0];
                        node = this.Tree.Loader.LoadIndexNode(page);
                    }
                    this.CurLeaf = this.Tree.Loader.LoadLeaf(page);
                    // Starting at -1 means the first MoveNext selects index 0 of the leftmost
                    // leaf.
                    this.curIndex = -1;
                }
            }
        }

    }
}
