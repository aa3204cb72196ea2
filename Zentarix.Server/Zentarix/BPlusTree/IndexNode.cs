using System;
using Zentarix.Client;
using Zentarix.Common;
using Zentarix.LogicalTable.BPlusTree;
using Text = Zentarix.LogicalTable.Text;

namespace Zentarix.BPlusTree
{
    /// <summary>
    /// Внутренний узел Б-дерева
    /// </summary>
    /// <remarks>
    /// It holds up to MaxKeyCount separator keys, and each key has a child page in LowNodes that
    /// holds the keys up to it. DownNode is the child for keys greater than every separator, so a
    /// page with n keys routes to n + 1 children. An empty page keeps its only child in
    /// LowNodes[0]. DataIndexNode is the same page for the long keys of the data trees.
    /// </remarks>
    [Serializable()]
    internal class IndexNode<T> : Node<T>
    {
        internal long[] LowNodes;

        /// <summary>
        /// -1 means the page has no child yet. Insert uses this to tell that the first value goes
        /// into DownNode rather than into a key slot.
        /// </summary>
        private long downNode = -1;

        /// <summary>
        /// Создает новый пустой внутренний узел; it gets a page when the loader saves it.
        /// </summary>
        internal IndexNode(MultipleKeyTree<T> Tree)
            : base(Tree)
        {
            Type = ObjectType.IndexNode;
            LowNodes = new long[MaxKeyCount];
        }

        /// <summary>
        /// Layout: byte 0 is the type, bytes 1-4 are KeyCount, then RightNode at 5, LeftNode at 13
        /// and Parent at 21. Keys start at 29, KeySize bytes each. DownNode sits right after the
        /// live keys, and LowNodes start 8 bytes after that.
        /// </summary>
        internal IndexNode(byte[] obj, MultipleKeyTree<T> tree)
            : base(obj, tree)
        {
            Type = (ObjectType)obj[0];
            keyCount = Utils.CastToInt(obj, 1);

            Keys = new T[MaxKeyCount];
            LowNodes = new long[MaxKeyCount];

            rightNode = Utils.CastToLong(obj, 5);
            leftNode = Utils.CastToLong(obj, 13);
            parent = Utils.CastToLong(obj, 21);

            int offset = 29;
            for (int i = 0; i < keyCount; i++)
            {
                Keys[i] = this.Tree.BytesToT(obj, offset);
                offset += KeySize;
            }
            downNode = Utils.CastToLong(obj, offset);
            // Serialize writes the whole LowNodes array, so an empty page gets its only child back
            // in LowNodes[0].
            Utils.CastToLongArray(obj, LowNodes, offset + 8, MaxKeyCount);
        }

        internal long DownNode
        {
            get
            {
                return downNode;
            }
            set
            {
                downNode = value;
            }
        }

        internal override long NodeSize
        {
            get
            {
                // 29 header bytes and DownNode, plus key and child page per stored key.
                return 37 + (8 + KeySize) * keyCount;
            }
        }

        /// <summary>
        /// Routes a key to the child page to search next. Equal keys go to that key's own child.
        /// </summary>
        internal long GetNextNode(T key)
        {
            if (keyCount == 0)
            {
                return LowNodes[0];
            }

            int pos = GetKeyPosition(key);
            if (pos >= 0)
            {
                return LowNodes[pos];
            }

            if (pos == int.MinValue)
            {
                return LowNodes[0];
            }

            pos = -pos;
            // An insertion point past the last key means the key is larger than all separators, so
            // DownNode is used.
            return pos >= keyCount ? downNode : LowNodes[pos];
        }

        /// <summary>
        /// Сериализация узла
        /// </summary>
        internal override byte[] Serialize()
        {
            // The buffer has the loader's page size, which fits the header, MaxKeyCount keys,
            // DownNode and the whole LowNodes array.
            byte[] obj = new byte[40 + (KeySize + 8) * MaxKeyCount];
            obj[0] = (byte)Type;
            Utils.CastToBytes(keyCount, obj, 1);
            Utils.CastToBytes(new long[] { RightNode, LeftNode, parent }, obj, 5);

            int offset = 29;
            for (int i = 0; i < keyCount; i++)
            {
                this.Tree.TToBytes(this.Keys[i], obj, offset);
                offset += KeySize;
            }
            Utils.CastToBytes(downNode, obj, offset);
            Utils.CastToBytes(LowNodes, obj, offset + 8);
            return obj;
        }

        /// <summary>
        /// The new page takes the same parent. It has no page number until it is saved.
        /// </summary>
        private IndexNode<T> Clone()
        {
            IndexNode<T> result = new IndexNode<T>(this.Tree);
            result.parent = parent;
            return result;
        }

        /// <summary>
        /// Adds separator key with child value: value becomes the child right of the key. Returns
        /// the page number of a newly created root when a split reaches the top, otherwise -1. The
        /// new root is also set as the tree's root. A key that is already present throws.
        /// </summary>
        internal long Insert(T key, long value)
        {
            long RetVal = -1;
            Dirty = true;

            // The first child of an empty page becomes DownNode and adds no key. A new root is
            // built this way, with the old page going below the pushed-up key.
            if (downNode == -1)
            {
                downNode = value;
                return -1;
            }

            int pos = keyCount == 0 ? int.MinValue : GetKeyPosition(key);

            if (pos >= 0)
                throw new TreeDamagedException(string.Format(Text.IndexNode0AlreadyContainsKey1, Page, key));

            if (pos == int.MinValue)
                pos = 0;
            else
                pos = -pos;

            if (keyCount + 1 > MaxKeyCount)
            {//split
                IndexNode<T> nnode = Clone();
                int max = MaxKeyCount;
                long newChild = value;
                // The incoming child is swapped into its slot, and the child it displaces is
                // carried on in value, so the arrays only need to shift keys.
                if (pos == keyCount)
                {
                    value = downNode;
                    downNode = newChild;
                }
                else
                {
                    value = LowNodes[pos];
                    LowNodes[pos] = newChild;
                }
                keyCount++;
                // The new right page gets half of the keys, rounded down, and this page keeps the
                // rest; the last of those is then pushed up to the parent.
                nnode.keyCount = keyCount >> 1;
                keyCount = (keyCount & 1) + nnode.keyCount;

                T[] oldKeys = Keys;
                long[] nodes = LowNodes;
                nnode.Keys = new T[max];
                nnode.LowNodes = new long[max];
                if (pos < keyCount)
                {
                    nnode.downNode = downNode;
                    this.Tree.ArrayCopy(nnode.Keys, oldKeys, 0, keyCount - 1, nnode.keyCount, KeySize);
                    BTreeUtils.ArrayCopy(nodes, keyCount - 1, nnode.LowNodes, 0, nnode.keyCount);
                    keyCount--;
                    if (pos == keyCount)
                    {
                        downNode = value;
                    }
                    else
                    {
                        this.Tree.InsertIntoSortedArray(Keys, key, pos, keyCount + 1);
                        BTreeUtils.InsertIntoSortedArray(LowNodes, value, pos, keyCount + 1);
                        key = oldKeys[keyCount];
                        downNode = nodes[keyCount];
                    }
                }
                else
                {
                    // pos is rebased so that it indexes into the new right page.
                    pos -= keyCount;
                    nnode.downNode = downNode;
                    this.Tree.ArrayCopy(nnode.Keys, oldKeys, 0, keyCount, pos, KeySize);
                    nnode.Keys[pos] = key;
                    this.Tree.ArrayCopy(nnode.Keys, oldKeys, pos + 1, keyCount + pos, nnode.keyCount - pos - 1, KeySize);
                    BTreeUtils.ArrayCopy(nodes, keyCount, nnode.LowNodes, 0, pos);
                    nnode.LowNodes[pos] = value;
                    BTreeUtils.ArrayCopy(nodes, keyCount + pos, nnode.LowNodes, pos + 1, nnode.keyCount - pos - 1);
                    keyCount--;
                    // The last key remaining in the left half becomes the separator sent to the
                    // parent, and its child becomes this page's DownNode.
                    key = oldKeys[keyCount];
                    downNode = nodes[keyCount];
                }

                IndexNode<T> pnode;
                if (parent >= 0)
                {
                    pnode = Loader.LoadIndexNode(parent);
                    if (pnode == null)
                        throw new ZentarixException(Text.StorageIsDamaged);
                    pnode.isUsed++;
                }
                else
                {
                    // This page was the root: a new root gets this page as its first child.
                    pnode = new IndexNode<T>(this.Tree);
                    pnode.isUsed++;
                    pnode.Insert(key, Page);
                    parent = Loader.SaveIndexNode(pnode);
                    RetVal = parent;
                    nnode.parent = parent;
                    this.Tree.Root = pnode;
                }

                nnode.rightNode = rightNode;
                nnode.leftNode = Page;

                long npos = Loader.SaveIndexNode(nnode);

                // Children moved to the new page must point back to it.
                Node<T> node;
                for (int i = 0; i < nnode.keyCount; i++)
                {
                    node = Loader.LoadNode(nnode.LowNodes[i]);
                    node.Parent = npos;
                    node.Dirty = true;
                }
                node = Loader.LoadNode(nnode.downNode);
                node.Parent = npos;
                node.Dirty = true;

                if (rightNode >= 0)
                {
                    IndexNode<T> rnode = Loader.LoadIndexNode(rightNode);
                    rnode.leftNode = npos;
                    rnode.Dirty = true;
                }
                rightNode = npos;

                if (RetVal < 0)
                    RetVal = pnode.Insert(key, npos);
                else
                    pnode.Insert(key, npos);

                pnode.Dirty = true;
                pnode.isUsed--;
            }
            else if (pos == keyCount)
            {
                // Appending after the last key: the old DownNode becomes the child of the new key,
                // and the new child takes over the right end.
                Keys[pos] = key;
                LowNodes[pos] = downNode;
                downNode = value;
                keyCount++;
            }
            else
            {
                keyCount++;
                this.Tree.InsertIntoSortedArray(Keys, key, pos, keyCount);
                // The child is stored one slot after its key, so the new value becomes the right
                // child of the inserted separator.
                BTreeUtils.InsertIntoSortedArray(LowNodes, value, pos + 1, keyCount);
            }

            return RetVal;
        }

        /// <summary>
        /// Rebalances after a removal left fewer than FillFactor keys. Returns -1 when the root is
        /// unchanged, this page when it stays root, and the remaining child when an empty root is
        /// deleted; that child becomes the new root.
        /// </summary>
        internal long ReorganizeAfterRemove()
        {
            isUsed++;
            if (keyCount < FillFactor)
            {
                IndexNode<T> sibling1 = Loader.LoadIndexNode(leftNode);
                if (sibling1 != null)
                    sibling1.isUsed++;
                IndexNode<T> sibling2 = Loader.LoadIndexNode(rightNode);
                if (sibling2 != null)
                    sibling2.isUsed++;

                // Only the root has neither a left nor a right sibling.
                if (sibling1 == null && sibling2 == null)
                {
                    if (keyCount == 0)
                    {
                        Loader.Delete(Page);
                        isUsed--;
                        return LowNodes[0];
                    }
                    isUsed--;
                    return Page;
                }
                else
                {
                    IndexNode<T> node = this;

                    // Merging is tried only with a sibling of the same parent. "- 1" leaves room
                    // for the parent separator that comes down into the merged page.
                    if (sibling1 != null && sibling2 == null && sibling1.parent == parent)
                    {
                        if (sibling1.keyCount < FillFactor || sibling1.keyCount == 1)
                        {
                            if (sibling1.keyCount + keyCount <= MaxKeyCount - 1)
                            {
                                node = CombineWith(sibling1);
                                goto Finish;
                            }
                        }

                        // An empty page that could not merge borrows children from its sibling.
                        if (keyCount == 0)
                            SplitWith(sibling1);
                    }

                    if (sibling1 == null && sibling2 != null && sibling2.parent == parent)
                    {
                        if (sibling2.keyCount < FillFactor || sibling2.keyCount == 1)
                        {
                            if (sibling2.keyCount + keyCount <= MaxKeyCount - 1)
                            {
                                node = CombineWith(sibling2);
                                goto Finish;
                            }
                        }

                        if (keyCount == 0)
                            SplitWith(sibling2);
                    }

                    // With siblings on both sides, the right one is tried first.
                    if (sibling1 != null && sibling2 != null)
                    {
                        if (sibling2.parent == parent)
                        {
                            if (sibling2.keyCount < FillFactor || sibling2.keyCount == 1)
                            {
                                if (sibling2.keyCount + keyCount <= MaxKeyCount - 1)
                                {
                                    node = CombineWith(sibling2);
                                    goto Finish;
                                }
                            }

                            if (sibling1.keyCount < FillFactor || sibling1.keyCount == 1)
                            {
                                if (sibling1.keyCount + keyCount <= MaxKeyCount - 1 && sibling1.parent == parent)
                                {
                                    node = CombineWith(sibling1);
                                    goto Finish;
                                }
                            }

                            if (keyCount == 0)
                                SplitWith(sibling2);
                        }
                        else
                        {
                            if (sibling1.keyCount < FillFactor || sibling1.keyCount == 1)
                            {
                                if (sibling1.keyCount + keyCount <= MaxKeyCount - 1)
                                {
                                    node = CombineWith(sibling1);
                                    goto Finish;
                                }
                            }

                            if (keyCount == 0)
                                SplitWith(sibling1);
                        }
                    }

                Finish:
                    if (sibling1 != null)
                        sibling1.isUsed--;
                    if (sibling2 != null)
                        sibling2.isUsed--;

                    node.isUsed++;
                    IndexNode<T> parentNode = Loader.LoadIndexNode(node.parent);
                    // Removing a separator from the parent may leave it sparse too, so the
                    // rebalance moves upward.
                    if (parentNode.keyCount < FillFactor)
                    {
                        long pos = parentNode.ReorganizeAfterRemove();
                        // The parent was an empty root and has been deleted, so the surviving page
                        // becomes the root.
                        if (pos == node.Page)
                        {
                            node.parent = -1;
                            node.Dirty = true;
                        }
                        isUsed--;
                        node.isUsed--;
                        return pos;
                    }
                    node.isUsed--;
                }
            }

            isUsed--;
            return -1;
        }

        #region split & combine

        /// <summary>
        /// Combines this page with the neighbour Node of the same parent; the parent separator
        /// between them comes down into the merged page. Returns the surviving page, or null if
        /// the pages are not such a pair.
        /// </summary>
        private IndexNode<T> CombineWith(IndexNode<T> Node)
        {
            // Index of the parent separator that lies between the two pages.
            int tmp;

            // Node is the left neighbour: this page is appended to it.
            if (Node.rightNode == Page && parent == Node.parent && keyCount + Node.keyCount + 1 <= MaxKeyCount)
            {
                isUsed++;
                Node.isUsed++;
                Node.Dirty = true;
                Dirty = true;
                IndexNode<T> nodeParent = Loader.LoadIndexNode(parent);
                nodeParent.isUsed++;
                nodeParent.Dirty = true;

                tmp = this.Tree.BinarySearch(nodeParent.Keys, Node.Keys[0], 0, nodeParent.keyCount, Comparer);
                if (tmp == int.MinValue)
                    tmp = 0;
                tmp = Math.Abs(tmp);
                if (nodeParent.LowNodes[tmp] != Node.Page)
                    throw new TreeDamagedException(Text.WrongTreeStructure);

                // The parent key goes between the children of the two pages.
                Node.LowNodes[Node.keyCount] = Node.downNode;
                Node.Keys[Node.keyCount] = nodeParent.Keys[tmp];
                Node.keyCount++;

                if (keyCount > 0)
                {
                    Node.downNode = downNode;
                    this.Tree.ArrayCopy(Node.Keys, Keys, Node.keyCount, 0, keyCount, KeySize);
                    BTreeUtils.ArrayCopy(LowNodes, 0, Node.LowNodes, Node.keyCount, keyCount);
                    for (int i = 0; i < keyCount; i++)
                        SetParent(Node.LowNodes[i + Node.keyCount], Node.Page);
                    SetParent(Node.downNode, Node.Page);
                    Node.keyCount += keyCount;
                }
                else
                {
                    Node.downNode = LowNodes[0];
                    SetParent(Node.downNode, Node.Page);
                }

                // The slot of the left page is removed; the next slot, or DownNode, which pointed
                // to this page, then takes the merged page.
                if (nodeParent.keyCount > 1)
                {
                    this.Tree.RemoveFromArray(nodeParent.Keys, tmp, nodeParent.keyCount - 1, KeySize);
                    BTreeUtils.RemoveFromArray(nodeParent.LowNodes, tmp, nodeParent.keyCount - 1, 8);
                }
                nodeParent.keyCount--;
                if (tmp == nodeParent.keyCount)
                    nodeParent.downNode = Node.Page;
                else
                    nodeParent.LowNodes[tmp] = Node.Page;

                Node.rightNode = rightNode;
                if (rightNode != -1)
                {
                    IndexNode<T> rNode = Loader.LoadIndexNode(rightNode);
                    rNode.Dirty = true;
                    rNode.leftNode = Node.Page;
                }

                Loader.Delete(Page);

                nodeParent.isUsed--;
                Node.isUsed--;
                return Node;
            }

            // Node is the right neighbour: it is appended to this page.
            if (Node.leftNode == Page && parent == Node.parent && keyCount + Node.keyCount + 1 <= MaxKeyCount)
            {
                isUsed++;
                Node.isUsed++;
                Node.Dirty = true;
                Dirty = true;
                IndexNode<T> nodeParent = Loader.LoadIndexNode(parent);
                nodeParent.isUsed++;
                nodeParent.Dirty = true;

                tmp = this.Tree.BinarySearch(nodeParent.Keys, Keys[0], 0, nodeParent.keyCount, Comparer);
                if (tmp == int.MinValue)
                    tmp = 0;
                tmp = Math.Abs(tmp);
                if (nodeParent.LowNodes[tmp] != Page)
                {
                    nodeParent.isUsed--;
                    isUsed--;
                    Node.isUsed--;
                    return null;
                }

                if (keyCount > 0)
                    LowNodes[keyCount] = downNode;
                Keys[keyCount] = nodeParent.Keys[tmp];
                keyCount++;
                this.Tree.ArrayCopy(Keys, Node.Keys, keyCount, 0, Node.keyCount, KeySize);
                BTreeUtils.ArrayCopy(Node.LowNodes, 0, LowNodes, keyCount, Node.keyCount);
                downNode = Node.downNode;
                for (int i = 0; i < Node.keyCount; i++)
                    SetParent(LowNodes[i + keyCount], Page);
                SetParent(downNode, Page);
                keyCount += Node.keyCount;

                if (nodeParent.keyCount > 1)
                {
                    this.Tree.RemoveFromArray(nodeParent.Keys, tmp, nodeParent.keyCount - 1, KeySize);
                    BTreeUtils.RemoveFromArray(nodeParent.LowNodes, tmp, nodeParent.keyCount - 1, 8);
                }
                nodeParent.keyCount--;
                if (tmp == nodeParent.keyCount)
                    nodeParent.downNode = Page;
                else
                    nodeParent.LowNodes[tmp] = Page;

                rightNode = Node.rightNode;
                if (Node.rightNode != -1)
                {
                    IndexNode<T> rNode = Loader.LoadIndexNode(rightNode);
                    rNode.Dirty = true;
                    rNode.leftNode = Page;
                }

                Loader.Delete(Node.Page);

                nodeParent.isUsed--;
                Node.isUsed--;
                return this;
            }
            return null;
        }

        /// <summary>
        /// Moves part of the children of the neighbour Node into this page, so that both end up
        /// near half the total. When nothing can be moved, the pages are combined instead.
        /// </summary>
        /// <returns>True if children were moved.</returns>
        private bool SplitWith(IndexNode<T> Node)
        {
            // Number of children to move. Example: 0 keys here and 6 in Node gives 3.
            int tmp = ((keyCount + Node.keyCount) >> 1) - keyCount;
            if (tmp < 1)
            {
                CombineWith(Node);
                return false;
            }

            // Node is the left neighbour: its last children move to the front of this page.
            if (Node.rightNode == Page && parent == Node.parent)
            {
                IndexNode<T> nodeParent = Loader.LoadIndexNode(parent);
                isUsed++;
                Node.isUsed++;
                nodeParent.isUsed++;
                Dirty = true;
                Node.Dirty = true;
                nodeParent.Dirty = true;

                int pos = this.Tree.BinarySearch(nodeParent.Keys, Node.Keys[0], 0, nodeParent.keyCount, Comparer);
                if (pos == int.MinValue)
                    pos = 0;
                pos = Math.Abs(pos);
                if (nodeParent.LowNodes[pos] != Node.Page)
                    throw new TreeDamagedException(Text.WrongTreeStructure);

                // An empty page keeps its only child in LowNodes[0]; it moves to DownNode before
                // the shift, so it stays the rightmost child.
                if (keyCount == 0)
                    downNode = LowNodes[0];

                for (int i = keyCount + tmp - 1; i >= tmp; i--)
                {
                    Keys[i] = Keys[i - tmp];
                    LowNodes[i] = LowNodes[i - tmp];
                }

                // The neighbour's DownNode and the parent separator come down as the last moved
                // entry.
                LowNodes[tmp - 1] = Node.downNode;
                Keys[tmp - 1] = nodeParent.Keys[pos];

                Node.downNode = Node.LowNodes[Node.keyCount - tmp];
                this.Tree.ArrayCopy(Keys, Node.Keys, 0, Node.keyCount - tmp + 1, tmp - 1, KeySize);
                BTreeUtils.ArrayCopy(Node.LowNodes, Node.keyCount - tmp + 1, LowNodes, 0, tmp - 1);
                for (int i = 0; i < tmp; i++)
                    SetParent(LowNodes[i], Page);

                keyCount += tmp;
                Node.keyCount -= tmp;

                // The key now at the neighbour's end goes up as the new separator.
                nodeParent.Keys[pos] = Node.Keys[Node.keyCount];

                nodeParent.isUsed--;
                Node.isUsed--;
                isUsed--;
                return true;
            }

            // Node is the right neighbour: its first children are appended to this page.
            if (Node.leftNode == Page && parent == Node.parent)
            {
                // This page, plus the separator coming down, must stay within MaxKeyCount.
                if (keyCount + tmp + 1 > MaxKeyCount)
                    tmp = MaxKeyCount - keyCount - 1;
                IndexNode<T> nodeParent = Loader.LoadIndexNode(parent);
                isUsed++;
                Node.isUsed++;
                nodeParent.isUsed++;
                Dirty = true;
                Node.Dirty = true;
                nodeParent.Dirty = true;

                int pos = this.Tree.BinarySearch(nodeParent.Keys, Keys[0], 0, nodeParent.keyCount, Comparer);
                if (pos == int.MinValue)
                    pos = 0;
                pos = Math.Abs(pos);
                if (nodeParent.LowNodes[pos] != Page)
                    throw new TreeDamagedException(Text.WrongTreeStructure);

                if (keyCount > 0)
                    LowNodes[keyCount] = downNode;
                Keys[keyCount] = nodeParent.Keys[pos];
                keyCount++;

                this.Tree.ArrayCopy(Keys, Node.Keys, keyCount, 0, tmp - 1, KeySize);
                BTreeUtils.ArrayCopy(Node.LowNodes, 0, LowNodes, keyCount, tmp - 1);
                // The last moved child becomes this page's DownNode, and its key replaces the
                // parent separator.
                downNode = Node.LowNodes[tmp - 1];
                for (int i = keyCount; i < keyCount + tmp - 1; i++)
                    SetParent(LowNodes[i], Page);
                SetParent(downNode, Page);

                keyCount += tmp - 1;
                nodeParent.Keys[pos] = Node.Keys[tmp - 1];

                for (int i = 0; i < Node.keyCount - tmp; i++)
                {
                    Node.Keys[i] = Node.Keys[i + tmp];
                    Node.LowNodes[i] = Node.LowNodes[i + tmp];
                }
                Node.keyCount -= tmp;

                nodeParent.isUsed--;
                Node.isUsed--;
                isUsed--;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Points a moved child page back to its new parent.
        /// </summary>
        private void SetParent(long child, long newParent)
        {
            Node<T> childNode = Loader.LoadNode(child);
            if (childNode != null)
            {
                childNode.Parent = newParent;
                childNode.Dirty = true;
            }
        }

        #endregion
    }
}
