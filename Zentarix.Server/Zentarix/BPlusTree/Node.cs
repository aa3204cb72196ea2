/*
 * Holds the state shared by index nodes and leaves of a B+ tree: the owning tree, a key array with
 * its count, and page numbers of the left and right siblings and the parent, where -1 means none.
 * Size limits, fill thresholds, the comparer and the loader are all read from the tree and its
 * header, so a node carries no configuration of its own. Setting Dirty to true notifies the
 * loader, and isUsed serves as a pin count while an operation is working on a node.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;

using Zentarix.Client;
using Zentarix.BPlusTree.Loaders;
using Zentarix.Common;

namespace Zentarix.BPlusTree
{
    /// <summary>
    /// обобщенный базовый класс для внутренних узлов и листьев
    /// </summary>
    [Serializable()]
    internal abstract class Node<T>
    {
        internal MultipleKeyTree<T> Tree;

        /// <summary>
        /// признак, что узел кем-то используется. узлы с ненулевым
        /// значением использоваться не могут, т.к. например сплит с ними приведет к
        /// потере ссылочной целостности концевых узлов
        /// </summary>
        internal int isUsed;
        /// <summary>
        /// Backing value for Dirty; use the property, since assigning this field directly skips the
        /// loader notification.
        /// </summary>
        private bool dirty;

        protected Node() { }//for serialization

        internal Node(MultipleKeyTree<T> Tree)
        {
            this.Tree = Tree;

            // Nodes built in memory get a key array of MaxKeyCount entries. The byte-array
            // constructor allocates nothing, so a subclass loading from bytes must create its own.
            keys = new T[MaxKeyCount];
        }

        internal Node(byte[] obj, MultipleKeyTree<T> tree)
        {
            this.Tree = tree;
        }

        internal bool Dirty
        {
            get
            {
                return dirty;
            }
            set
            {
                // Only setting the flag to true is reported to the loader, and clearing it is not.
                // A missing loader is tolerated, in which case only the flag changes.
                if (Loader != null)
                {
                    if (value)
                    {
                        Loader.MarkAsDirty();
                    }
                }
                dirty = value;
            }
        }
        protected int FillFactor { get { return this.Tree.FillFactor; } }
        protected int FillCoefficient { get { return this.Tree.FillCoefficient; } }

        /// <summary>
        /// Page numbers of the neighbours and the parent. -1 means none, which is how leaves detect
        /// the tree ends and the root.
        /// </summary>
        protected long leftNode = -1;
        protected long rightNode = -1;
        protected long parent = -1;

        /// <summary>
        /// The node's own page number, which stays -1 until a loader saves it.
        /// </summary>
        internal long Page = -1;
        internal long LeftNode
        {
            get
            {
                return leftNode;
            }
            set
            {
                leftNode = value;
            }
        }

        internal long RightNode
        {
            get
            {
                return rightNode;
            }
            set
            {
                rightNode = value;
            }
        }

        protected int keyCount = 0;
        internal int KeyCount
        {
            get
            {
                return keyCount;
            }
            set
            {
                keyCount = value;
            }
        }

        internal int KeySize
        {
            get
            {
                return this.Tree.Header.KeySize;
            }
        }

        T[] keys;
        internal T[] Keys
        {
            get
            {
                return keys;
            }
            set
            {
                keys = value;
            }
        }

        internal long Parent
        {
            get
            {
                return parent;
            }
            set
            {
                parent = value;
            }
        }
        internal ObjectType Type;

        internal abstract byte[] Serialize();

        internal abstract long NodeSize { get; }

        protected int MaxKeyCount { get { return this.Tree.Header.MaxKeyCount; } }
        protected int MaxDataKeyCount { get { return this.Tree.Header.MaxDataKeyCount; } }
        protected IComparer<T> Comparer { get { return this.Tree.Comparer; } }
        protected Loaders.AbstractIndexTreeLoader<T> Loader { get { return this.Tree.Loader; } }

        /// <summary>
        /// Uses the tree's BinarySearch over the first keyCount keys, so it returns a non-negative
        /// index for an exact match and a negative code when the key is absent.
        /// </summary>
        protected virtual int GetKeyPosition(T key)
        {
            return this.Tree.BinarySearch(this.Keys, key, 0, keyCount, this.Comparer);
        }
    }

}
