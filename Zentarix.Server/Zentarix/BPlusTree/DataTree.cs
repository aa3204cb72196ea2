/*
 * Stores row numbers as long keys in a B+ tree whose pages are loaded and saved through the loader
 * passed in, with the root page supplied by the caller on each call. Insert and Remove route down
 * index nodes with GetNextNode until the page no longer loads as an index node, then pass the key
 * to that leaf. GetAllValues starts at the leftmost leaf and follows RightNode links, and
 * Remove(Root) deletes the pages level by level.
 */
using Zentarix.BPlusTree.Loaders;
using Zentarix.LogicalTable.BPlusTree;
using Zentarix.LogicalTable;
using System.Collections.Generic;

namespace Zentarix.BPlusTree
{
    internal sealed class DataTree
    {
        internal AbstractDataTreeLoader Loader;
        internal TreeHeader Header;

        internal DataTree(AbstractDataTreeLoader Loader, TreeHeader Header)
        {
            this.Loader = Loader;
            this.Header = Header;
        }

        /// <summary>
        /// Gets all rows managed by this tree.
        /// </summary>
        internal long[] GetAllValues(long Root)
        {
            // Descends through the first child of each index node; the loop ends when the page no
            // longer loads as an index node, which leaves Root on the leftmost leaf.
            DataIndexNode Node = Loader.LoadDataIndexNode(Root);
            while (Node != null)
            {
                Root = Node.LowNodes[0];
                Node = Loader.LoadDataIndexNode(Root);
            }
            DataLeaf Leaf = Loader.LoadDataLeaf(Root);
            long[] Rows = new long[Leaf.KeyCount];
            List<long[]> ArrayList = new List<long[]>();
            BTreeUtils.ArrayCopy(Leaf.Keys, 0, Rows, 0, Leaf.KeyCount, 8);
            ArrayList.Add(Rows);
            // Each leaf's keys go into their own array while RightNode is followed until it reads
            // -1, because the total row count is known only after the last leaf.
            int TotalCount = Leaf.KeyCount;
            while (Leaf.RightNode != -1)
            {
                Leaf = Loader.LoadDataLeaf(Leaf.RightNode);
                Rows = new long[Leaf.KeyCount];
                BTreeUtils.ArrayCopy(Leaf.Keys, 0, Rows, 0, Leaf.KeyCount, 8);
                TotalCount += Leaf.KeyCount;
                ArrayList.Add(Rows);
            }
            // Joins the per-leaf arrays in leaf order: with leaves of 3 and 2 keys, ret has 5
            // slots and the second array is copied at offset 3.
            long[] ret = new long[TotalCount];
            TotalCount = 0;
            foreach (long[] item in ArrayList)
            {
                BTreeUtils.ArrayCopy(item, 0, ret, TotalCount, item.Length, 8);
                TotalCount += item.Length;
            }
            return ret;
        }

        internal long Insert(long key, long Root)
        {
            DataLeaf Leaf;
            DataIndexNode Node = null;
            // A negative root means an empty tree, so a new leaf holding only this key is saved
            // and its page is returned as the caller's root.
            if (Root < 0)
            {
                Leaf = new DataLeaf(this);
                Leaf.Insert(key);
                Loader.SaveDataLeaf(Leaf);
                return Leaf.Page;
            }
            Node = Loader.LoadDataIndexNode(Root);
            while (Node != null)
            {
                Root = Node.GetNextNode(key);
                Node = Loader.LoadDataIndexNode(Root);
            }
            Leaf = Loader.LoadDataLeaf(Root);
            if (Leaf != null)
            {
                Leaf.isUsed++;
                long RetVal = Leaf.Insert(key);
                Leaf.isUsed--;
                return RetVal;
            }
            // Reached when the descent ends on a page that loads as neither an index node nor a
            // leaf.
            throw new TreeDamagedException(Text.FallCame);

        }

        internal long Remove(long key, long Root)
        {
            DataLeaf Leaf;
            DataIndexNode Node = null;
            // An empty tree has nothing to remove, so -1 is returned without touching the loader.
            if (Root < 0)
                return -1;
            Node = Loader.LoadDataIndexNode(Root);
            while (Node != null)
            {
                Root = Node.GetNextNode(key);
                Node = Loader.LoadDataIndexNode(Root);
            }
            Leaf = Loader.LoadDataLeaf(Root);
            if (Leaf != null)
            {
                Leaf.isUsed++;
                long RetVal = Leaf.Remove(key);
                Leaf.isUsed--;
                return RetVal;
            }
            throw new TreeDamagedException(Text.FallCame);
        }

        internal void Remove(long Root)
        {
            // A root that loads as a leaf is the only page; otherwise RemoveNodes clears every
            // level. A negative root does nothing.
            if (Root >= 0)
            {
                DataLeaf Leaf = Loader.LoadDataLeaf(Root);
                if (Leaf == null)
                    RemoveNodes(Loader.LoadDataIndexNode(Root));
                else
                    Loader.Delete(Root);
            }
        }

        private void RemoveNodes(DataIndexNode Node)
        {

            // Recurses down the child routed for key -1 first, so the leaf chain is deleted before
            // the index levels above it, deepest level first.
            long Sibling = Node.GetNextNode(-1);
            DataLeaf Leaf = Loader.LoadDataLeaf(Sibling);
            if (Leaf == null)
            {
                RemoveNodes(Loader.LoadDataIndexNode(Sibling));
            }
            else
            {
                RemoveLeafs(Leaf);
            }
            RemoveIndexLevel(Node);
        }

        private void RemoveIndexLevel(DataIndexNode Node)
        {
            long Brother = Node.Page;
            long Next = Node.RightNode;
            // Each right neighbour is loaded before the current page is deleted, so the link is
            // read from a live page; the level's last page is deleted after the loop.
            while (Next > 0)
            {
                Node = Loader.LoadDataIndexNode(Next);
                Loader.Delete(Brother);
                Brother = Next;
                Next = Node.RightNode;
            }
            Loader.Delete(Brother);

        }

        private void RemoveLeafs(DataLeaf Leaf)
        {
            long Brother = Leaf.Page;
            long Next = Leaf.RightNode;
            while (Next > 0)
            {
                Leaf = Loader.LoadDataLeaf(Next);
                Loader.Delete(Brother);
                Brother = Next;
                Next = Leaf.RightNode;
            }
            Loader.Delete(Brother);
        }
    }
}
