/*
 * Keeps deserialized index nodes and leaves in NodeCache, keyed by page, on top of a page cache
 * over the index stream, and writes them back only in Flush or ClearCollection. Page 0 holds three
 * longs (page size, page counter, free-list page), and page 1 holds the serialized tree, whose
 * Header.Opened flag records pending changes. Deleted pages go onto a free list stored in freed
 * pages and are reused before the counter grows. Foreground calls set Active and interrupt the
 * background pass through interlocked flags, so the pass writes only after a tick with no
 * foreground call.
 */
using Zentarix.FileSystem.Cache;
using Zentarix.Common;
using System.Threading;
using Soldadex.Collections;
using System.Collections.Generic;
using System.IO;
using Zentarix.Client;

namespace Zentarix.BPlusTree.Loaders
{
    /// <summary>
    /// This is the main loader for all stored indexes.
    /// </summary>
    internal sealed class ZentarixLoaderForIndexTree<T>
        : AbstractIndexTreeLoader<T>
    {
        #region members 
     
        #region internal

        /// <summary>
        /// Stored as the first four bytes of every free-list page that SaveStorageInfo or Delete
        /// writes.
        /// </summary>
        private const int FreePagesSignature = 1179799119;

        /// <summary>
        /// Page cache over inputStream with PageSize-byte pages, obtained from CacheManager and
        /// released in Close.
        /// </summary>
        private readonly ZentarixCache Cache;
        /// <summary>
        /// Tree last passed to SaveTree. New nodes are built against it, and SetDirty and Flush
        /// toggle its Header.Opened and rewrite it to page 1.
        /// </summary>
        private MultipleKeyTree<T> IndexTreeCache;
        /// <summary>
        /// Deserialized nodes keyed by page number. A changed node stays here, flagged Dirty, until
        /// Flush or ClearCollection serializes it into Cache.
        /// </summary>
        private readonly TreeDictionary<long, Node<T>> NodeCache;
        /// <summary>
        /// This is the Index File.
        /// </summary>
        private readonly Stream inputStream;
        private IComparer<T> Comparer;
        /// <summary>
        /// Implies maximum number of Indexes in an Index Node
        /// </summary>
        internal int MaxKeyCount;
        /// <summary>
        /// Starts as the constructor argument and is replaced by the tree header's KeySize whenever
        /// SaveTree runs.
        /// </summary>
        internal int KeySize;
        /// <summary>
        /// Number of keys gathered per foreground eviction; it is also the length of keysToDel.
        /// </summary>
        private readonly int CacheSizeToClean;
        /// <summary>
        /// The size of the memory Page used in Index File.
        /// </summary>
        private readonly int PageSize;

        #region Clean & Flush 

        /// <summary>
        /// Scratch buffer for the page numbers that ClearCollection(-1) collects before it evicts
        /// them.
        /// </summary>
        private readonly long[] keysToDel;
        private int Clear { get { return 0; } }
        private int Dirty { get { return 1; } }
        /// <summary>
        /// Holds Clear or Dirty. Dirty means NodeCache may hold unwritten nodes, and Clear lets the
        /// background pass return at once.
        /// </summary>
        private int IsDirty;

        #endregion

        #region Active & Passive

        private readonly LinkedList<long> NodesUsingOrder;
        private int Passive { get { return 0; } }
        private int Active { get { return 1; } }
        /// <summary>
        /// Holds Active or Passive. Each foreground entry sets Active, and a background tick that
        /// finds Active only downgrades it, so writes wait for a full tick without foreground
        /// calls.
        /// </summary>
        private int IsActive;

        #endregion

        #region Delete

        /// <summary>
        /// Free page numbers of the current free-list page. The first entry is that list page
        /// itself, whose number is CurDelPagesPage.
        /// </summary>
        private readonly LinkedList<long> CurDelPages;
        /// <summary>
        /// Previous, full free-list page, or -1. Each written list page stores the one before it at
        /// offset 8, which forms a chain.
        /// </summary>
        private long ExDelPagesPage;
        private long CurDelPagesPage;
        #endregion
        /// <summary>
        /// Last page handed out by the counter. Pages 0 and 1 are reserved, so the first counter
        /// page is 2.
        /// </summary>
        private long PageToSave = 1;
        #endregion

        #endregion
        /// <summary>
        /// Initializes the class with the provided parameters and sets the operation mode to Active.
        /// </summary>
        /// <param name="inStream">The strem for file on disk</param>
        /// <param name="keySize">Size of a key.</param>
        /// <param name="maxKeyCount">Maximum number of keys allowed in a node.</param>
        /// <param name="createNew">If set False, then this operation loads the tree of specified index from the file.</param>
        /// <param name="Comparer">The type of comparer interface to differentiate keys.</param>
        public ZentarixLoaderForIndexTree(Stream inStream, int keySize, int maxKeyCount, int MaxCacheSize, bool createNew, IComparer<T> Comparer)
        {
            if (maxKeyCount <= 0 || keySize <= 0)
                throw new ZentarixException();
            NodesUsingOrder = new LinkedList<long>();
            // With keySize 8 and maxKeyCount 50 this is 40 + 16 * 50 = 840 bytes.
            PageSize = GetPageSize(keySize, maxKeyCount);
            inputStream = inStream;
            Cache = CacheManager.GetInstance().CreateCache(inputStream, PageSize);
            CacheSize = MaxCacheSize;
            // One sixteenth of the cache, at least 10. MaxCacheSize 1000 gives 62; 100 gives 6,
            // which is raised to 10 and also sets CacheSize to 16.
            CacheSizeToClean = CacheSize >> 4;
            if (CacheSizeToClean < 10)
            {
                CacheSizeToClean = 10;
                CacheSize = 16;
            }
            IndexTreeCache = null;
            MaxKeyCount = maxKeyCount;
            KeySize = keySize;
            this.Comparer = Comparer;
            NodeCache = new TreeDictionary<long, Node<T>>();
            keysToDel = new long[CacheSizeToClean];
            CurDelPages = new LinkedList<long>();
            ExDelPagesPage = -1;
            if (!createNew)
            {
                // Take care of free pages.
                byte[] Data = Cache.Get(0);
                // Page 0 layout as SaveStorageInfo writes it: page size at offset 0, PageToSave at
                // 8, current free-list page at 16.
                PageToSave = Utils.CastToLong(Data, 8);
                CurDelPagesPage = Utils.CastToLong(Data, 16);
                if (CurDelPagesPage != -1)
                {
                    // A free-list page holds the signature at offset 0, the entry count at 4, the
                    // previous list page at 8 and the entries as longs from 16; entry 2, for
                    // example, sits at offset 32.
                    byte[] FreePages = Cache.Get(CurDelPagesPage);
                    ExDelPagesPage = Utils.CastToLong(FreePages, 8);
                    int Signature = Utils.CastToInt(FreePages, 0);
                    int len = Utils.CastToInt(FreePages, 4);

                    for (int i = 0; i < len; i++)
                    {
                        CurDelPages.AddLast(Utils.CastToLong(FreePages, (i << 3) + 16));
                    }
                }
                else
                    ExDelPagesPage = -1;
            }
            else
            {
                // A new file has no free pages, and allocation starts after the two reserved
                // pages.
                CurDelPagesPage = -1;
                PageToSave = 1;
            }
            // The cleaner is allowed to run, and because Active is set its first tick only clears
            // that flag.
            StartCleaning();
            SetActive(true);
        }

        internal override void SaveStorageInfo()
        {
            // The background pass is halted before page 0 and the free-list page are rewritten, so
            // it writes no nodes meanwhile.
            SetActive(true);
            StopCleaning();
            // Saves new pageToSave number.
            Cache.Set(0, Utils.CastToBytes(new long[] { PageSize, PageToSave, CurDelPagesPage }));
            // The in-memory free list reaches disk only here or when Delete finds the list full.
            if (CurDelPagesPage != -1)
            {
                byte[] Free = new byte[PageSize];
                Utils.CastToBytes(FreePagesSignature, Free, 0);
                Utils.CastToBytes(CurDelPages.Count, Free, 4);
                Utils.CastToBytes(ExDelPagesPage, Free, 8);
                int i = 16;
                foreach (long page in CurDelPages)
                {
                    Utils.CastToBytes(page, Free, i);
                    i += 8;
                }
                Cache.Set(CurDelPagesPage, Free);
            }
            Cache.Flush();
        }

        /// <summary>
        /// Spins until the flag reads Interrupt, then waits while a cleaner pass is in progress.
        /// Such a pass checks this flag between nodes and stops.
        /// </summary>
        private void StopCleaning()
        {
            while (Interlocked.CompareExchange(ref InterruptCleaner, Interrupt, Clean) == Clean) ;
            // ClearCollection sets LoaderInUse to LoaderUsed for its pass and resets it on each
            // exit, so this waits for a running pass to finish.
            while (Thread.VolatileRead(ref LoaderInUse) == LoaderUsed)
                Thread.Yield();
        }

        /// <summary>
        /// Spins until the flag reads Clean; once it already does, the compare fails and the loop
        /// ends.
        /// </summary>
        private void StartCleaning()
        {
            while (Interlocked.CompareExchange(ref InterruptCleaner, Clean, Interrupt) == Interrupt) ;
        }

        private void SetActive(bool active)
        {
            // CompareExchange returns the old value, so each loop runs until the flag already
            // holds the requested state: a swap returns the old state and repeats once, then
            // exits.
            if (active)
            {
                while (Interlocked.CompareExchange(ref IsActive, Active, Passive) == Passive) ;
            }
            else
            {
                while (Interlocked.CompareExchange(ref IsActive, Passive, Active) == Active) ;
            }
        }

        private void SetDirty(bool dirty)
        {
            // Only a change of state rewrites page 1 with Opened set to 1 or 0, so the stored
            // header shows whether unwritten changes were pending.
            if (dirty)
            {
                while (Interlocked.CompareExchange(ref IsDirty, Dirty, Clear) == Clear) ;
                if (IndexTreeCache.Header.Opened == 0)
                {
                    IndexTreeCache.Header.Opened = 1;
                    SaveTree(IndexTreeCache);
                }
            }
            else
            {
                while (Interlocked.CompareExchange(ref IsDirty, Clear, Dirty) == Dirty) ;
                if (IndexTreeCache.Header.Opened == 1)
                {
                    IndexTreeCache.Header.Opened = 0;
                    SaveTree(IndexTreeCache);
                }
            }
        }

        internal override void Close()
        {
            // The pass is halted before the page cache is closed, so it doesn't write into a
            // closed cache.
            SetActive(true);
            StopCleaning();
            CacheManager.GetInstance().Close(Cache);
            Closed = true;
        }

        internal override void Delete(long Page)
        {
            SetActive(true);
            // Dropping the cached node keeps a later write-back from storing the deleted node over
            // the page once it is reused.
            SetDirty(true);
            StopCleaning();
            NodeCache.Remove(Page);
            NodesUsingOrder.Remove(Page);
            // The first freed page becomes the holder of a new list and also its first entry.
            if (CurDelPagesPage == -1)     // No pages were freed from deleting.
            {
                CurDelPages.Clear();
                CurDelPages.AddLast(Page);
                CurDelPagesPage = Page;
            }
            else 
                if (PageSize >> 3 <= CurDelPages.Count + 2)   // There is no room for another Freed Page.
            {

            {
                // A list page fits PageSize / 8 longs, two of which hold the header; with PageSize
                // 840 that is 105 slots, so the list is full at 103 entries and is written into
                // its own page.
                byte[] Free = new byte[PageSize];
                Utils.CastToBytes(FreePagesSignature, Free, 0);
                Utils.CastToBytes(CurDelPages.Count, Free, 4);
                Utils.CastToBytes(ExDelPagesPage, Free, 8);
                int i = 16;
                foreach (long pag in CurDelPages)
                {
                    Utils.CastToBytes(pag, Free, i);
                    i += 8;
                }
                Cache.Set(CurDelPagesPage, Free);
            }
                // The freed page starts a new list, and the full list's page becomes
                // ExDelPagesPage.
                CurDelPages.Clear();
                CurDelPages.AddLast(Page);
                ExDelPagesPage = CurDelPagesPage;
                CurDelPagesPage = Page;
            }
            else
                CurDelPages.AddLast(Page);
        }

        private long GetNextPage()
        {
            // With no free list the counter advances: PageToSave 1 yields page 2.
            if (CurDelPagesPage == -1)
                return ++PageToSave;
            // Entries other than the holder are handed out from the end of the list.
            if (CurDelPages.Count > 1)
            {
                long freedPage = CurDelPages.Last.Value;
                CurDelPages.RemoveLast();
                return freedPage;
            }
            else
            {
                // Only the holder page is left, so it is handed out itself. If an older list page
                // exists, its entries are read back and it becomes the current list, its own page
                // now the holder entry.
                long freedPage = CurDelPagesPage;
                if (ExDelPagesPage == -1)
                {
                    CurDelPagesPage = -1;
                    return freedPage;
                }

                byte[] Extended = Cache.Get(ExDelPagesPage);
                CurDelPages.Clear();
                int Sig = Utils.CastToInt(Extended, 0);
                int len = Utils.CastToInt(Extended, 4);
                long brother = Utils.CastToLong(Extended, 8);

                CurDelPagesPage = ExDelPagesPage;
                ExDelPagesPage = brother;
                for (int i = 0; i < len; i++)
                {
                    CurDelPages.AddLast(Utils.CastToLong(Extended, (i << 3) + 16));
                }
                return freedPage;
            }
        }

        internal override void Flush()
        {
            SetActive(true);
            StopCleaning();
            // In NodeCache key order, a clean node is also written when the node before it was
            // written and the one after it is dirty: dirty, clean, dirty writes all three.
            bool prevDirty = false;
            Node<T> Node;
            int j = 0;
            // Keys are copied out first so that the loop can look ahead at the next key by index.
            long[] Keys = new long[NodeCache.Count];
            foreach (long key in NodeCache.Keys)
            {
                Keys[j++] = key;
            }
            for (int i = 0; i < Keys.Length; i++)
            {
                Node = NodeCache[Keys[i]];
                if (Node.Dirty || prevDirty && i < Keys.Length - 1 && NodeCache[Keys[i + 1]].Dirty)
                {
                    prevDirty = true;
                    Cache.Set(Keys[i], Node.Serialize());
                }
                else
                    prevDirty = false;
            }
            // Opened is cleared only after each dirty node has been handed to Cache. NodeCache is
            // then emptied, so later loads deserialize from Cache.
            IndexTreeCache.Header.Opened = 0;
            SaveTree(IndexTreeCache);
            NodeCache.Clear();
            Cache.Flush();
        }

        internal override object LoadObject(long Page, MultipleKeyTree<T> tree)
        {
            SetActive(true);
            if (Page < 0)
                return null;
            StopCleaning();
            Node<T> Node;
            // A cached node is returned whatever its type. Otherwise the type byte at offset 0 of
            // the page picks the load method, and an unknown byte throws.
            if (NodeCache.ContainsKey(Page))
            {
                Node = NodeCache[Page];
                return Node;
            }
            byte[] Data = Cache.Get(Page);
            if (Data == null)
            {
                return null;
            }
            ObjectType type = (ObjectType)Utils.CastToByte(Data, 0);
            switch (type)
            {
                case ObjectType.IndexNode:
                    return LoadIndexNode(Page);
                case ObjectType.Leaf:
                    return LoadLeaf(Page);
                default:
                    throw new ZentarixException();
            }

        }

        internal override Leaf<T> LoadLeaf(long Page)
        {
            SetActive(true);
            if (Page < 0)
                return null;
            StopCleaning();
            Node<T> Node;
            // A cached node of the wrong type yields null. An uncached index-node page is still
            // deserialized and cached, but null is returned.
            if (NodeCache.ContainsKey(Page))
            {
                Node = NodeCache[Page];
                if (Node.Type == ObjectType.Leaf)
                    return (Leaf<T>)Node;
                return null;
            }
            byte[] Data = Cache.Get(Page);
            if (Data == null)
            {
                return null;
            }
            if (Data[0] == (byte)ObjectType.Leaf)
            {
                Leaf<T> leaf = new Leaf<T>(Data, IndexTreeCache);
                leaf.Page = Page;
                // ClearCollection(-1) first evicts a batch if NodeCache has grown past CacheSize.
                ClearCollection(-1);
                NodeCache.Add(Page, leaf);
                return leaf;
            }
            else if (Data[0] == (byte)ObjectType.IndexNode)
            {
                IndexNode<T> indexnode = new IndexNode<T>(Data, IndexTreeCache);
                ClearCollection(-1);
                indexnode.Page = Page;
                NodeCache.Add(Page, indexnode);
            }
            return null;
        }

        internal override IndexNode<T> LoadIndexNode(long Page)
        {
            SetActive(true);
            if (Page < 0)
                return null;
            StopCleaning();
            Node<T> Node;
            // Mirrors LoadLeaf: only an index node is returned, and a leaf page read here is
            // cached but yields null.
            if (NodeCache.ContainsKey(Page))
            {
                Node = NodeCache[Page];
                if (Node.Type == ObjectType.IndexNode)
                    return (IndexNode<T>)Node;
                return null;
            }
            byte[] Data = Cache.Get(Page);
            if (Data == null)
            {
                return null;
            }
            if (Data[0] == (byte)ObjectType.IndexNode)
            {
                Node = new IndexNode<T>(Data, IndexTreeCache);
                ClearCollection(-1);
                Node.Page = Page;
                NodeCache.Add(Page, Node);
                return (IndexNode<T>)Node;
            }
            else if (Data[0] == (byte)ObjectType.Leaf)
            {
                Leaf<T> leaf = new Leaf<T>(Data, IndexTreeCache);
                leaf.Page = Page;
                ClearCollection(-1);
                NodeCache.Add(Page, leaf);
                return null;
            }
            return null;
        }

        internal override Node<T> LoadNode(long Page)
        {
            SetActive(true);
            if (Page < 0)
                return null;
            StopCleaning();
            Node<T> node;
            if (NodeCache.ContainsKey(Page))
            {

                node = NodeCache[Page];
                return node;
            }
            byte[] Data = Cache.Get(Page);
            if (Data == null)
                return null;
            ObjectType type = (ObjectType)Utils.CastToByte(Data, 0);

            switch (type)
            {
                case ObjectType.IndexNode:
                    IndexNode<T> indexNode = new IndexNode<T>(Data, IndexTreeCache);
                    indexNode.Page = Page;
                    ClearCollection(-1);
                    NodeCache.Add(Page, indexNode);
                    return indexNode;
                case ObjectType.Leaf:
                    Leaf<T> leaf = new Leaf<T>(Data, IndexTreeCache);
                    leaf.Page = Page;
                    ClearCollection(-1);
                    NodeCache.Add(Page, leaf);
                    return leaf;
                default:
                    throw new ZentarixException();
            }

        }

        internal override byte[] LoadArray(long Page)
        {
            SetActive(true);
            if (Page < 0)
                return null;
            // Returns raw page bytes straight from Cache, bypassing NodeCache.
            return Cache.Get(Page);
        }

        internal override void Save(long Page, object obj)
        {
            Save(obj);
        }

        internal override void Save(long Page, byte[] obj)
        {
            SetActive(true);
            // Writes the bytes directly, without NodeCache or dirty tracking.
            Cache.Set(Page, obj);
        }

        internal override long Save(object obj)
        {
            // Dispatches on the runtime type; any other object returns -1 without saving.
            if (obj is MultipleKeyTree<T>)
                return SaveTree((MultipleKeyTree<T>)obj);
            else if (obj is IndexNode<T>)
                return SaveIndexNode((IndexNode<T>)obj);
            else if (obj is Leaf<T>)
                return SaveLeaf((Leaf<T>)obj);
            else return -1;
        }

        internal override long Save(byte[] obj)
        {
            SetActive(true);
            // Raw arrays always get a fresh page, from the free list or the counter.
            long Page = GetNextPage();
            Cache.Set(Page, obj);
            return Page;
        }

        internal override long SaveLeaf(Leaf<T> leaf)
        {
            SetActive(true);
            // A page of 0 or less means the leaf has none yet, so one is allocated. Nothing
            // reaches Cache here; the leaf is only flagged Dirty in NodeCache.
            if (leaf.Page <= 0)
                leaf.Page = GetNextPage();
            leaf.Dirty = true;
            SetDirty(true);
            // The pass is halted before NodeCache changes, because the background pass enumerates
            // it.
            StopCleaning();
            if (NodeCache.ContainsKey(leaf.Page))
                NodeCache[leaf.Page] = leaf;
            else
            {
                ClearCollection(-1);
                NodeCache.Add(leaf.Page, leaf);
            }
            return leaf.Page;

        }

        internal override long SaveTree(MultipleKeyTree<T> tree)
        {
            if (tree != null)
            {
                IndexTreeCache = tree;
                // The tree always lives at page 1 and becomes the tree that new nodes are built
                // against.
                tree.Page = 1;

                // This is the first page and is therefore cached.
                Cache.Set(1, tree.Serialize(), true);
                KeySize = tree.Header.KeySize;
            }

            return 1;
        }

        internal override long SaveIndexNode(IndexNode<T> Node)
        {
            SetActive(true);
            if (Node.Page <= 0)
                Node.Page = GetNextPage();
            Node.Dirty = true;
            SetDirty(true);
            StopCleaning();
            if (NodeCache.ContainsKey(Node.Page))
                NodeCache[Node.Page] = Node;
            else
            {
                ClearCollection(-1);
                NodeCache.Add(Node.Page, Node);
            }
            return Node.Page;
        }

        internal override long SaveNode(Node<T> Node)
        {
            // Any other node type returns -1.
            switch (Node.Type)
            {
                case ObjectType.IndexNode:
                    return SaveIndexNode(Node as IndexNode<T>);
                case ObjectType.Leaf:
                    return SaveLeaf(Node as Leaf<T>);
            }
            return -1;
        }

        public override int ClearCollection(int nodesToClean)
        {
            // A negative count is the foreground eviction. A non-negative count is a background
            // pass that stops once that many unused dirty nodes were written.
            if (nodesToClean < 0)
            {
                StopCleaning();
            }
            else
            {
                // Gate order: a foreground call since the last tick only clears Active, a pending
                // Interrupt is only lifted, and a loader with nothing dirty has no work.
                if (IsActive == Active)
                {
                    SetActive(false);
                    return -1;
                }
                if (InterruptCleaner == Interrupt)
                {
                    StartCleaning();
                    return 0;
                }
                if (IsDirty == Clear)
                {
                    return -1;
                }
                // The pass marks the loader in use before it reads the flag again, so a foreground
                // call either stops it here or waits in StopCleaning until it ends.
                Interlocked.Exchange(ref LoaderInUse, LoaderUsed);
                if (InterruptCleaner == Interrupt)
                {
                    LoaderInUse = LoaderNotUsed;
                    return -1;
                }
            }
            int j = 0;
            bool prevDirty = false;
            Node<T> Node;
            if (nodesToClean < 0)
            {
                // Eviction runs only past CacheSize. The first CacheSizeToClean keys are
                // collected, unused nodes among them are written if dirty and dropped, and nodes
                // with isUsed above zero stay cached.
                if (NodeCache.Count > CacheSize)
                {
                    foreach (long item in NodeCache.Keys)
                    {
                        keysToDel[j++] = item;
                        if (j >= CacheSizeToClean)
                        {
                            // NodeCache changes while its key enumeration is still open, so the
                            // method returns right after the batch and never resumes the foreach.
                            for (int i = 0; i < keysToDel.Length; i++)
                            {
                                Node = NodeCache[keysToDel[i]];
                                if (Node.isUsed == 0)
                                {
                                    if (Node.Dirty || prevDirty && i < keysToDel.Length - 1 && NodeCache[keysToDel[i + 1]].Dirty)
                                    {
                                        prevDirty = true;
                                        Cache.Set(keysToDel[i], Node.Serialize());
                                    }
                                    else
                                        prevDirty = false;
                                    NodeCache.Remove(keysToDel[i]);
                                }
                            }
                            return -1;
                        }
                    }
                    return -1;

                }
                return -1;
            }
            else
            {
                // Dirty state is cleared first, which also rewrites page 1 with Opened 0. Any node
                // that can't be written here sets it back to Dirty.
                SetDirty(false);
                int retVal = 0;
                foreach (Soldadex.Collections.KeyValuePair<long, Node<T>> item in NodeCache)
                {
                    // A foreground call stops the pass between nodes and leaves the loader Dirty,
                    // since later nodes may be unwritten.
                    if (InterruptCleaner == Interrupt)
                    {
                        SetDirty(true);
                        LoaderInUse = LoaderNotUsed;
                        return retVal;
                    }
                    // Unused nodes are written freely. An in-use node is written only if its
                    // Parent is -1, under a lock on the node, and any other in-use node keeps the
                    // loader Dirty, dirty or not.
                    if (item.Value.isUsed == 0)
                    {
                        if (item.Value.Dirty)
                        {
                            Cache.Set(item.Key, item.Value.Serialize());
                            item.Value.Dirty = false;
                            retVal++;
                            // After nodesToClean writes the pass ends with the loader still Dirty:
                            // with a count of 5, the fifth write returns 5.
                            if (retVal >= nodesToClean)
                            {
                                SetDirty(true);
                                LoaderInUse = LoaderNotUsed;
                                return retVal;
                            }
                        }
                    }
                    else
                        if (item.Value.Parent == -1)
                    {
                        if (item.Value.Dirty)
                        {
                            retVal++;
                            lock (item.Value)
                            {
                                Cache.Set(item.Key, item.Value.Serialize());
                                item.Value.Dirty = false;
                            }
                        }
                    }
                    else
                    {
                        SetDirty(true);
                    }
                }
                LoaderInUse = LoaderNotUsed;

                // If nothing set Dirty again, every node was written, so page 0 and the free list
                // are saved too. That call interrupts the cleaner, and the next tick only lifts
                // the interrupt.
                if (IsDirty == Clear)
                    SaveStorageInfo();

                return retVal;
            }



        }

        internal override void MarkAsDirty()
        {
            SetActive(true);
            SetDirty(true);
        }

        protected override int GetPageSize(int keySize, int maxKeyCount)
        {
            // Forty bytes plus keySize + 8 bytes per key: keySize 4 and maxKeyCount 100 give 40 +
            // 12 * 100 = 1240.
            return 40 + (keySize + 8) * maxKeyCount;
        }

        /// <summary>
        /// To be used for reading tree info, before we know the PageSize.
        /// </summary>
        internal static TreeHeader LoadTreeHeader(Stream inputStream)
        {
            TreeHeader treeHeader = new TreeHeader();
            // Pages of 32 bytes are enough to read page 0's first long, the stored page size. The
            // cache is then reopened with that size to read the header at page 1.
            ZentarixCache Cache = CacheManager.GetInstance().CreateCache(inputStream, 32);
            byte[] Data = Cache.Get(0);
            long PageSize = Utils.CastToLong(Data, 0);
            CacheManager.GetInstance().Close(Cache);

            Cache = CacheManager.GetInstance().CreateCache(inputStream, (int)PageSize);
            Data = Cache.Get(1);
            treeHeader = (TreeHeader)Utils.CastToObject(Data, 0, treeHeader.GetType());
            // A header flagged Opened is stored back with 0 but returned with 1, so the caller
            // learns the file was last left Dirty while the file no longer says so.
            if (treeHeader.Opened > 0)
            {
                treeHeader.Opened = 0;
                Cache.Set(1, Utils.CastToBytes(treeHeader), true);
                treeHeader.Opened = 1;
            }
            CacheManager.GetInstance().Close(Cache);
            return treeHeader;
        }

        internal override void Reset()
        {
            // The page counter, free list and root return to an empty tree, and cached nodes are
            // dropped without being written.
            StopCleaning();
            PageToSave = 1;
            CurDelPagesPage = -1;
            ExDelPagesPage = -1;
            IndexTreeCache.Header.DiffKeys = 0;
            IndexTreeCache.Header.Root = -1;
            NodeCache.Clear();

        }
    }
}
