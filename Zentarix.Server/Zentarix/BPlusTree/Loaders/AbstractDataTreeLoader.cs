/*
 * Declares what a data-tree loader must provide: loading and saving data leaves, data index nodes,
 * generic nodes, objects and raw byte arrays by page number, plus deleting pages, flushing,
 * closing, resetting and marking dirty. Each Save overload either takes a target page or returns a
 * long. It also carries integer status fields, and the Clean and Interrupt properties always
 * return 0 and 1.
 */
namespace Zentarix.BPlusTree.Loaders
{
    internal abstract class AbstractDataTreeLoader : Loader
    {
        public int LoaderNotUsed;
        public int InterruptCleaner;
        internal abstract void SaveStorageInfo();
        internal abstract void Close();
        internal abstract void Flush();
        internal abstract void Delete(long Page);
        internal abstract object LoadObject(long Page);
        internal abstract DataLeaf LoadDataLeaf(long Page);
        internal abstract DataIndexNode LoadDataIndexNode(long Page);

        internal abstract DataNode LoadNode(long Page);

        internal abstract byte[] LoadArray(long Page);

        internal abstract void Save(long Page, object obj);
        internal abstract void Save(long Page, byte[] obj);
        internal abstract long Save(object obj);
        internal abstract long Save(byte[] obj);
        internal abstract long SaveDataLeaf(DataLeaf leaf);
        internal abstract long SaveDataIndexNode(DataIndexNode Node);
        internal abstract long SaveNode(DataNode Node);
        protected abstract int GetPageSize(int keySize, int maxKeyCount);
        internal abstract void Reset();
        internal abstract void MarkAsDirty();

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

        /// <summary>
        /// LoaderUsed and LoaderInUse both start at 1, while LoaderNotUsed and InterruptCleaner
        /// start at 0.
        /// </summary>
        public int LoaderUsed = 1;
        public int LoaderInUse = 1;  
    }
}
