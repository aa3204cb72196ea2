/*
 * Declares the contract for a generic loader that reads and writes B+ tree pieces by page number:
 * leaves, nodes, index nodes, raw byte arrays and whole trees, plus flush, close, delete and
 * reset. The constructor sets both int flags to 0, meaning not in use and clean. The four flag
 * properties return fixed constants, and the setters of LoaderUsed and LoaderNotUsed discard any
 * assigned value.
 */
using Zentarix.Common;

namespace Zentarix.BPlusTree.Loaders
{
    abstract class AbstractIndexTreeLoader<T> : Loader
    {
        public AbstractIndexTreeLoader()
        {
            LoaderInUse = LoaderNotUsed;
            InterruptCleaner = Clean;
        }

        /// <summary>
        /// Compared against LoaderUsed (1) and LoaderNotUsed (0); it starts at 0 from the
        /// constructor.
        /// </summary>
        public int LoaderInUse;
        public int LoaderUsed
        {
            get
            {
                return 1;
            }
            set
            {
            }
        }
        public int LoaderNotUsed
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }

        /// <summary>
        /// Paired with Clean (0) and Interrupt (1) in the same way as LoaderInUse; it starts at 0
        /// from the constructor.
        /// </summary>
        public int InterruptCleaner;
        public int Clean
        {
            get
            {
                return 0;
            }
        }
        public int Interrupt
        {
            get
            {
                return 1;
            }
        }
        
        internal abstract void MarkAsDirty();
        internal abstract void SaveStorageInfo();
        internal abstract void Close();
        internal abstract void Flush();
        internal abstract void Delete(long Page);
        internal abstract object LoadObject(long Page,MultipleKeyTree<T> tree);
        internal abstract Leaf<T> LoadLeaf(long Page);
        internal abstract Node<T> LoadNode(long Page);
        internal abstract IndexNode<T> LoadIndexNode(long Page);
        internal abstract byte[] LoadArray(long Page);
        internal abstract void Save(long Page, object obj);
        internal abstract void Save(long Page, byte[] obj);
        internal abstract long Save(object obj);
        internal abstract long Save(byte[] obj);
        internal abstract long SaveLeaf(Leaf<T> leaf);
        internal abstract long SaveTree(MultipleKeyTree<T> tree);
        internal abstract long SaveIndexNode(IndexNode<T> Node);
        internal abstract long SaveNode(Node<T> Node);
        protected abstract int GetPageSize(int keySize, int maxKeyCount);
        internal abstract void Reset();
    }
}
