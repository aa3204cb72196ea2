/*
 * Holds the state shared by every node of the data tree: its page, parent and sibling links, a key
 * array sized from the tree header, and a dirty flag that reports to the tree's loader. Subclasses
 * provide Serialize. The fill and key-count settings are read through the owning DataTree's header
 * on every access, so they are not cached per node.
 */
namespace Zentarix.BPlusTree
{
    using Zentarix.BPlusTree;
    using Zentarix.BPlusTree.Loaders;
    using Client;
    using Common;
    using LogicalTable;
    using System;

    internal abstract class DataNode
    {
        protected const int KeySize = 8;
        private bool dirty;
        internal int isUsed;
        /// <summary>
        /// Page, Parent, LeftNode and RightNode all start at -1 until a node is placed and linked.
        /// </summary>
        internal long LeftNode = -1L;
        internal int KeyCount;
        internal long Page = -1L;
        protected DataTree DTree;
        protected long[] keys;
        internal long Parent = -1L;
        internal long RightNode = -1L;
        internal ObjectType Type;

        protected DataNode(DataTree DTree)
        {
            this.DTree = DTree;
            // The key array always has room for MaxDataKeyCount keys, and KeyCount says how many
            // of them are in use.
            this.Keys = new long[DTree.Header.MaxDataKeyCount];
        }

        internal abstract byte[] Serialize();
 
        internal bool Dirty
        {
            get { return this.dirty; }
            // Only setting the flag to true notifies the loader, and only when the tree has one;
            // clearing it notifies nothing.
            set
            {
                if (this.Loader != null)
                {
                    if (value == true)
                    {
                        Loader.MarkAsDirty();
                    }
                }
                this.dirty = value;
            }
        }

        protected int MaxKeyCount
        {
            get { return this.DTree.Header.MaxDataKeyCount; }
        }

        protected AbstractDataTreeLoader Loader
        {
            get
            {
                return this.DTree.Loader;
            }
        }

        protected int FillFactor
        {
            get
            {
                return this.DTree.Header.DataTreeFillFactor;
            }
        }

        protected int FillCoefficient
        {
            get
            {
                return this.DTree.Header.DataTreeLeafFillCoefficient;
            }
        }

        internal long[] Keys
        {
            get
            {   
                return this.keys;
            }
            set
            {
                this.keys = value;
            }
        }

        /// <summary>
        /// Searches only the first KeyCount slots, so unused trailing entries of the array never
        /// affect the result.
        /// </summary>
        protected int GetKeyPosition(long key)
        {
            return BTreeUtils.BinarySearch(this.keys, key, 0, this.KeyCount);
        }
    }
}
