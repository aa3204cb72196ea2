/*
 * Walks every key of a MultipleKeyTree in order by finding the leftmost leaf and then following
 * each leaf's RightNode link. Reset descends from the root through the first child of each index
 * node. MoveNext advances an index within the current leaf and hops to the next leaf when it runs
 * out, and Current reads the key at that index. Every member locks the tree object, so it
 * serializes with any other code that locks the same tree.
 */
namespace Zentarix.BPlusTree
{
    using Client;
    using System;
    using System.Collections;
    using System.Collections.Generic;

    internal class KeysEnumerator<T> : IEnumerator<T>, IDisposable
    {
        protected Leaf<T> CurLeaf;
        protected int curIndex;
        protected MultipleKeyTree<T> Tree;

        public KeysEnumerator(MultipleKeyTree<T> Tree)
        {
            this.Tree = Tree;
            this.Reset();
        }

        public T Current
        {
            get
            {
                lock (this.Tree)
                {
                    // Valid only after a successful MoveNext; before the first MoveNext curIndex
                    // is -1, so this throws.
                    if ((this.curIndex >= 0) && (this.curIndex < this.CurLeaf.KeyCount))
                    {
                        return this.CurLeaf.Keys[this.curIndex];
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
                        return this.CurLeaf.Keys[this.curIndex];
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
                    // Example: in a leaf with three keys curIndex runs 0, 1, 2; reaching 3 moves
                    // to the right neighbour at index 0. A link of zero or below, or an empty
                    // neighbour, ends the walk.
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
                // A missing root, or one whose page is -1, means the tree is empty, so MoveNext
                // returns false at once.
                if ((this.Tree.Root == null) || (this.Tree.Root.Page == -1L))
                {
                    this.CurLeaf = null;
                    this.curIndex = -1;
                }
                else
                {
                    long page = this.Tree.Root.Page;
                    IndexNode<T> node = this.Tree.Loader.LoadIndexNode(page);
                    // The loop stops once LoadIndexNode yields null; the page reached last is then
                    // loaded as the leftmost leaf.
                    while (node != null)
                    {
                        page = node.LowNodes[0];
                        node = this.Tree.Loader.LoadIndexNode(page);
                    }
                    this.CurLeaf = this.Tree.Loader.LoadLeaf(page);
                    // -1 puts the cursor before the first key, so the first MoveNext lands on
                    // index 0.
                    this.curIndex = -1;
                }
            }
        }

    }
}
