/*
 * Implements the leaf level of a disk-backed B+ tree, where each key maps to a long. That long is
 * either the stored value itself or a reference to a per-key data tree, depending on the tree's
 * SingleTree setting. Leaves are read from and written to a fixed byte layout, and each leaf is
 * linked to its left and right neighbours and to its parent index node by page numbers. Insert
 * splits an overfull leaf and adds an entry to the parent, creating a new root if there is none.
 * RemoveKey and Remove delete entries, then merge or rebalance an underfull leaf through
 * CombineWith and SplitWith. Nodes taking part in an operation are pinned through isUsed and
 * flagged Dirty so the loader writes them back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;
using Zentarix.Client;
using Zentarix.Common;
using Zentarix.LogicalTable.BPlusTree;

namespace Zentarix.BPlusTree
{
    /// <summary>
    /// Концевой узел Б-дерева
    /// </summary>
    [Serializable()]
    class Leaf<T> : Node<T>
    {

        /// <summary>
        /// Hides the base Tree field with the same type; both constructors assign it, and the base
        /// constructor sets Node.Tree, so base members and leaf members see one tree.
        /// </summary>
        internal new MultipleKeyTree<T> Tree;

        /// <summary>
        /// One entry per key at the same index as Keys, and only the first keyCount entries are
        /// meaningful. In single-tree mode an entry is the stored value itself; otherwise it is the
        /// reference returned by DTree.Insert for that key's data tree.
        /// </summary>
        long[] values;
        /// <summary>
        /// Значения, лежащие в концевом узле
        /// </summary>
        internal long[] Values
        {
            get
            {
                return values;
            }
            set
            {
                values = value;
            }
        }

        /// <summary>
        /// Создает новый пустой концевой узел
        /// </summary>
        internal Leaf(MultipleKeyTree<T> Tree)
            : base(Tree)
        {
            this.Tree = Tree;

            Type = ObjectType.Leaf;
            // Keys, allocated by the base constructor, and values both hold MaxKeyCount entries;
            // an insert that would exceed that splits the leaf instead of growing the arrays.
            values = new long[MaxKeyCount];
        }

        /// <summary>
        /// Загружает концевой узел из буффера
        /// </summary>
        /// <param name="obj">Буффер пдля загрузки</param>
        /// <param name="tree">Дерево, в котором загружается узел</param>
        internal Leaf(byte[] obj, MultipleKeyTree<T> tree) : base(obj, tree)
        {
            this.Tree = tree;

            // Layout read here and written by Serialize: type byte at 0, int key count at 1, then
            // right, left and parent page numbers as longs at 5, 13 and 21, then keyCount keys of
            // KeySize bytes from 29, then keyCount 8-byte values.
            Type = (ObjectType)obj[0];
            keyCount = Utils.CastToInt(obj, 1);

            Keys = new T[MaxKeyCount];
            values = new long[MaxKeyCount];

            rightNode = Utils.CastToLong(obj, 5);
            leftNode = Utils.CastToLong(obj, 13);
            parent = Utils.CastToLong(obj, 21);

            int offset = 29;
            for (int i = 0; i < keyCount; i++)
            {
                Keys[i] = this.Tree.BytesToT(obj, offset);
                offset += tree.Header.KeySize;
            }
            // Values start right after the stored keys. With KeySize 8 and 3 keys they begin at 29
            // + 24 = 53.
            offset = 29 + tree.Header.KeySize * keyCount;

            for (int i = 0; i < keyCount; i++)
            {
                values[i] = Utils.CastToLong(obj, offset);
                offset += 8;
            }
        }

        internal override long NodeSize
        {
            get
            {
                // Grows by KeySize plus 8 bytes per stored key. For example, KeySize 8 with 3 keys
                // gives 37 + 16 * 3 = 85.
                return 37 + (8 + KeySize) * keyCount;
            }
        }

        /// <summary>
        /// Получает дерево данных для переданного ключа
        /// </summary>
        /// <param name="Key">Ключ</param>
        /// <returns>Дерево данных</returns>
        internal long GetDataTree(T Key)
        {
            // A non-negative search result is the index of an exact match. Any negative result
            // means the key is absent, and the method returns -1 in that case.
            int position = this.Tree.BinarySearch(this.Keys, Key, 0, keyCount, this.Comparer);
            if (position >= 0)
            {
                return values[position];
            }

            return -1;
        }

        /// <summary>
        /// Сериализация узла
        /// </summary>
        /// <returns>буффер с сериализованным узлом</returns>
        internal override byte[] Serialize()
        {
            // The buffer is sized for a full leaf of MaxKeyCount entries whatever keyCount is, so
            // every serialized leaf of a tree has the same length. Fields are placed at the
            // offsets the loading constructor reads.
            byte[] obj = new byte[32 + (8 + KeySize) * MaxKeyCount];

            obj[0] = (byte)Type;

            Utils.CastToBytes(keyCount, obj, 1);//KeyCount

            Utils.CastToBytes(new long[]//до 29
            {
                RightNode, LeftNode, parent
            }, obj, 5);

            int offset = 29;
            for (int i = 0; i < keyCount; i++)
            {
                this.Tree.TToBytes(this.Keys[i], obj, offset);
                offset += KeySize;
            }
            offset = 29 + KeySize * keyCount;

            // The value block follows immediately after the last stored key, matching where the
            // loading constructor looks for it.
            Utils.CastToBytes(values, obj, offset);

            return obj;
        }

        /// <summary>
        /// Вставка в концевой узел
        /// </summary>
        /// <param name="key">Вставляемый ключ</param>
        /// <param name="value">Вставляемое значение</param>
        /// <returns>Если вставлено новое значение + (позиция вставки), если заменено существующее - (позиция замены)</returns>
        internal long Insert(T key, long value)
        {
            // Marked dirty up front because every path below may change the leaf. The existing-key
            // path in single-tree mode, for example, rewrites the value in place.
            Dirty = true;
            int position;
            if (keyCount == 0)
            {
                // An empty leaf is not searched. int.MinValue is the code for "insert at index 0",
                // the same code the search returns for a key below the first one.
                position = int.MinValue;
            }
            else
            {
                position = this.Tree.BinarySearch(this.Keys, key, 0, keyCount, this.Comparer);
            }

            if (position < 0)
            {
                if (position == int.MinValue)
                {
                    position = 0;
                }
                else
                {
                    // A negative search result carries the insertion index as its negation. Index
                    // 0 cannot be written as -0 without clashing with an exact hit at 0, which is
                    // why it has its own int.MinValue code handled just above.
                    position = -position;
                }

                long tr;
                if (this.Tree.SingleTree)
                {
                    tr = value;
                }
                else
                {
                    // A new key in multi-value mode gets a fresh data tree: passing -1 as the
                    // existing reference makes DTree.Insert start one, and its returned reference
                    // becomes the leaf's value.
                    tr = this.Tree.DTree.Insert(value, -1);
                }

                keyCount++;
                // DiffKeys counts distinct keys in the index tree, so it rises only here, when a
                // key is new, and not when a value is added to an existing key.
                this.Tree.Header.DiffKeys++;

                // keyCount has already been raised, so exceeding MaxKeyCount means the leaf cannot
                // hold the new entry. The entries, with the new one included, are then divided
                // between this leaf and a new right sibling.
                if (keyCount > MaxKeyCount)
                {//split
                    Leaf<T> nLeaf = Clone();
                    int MKC = MaxKeyCount;


                    // This leaf keeps FillCoefficient entries and the new leaf takes the rest.
                    // With MaxKeyCount 8 and FillCoefficient 6, keyCount is 9 after the increment,
                    // so the new leaf gets 3 and this one keeps 6.
                    nLeaf.KeyCount = KeyCount - FillCoefficient;
                    keyCount = FillCoefficient;

                    T[] oldKeys = this.Keys;
                    long[] oldValues = values;
                    nLeaf.Keys = new T[MKC];
                    nLeaf.values = new long[MKC];

                    // The new key belongs to the left part. Old entries from index keyCount - 1
                    // move to the new leaf, and the key is then inserted into the remainder. With
                    // 8 old keys and keyCount 6, old indexes 5..7 move out, indexes 0..4 stay, and
                    // adding the key makes 6.
                    if (position < keyCount)
                    {
                        this.Tree.ArrayCopy(nLeaf.Keys, oldKeys, 0, keyCount - 1, nLeaf.keyCount, KeySize);
                        BTreeUtils.ArrayCopy(oldValues, keyCount - 1, nLeaf.values, 0, nLeaf.keyCount);

                        this.Tree.InsertIntoSortedArray(this.Keys, key, position, keyCount);
                        BTreeUtils.InsertIntoSortedArray(values, tr, position, keyCount);
                    }
                    else
                    {
                        // The new key belongs to the right part, so its position is rebased to the
                        // new leaf. With keyCount 6 and position 7, it becomes 1: the new leaf
                        // gets old[6], then the key, then old[7].
                        position -= keyCount;

                        this.Tree.ArrayCopy(nLeaf.Keys, oldKeys, 0, keyCount, position, KeySize);
                        nLeaf.Keys[position] = key;
                        this.Tree.ArrayCopy(nLeaf.Keys, oldKeys, position + 1, keyCount + position, nLeaf.keyCount - position - 1, KeySize);
                        BTreeUtils.ArrayCopy(oldValues, keyCount, nLeaf.values, 0, position, 8);
                        nLeaf.values[position] = tr;
                        BTreeUtils.ArrayCopy(oldValues, keyCount + position, nLeaf.values, position + 1, nLeaf.keyCount - position - 1);

                    }

                    IndexNode<T> setOnSplit;

                    // The existing parent is pinned while entries are added to it, so it stays
                    // available during the split.
                    if (parent >= 0)
                    {//если родитель есть
                        setOnSplit = Loader.LoadIndexNode(parent);
                        if (setOnSplit == null)
                            throw new ZentarixException(LogicalTable.Text.StorageIsDamaged);

                        setOnSplit.isUsed++;
                    }
                    else
                    {
                        // A leaf with no parent is the root. A new index node is created with an
                        // entry for this leaf, saved to obtain its page, and made the tree root;
                        // both halves then point to it as their parent.
                        setOnSplit = new IndexNode<T>(Tree);
                        setOnSplit.isUsed++;
                        setOnSplit.Insert(key, this.Page);
                        parent = Loader.SaveIndexNode(setOnSplit);

                        this.Tree.Root = setOnSplit;//Add new root
                        nLeaf.parent = parent;
                    }

                    //нужно переустановить указатели на ближайшие узлы
                    nLeaf.rightNode = rightNode;
                    // The new leaf is linked in between this leaf and the old right neighbour. Its
                    // right link takes over the old neighbour, and its left link is this leaf's
                    // page.
                    nLeaf.leftNode = Page;

                    // The new leaf is saved first so its page number exists before the right
                    // neighbour and the parent are pointed at it.
                    long nLeafPage = Loader.SaveLeaf(nLeaf);
                    if (rightNode >= 0)
                    {
                        //если правый узел есть, то укажем ему на новый узел
                        Leaf<T> rLeaf = Loader.LoadLeaf(rightNode);
                        rLeaf.leftNode = nLeafPage;
                        rLeaf.Dirty = true;
                    }
                    rightNode = nLeafPage;//а наш правый узел будет новым

                    // The parent gets an entry keyed by this leaf's new largest key and pointing
                    // at the new leaf's page. After that the parent is marked dirty and unpinned.
                    setOnSplit.Insert(Keys[keyCount - 1], nLeafPage);
                    setOnSplit.Dirty = true;
                    setOnSplit.isUsed--;
                }
                else
                {
                    // There is still room in the leaf: the key and its value are inserted at the
                    // same index, which keeps Keys sorted and Values aligned with it.
                    this.Tree.InsertIntoSortedArray(Keys, key, position, keyCount);
                    BTreeUtils.InsertIntoSortedArray(values, tr, position, keyCount);
                }

            }
            else
            {
                long tr;
                if (this.Tree.SingleTree)
                {
                    tr = value;
                }
                else
                {
                    // The key already exists, so the value is added to its data tree. The returned
                    // reference replaces the stored one only when it is non-negative.
                    tr = this.Tree.DTree.Insert(value, values[position]);
                }

                // In single-tree mode the stored value is always overwritten. Multi-value mode
                // replaces it only when the data tree reports a usable reference.
                if (tr >= 0 || this.Tree.SingleTree)
                {//replace
                    Dirty = true;
                    values[position] = tr;
                }
            }

            // Returns the search position for an existing key, or the insertion index for a new
            // one. After a split, that index is counted within the new right leaf.
            return position;
        }

        /// <summary>
        /// Удаление ключа. Удаляемый узел производит сам. 
        /// </summary>
        /// <paramname="Key">удаляемый ключ</param>
        /// <paramname="DelTree">Удалять ли соответствующее дерево?</param>
        /// <returns>true - Ключ был найден и удален; false - ключ не был найден</returns>
        public bool RemoveKey(T key, bool DelTree)
        {
            // Removes one key with its value. It then repairs the separator key in the parent and
            // handles underflow by merging with, or taking entries from, a sibling under the same
            // parent. Any parent reorganization is left to the index node.
            int position = this.Tree.BinarySearch(this.Keys, key, 0, keyCount, this.Comparer);

            if (position < 0)
            {
                return false;
            }

            if (DelTree)
            {
                // With DelTree set, the key's whole data tree is dropped before the entry itself
                // is removed from the leaf.
                this.Tree.DTree.Remove(values[position]);
            } // if (DelTree)

            if (position < 0)
            {
                return false;
            }

            // The leaf is pinned for the rest of the method; the matching isUsed-- runs on both
            // return paths that follow.
            isUsed++;

            //the node will change below
            Dirty = true;

            // Keys and values after the removed position shift left by one, so both arrays stay
            // aligned.
            this.Tree.RemoveFromArray(Keys, position, KeyCount - 1, KeySize);
            BTreeUtils.RemoveFromArray(values, position, keyCount - 1, 8);

            this.Tree.Header.DiffKeys--;
            KeyCount--;
            
            IndexNode<T> parentNode;
            int ppos;

            // When the removed key was this leaf's largest, the parent uses it as a separator.
            // That parent entry is replaced with the leaf's new last key, and an emptied leaf
            // leaves it unchanged.
            if (this.Parent != -1)
            {//Если не корень то уточнить старший ключ
                parentNode = Loader.LoadIndexNode(Parent);
                ppos = this.Tree.BinarySearch(parentNode.Keys, key, 0, parentNode.KeyCount, Comparer);
                if (ppos >= 0)
                {
                    if (KeyCount > 0)
                    {
                        parentNode.Keys[ppos] = this.Keys[KeyCount - 1];
                        parentNode.Dirty = true;
                    }
                }
            }

            Leaf<T> leftLeaf;
            Leaf<T> rightLeaf;
            Leaf<T> nextLeaf = this;

            // Rebalancing happens only when the leaf has dropped below FillFactor. Both
            // neighbours, when present, are loaded and pinned first.
            if (KeyCount < FillFactor)
            {
                //----------------------1-------
                leftLeaf = Loader.LoadLeaf(LeftNode);
                if (leftLeaf != null)
                {
                    leftLeaf.isUsed++;
                }

                rightLeaf = Loader.LoadLeaf(RightNode);
                if (rightLeaf != null)
                {
                    rightLeaf.isUsed++;
                }

                // With no neighbours, this leaf is the only one in the tree. When it becomes
                // empty, its page is deleted and the header records an empty tree with root -1.
                if (leftLeaf == null && rightLeaf == null)
                {
                    if (KeyCount == 0)
                    {
                        Loader.Delete(Page);
                        this.Tree.Header.Root = -1;
                    }

                    isUsed--;
                    return true;
                }

                //----------------------2-------
                if (leftLeaf != null && rightLeaf == null && leftLeaf.parent == parent)
                {
                    // A merge needs the sibling to have one key or fewer than FillFactor, and the
                    // combined count to fit in MaxKeyCount. Otherwise entries are redistributed
                    // only when this leaf is now empty, and a non-empty underfull leaf is left as
                    // it is.
                    if ((leftLeaf.keyCount == 1 || leftLeaf.keyCount < FillFactor) && ((leftLeaf.KeyCount + KeyCount) <= MaxKeyCount))
                    {//Объединить с левым
                        nextLeaf = CombineWith(leftLeaf);
                    }
                    else
                    {//перераспределение левый
                        if (keyCount == 0)
                        {
                            this.SplitWith(leftLeaf);
                        }
                    }
                }

                //----------------------3-------
                if (leftLeaf == null && rightLeaf != null && rightLeaf.parent == parent)
                {
                    if ((rightLeaf.keyCount == 1 || rightLeaf.keyCount < FillFactor) && ((rightLeaf.KeyCount + KeyCount) <= MaxKeyCount))
                    {//Объединить с правым
                        nextLeaf = CombineWith(rightLeaf);
                    }
                    else
                    {
                        //перераспределение правый
                        if (keyCount == 0)
                        {
                            this.SplitWith(rightLeaf);
                        }
                    }
                }

                //----------------------4-------
                if (leftLeaf != null && rightLeaf != null)
                {
                    // When both neighbours exist, the right one is tried first, provided it shares
                    // this leaf's parent. The left one is used next, and it also must share the
                    // parent.
                    if (rightLeaf.parent == parent)
                    {
                        if ((rightLeaf.keyCount == 1 || rightLeaf.keyCount < FillFactor) && ((rightLeaf.KeyCount + KeyCount) <= MaxKeyCount))
                        {//Объединить с правым
                            nextLeaf = CombineWith(rightLeaf);
                        }
                        else if ((leftLeaf.keyCount == 1 || leftLeaf.keyCount < FillFactor) && ((leftLeaf.KeyCount + KeyCount) <= MaxKeyCount) && ((leftLeaf.parent == parent)))
                        {//Объединить с левым
                            nextLeaf = CombineWith(leftLeaf);
                        }
                        else if ((keyCount == 0))
                        {
                            this.SplitWith(rightLeaf);
                        }
                    }
                    else
                    {
                        if ((leftLeaf.keyCount == 1 || leftLeaf.keyCount < FillFactor) && ((leftLeaf.KeyCount + KeyCount) <= MaxKeyCount) && ((leftLeaf.parent == parent)))
                        {//Объединить с левым
                            nextLeaf = CombineWith(leftLeaf);
                        }
                        else if ((keyCount == 0))
                        {
                            this.SplitWith(leftLeaf);
                        }
                    }
                }

                // Neighbours are unpinned unless one of them is the surviving merged leaf
                // (nextLeaf). That survivor is pinned instead until the end of the method.
                if (leftLeaf != null && nextLeaf != leftLeaf)
                {
                    leftLeaf.isUsed--;
                }

                if (rightLeaf != null && nextLeaf != rightLeaf)
                {
                    rightLeaf.isUsed--;
                }

                if (nextLeaf != this)
                {
                    nextLeaf.isUsed++;
                }

                if (leftLeaf != null)
                {
                    if (leftLeaf.Page == 17)
                    {
                        Loader.LoadLeaf(17);
                    }
                }

                // A merge removes an entry from the parent, which may then fall below FillFactor.
                // In that case ReorganizeAfterRemove restructures the index level and returns the
                // page of a new root, or -1 when the root stays the same.
                IndexNode<T> inde = Loader.LoadIndexNode(nextLeaf.Parent);


                if (inde.KeyCount < FillFactor)
                {//- инетересная вещь - тут нельзя обращатся непосредственно к nextLeaf, т.к. он может отсутсвовать
                    //в дереве (объеденен к примеру )
                    long newRootPage = inde.ReorganizeAfterRemove();
                    // The new root can be the surviving leaf itself, when the index level above it
                    // has collapsed. The leaf then loses its parent link.
                    if (newRootPage == nextLeaf.Page)
                    {//вырожденный случай
                        nextLeaf.Parent = -1;//стал корнем
                        nextLeaf.Dirty = true;
                    }
                    if (newRootPage != -1)
                    {
                        Node<T> newRoot = Loader.LoadNode(newRootPage);
                        newRoot.Dirty = true;
                        newRoot.Parent = -1;
                        this.Tree.Header.Root = newRootPage;
                    }
                }
            }

            // The separator is fixed again against the survivor's parent, because a merge or
            // redistribution may have changed which leaf holds the keys and what its last key is.
            if (nextLeaf.Parent != -1)
            {
                parentNode = Loader.LoadIndexNode(nextLeaf.Parent);
                ppos = this.Tree.BinarySearch(parentNode.Keys, key, 0, parentNode.KeyCount, Comparer);
                if (ppos >= 0)
                {
                    T lKey = nextLeaf.Keys[nextLeaf.KeyCount - 1];//нужно в случае когда другие узлы так же удалятся
                    parentNode.Dirty = true;
                    parentNode.Keys[ppos] = lKey;
                }
            }


            if (nextLeaf != this)
            {
                nextLeaf.isUsed--;
            }
            // Releases the pin taken before the entries were shifted, leaving this leaf's counter
            // as it was on entry.
            isUsed--;
            return true;
        }

        /// <summary>
        /// Удаление из значения ключа
        /// </summary>
        /// <paramname="key">ключ</param>
        /// <paramname="value">удаляемое значение</param>
        /// <paramname="lastValue">после удаления было ли в ключе только одно значение</param>
        /// <returns>имелось ли требуемое значение в ключе</returns>
        internal bool Remove(T key, long value, out bool lastValue)
        {
            // Removes one value from a key. lastValue is set when the key itself went away because
            // nothing was left under it.
            lastValue = false;

            int position;

            long val = -1;

            position = this.Tree.BinarySearch(this.Keys, key, 0, keyCount, this.Comparer);

            if (position < 0)
            {
                return false;
            }
            
            val = values[position];

            // A single tree keeps the value in the leaf itself, so the key goes with it.
            if (this.Tree.SingleTree)
            {
                // In single-tree mode the leaf holds the value directly, so a match removes the
                // key entirely, without touching a data tree.
                if (val == value)
                {
                    RemoveKey(key, false);
                    lastValue = true;
                }
                return false;
            }

            // The data tree is asked to drop the value. A result of 0 means the tree is now empty,
            // so the key is removed; a positive result is the reference to store from now on; a
            // negative one leaves the leaf unchanged.
            long result = this.Tree.DTree.Remove(value, val);

            if (result == 0)
            {
                RemoveKey(key, false);
                lastValue = true;
            }

            if (result > 0)
            {
                Dirty = true;
                this.values[position] = result;
            }

            return false;
        }

        #region split & combine

        /// <summary>
        /// Merges two adjacent leaves under the same parent when their combined keys fit in
        /// MaxKeyCount. The left leaf keeps all entries and the right leaf's page is deleted, and
        /// the surviving leaf is returned. The first branch handles a given leaf on the left, the
        /// second one on the right.
        /// </summary>
        private Leaf<T> CombineWith(Leaf<T> Leaf)
        {
            if (Leaf.RightNode == Page && Parent == Leaf.Parent && KeyCount + Leaf.KeyCount <= MaxKeyCount)
            {// объединим с правым листом потому что он содержится в одном внутреннем узле с нами
                isUsed++;
                Leaf.isUsed++;

                Leaf.Dirty = true;
                Dirty = true;

                IndexNode<T> parentNode;
                int parentNodePos;

                parentNode = Loader.LoadIndexNode(Parent);
                parentNode.isUsed++;
                parentNode.Dirty = true;

                parentNodePos = this.Tree.BinarySearch(parentNode.Keys, Leaf.Keys[0], 0, parentNode.KeyCount, Comparer);
                // int.MinValue means "before the first key" and is turned into index 0 first,
                // because Math.Abs(int.MinValue) would throw an OverflowException.
                if (parentNodePos == int.MinValue)
                {
                    parentNodePos = 0;
                }

                parentNodePos = Math.Abs(parentNodePos);
                //тут важно чтобы в родительском узле значения бесповоротно удаленного потомка не остались
                if (parentNode.LowNodes[parentNodePos] == Leaf.Page)
                {
                    // This leaf is the right-hand one, so its keys and values are appended after
                    // the given leaf's entries.
                    this.Tree.ArrayCopy(Leaf.Keys, Keys, Leaf.KeyCount, 0, KeyCount, KeySize);
                    BTreeUtils.ArrayCopy(values, 0, Leaf.values, Leaf.keyCount, KeyCount);
                    Leaf.KeyCount += KeyCount;

                    // The parent entry for the left leaf is removed. The entry that slides into
                    // its position belonged to the right leaf, and it is rewritten below to point
                    // at the merged leaf.
                    this.Tree.RemoveFromArray(parentNode.Keys, parentNodePos, parentNode.KeyCount - 1, KeySize);
                    BTreeUtils.RemoveFromArray(parentNode.LowNodes, parentNodePos, parentNode.KeyCount - 1, 8);

                    parentNode.KeyCount--;

                    // When the removed entry was the parent's last keyed one, the right leaf was
                    // reached through DownNode. DownNode is therefore repointed at the merged leaf
                    // instead of a keyed entry.
                    if (parentNodePos == parentNode.KeyCount) //переставить низший уззел на последний ключ
                    {
                        parentNode.DownNode = Leaf.Page;
                    }
                    else
                    {
                        parentNode.Keys[parentNodePos] = Leaf.Keys[Leaf.KeyCount - 1];
                        parentNode.LowNodes[parentNodePos] = Leaf.Page;                        
                    }

                    // The merged leaf takes over the right leaf's right link, and that neighbour's
                    // left link is pointed back at the merged leaf, so the leaf chain skips the
                    // deleted page.
                    Leaf.RightNode = RightNode;
                    if (RightNode != -1)
                    {
                        Leaf<T> rRightLeaf;
                        rRightLeaf = Loader.LoadLeaf(RightNode);
                        rRightLeaf.Dirty = true;
                        rRightLeaf.LeftNode = Leaf.Page;
                    }

                    Loader.Delete(Page);

                    parentNode.isUsed--;
                    isUsed--;
                    Leaf.isUsed--;
                    return Leaf;
                }
                else
                {
                    throw new TreeDamagedException(LogicalTable.Text.WrongTreeStructure);
                }
            }
            else if (Leaf.LeftNode == Page && Parent == Leaf.Parent && KeyCount + Leaf.KeyCount <= MaxKeyCount)
            {
                // Mirror case: the given leaf is the right neighbour, so this leaf keeps all
                // entries and the given leaf's page is deleted.
                isUsed++;
                Leaf.isUsed++;

                Leaf.Dirty = true;
                Dirty = true;

                IndexNode<T> parentNode;
                int parentNodePos;
                parentNode = Loader.LoadIndexNode(Parent);
                parentNode.isUsed++;
                parentNode.Dirty = true;
                parentNodePos = this.Tree.BinarySearch(parentNode.Keys, Keys[0], 0, parentNode.KeyCount, Comparer);
                
                if (parentNodePos == int.MinValue)
                {
                    parentNodePos = 0;
                }

                parentNodePos = Math.Abs(parentNodePos);

                //тут важно чтобы в родительском узле значения бесповоротно удаленного потомка не остались
                if (parentNode.LowNodes[parentNodePos] == Page)
                {
                    this.Tree.ArrayCopy(Keys, Leaf.Keys, KeyCount, 0, Leaf.KeyCount, KeySize);
                    BTreeUtils.ArrayCopy(Leaf.values, 0, values, keyCount, Leaf.keyCount);
                    KeyCount += Leaf.KeyCount;

                    this.Tree.RemoveFromArray(parentNode.Keys, parentNodePos, parentNode.KeyCount - 1, KeySize);
                    BTreeUtils.RemoveFromArray(parentNode.LowNodes, parentNodePos, parentNode.KeyCount - 1, 8);

                    parentNode.KeyCount--;
                    if (parentNodePos == parentNode.KeyCount) //переставить низший уззел на последний ключ
                    {
                        parentNode.DownNode = Page;
                    }
                    else
                    {
                        parentNode.Keys[parentNodePos] = Keys[KeyCount - 1];
                        parentNode.LowNodes[parentNodePos] = Page;
                    }

                    RightNode = Leaf.RightNode;
                    if (Leaf.RightNode != -1)
                    {
                        Leaf<T> rRightLeaf;
                        rRightLeaf = Loader.LoadLeaf(Leaf.RightNode);
                        rRightLeaf.Dirty = true;
                        rRightLeaf.LeftNode = Page;
                    }

                    Loader.Delete(Leaf.Page);

                    parentNode.isUsed--;
                    Leaf.isUsed--;
                    isUsed--;
                    return this;
                }
                else
                {
                    throw new TreeDamagedException(LogicalTable.Text.WrongTreeStructure);
                }
            }

            // Returns null when the leaves are not adjacent, have different parents or would not
            // fit together. Callers then keep using this leaf.
            return null;
        }
        /// <summary>
        /// Moves entries from a sibling into this leaf so both hold about half of their total. It
        /// returns false when the leaves are not adjacent siblings, or when nothing is worth
        /// moving, in which case a merge is attempted instead.
        /// </summary>
        private bool SplitWith(Leaf<T> Leaf)
        {
            int count;

            // + binds tighter than >>, so this is half the combined count minus what this leaf
            // already holds. With 0 keys here and 7 in the sibling, 7 >> 1 = 3 entries move.
            count = (KeyCount + Leaf.KeyCount >> 1) - KeyCount;//поделить поровну

            if (count < 1)
            {
                CombineWith(Leaf);
                return false;
            }

            if ((Leaf.RightNode == Page) && (Parent == Leaf.Parent))
            {
                // The count is capped so this leaf never exceeds MaxKeyCount.
                if ((KeyCount + count) > MaxKeyCount)
                {
                    count = MaxKeyCount - KeyCount;
                }

                IndexNode<T> parentNode;
                int parentNodePos;

                parentNode = Loader.LoadIndexNode(Parent);

                isUsed++;
                Leaf.isUsed++;
                parentNode.isUsed++;

                this.Dirty = true;
                Leaf.Dirty = true;
                parentNode.Dirty = true;

                parentNodePos = this.Tree.BinarySearch(parentNode.Keys, Leaf.Keys[0], 0, parentNode.KeyCount, Comparer);
                if (parentNodePos == int.MinValue)
                {
                    parentNodePos = 0;
                }

                parentNodePos = Math.Abs(parentNodePos);
                if (parentNode.LowNodes[parentNodePos] != Leaf.Page)
                {
                    throw new TreeDamagedException(LogicalTable.Text.WrongTreeStructure);
                }

                // The sibling is on the left, so its last count entries become this leaf's first
                // ones. Existing entries are shifted right by count from the top down, so none are
                // overwritten before they are copied.
                for (int i = KeyCount + count - 1; i >= count; i--)
                {
                    Keys[i] = Keys[i - count];
                    values[i] = values[i - count];
                }

                this.Tree.ArrayCopy(this.Keys, Leaf.Keys, 0, Leaf.KeyCount - count, count, KeySize);
                BTreeUtils.ArrayCopy(Leaf.values, Leaf.KeyCount - count, this.values, 0, count);

                KeyCount += count;
                Leaf.KeyCount -= count;

                // The sibling's largest key changed, so its parent entry is updated to its new
                // last key.
                parentNode.Keys[parentNodePos] = Leaf.Keys[Leaf.KeyCount - 1];

                parentNode.isUsed--;
                Leaf.isUsed--;
                isUsed--;

                return true;
            }
            else if ((Leaf.LeftNode == Page) && (Parent == Leaf.Parent))
            {
                if ((KeyCount + count) > MaxKeyCount)
                {
                    count = MaxKeyCount - KeyCount;
                }

                IndexNode<T> parentNode;
                int parentNodePos;

                parentNode = Loader.LoadIndexNode(Parent);

                isUsed++;
                Leaf.isUsed++;
                parentNode.isUsed++;

                Dirty = true;
                Leaf.Dirty = true;
                parentNode.Dirty = true;

                parentNodePos = this.Tree.BinarySearch(parentNode.Keys, Keys[0], 0, parentNode.KeyCount, Comparer);
                if (parentNodePos == int.MinValue)
                {
                    parentNodePos = 0;
                }

                parentNodePos = Math.Abs(parentNodePos);
                if (parentNode.LowNodes[parentNodePos] != Page)
                {
                    throw new TreeDamagedException(LogicalTable.Text.WrongTreeStructure);
                }


                // The sibling is on the right. Its first count entries are appended to this leaf,
                // the rest of the sibling shifts left, and this leaf's parent entry takes its new
                // last key.
                this.Tree.ArrayCopy(Keys, Leaf.Keys, KeyCount, 0, count, KeySize);
                BTreeUtils.ArrayCopy(Leaf.values, 0, values, keyCount, count);
                KeyCount += count;

                this.Tree.ArrayCopy(Leaf.Keys, Leaf.Keys, 0, count, Leaf.KeyCount - count, KeySize);
                BTreeUtils.ArrayCopy(Leaf.values, count, Leaf.values, 0, Leaf.KeyCount - count);
                Leaf.KeyCount -= count;

                parentNode.Keys[parentNodePos] = Keys[KeyCount - 1];

                parentNode.isUsed--;
                Leaf.isUsed--;
                this.isUsed--;

                return true;
            }
            else
            {
                return false;
            }
        }

        Leaf<T> Clone()
        {
            // Returns an empty leaf in the same tree with the same parent. Keys, values and
            // sibling links are not copied, so the caller fills them.
            Leaf<T> result = new Leaf<T>(this.Tree);
            result.parent = parent;

            return result;
        }

        #endregion
    }
}
