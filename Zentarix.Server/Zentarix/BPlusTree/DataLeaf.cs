/*
 * Keeps one leaf of a B+ tree of long keys: a sorted key array, left and right sibling page links,
 * and a parent index page, all persisted through Loader. Insert places a key in order. When the
 * leaf overflows, it splits the leaf, links the new leaf into the sibling chain and registers the
 * left half's maximum in the parent, creating a root index node if there was none. Remove deletes
 * a key and refreshes the parent's separator; when the leaf falls below FillFactor, it merges with
 * or borrows from a same-parent sibling through CombineWith and SplitWith, then lets the parent
 * reorganize. Nodes touched during an operation have isUsed raised and lowered around the work and
 * are marked Dirty.
 */
using System;
using Zentarix.Client;
using Zentarix.LogicalTable;
using Zentarix.LogicalTable.BPlusTree;
using Zentarix.Common;
using Text = Zentarix.LogicalTable.Text;

namespace Zentarix.BPlusTree
{
    /// <summary>
    /// Data leaf is the node of the data tree which holds block numbers for data records.
    /// Data leaves devided into sibling groups by right and left leaf IDs.
    /// Data leaves are the bottom level of tree as well.
    /// </summary>
    internal class DataLeaf : DataNode
    {
        #region Structure specific functions

        /// <summary>
        /// Insert a key into the node object
        /// </summary>
        /// <param name="key">to be added</param>
        /// <returns>New Page Number of Parent is something changed in Parent, otherwise "-1"</returns>
        internal long Insert(long key)
        {
            int kyPos;
            long ret = -1;
            DataIndexNode b;

            // An empty leaf takes the key at slot 0 directly, with no search or split.
            if (KeyCount == 0)
            {
                keys[0] = key;
                KeyCount += 1;
                return -1;
            }

            // A result of zero or more means the key was found; int.MinValue stands for insertion
            // at slot 0, since minus zero would read as a hit; any other negative value is the
            // negated insertion slot, turned into a plain slot below.
            kyPos = GetKeyPosition(key);

            //key already exists
            if (kyPos >= 0)
            {
                // Duplicates are ignored: the leaf and parent stay unchanged and -1 is returned.
                return -1;
            }
            else
            {
                if (kyPos == int.MinValue)
                {
                    kyPos = 0;
                }
                else
                {
                    kyPos = -kyPos;
                }
            }

            Dirty = true;

            // KeyCount is raised before the overflow test, so it already counts the new key; a
            // leaf holding MaxKeyCount keys reaches MaxKeyCount + 1 here.
            KeyCount++;

            if (KeyCount > MaxKeyCount)
            {
                DataLeaf NewLeaf = Clone();
                // The split keeps FillCoefficient keys here and gives the rest, new key included,
                // to NewLeaf; with MaxKeyCount 4 and FillCoefficient 2, five keys become 2 here
                // and 3 in NewLeaf.
                NewLeaf.KeyCount = KeyCount - FillCoefficient;

                KeyCount = FillCoefficient;

                // SourceKeys is the same array as this.keys, so the upper keys must be copied into
                // NewLeaf before the insertion below shifts this array.
                long[] SourceKeys = this.keys;

                NewLeaf.keys = new long[MaxKeyCount];

                // The new key lands in the left half, pushing one old key out of it, so copying
                // starts at KeyCount - 1. With 10,20,30,40 and key 15 at slot 1, NewLeaf gets
                // 20,30,40 and this leaf becomes 10,15.
                if (kyPos < KeyCount)
                {
                    BTreeUtils.ArrayCopy(SourceKeys, KeyCount - 1, NewLeaf.keys, 0, NewLeaf.KeyCount);
                    BTreeUtils.InsertIntoSortedArray(this.keys, key, kyPos, KeyCount);
                }
                else
                {
                    // The new key lands in NewLeaf, so kyPos becomes its slot there and the old
                    // keys are copied around it. Inserting 35 into 10,20,30,40 gives kyPos 3, then
                    // 1; NewLeaf gets 30,35,40 and this leaf keeps 10,20.
                    kyPos -= KeyCount;

                    BTreeUtils.ArrayCopy(SourceKeys, KeyCount, NewLeaf.keys, 0, kyPos);
                    NewLeaf.keys[kyPos] = key;
                    BTreeUtils.ArrayCopy(SourceKeys, KeyCount + kyPos, NewLeaf.keys, kyPos + 1, NewLeaf.KeyCount - kyPos - 1);
                }

                // A leaf without a parent is the root, so a new index node is built over this
                // page. Its saved page becomes the parent of both halves and the value returned as
                // the new root.
                if (Parent < 0)
                {
                    b = new DataIndexNode(DTree);
                    b.isUsed++;

                    b.Insert(0, this.Page);

                    Parent = Loader.SaveDataIndexNode(b);
                    ret = Parent;

                    NewLeaf.Parent = Parent;
                }
                else
                {
                    b = Loader.LoadDataIndexNode(Parent);

                    // A parent page that cannot be loaded means the stored tree is inconsistent,
                    // so the split stops with an exception.
                    if (b == null)
                    {
                        throw new ZentarixException(Text.StorageIsDamaged);
                    }

                    b.isUsed++;
                }

                // NewLeaf is placed between this leaf and its former right neighbour, whose
                // LeftNode is then pointed at NewLeaf's saved page.
                NewLeaf.RightNode = RightNode;
                NewLeaf.LeftNode = Page;

                long newLeafPage = Loader.SaveDataLeaf(NewLeaf);
                if (RightNode >= 0)
                {
                    DataLeaf RightLeaf = Loader.LoadDataLeaf(RightNode);
                    RightLeaf.LeftNode = newLeafPage;
                    RightLeaf.Dirty = true;
                }

                RightNode = newLeafPage;

                // The parent gets this leaf's new maximum as the separator for NewLeaf's page.
                // When the root was just created, ret already holds its page and the parent's
                // result is discarded; otherwise the parent's result becomes the return value.
                if (ret < 0)
                {
                    ret = b.Insert(this.keys[KeyCount - 1], newLeafPage);
                }
                else
                {
                    b.Insert(this.keys[KeyCount - 1], newLeafPage);
                }

                b.Dirty = true;
                b.isUsed--;
            }
            else
            {
                // With no overflow, the key is shifted into its slot inside this leaf.
                BTreeUtils.InsertIntoSortedArray(this.keys, key, kyPos, KeyCount);
            }

            return ret;
        }

        internal DataLeaf(DataTree DTree)
            : base(DTree)
        {
            this.Type = ObjectType.DataLeaf;

            this.keys = new long[MaxKeyCount];
        }

        /// <summary>
        /// Rebuilds a leaf from the layout written by Serialize: type at byte 0, KeyCount at byte
        /// 1, RightNode, LeftNode and Parent as longs at bytes 5, 13 and 21, and KeyCount keys from
        /// byte 29.
        /// </summary>
        internal DataLeaf(byte[] obj, DataTree DTree)
            : base(DTree)
        {
            this.Type = (ObjectType)obj[0];
            this.KeyCount = Utils.CastToInt(obj, 1);

            this.keys = new long[MaxKeyCount];

            this.RightNode = Utils.CastToLong(obj, 5);
            this.LeftNode = Utils.CastToLong(obj, 13);
            this.Parent = Utils.CastToLong(obj, 21);

            int cp = 29;


            Utils.CastToLongArray(obj, this.keys, cp, KeyCount);
        }

        /// <summary>
        /// Serialize the object
        /// </summary>
        /// <returns></returns>
        internal override byte[] Serialize()
        {
            //find the required length of the array
            byte[] ret = new byte[32 + (MaxKeyCount << 3)];
            // The buffer holds the 29-byte header, eight bytes per key slot and three spare bytes,
            // so its size depends only on MaxKeyCount.
            ret[0] = (byte)this.Type;
            Utils.CastToBytes(KeyCount, ret, 1);
            Utils.CastToBytes(new long[] { RightNode, LeftNode, Parent }, ret, 5);

            int cp = 29;

            // Keys follow the header at offset 29, matching the deserializing constructor.
            Utils.CastToBytes(this.Keys, ret, cp);

            return ret;
        }

        /// <summary>
        /// Removes the key from the Leaf
        /// </summary>
        /// <param name="key">to remova</param>
        /// <returns>New Leaf Page address if occured, -1 nothing changed, 0 if node is deleted</returns>
        internal long Remove(long key)
        {
            DataLeaf leaf;

            //Get the key Position
            int keyPos = BTreeUtils.BinarySearch(keys, key, 0, KeyCount);

            // A key that is not present leaves the leaf untouched and returns -1.
            if (keyPos < 0)
            {
                return -1;
            }

            this.isUsed++;

            //mark as dirty
            this.Dirty = true;

            BTreeUtils.RemoveFromArray(keys, keyPos, KeyCount - 1, 8);

            KeyCount--;

            // If the removed key was this leaf's maximum, it is also a separator in the parent, so
            // that entry takes the new maximum; an emptied leaf leaves it unchanged.
            if (Parent != -1)
            {
                DataIndexNode n = Loader.LoadDataIndexNode(Parent);

                int kp = BTreeUtils.BinarySearch(n.Keys, key, 0, n.KeyCount);

                if (kp >= 0 && this.KeyCount > 0)
                {
                    n.Keys[kp] = keys[KeyCount - 1];
                    n.Dirty = true;
                }
            }

            leaf = this;

            // The leaf is underfull, so its siblings are loaded, either possibly absent, to merge
            // with or borrow from one that shares this leaf's parent.
            if (KeyCount < FillFactor)
            {
                DataLeaf LeftLeaf, RightLeaf;

                LeftLeaf = Loader.LoadDataLeaf(LeftNode);

                if (LeftLeaf != null)
                {
                    LeftLeaf.isUsed++;
                }

                RightLeaf = Loader.LoadDataLeaf(RightNode);

                if (RightLeaf != null)
                {
                    RightLeaf.isUsed++;
                }

                // With no siblings, this leaf is the only one: it is deleted and 0 returned when
                // empty, otherwise its own page is returned.
                if (LeftLeaf == null && RightLeaf == null)
                {
                    if (this.KeyCount == 0)
                    {
                        Loader.Delete(Page);
                        return 0;
                    }

                    return Page;
                }

                //combine with or split with the left leaf if Parent is the same
                if (LeftLeaf != null && RightLeaf == null && LeftLeaf.Parent == this.Parent)
                {
                    // Only a left sibling under the same parent: merge when that sibling is small
                    // and the keys fit, otherwise borrow from it only if this leaf is now empty.
                    // After the goto, the right-only test fails because LeftLeaf is set.
                    if (LeftLeaf.KeyCount == 1 || LeftLeaf.KeyCount < FillFactor)
                    {
                        if (LeftLeaf.KeyCount + this.KeyCount <= MaxKeyCount)
                        {
                            leaf = this.CombineWith(LeftLeaf);
                            goto leaf_founded;
                        }
                    }

                    if (KeyCount == 0)
                    {
                        SplitWith(LeftLeaf);
                    }
                }

            leaf_founded:;

                if (LeftLeaf == null && RightLeaf != null && RightLeaf.Parent == this.Parent)
                {
                    // Mirror case for a lone right sibling under the same parent.
                    if (RightLeaf.KeyCount == 1 || RightLeaf.KeyCount < FillFactor)
                    {
                        if (RightLeaf.KeyCount + this.KeyCount <= MaxKeyCount)
                        {
                            leaf = this.CombineWith(RightLeaf);
                            goto end;
                        }
                    }

                    if (KeyCount == 0)
                    {
                        SplitWith(RightLeaf);
                    }
                }

            end:;

                //If both, only one side of node is allowed
                if (LeftLeaf != null && RightLeaf != null)
                {

                    // With both siblings, a merge is tried with the right one first when it shares
                    // the parent, then with the left. Borrowing, again only for an emptied leaf,
                    // uses the right sibling, or the left one when the right has another parent.
                    if (RightLeaf.Parent == this.Parent)
                    {
                        if (RightLeaf.KeyCount == 1 || RightLeaf.KeyCount < FillFactor)
                        {
                            if (RightLeaf.KeyCount + this.KeyCount <= MaxKeyCount)
                            {
                                leaf = this.CombineWith(RightLeaf);
                                goto leftleaf;
                            }
                        }

                        if (LeftLeaf.KeyCount == 1 || LeftLeaf.KeyCount < FillFactor)
                        {
                            if (LeftLeaf.KeyCount + this.KeyCount <= MaxKeyCount && LeftLeaf.Parent == this.Parent)
                            {
                                leaf = this.CombineWith(LeftLeaf);
                                goto leftleaf;
                            }
                        }

                        if (KeyCount == 0)
                        {
                            SplitWith(RightLeaf);
                        }
                    }
                    else
                    {
                        if (LeftLeaf.KeyCount == 1 || LeftLeaf.KeyCount < FillFactor)
                        {
                            if (LeftLeaf.KeyCount + this.KeyCount <= MaxKeyCount && LeftLeaf.Parent == this.Parent)
                            {
                                leaf = this.CombineWith(LeftLeaf);
                                goto leftleaf;
                            }
                        }

                        if (KeyCount == 0)
                        {
                            SplitWith(LeftLeaf);
                        }
                    }

                }

            // From here, leaf is the node CombineWith kept, or this leaf when no merge happened.
            leftleaf:;

                if (LeftLeaf != null)
                {
                    LeftLeaf.isUsed--;
                }

                if (RightLeaf != null)
                {
                    RightLeaf.isUsed--;
                }

                // If the parent is below FillFactor, it reorganizes and returns a page. When that
                // page is not -1, it becomes the root and has its Parent cleared, and the page is
                // returned to the caller.
                DataIndexNode pt = Loader.LoadDataIndexNode(leaf.Parent);

                leaf.isUsed++;

                if (pt.KeyCount < FillFactor)
                {
                    long newRootPage = pt.ReorganizeAfterRemove();
                    if (newRootPage == leaf.Page)
                    {
                        leaf.Parent = -1;
                        leaf.Dirty = true;
                    }
                    else if (newRootPage != -1)
                    {
                        DataNode b = Loader.LoadNode(newRootPage);
                        b.Dirty = true;
                        b.Parent = -1;
                    }

                    this.isUsed--;
                    return newRootPage;
                }
                else
                {
                    leaf.isUsed--;
                }
            }

            // The parent still has enough keys, so the separator equal to the removed key, if any,
            // is set to this leaf's current maximum and -1 is returned.
            if (Parent != -1)
            {
                DataIndexNode pt = Loader.LoadDataIndexNode(leaf.Parent);

                //try to update the index for the parent node
                keyPos = BTreeUtils.BinarySearch(pt.Keys, key, 0, pt.KeyCount);

                if (keyPos >= 0)
                {
                    long newMaxKey = keys[KeyCount - 1];

                    pt.Dirty = true;
                    pt.Keys[keyPos] = newMaxKey;
                }
            }

            this.isUsed--;

            return -1;
        }


        /// <summary>
        /// Makes an empty leaf under the same parent; keys and sibling links are not copied.
        /// </summary>
        private DataLeaf Clone()
        {
            return new DataLeaf(DTree) { Parent = this.Parent };
        }


        /// <summary>
        /// Combines the two leaves into one.
        /// The caller class should deal with parent nodes also.
        /// </summary>
        /// <param name="Leaf"></param>
        /// <returns></returns>
        private DataLeaf CombineWith(DataLeaf Leaf)
        {
            // Merge when Leaf is the left neighbour: this leaf's keys are appended to Leaf, and
            // this page is deleted.
            if (Leaf.RightNode == this.Page && this.Parent == Leaf.Parent && KeyCount + Leaf.KeyCount <= MaxKeyCount)
            {
                isUsed++;
                Leaf.isUsed++;

                Leaf.Dirty = true;
                Dirty = true;

                DataIndexNode Index = Loader.LoadDataIndexNode(this.Parent);

                Index.isUsed++;
                Index.Dirty = true;

                // A negative search result is an insertion point, with int.MinValue standing for
                // 0, and Math.Abs turns it into Leaf's slot in the parent. The entry there must
                // point to Leaf, or the tree is reported damaged.
                int idx = BTreeUtils.BinarySearch(Index.Keys, Leaf.keys[0], 0, Index.KeyCount);

                if (idx == int.MinValue)
                {
                    idx = 0;
                }

                idx = Math.Abs(idx);

                if (Index.LowNodes[idx] == Leaf.Page)
                {
                    BTreeUtils.ArrayCopy(this.keys, 0, Leaf.keys, Leaf.KeyCount, this.KeyCount);
                    Leaf.KeyCount += this.KeyCount;

                    // Leaf's entry is dropped, so this leaf's entry slides into slot idx and is
                    // redirected to Leaf with the merged maximum as key. If idx is past the last
                    // key, this leaf was the DownNode and Leaf takes that role. Example: keys
                    // 20,40 over A,B; merging B (30) into A (10,20) leaves the single entry 30
                    // over A.
                    BTreeUtils.RemoveFromArray(Index.Keys, idx, Index.KeyCount - 1, 8);
                    BTreeUtils.RemoveFromArray(Index.LowNodes, idx, Index.KeyCount - 1, 8);

                    Index.KeyCount--;

                    if (idx == Index.KeyCount)
                    {
                        Index.DownNode = Leaf.Page;
                    }
                    else
                    {
                        Index.LowNodes[idx] = Leaf.Page;
                        Index.Keys[idx] = Leaf.keys[Leaf.KeyCount - 1];
                    }

                    // The deleted page is unlinked from the sibling chain before Loader.Delete.
                    Leaf.RightNode = this.RightNode;

                    if (this.RightNode != -1)
                    {
                        DataLeaf cl = Loader.LoadDataLeaf(this.RightNode);
                        cl.Dirty = true;
                        cl.LeftNode = Leaf.Page;
                    }

                    Loader.Delete(Page);

                    Index.isUsed--;
                    Leaf.isUsed--;

                    return Leaf;
                }
                else
                {
                    throw new TreeDamagedException(Text.WrongTreeStructure);
                }
            }
            else if (Leaf.LeftNode == this.Page && this.Parent == Leaf.Parent && KeyCount + Leaf.KeyCount <= MaxKeyCount)
            {
                // Merge when Leaf is the right neighbour: Leaf's keys are appended here, and
                // Leaf's page is deleted.
                this.isUsed++;
                Leaf.isUsed++;

                Leaf.Dirty = true;
                this.Dirty = true;

                DataIndexNode Index = Loader.LoadDataIndexNode(this.Parent);
                Index.isUsed++;
                Index.Dirty = true;

                int idx = BTreeUtils.BinarySearch(Index.Keys, this.keys[0], 0, Index.KeyCount);

                if (idx == int.MinValue)
                {
                    idx = 0;
                }

                idx = Math.Abs(idx);

                if (Index.LowNodes[idx] == this.Page)
                {
                    BTreeUtils.ArrayCopy(Leaf.keys, 0, this.keys, KeyCount, Leaf.KeyCount);
                    this.KeyCount += Leaf.KeyCount;

                    // This leaf's entry is dropped, and the entry for Leaf, now at idx, is
                    // redirected here. Its key is already Leaf's maximum, which is now this leaf's
                    // maximum too.
                    BTreeUtils.RemoveFromArray(Index.Keys, idx, Index.KeyCount - 1, 8);
                    BTreeUtils.RemoveFromArray(Index.LowNodes, idx, Index.KeyCount - 1, 8);

                    Index.KeyCount--;

                    if (idx == Index.KeyCount)
                    {
                        Index.DownNode = this.Page;
                    }
                    else
                    {
                        Index.LowNodes[idx] = this.Page;
                    }

                    this.RightNode = Leaf.RightNode;

                    //Prev node number should be set to this node
                    if (Leaf.RightNode != -1)
                    {
                        DataLeaf cl = Loader.LoadDataLeaf(Leaf.RightNode);
                        cl.Dirty = true;
                        cl.LeftNode = this.Page;
                    }

                    Loader.Delete(Leaf.Page);

                    Index.isUsed--;
                    this.isUsed--;

                    return this;
                }
                else
                {
                    throw new TreeDamagedException(Text.WrongTreeStructure);
                }
            }

            // Null means Leaf is not an adjacent sibling under the same parent, or the keys would
            // not fit.
            return null;
        }

        /// <summary>
        /// Splits the leaves' keys on two equal parts
        /// </summary>
        /// <param name="Leaf"></param>
        /// <returns></returns>
        private bool SplitWith(DataLeaf Leaf)
        {
            // samount is how many keys this leaf must take so both hold about half: with 1 key
            // here and 6 in Leaf, (7 >> 1) - 1 = 2.
            int samount = (((KeyCount + Leaf.KeyCount) >> 1) - KeyCount);

            // If this leaf already holds at least half, there is nothing to borrow, so a merge is
            // attempted and false returned.
            if (samount < 1)
            {
                CombineWith(Leaf);
                return false;
            }

            DataIndexNode Index = Loader.LoadDataIndexNode(this.Parent);

            if (Leaf.RightNode == this.Page && this.Parent == Leaf.Parent)
            {
                isUsed++;
                Leaf.isUsed++;
                Index.isUsed++;

                Dirty = true;
                Leaf.Dirty = true;

                Index.Dirty = true;

                int idx = BTreeUtils.BinarySearch(Index.Keys, Leaf.keys[0], 0, Index.KeyCount);

                if (idx == int.MinValue)
                {
                    idx = 0;
                }

                idx = Math.Abs(idx);

                if (Index.LowNodes[idx] != Leaf.Page)
                {
                    throw new TreeDamagedException(Text.WrongTreeStructure);
                }

                // Leaf is the left neighbour: this leaf's keys move up by samount, top down so
                // none is overwritten, and Leaf's last samount keys fill the front. Leaf's
                // separator then becomes its new maximum.
                for (int i = KeyCount + samount - 1; i >= samount; i--)
                {
                    keys[i] = keys[i - samount];
                }

                BTreeUtils.ArrayCopy(Leaf.keys, Leaf.KeyCount - samount, keys, 0, samount);
                KeyCount += samount;
                Leaf.KeyCount -= samount;

                Index.Keys[idx] = Leaf.keys[Leaf.KeyCount - 1];

                Index.isUsed--;
                Leaf.isUsed--;
                isUsed--;

                return true;
            }
            else if (Leaf.LeftNode == Page && Parent == Leaf.Parent)
            {
                isUsed++;
                Leaf.isUsed++;
                Index.isUsed++;

                Dirty = true;
                Leaf.Dirty = true;

                Index.Dirty = true;

                int idx = BTreeUtils.BinarySearch(Index.Keys, keys[0], 0, Index.KeyCount);

                if (idx == int.MinValue)
                {
                    idx = 0;
                }

                idx = Math.Abs(idx);

                if (Index.LowNodes[idx] != Page)
                {
                    throw new TreeDamagedException(Text.WrongTreeStructure);
                }

                // Leaf is the right neighbour: its first samount keys are appended here, the rest
                // move down, and this leaf's separator becomes its new maximum.
                BTreeUtils.ArrayCopy(Leaf.keys, 0, keys, KeyCount, samount);
                KeyCount += samount;
                BTreeUtils.ArrayCopy(Leaf.keys, samount, Leaf.keys, 0, Leaf.KeyCount - samount);
                Leaf.KeyCount -= samount;

                Index.Keys[idx] = keys[KeyCount - 1];

                Index.isUsed--;
                Leaf.isUsed--;
                isUsed--;

                return true;
            }

            // False also when Leaf is not an adjacent sibling under the same parent.
            return false;
        }
        #endregion
    }
}
