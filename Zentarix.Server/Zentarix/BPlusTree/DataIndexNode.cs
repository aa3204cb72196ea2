/*
 * Implements the inner pages of a B+ tree. Each node holds KeyCount sorted keys, one child page
 * per key in LowNodes, and downNode as the child to the right of the last key. GetNextNode routes
 * a lookup to a child. Insert adds a separator and child after a child split, and splits this node
 * in turn when it is full, pushing the middle key into the parent and creating a new root when
 * there is no parent. ReorganizeAfterRemove repairs an underfilled node by merging with a
 * same-parent sibling (CombineWith) or borrowing from one (SplitWith), then continues upward.
 * Parents, siblings and children are reached through Loader by page number, changed nodes are
 * marked Dirty, and isUsed is raised while a node is being worked on.
 */
using System;
using Zentarix.Client;
using Zentarix.Common;
using Zentarix.LogicalTable;
using Zentarix.LogicalTable.BPlusTree;
using Text = Zentarix.LogicalTable.Text;

#pragma warning disable 0420
namespace Zentarix.BPlusTree {
    internal class DataIndexNode : DataNode {
        /// <summary>
        /// Child page numbers, parallel to the keys: LowNodes[i] leads to keys above keys[i-1] and
        /// up to keys[i], as GetNextNode routes them. Only the first KeyCount entries are
        /// meaningful.
        /// </summary>
        internal long[] LowNodes;
        /// <summary>
        /// The child to the right of the last key. The value -1 marks a node with no child yet, and
        /// Insert tests for it.
        /// </summary>
        private long downNode = -1;

        /// <summary>
        /// Creates an empty node and has Loader save it at once, so it exists in storage before any
        /// keys are added.
        /// </summary>
        internal DataIndexNode(DataTree DTree) : base(DTree) {
            Type = ObjectType.DataIndexNode;
            LowNodes = new long[MaxKeyCount];
            // Save it
          Loader.SaveDataIndexNode(this);
        }

        /// <summary>
        /// Reads the serialized layout: type byte at 0, KeyCount at 1, RightNode at 5, LeftNode at
        /// 13, Parent at 21, then KeyCount keys from 29, downNode right after them, then the
        /// children. For example, with KeyCount 3 the keys fill 29 to 52, downNode sits at 53 and
        /// LowNodes starts at 61.
        /// </summary>
        internal DataIndexNode(byte[] obj, DataTree DTree) : base(DTree) {
            Type = (ObjectType)obj[0];
            KeyCount = obj.CastToInt(1);
            LowNodes = new long[MaxKeyCount];
            RightNode = obj.CastToLong(5);
            LeftNode = obj.CastToLong(13);
            Parent = obj.CastToLong(21);
            var index = 29;
            obj.CastToLongArray(keys, index, KeyCount);
            index = 29 + 8 * KeyCount + 8;
            obj.CastToLongArray(LowNodes, index, KeyCount);
            downNode = obj.CastToLong(29 + (KeyCount << 3));
        }

        #region Public Functions

        internal long DownNode {
            get { return downNode; }
            set { downNode = value; }
        }

        /// <summary>
        /// Picks the child to descend into for Key. A negative key goes to the first child. For
        /// keys 10, 20, 30, key 20 matches position 1 and goes to LowNodes[1], key 25 goes to
        /// LowNodes[2], and key 35 falls past the end and goes to DownNode.
        /// </summary>
        internal long GetNextNode(long Key) {
            if ( Key < 0L )
              return LowNodes[0];

            var pos = BTreeUtils.BinarySearch(Keys, Key, 0, KeyCount);
            if (pos >= 0)
                return LowNodes[pos];

            // The search result is read this way: int.MinValue means position 0, and any other
            // negative value is a negated insert position.
            if (pos == int.MinValue)
                return LowNodes[0];

            pos = -pos;
            return pos >= KeyCount ? DownNode : LowNodes[pos];
        }

        internal override byte[] Serialize() {
            // The buffer is sized for a full node, 16 bytes per key slot plus the header, so the
            // size does not depend on KeyCount.
            var obj = new byte[40 + (MaxKeyCount << 4)];
            obj[0] = (byte)Type;
            KeyCount.CastToBytes(obj, 1);
            new[] { RightNode, LeftNode, Parent }.CastToBytes(obj, 5);
            Keys.CastToBytes(obj, 29);
            var index = 29 + 8 * KeyCount + 8;
            LowNodes.CastToBytes(obj, index);
            // downNode is written last, into the 8-byte gap between the keys and the children,
            // matching the offsets the reading constructor uses.
            downNode.CastToBytes(obj, 29 + (KeyCount << 3));
            return obj;
        }

        /// <summary>
        /// The new sibling shares this node's parent. Its sibling links and keys are filled in by
        /// Insert.
        /// </summary>
        private DataIndexNode Clone() {
            return new DataIndexNode(DTree) { Parent = Parent };
        }

        #endregion Public Functions

        
        /// <summary>
        /// Adds separator key with child page value placed to the right of it. The existing child
        /// at that spot stays on the left. Returns -1, or the page of a newly created root when the
        /// split reaches the top. The first call on an empty node only records value as downNode
        /// and ignores key.
        /// </summary>
        internal long Insert(long key, long value) {
            long RetVal = -1;
            Dirty = true;

            if (downNode == -1) {
                downNode = value;
                return -1;
            }

            int pos = KeyCount == 0 ? int.MinValue : GetKeyPosition(key);

            // A separator may appear only once in an index node, so finding it already present
            // means the tree is inconsistent.
            if (pos >= 0)
                throw new TreeDamagedException(string.Format(Text.IndexNode0AlreadyContainsKey1, Page, key));

            if (pos == int.MinValue) pos = 0;
            else pos = -pos;

            // Full node: split into this node (left half) and a new node (right half), and promote
            // one key to the parent.
            if (KeyCount + 1 > MaxKeyCount) {
                // Split this node
                var nnode = Clone();
                var max = MaxKeyCount;
                var newChild = value;
                // The new child is swapped into the child slot at pos, and the old child is kept
                // in value. This lets the later inserts put key and value at the same index pos,
                // which again leaves the old child left of key and the new one right of it.
                if (pos == KeyCount) {
                    value = downNode;
                    downNode = newChild;
                } else {
                    value = LowNodes[pos];
                    LowNodes[pos] = newChild;
                }
                // The M+1 keys are divided with the odd one on this side. For example, with
                // MaxKeyCount 4 there are 5 keys: nnode takes 2 and this node takes 3, and one of
                // those 3 is promoted, so each half ends with 2.
                KeyCount = KeyCount + 1;
                nnode.KeyCount = KeyCount >> 1;
                KeyCount = (KeyCount & 1) + nnode.KeyCount;

                // oldKeys and nodes refer to the same arrays as keys and LowNodes, so any read
                // after the in-place insert sees the shifted contents.
                var oldKeys = keys;
                var nodes = LowNodes;
                nnode.keys = new long[max];
                nnode.LowNodes = new long[max];
                // The new key lands in the left half. For example, with M=4 and pos 1, keys k0..k3
                // become k0,key in this node, k1 is promoted, and k2,k3 move to nnode with the old
                // downNode.
                if (pos < KeyCount) {
                    nnode.downNode = downNode;
                    BTreeUtils.ArrayCopy(oldKeys, KeyCount - 1, nnode.keys, 0, nnode.KeyCount);
                    BTreeUtils.ArrayCopy(nodes, KeyCount - 1, nnode.LowNodes, 0, nnode.KeyCount);
                    KeyCount = KeyCount - 1;
                    // When the new key is exactly the boundary, it is the promoted key itself. The
                    // old child at pos becomes this node's downNode, and the new child starts
                    // nnode.
                    if (pos == KeyCount) {
                        downNode = value;
                    } else {
                        BTreeUtils.InsertIntoSortedArray(keys, key, pos, KeyCount + 1);
                        BTreeUtils.InsertIntoSortedArray(LowNodes, value, pos, KeyCount + 1);
                        // Promotes the key now sitting just past the reduced KeyCount. Its child
                        // becomes this node's downNode.
                        key = oldKeys[KeyCount];
                        downNode = nodes[KeyCount];
                    }
                } else {
                    // The new key lands in the right half, and pos is rebased to nnode. For
                    // example, with M=4 and pos 3: nnode gets key,k3 with children c3,new and the
                    // old downNode, k2 is promoted, and this node keeps k0,k1 with c2 as downNode.
                    pos = pos - KeyCount;
                    if (pos == nnode.KeyCount) {
                        BTreeUtils.ArrayCopy(oldKeys, KeyCount, nnode.keys, 0, nnode.KeyCount - 1);
                        BTreeUtils.ArrayCopy(nodes, KeyCount, nnode.LowNodes, 0, nnode.KeyCount - 1);
                        nnode.keys[nnode.KeyCount - 1] = key;
                        nnode.LowNodes[nnode.KeyCount - 1] = value;
                    } else {
                        nnode.downNode = downNode;
                        BTreeUtils.ArrayCopy(oldKeys, KeyCount, nnode.keys, 0, pos);
                        nnode.keys[pos] = key;
                        BTreeUtils.ArrayCopy(oldKeys, KeyCount + pos, nnode.keys, pos + 1, nnode.KeyCount - pos - 1);
                        BTreeUtils.ArrayCopy(nodes, KeyCount, nnode.LowNodes, 0, pos);
                        nnode.LowNodes[pos] = value;
                        BTreeUtils.ArrayCopy(nodes, KeyCount + pos, nnode.LowNodes, pos + 1, nnode.KeyCount - pos - 1);
                    }
                    KeyCount = KeyCount - 1;
                    key = oldKeys[KeyCount];
                    downNode = nodes[KeyCount];
                }

                DataIndexNode pnode;
                // isUsed on the parent is raised until the parent insert below is done.
                if (Parent >= 0) {
                    // Get the parent node
                    pnode = Loader.LoadDataIndexNode(Parent);
                    if (pnode == null)
                        throw new Zentarix.Client.ZentarixException(LogicalTable.Text.StorageIsDamaged);
                    pnode.isUsed++;
                } else {
                    pnode = new DataIndexNode(DTree);
                    pnode.isUsed++;

                    // Insert key into parent node
                    pnode.Insert(key, Page);

                    Parent = Loader.SaveDataIndexNode(pnode);

                    // For return value
                    RetVal = Parent;

                    nnode.Parent = Parent;
                }

                // nnode is linked in between this node and its former right neighbour.
                nnode.RightNode = RightNode;
                nnode.LeftNode = Page;

                // Save new created node
                var npos = Loader.SaveDataIndexNode(nnode);

                // Update parent nodes of all sub nodes
                DataNode node;
                // Every child that moved to nnode must point to its new parent page, including its
                // downNode.
                for ( var i = 0;  i < nnode.KeyCount;  i++ ) {
                    node = Loader.LoadNode(nnode.LowNodes[i]);
                    node.Parent = npos;
                    node.Dirty = true;
                }
                node = Loader.LoadNode(nnode.downNode);
                node.Parent = npos;
                node.Dirty = true;

                // Update right node left reference
                if (RightNode >= 0) {  // for null node == -1
                    var rnode = Loader.LoadDataIndexNode(RightNode);
                    rnode.LeftNode = npos;
                    rnode.Dirty = true;
                }

                // Update right node of this node
                RightNode = npos;

                // If RetVal is -1 it means that parent node is no new created
                // The insert to parent node and return -1 (exit)    
                // If RetVal <> -1 then we have created a new node
                if (RetVal < 0)
                    RetVal = pnode.Insert(key, npos);
                else
                    pnode.Insert(key, npos);

                pnode.Dirty = true;
                pnode.isUsed--;
            } else if (pos == KeyCount) {
                keys[pos] = key;
                LowNodes[pos] = downNode;
                downNode = value;
                KeyCount = KeyCount + 1;
            } else {
                // Middle insert: the key goes at pos and the child at pos+1, so the existing child
                // at pos stays left of the key.
                KeyCount = KeyCount + 1;
                BTreeUtils.InsertIntoSortedArray(keys, key, pos, KeyCount);
                pos = pos + 1;
                BTreeUtils.InsertIntoSortedArray(LowNodes, value, pos, KeyCount);
            }

            return RetVal;
        }

        /// <summary>
        /// Called when this node may be underfilled after a removal. Returns -1 when nothing
        /// further changed, this page when it is a root that stays, or a child page when an empty
        /// root was deleted. A parent receiving its own child's page learns that the child is now
        /// the root.
        /// </summary>
        internal long ReorganizeAfterRemove() {
          isUsed++;
            if (KeyCount < FillFactor) {
              var sibling1 = Loader.LoadDataIndexNode(LeftNode);
              if (sibling1 != null)
                sibling1.isUsed++;
              var sibling2 = Loader.LoadDataIndexNode(RightNode);
              if (sibling2 != null)
                sibling2.isUsed++;
                
              // Neither sibling could be loaded, which this code treats as the root.
              if (sibling1 == null && sibling2 == null) {
                    // Only root node has no siblings
                    if (KeyCount == 0) {
                        // Is the root node.
                        // After the delete there would not be any nodes, remove node
                        Loader.Delete(Page);
                        isUsed--;
                        // The empty root is removed, and its single remaining child is returned.
                        // Empty nodes keep that child in LowNodes[0], as CombineWith and SplitWith
                        // also expect.
                        return LowNodes[0];
                    }

                  isUsed--;
                    // Is the root node.
                    return Page;
                } else {  // It has siblings
                    var node = this;

                    // Only a left sibling exists. Merging is tried when that sibling is itself
                    // small and both key sets plus the parent separator fit into one node.
                    if (sibling1 != null && sibling2 == null && sibling1.Parent == Parent) {
                      if ( sibling1.KeyCount < FillFactor ||
                        sibling1.KeyCount == 1 ) {
                        if (sibling1.KeyCount + KeyCount <= MaxKeyCount - 1) {
                          node = CombineWith(sibling1);
                          goto Finish;
                        }
                      }

                      // No merge was possible and this node has no keys left, so it borrows
                      // entries from the sibling instead.
                      if ( KeyCount == 0 ) {
                        SplitWith(sibling1);
                      }
                    }

                    if (sibling1 == null && sibling2 != null && sibling2.Parent == Parent) {
                      if (sibling2.KeyCount < FillFactor ||
                        sibling2.KeyCount == 1) {
                        if (sibling2.KeyCount + KeyCount <= MaxKeyCount - 1) {
                          node = CombineWith(sibling2);
                          goto Finish;
                        }
                      }

                      if ( KeyCount == 0 ) {
                        SplitWith(sibling2);
                      }
                    }

                    // With both siblings present, the right one is preferred when it has the same
                    // parent. Otherwise only the left one is tried.
                    if (sibling1 != null && sibling2 != null) {
                        // Try to combine first with right node
                        if ( sibling2.Parent == Parent ) {
                          if (sibling2.KeyCount < FillFactor ||
                            sibling2.KeyCount == 1) {
                            if (sibling2.KeyCount + KeyCount <= MaxKeyCount - 1) {
                              node = CombineWith(sibling2);
                              goto Finish;
                            }
                          }
                          

                          if (sibling1.KeyCount < FillFactor ||
                            sibling1.KeyCount == 1) {
                            if (sibling1.KeyCount + KeyCount <= MaxKeyCount - 1 &&
                              sibling1.Parent == Parent ) {
                              node = CombineWith(sibling1);
                              goto Finish;
                            }
                          }

                          if ( KeyCount == 0 ) {
                            SplitWith(sibling2);
                          }
                        } else {
                          if (sibling1.KeyCount < FillFactor ||
                            sibling1.KeyCount == 1) {
                            if (sibling1.KeyCount + KeyCount <= MaxKeyCount - 1) {
                              node = CombineWith(sibling1);
                              goto Finish;
                            }
                          }

                          if ( KeyCount == 0 ) {
                            SplitWith(sibling1);
                          }
                        }
                    }

                    Finish:
                    if (sibling1 != null)
                        sibling1.isUsed--;
                    if (sibling2 != null)
                        sibling2.isUsed--;

                    // After a merge, node is the surviving node, which may be the sibling. Its
                    // parent lost a key, so the check repeats one level up.
                    node.isUsed++;
                    var parentNode = Loader.LoadDataIndexNode(node.Parent);
                    if (parentNode.KeyCount < FillFactor) {
                        var pos = parentNode.ReorganizeAfterRemove();
                        // The parent was an empty root and was removed in favour of node, so node
                        // becomes the root with no parent.
                        if (pos == node.Page) {
                            node.Parent = -1;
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

        /// <summary>
        /// Function combine current node with node. 
        /// Nodes must be close in children sequence otherwise it will fail.
        /// Key combining parental key of current node with Node will be inserted
        /// </summary>
        /// <param name="Node"></param>
        /// <returns>
        /// The combined node, or null if nodes could not be combined.
        /// </returns>
        private DataIndexNode CombineWith(DataIndexNode Node) {
            int tmp;

            // Combine with node on left side
            if (Node.RightNode == Page && Parent == Node.Parent &&
                KeyCount + Node.KeyCount + 1 <= MaxKeyCount) {
                // How adding node to another combines two nodes to one.
                isUsed++;
                Node.isUsed++;
                Node.Dirty = true;
                Dirty = true;
                var NodeParent = Loader.LoadDataIndexNode(Parent);

                NodeParent.isUsed++;
                NodeParent.Dirty = true;

                // check if this is wrong tree
                tmp = BTreeUtils.BinarySearch(NodeParent.keys, Node.keys[0], 0, NodeParent.KeyCount);
                if (tmp == int.MinValue) tmp = 0;
                tmp = Math.Abs(tmp);
                if ( NodeParent.LowNodes[tmp] != Node.Page ) {
                    throw new TreeDamagedException( Text.WrongTreeStructure );  
                }                

                // insert parent key between childs of node
                Node.LowNodes[Node.KeyCount] = Node.downNode;
                Node.keys[Node.KeyCount] = NodeParent.keys[tmp];
                Node.KeyCount = Node.KeyCount + 1;

                if (KeyCount > 0) {
                    Node.downNode = downNode;
                    BTreeUtils.ArrayCopy(keys, 0, Node.keys, Node.KeyCount, KeyCount);
                    BTreeUtils.ArrayCopy(LowNodes, 0, Node.LowNodes, Node.KeyCount, KeyCount);
                    for (var i = 0; i < KeyCount; i++) {
                        var childNode = Loader.LoadNode(Node.LowNodes[i + Node.KeyCount]);
                        if (childNode != null) {
                            childNode.Parent = Node.Page;
                            childNode.Dirty = true;
                        }
                    }

                    var childNode2 = Loader.LoadNode(Node.downNode);
                    if (childNode2 != null) {
                        childNode2.Parent = Node.Page;
                        childNode2.Dirty = true;
                    }

                    Node.KeyCount = Node.KeyCount + KeyCount;
                } else {
                    // An empty node holds its only child in LowNodes[0], so that child becomes
                    // Node's downNode.
                    Node.downNode = LowNodes[0];
                    var childNode = Loader.LoadNode(Node.downNode);
                    if (childNode != null) {
                        childNode.Parent = Node.Page;
                        childNode.Dirty = true;
                    }
                }

                // The separator and the slot for Node are removed from the parent, and the slot
                // that pointed at this node is redirected to Node. For example, parent keys 10,20
                // with children A,B and downNode C, merging B into A, ends as keys 20, children A,
                // downNode C.
                if (NodeParent.KeyCount > 1) {
                    BTreeUtils.RemoveFromArray(NodeParent.keys, tmp, NodeParent.KeyCount - 1, sizeof(long));
                    BTreeUtils.RemoveFromArray(NodeParent.LowNodes, tmp, NodeParent.KeyCount - 1, sizeof(long));
                }
                NodeParent.KeyCount = NodeParent.KeyCount - 1;
                if (tmp == NodeParent.KeyCount) {
                    NodeParent.downNode = Node.Page;
                } else {
                    NodeParent.LowNodes[tmp] = Node.Page;
                }

                // update right node references
                Node.RightNode = RightNode;
                if (RightNode != -1) {  // not last node
                    var rightNode = Loader.LoadDataIndexNode(RightNode);
                    rightNode.Dirty = true;
                    rightNode.LeftNode = Node.Page;
                }

                // remove this node
                Loader.Delete(Page);

                NodeParent.isUsed--;
                Node.isUsed--;

                return Node;
            }

            // Combine with node on right side
            if (Node.LeftNode == Page && Parent == Node.Parent &&
                KeyCount + Node.KeyCount <= MaxKeyCount) {
                // How merging node into another combines two nodes into one
                isUsed++;
                Node.isUsed++;
                Node.Dirty = true;
                Dirty = true;
                var nodeParent = Loader.LoadDataIndexNode(Parent);

                nodeParent.isUsed++;
                nodeParent.Dirty = true;

                tmp = BTreeUtils.BinarySearch(nodeParent.keys, keys[0], 0, nodeParent.KeyCount);
                if (tmp == int.MinValue) tmp = 0;
                tmp = Math.Abs(tmp);

                // This node is not where its first key leads in the parent, so nothing is merged.
                // The counters are lowered and null is returned.
                if (nodeParent.LowNodes[tmp] != Page) {
                  nodeParent.isUsed--;
                  isUsed--;
                  Node.isUsed--;
                    return null;
                }

                // insert parent key between childs of node
                if (KeyCount > 0)
                    LowNodes[KeyCount] = downNode;
                keys[KeyCount] = nodeParent.keys[tmp];
                KeyCount = KeyCount + 1;
                BTreeUtils.ArrayCopy(Node.keys, 0, keys, KeyCount, Node.KeyCount);
                BTreeUtils.ArrayCopy(Node.LowNodes, 0, LowNodes, KeyCount, Node.KeyCount);
                downNode = Node.downNode;
                for (var i = 0; i < Node.KeyCount; i++) {
                    var childNode = Loader.LoadNode(LowNodes[i + KeyCount]);
                    if (childNode != null) {
                        childNode.Parent = Page;
                        childNode.Dirty = true;
                    }
                }

                var childNode2 = Loader.LoadNode(downNode);
                if (childNode2 != null) {
                    childNode2.Parent = Page;
                    childNode2.Dirty = true;
                }

                KeyCount = KeyCount + Node.KeyCount;

                // Removes the separator and Node's slot from the parent, then points the freed
                // slot (or downNode, when it was last) at this page.
                if (nodeParent.KeyCount > 1) {
                    BTreeUtils.RemoveFromArray(nodeParent.keys, tmp, nodeParent.KeyCount - 1, sizeof(long));
                    BTreeUtils.RemoveFromArray(nodeParent.LowNodes, tmp, nodeParent.KeyCount - 1, sizeof(long));
                }
                nodeParent.KeyCount = nodeParent.KeyCount - 1;
                if (tmp == nodeParent.KeyCount) {
                    nodeParent.downNode = Page;
                } else {
                    nodeParent.LowNodes[tmp] = Page;
                }

                // update right node references
                RightNode = Node.RightNode;
                if (Node.RightNode != -1) {  // not last node
                    var rightNode = Loader.LoadDataIndexNode(RightNode);
                    rightNode.Dirty = true;
                    rightNode.LeftNode = Page;
                }

                // remove node
                Loader.Delete(Node.Page);

                nodeParent.isUsed--;
                Node.isUsed--;

                return this;
            }
            return null;
        }

        /// <summary>
        /// Moves part of the children of Node into the current node.
        /// If nothing is left to move, the nodes are combined with CombineWith(node) instead.
        /// </summary>
        /// <param name="Node"></param>
        /// <returns>True if children were moved.</returns>
        private bool SplitWith(DataIndexNode Node) {
            // tmp is how many entries to take so both nodes end near half of the total. For
            // example, with 0 keys here and 5 in Node, tmp is 2. Below 1 there is nothing worth
            // moving, so the nodes are merged.
            var tmp = ((KeyCount + Node.KeyCount) >> 1) - KeyCount;
            if (tmp < 1) {
                CombineWith(Node);
                return false;

            }

            // if node on left side
            if (Node.RightNode == Page && Parent == Node.Parent) {
                var NodeParent = Loader.LoadDataIndexNode(Parent);

                isUsed++;
                Node.isUsed++;
                NodeParent.isUsed++;

                Dirty = true;
                Node.Dirty = true;
                NodeParent.Dirty = true;

                var pos = BTreeUtils.BinarySearch(NodeParent.keys, Node.keys[0], 0, NodeParent.KeyCount);
                if (pos == int.MinValue) pos = 0;
                pos = Math.Abs(pos);

                if (NodeParent.LowNodes[pos] != Node.Page) {
                    throw new TreeDamagedException(Text.WrongTreeStructure); 
                }

              	// Normalises an empty node so its single child is in downNode before the shift.
              	if (KeyCount == 0) {
                    downNode = LowNodes[0];
                }

                // Shifts this node's keys and children right by tmp, making room at the front for
                // entries from the left sibling.
                var i = KeyCount + tmp - 1;
                while (i >= tmp) {
                    keys[i] = keys[i - tmp];
                    LowNodes[i] = LowNodes[i - tmp];
                    i = i - 1;
                }

                // Node's downNode and the old separator become the last moved entry. Node's child
                // at KeyCount-tmp becomes its new downNode, and the tmp-1 keys above it are copied
                // to the front. With Node keys n0..n4 and tmp 2, this node gets n4 and the
                // separator, n3 goes up to the parent, and Node keeps n0..n2.
                LowNodes[tmp - 1] = Node.downNode;
                keys[tmp - 1] = NodeParent.keys[pos];

                Node.downNode = Node.LowNodes[Node.KeyCount - tmp];
                BTreeUtils.ArrayCopy(Node.keys, Node.KeyCount - tmp + 1, keys, 0, tmp - 1);
                BTreeUtils.ArrayCopy(Node.LowNodes, Node.KeyCount - tmp + 1, LowNodes, 0, tmp - 1);
                for ( i = 0; i < tmp; i++ ) {
                    var childNode = Loader.LoadNode(LowNodes[i]);
                    if ( childNode != null ) {
                        childNode.Parent = Page;
                        childNode.Dirty = true;
                    }
                }
                
                keys[tmp - 1] = NodeParent.keys[pos];
                KeyCount = KeyCount + tmp;
                Node.KeyCount = Node.KeyCount - tmp;

                // After KeyCount is reduced, Node.keys[Node.KeyCount] is the key just above Node's
                // new downNode, so it becomes the new separator.
                NodeParent.keys[pos] = Node.keys[Node.KeyCount];

                NodeParent.isUsed--; 
                Node.isUsed--; 
                isUsed--;

                return true;
            }

            // else if node on right side
            if (Node.LeftNode == Page && Parent == Node.Parent) {
                // Caps tmp so this node's keys plus the pulled-down separator still fit.
                if (KeyCount + tmp + 1 > MaxKeyCount) {
                    tmp = MaxKeyCount - KeyCount - 1;
                }
                var NodeParent = Loader.LoadDataIndexNode(Parent);

                isUsed++;
            	Node.isUsed++;
                NodeParent.isUsed++;

                Dirty = true;
                Node.Dirty = true;
                NodeParent.Dirty = true;

                // The search uses this node's first key to find the parent slot that must point at
                // this page.
                var pos = BTreeUtils.BinarySearch(NodeParent.keys, keys[0], 0, NodeParent.KeyCount);
                if (pos == int.MinValue) pos = 0;
                pos = Math.Abs(pos);

                if (NodeParent.LowNodes[pos] != Page) {
                    throw new TreeDamagedException(Text.WrongTreeStructure); 
                }

                if (KeyCount > 0) {
                    LowNodes[KeyCount] = downNode;
                }
                // The separator comes down as this node's next key, then tmp-1 of Node's leading
                // entries follow, and Node.LowNodes[tmp-1] becomes this node's downNode. For
                // example, with tmp 2 and Node keys n0..n4, this node gains the separator and n0,
                // and n1 moves up.
                keys[KeyCount] = NodeParent.keys[pos];
                KeyCount = KeyCount + 1;

                BTreeUtils.ArrayCopy(Node.keys, 0, keys, KeyCount, tmp - 1);
                BTreeUtils.ArrayCopy(Node.LowNodes, 0, LowNodes, KeyCount, tmp - 1);
                downNode = Node.LowNodes[tmp - 1];
                for ( var i = KeyCount; i < KeyCount + tmp - 1; i++ ) {
                    var childNode = Loader.LoadNode(LowNodes[i]);
                    if ( childNode != null ) {
                        childNode.Parent = Page;
                        childNode.Dirty = true;
                    }
                }
                var childNode2 = Loader.LoadNode(downNode);
                if (childNode2 != null) {
                    childNode2.Parent = Page;
                    childNode2.Dirty = true;
                }

                KeyCount = KeyCount + tmp - 1;
                NodeParent.keys[pos] = Node.keys[tmp - 1];

                // Shifts Node's remaining keys and children left by tmp. Node's downNode is
                // unchanged.
                for (var i = 0; i < Node.KeyCount - tmp; i++) {
                    Node.keys[i] = Node.keys[i + tmp];
                    Node.LowNodes[i] = Node.LowNodes[i + tmp];
                }
                Node.KeyCount = Node.KeyCount - tmp;

                NodeParent.isUsed--; 
                Node.isUsed--; 
                isUsed--;

                return true;
            }

            return false;
        }
    }
}
