/*
 * Loads, caches and stores B+ tree data nodes on fixed-size pages and allocates page numbers for
 * them. Page 0 holds the highest allocated page number and the head of a chain of deleted-page
 * lists, and freed pages are reused before new ones are appended. Decoded nodes live in
 * DataNodeCache. Foreground calls write them through ZentarixCache on Flush or eviction, and a
 * ClearCollection call with a non-negative count, the cleaner, writes dirty unused nodes in
 * batches. InterruptCleaner, LoaderInUse, IsActive and IsDirty coordinate the two sides:
 * foreground methods call StopCleaning before touching the node cache, and the cleaner yields
 * whenever it sees the interrupt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Zentarix.Common;
using Zentarix.FileSystem.Cache;
using Soldadex.Collections;

namespace Zentarix.BPlusTree.Loaders
{
    /// <summary>
    /// Page loader for the data tree: keeps decoded nodes in an in-memory cache, writes dirty ones
    /// back through ZentarixCache, and recycles freed pages through a chained list of deleted pages.
    /// </summary>
    sealed class ZentarixLoaderForDataTree : AbstractDataTreeLoader
    {
        /// <summary>
        /// Written into the first four bytes of every deleted-pages page, the slot the comments
        /// call the version.
        /// </summary>
        const int DeletedPagesMarker = 1179799119;

        readonly ZentarixCache Cache;
        readonly LinkedList<long> NodesUsingOrder;
        /// <summary>
        /// Decoded nodes keyed by page number; Flush, eviction and the cleaner all enumerate it.
        /// </summary>
        readonly TreeDictionary<long, DataNode> DataNodeCache;

        DataTree DTree;
        readonly Stream inputStream;

        /// <summary>
        /// Highest page number handed out so far; GetNextPage pre-increments it, so a new store's
        /// first node goes to page 1 and page 0 stays the header.
        /// </summary>
        long PageToSave;
        internal int MaxKeyCount;
        int KeySize;

        /// <summary>
        /// Nodes examined per eviction round: one sixteenth of CacheSize, at least 10.
        /// </summary>
        readonly int CacheSizeToClean;

        readonly int PageSize;

        /// <summary>
        /// Scratch buffer for the keys gathered by one eviction round.
        /// </summary>
        readonly long[] keysToDel;

        /// <summary>
        /// Set when nodes may be unsaved; a cleaner pass returns at once while it is Clear.
        /// </summary>
        int IsDirty; // 0 false
        /// <summary>
        /// Set by foreground calls; the cleaner's next call only switches it back and skips, so a
        /// pass runs only after an interval without foreground use.
        /// </summary>
        int IsActive;

        int Clear { get { return 0; } }
        int Dirty { get { return 1; } }

        int Passive { get { return 0; } }
        int Active { get { return 1; } }

        /// <summary>
        /// Page numbers in the current deleted-pages list; its first entry is the list's own page,
        /// CurDelPagesPage.
        /// </summary>
        readonly LinkedList<long> CurDelPages;
        /// <summary>
        /// Previous, already full list page in the chain, or -1.
        /// </summary>
        long ExDelPagesPage;
        /// <summary>
        /// Page holding the current list, or -1 when no freed pages are known.
        /// </summary>
        long CurDelPagesPage;


        public ZentarixLoaderForDataTree(Stream inStream, int maxKeyCount, int MaxCacheSize, bool createNew)
        {
            // Keys are fixed at 8 bytes; this local shadows the field and is copied into it below.
            int KeySize = 8;

            if (maxKeyCount <= 0 || KeySize <= 0)
                throw new Zentarix.Client.ZentarixException();

            NodesUsingOrder = new LinkedList<long>();

            // maxKeyCount 64 gives 40 + 64 * 16 = 1064 bytes per page.
            PageSize = GetPageSize(KeySize, maxKeyCount);

            inputStream = inStream;
            Cache = CacheManager.GetInstance().CreateCache(inputStream, PageSize);

            CacheSize = MaxCacheSize;

            // MaxCacheSize 1000 gives 62 nodes per round; anything below 160 gives fewer than 10,
            // so both values are raised to 10 and 160.
            CacheSizeToClean = CacheSize >> 4;
            if (CacheSizeToClean < 10)
            {
                CacheSizeToClean = 10;
                CacheSize = 160;
            }

            MaxKeyCount = maxKeyCount;
            this.KeySize = KeySize;
            keysToDel = new long[CacheSizeToClean];
            CurDelPages = new LinkedList<long>();

            DataNodeCache = new TreeDictionary<long, DataNode>();

            if (!createNew)
            {
                // Header layout: bytes 0-7 hold PageToSave and bytes 8-15 hold CurDelPagesPage.
                byte[] RootContent = Cache.Get(0);
                PageToSave = Utils.CastToLong(RootContent, 0);
                CurDelPagesPage = Utils.CastToLong(RootContent, 8);
                if (CurDelPagesPage != -1)
                {
                    // List page layout: int marker at 0, int count at 4, previous list page at 8,
                    // then count longs from byte 16.
                    byte[] contents = Cache.Get(CurDelPagesPage);
                    ExDelPagesPage = Utils.CastToLong(contents, 8);
                    Utils.CastToInt(contents, 0); //version
                    int len = Utils.CastToInt(contents, 4);
                    for (int i = 0; i < len; i++)
                        CurDelPages.AddLast(Utils.CastToLong(contents, (i << 3) + 16));
                }
                else
                    ExDelPagesPage = -1;
            }
            else
            {
                PageToSave = 0;
                CurDelPagesPage = -1;
                ExDelPagesPage = -1;
            }

            // The cleaner is left enabled after construction, with no pass in progress; each
            // operation below disables it while touching the node cache and re-enables it where
            // shown.
            LoaderInUse = LoaderNotUsed;
            StartCleaning();
        }

        /// <summary>
        /// Writes the header and the current deleted-pages list, then flushes the page cache;
        /// cached nodes are written by Flush, not here.
        /// </summary>
        internal override void SaveStorageInfo()
        {
            StopCleaning();

            SetActive(true);

            // Two longs, 16 bytes, in the order the constructor reads them back.
            Cache.Set(0, Utils.CastToBytes(new long[] { PageToSave, CurDelPagesPage }));

            if (CurDelPagesPage != -1)
            {
                byte[] data = new byte[PageSize];
                Utils.CastToBytes(DeletedPagesMarker, data, 0); //version
                Utils.CastToBytes(CurDelPages.Count, data, 4);
                Utils.CastToBytes(ExDelPagesPage, data, 8);
                int i = 16;
                foreach (long val in CurDelPages)
                {
                    Utils.CastToBytes(val, data, i);
                    i += 8;
                }
                Cache.Set(CurDelPagesPage, data);
            }

            Cache.Flush();
        }

        internal override void Close()
        {
            CacheManager.GetInstance().Close(Cache);
            Closed = true;
        }

        void StopCleaning()
        {
            // Spins until the flag is set to the target value; the flags are swapped only between
            // these two states. Then waits while a cleaner pass is in progress, which checks the
            // flag between nodes and stops.
            do { }
            while (Interlocked.CompareExchange(ref InterruptCleaner, Interrupt, Clean) == Clean);
            while (Thread.VolatileRead(ref LoaderInUse) == LoaderUsed)
                Thread.Yield();
        }

        void StartCleaning()
        {
            do { }
            while (Interlocked.CompareExchange(ref InterruptCleaner, Clean, Interrupt) == Interrupt);
        }

        void SetActive(bool active)
        {
            if (active)
            {
                do { }
                while (Interlocked.CompareExchange(ref IsActive, Active, Passive) == Passive);
            }
            else
            {
                do { }
                while (Interlocked.CompareExchange(ref IsActive, Passive, Active) == Active);
            }
        }

        void SetDirty(bool dirty)
        {
            if (dirty)
            {
                do { }
                while (Interlocked.CompareExchange(ref IsDirty, Dirty, Clear) == Clear);
            }
            else
            {
                do { }
                while (Interlocked.CompareExchange(ref IsDirty, Clear, Dirty) == Dirty);
            }
        }

        internal override void MarkAsDirty()
        {
            SetActive(true);
            SetDirty(true);
        }

        /// <summary>
        /// Writes every dirty cached node. A clean node is also written when the node before it was
        /// written and the next one is dirty. For pages 3 dirty, 4 clean, 5 dirty, all three are
        /// written, and a clean 6 after them is not. Dirty flags are left as they are.
        /// </summary>
        internal override void Flush()
        {
            StopCleaning();

            SetActive(true);

            bool prevDirty = false;

            int i = 0;
            DataNode node;

            // Keys are copied first so the loop can look ahead to entry i + 1 by index.
            long[] pageNumbers = new long[DataNodeCache.Count];
            foreach (long page in DataNodeCache.Keys)
                pageNumbers[i++] = page;

            for (i = 0; i < pageNumbers.Length; i++)
            {
                node = DataNodeCache[pageNumbers[i]];

                if (node.Dirty || (prevDirty && i < pageNumbers.Length - 1 && DataNodeCache[pageNumbers[i + 1]].Dirty))
                {
                    prevDirty = true;
                    Cache.Set(pageNumbers[i], node.Serialize());
                }
                else
                    prevDirty = false;
            }
            Cache.Flush();
        }

        /// <summary>
        /// Drops the node from the caches and records its page as free. When no list exists, the
        /// freed page becomes the list page and its first entry.
        /// </summary>
        internal override void Delete(long Page)
        {
            StopCleaning();

            SetActive(true);

            SetDirty(true);

            DataNodeCache.Remove(Page);
            NodesUsingOrder.Remove(Page);

            if (CurDelPagesPage == -1)
            {
                CurDelPages.Clear();
                CurDelPages.AddLast(Page);
                CurDelPagesPage = Page;

                StartCleaning();
                return;
            }

            // A page holds PageSize/8 longs and the header takes two, so a 1064-byte page (133
            // longs) spills once the list holds 131 entries. The full list is written to its page
            // and chained through ExDelPagesPage, and the freed page starts a new list.
            if (((PageSize) >> 3) <= CurDelPages.Count + 2)
            {
                byte[] data = new byte[PageSize];
                Utils.CastToBytes(DeletedPagesMarker, data, 0); //version
                Utils.CastToBytes(CurDelPages.Count, data, 4);
                Utils.CastToBytes(ExDelPagesPage, data, 8);
                int i = 16;
                foreach (long val in CurDelPages)
                {
                    Utils.CastToBytes(val, data, i);
                    i += 8;
                }
                Cache.Set(CurDelPagesPage, data);
                CurDelPages.Clear();
                CurDelPages.AddLast(Page);

                ExDelPagesPage = CurDelPagesPage;
                CurDelPagesPage = Page;
            }
            else
                CurDelPages.AddLast(Page);

            StartCleaning();
        }
        
        /// <summary>
        /// Hands out a freed page before growing the store, taking entries from the end of the
        /// current list. When only the list's own page remains, that page is returned and the
        /// previous list page, if any, becomes current. Example: list [10, 14, 17] stored at page
        /// 10 yields 17, then 14, then 10, and after that ++PageToSave.
        /// </summary>
        long GetNextPage()
        {
            if (CurDelPagesPage == -1)
                return ++PageToSave;

            long val;
            if (CurDelPages.Count > 1)
            {
                val = CurDelPages.Last.Value;
                CurDelPages.RemoveLast();
                return val;
            }
            val = CurDelPagesPage;
            if (ExDelPagesPage == -1)
            {
                CurDelPagesPage = -1;
                return val;
            }
            // The previous list's first entry is its own page, so it too is handed out last.
            byte[] contents = Cache.Get(ExDelPagesPage);
            CurDelPages.Clear();

            Utils.CastToInt(contents, 0); //version
            int len = Utils.CastToInt(contents, 4);
            long ex = Utils.CastToLong(contents, 8);

            CurDelPagesPage = ExDelPagesPage;
            ExDelPagesPage = ex;

            for (int i = 0; i < len; i++)
                CurDelPages.AddLast(Utils.CastToLong(contents, (i << 3) + 16));

            return val;
        }

        /// <summary>
        /// Returns the cached node if present. Otherwise it reads the page's first byte as the type
        /// and delegates to the typed loaders, which read and cache the page again. Negative pages,
        /// missing pages and unknown types give null.
        /// </summary>
        internal override object LoadObject(long Page)
        {
            if (Page < 0)
                return null;

            StopCleaning();

            SetActive(true);
            if (DataNodeCache.ContainsKey(Page))
            {
                StartCleaning();
                return DataNodeCache[Page];
            }

            byte[] obj = Cache.Get(Page);

            StartCleaning();

            if (obj == null)
                return null;

            ObjectType type = (ObjectType)Utils.CastToByte(obj, 0);

            switch (type)
            {
                case ObjectType.DataIndexNode:
                    return LoadDataIndexNode(Page);

                case ObjectType.DataLeaf:
                    return LoadDataLeaf(Page);
            }
            return null;
        }

        internal override DataNode LoadNode(long Page)
        {
            SetActive(true);
            if (Page < 0)
                return null;

            StopCleaning();
            if (DataNodeCache.ContainsKey(Page))
            {
                DataNode nod = DataNodeCache[Page];
                return nod;
            }

            byte[] obj = Cache.Get(Page);
            if (obj == null)
                return null;

            ObjectType type = (ObjectType)Utils.CastToByte(obj, 0);

            // Evicts when the cache is over CacheSize, before the new node is added.
            ClearCollection(-1);

            DataNode node;
            switch (type)
            {
                case ObjectType.DataIndexNode:
                    node = new DataIndexNode(obj, DTree);
                    break;
                case ObjectType.DataLeaf:
                    node = new DataLeaf(obj, DTree);
                    break;
                default:
                    return null;
            }
            node.Page = Page;

            DataNodeCache.Add(Page, node);

            return node;
        }

        /// <summary>
        /// Returns null if the page holds an index node; one read from storage is still decoded and
        /// cached as an index node.
        /// </summary>
        internal override DataLeaf LoadDataLeaf(long Page)
        {
            SetActive(true);
            if (Page < 0)
                return null;

            StopCleaning();

            if (DataNodeCache.ContainsKey(Page))
            {
                DataNode nod = DataNodeCache[Page];

                if (nod.Type != ObjectType.DataLeaf)
                    return null;

                return (DataLeaf)nod;
            }

            byte[] obj = Cache.Get(Page);

            ClearCollection(-1);

            if (obj != null)
            {
                if (obj[0] == (byte)ObjectType.DataIndexNode)
                {
                    DataIndexNode NewDINode = new DataIndexNode(obj, DTree);
                    NewDINode.Page = Page;

                    DataNodeCache.Add(Page, NewDINode);
                    return null;
                }

                DataLeaf NewDLeaf = new DataLeaf(obj, DTree);
                NewDLeaf.Page = Page;

                DataNodeCache.Add(Page, NewDLeaf);

                return NewDLeaf;
            }
            return null;
        }

        /// <summary>
        /// Mirror of LoadDataLeaf: a leaf found here is cached but null is returned.
        /// </summary>
        internal override DataIndexNode LoadDataIndexNode(long Page)
        {
            SetActive(true);
            if (Page < 0)
                return null;

            StopCleaning();
            if (DataNodeCache.ContainsKey(Page))
            {
                DataNode nod = DataNodeCache[Page];

                if (nod.Type != ObjectType.DataIndexNode)
                    return null;

                return (DataIndexNode)nod;
            }

            byte[] obj = Cache.Get(Page);

            ClearCollection(-1);

            if (obj != null)
            {
                if (obj[0] == (byte)ObjectType.DataLeaf)
                {
                    DataLeaf NewDLeaf = new DataLeaf(obj, DTree);
                    NewDLeaf.Page = Page;

                    DataNodeCache.Add(Page, NewDLeaf);
                    return null;
                }

                DataIndexNode NewDINode = new DataIndexNode(obj, DTree);
                NewDINode.Page = Page;

                DataNodeCache.Add(Page, NewDINode);

                return NewDINode;
            }
            return null;
        }

        /// <summary>
        /// Raw page bytes, bypassing the node cache.
        /// </summary>
        internal override byte[] LoadArray(long Page)
        {
            SetActive(true);
            if (Page < 0)
                return null;

            return Cache.Get(Page);
        }

        /// <summary>
        /// Forwards to Save(object), which throws NotSupportedException; nodes are stored through
        /// SaveNode and raw pages through the byte[] overloads.
        /// </summary>
        internal override void Save(long Page, Object obj)
        {
            Save(obj);
        }

        /// <summary>
        /// Overwrites the given page directly; nothing is allocated and the node cache is not
        /// updated.
        /// </summary>
        internal override void Save(long Page, Byte[] obj)
        {
            SetActive(true);
            SetDirty(true);
            Cache.Set(Page, obj);
        }

        internal override long Save(Object obj)
        {
            throw new NotSupportedException();
        }

        internal override long Save(byte[] obj)
        {
            SetDirty(true);
            SetActive(true);

            long P = GetNextPage();
            Cache.Set(P, obj);
            return P;
        }

        /// <summary>
        /// Page 0 is the header, so a page of 0 or below counts as unassigned and gets a new one.
        /// The node is marked dirty and cached, replacing any entry for that page; storage is
        /// written later by Flush, eviction or the cleaner.
        /// </summary>
        internal override long SaveDataLeaf(DataLeaf leaf)
        {
            SetActive(true);
            SetDirty(true);
            if (leaf.Page <= 0)
                leaf.Page = GetNextPage();
            leaf.Dirty = true;

            SetDirty(true);

            StopCleaning();

            if (DataNodeCache.ContainsKey(leaf.Page))
                DataNodeCache[leaf.Page] = leaf;
            else
            {
                ClearCollection(-1);
                DataNodeCache.Add(leaf.Page, leaf);
            }

            return leaf.Page;
        }

        /// <summary>
        /// Same steps as SaveDataLeaf, for index nodes.
        /// </summary>
        internal override long SaveDataIndexNode(DataIndexNode Node)
        {
            SetDirty(true);
            SetActive(true);
            if (Node.Page <= 0)
                Node.Page = GetNextPage();
            Node.Dirty = true;

            SetDirty(true);

            StopCleaning();

            if (DataNodeCache.ContainsKey(Node.Page))
                DataNodeCache[Node.Page] = Node;
            else
            {
                ClearCollection(-1);
                DataNodeCache.Add(Node.Page, Node);
            }

            return Node.Page;
        }

        /// <summary>
        /// A negative count means foreground eviction: when the cache exceeds CacheSize, the first
        /// CacheSizeToClean keys are gathered, and each with isUsed 0 is written if needed and
        /// removed, while nodes in use stay. A non-negative count runs a cleaner pass that writes
        /// up to that many dirty unused nodes and returns how many. The pass returns 0 without
        /// writing after foreground activity, while interrupted, or when nothing is dirty.
        /// </summary>
        public override int ClearCollection(int nodesToClean)
        {
            if (nodesToClean < 0)
                StopCleaning();
            else
            {
                if (IsActive == Active)
                {
                    SetActive(false);
                    return 0;
                }

                // A pending interrupt is lifted here and this pass skipped, so the next pass may
                // run.
                if (InterruptCleaner == Interrupt)
                {
                    StartCleaning();
                    return 0;
                }

                if (IsDirty == Clear)
                    return 0;

                // The pass marks the loader in use before it reads the flag again, so a foreground
                // call either stops it here or waits in StopCleaning until it ends.
                Interlocked.Exchange(ref LoaderInUse, LoaderUsed);
                if (InterruptCleaner == Interrupt)
                {
                    LoaderInUse = LoaderNotUsed;
                    return 0;
                }
            }

            int nCount = 0;

            bool prevDirty = false;
            DataNode node;

            if (nodesToClean < 0)
            {
                if (DataNodeCache.Count > CacheSize)
                {
                    foreach (long cachedPage in DataNodeCache.Keys)
                    {
                        keysToDel[nCount++] = cachedPage;

                        // Removal happens only here, followed by an immediate return, so the
                        // enumeration never resumes over the changed dictionary. With CacheSize
                        // 160 and 161 nodes, the first 10 keys are examined.
                        if (nCount >= CacheSizeToClean)
                        {
                            for (int i = 0; i < keysToDel.Length; i++)
                            {
                                node = DataNodeCache[keysToDel[i]];
                                if (node.isUsed == 0)
                                {
                                    // Same write rule as Flush: a clean node between a written one
                                    // and a dirty one is written too.
                                    if (node.Dirty || (prevDirty && i < keysToDel.Length - 1 && DataNodeCache[keysToDel[i + 1]].Dirty))
                                    {
                                        prevDirty = true;
                                        Cache.Set(keysToDel[i], node.Serialize());
                                    }
                                    else
                                        prevDirty = false;

                                    DataNodeCache.Remove(keysToDel[i]);
                                }
                            }
                            return -1;
                        }
                    }
                    return -1;
                }
                return -1;
            }
            // Cleared first; any node left unsaved below sets it again so a later pass retries.
            SetDirty(false);
            foreach (Soldadex.Collections.KeyValuePair<long, DataNode> pair in DataNodeCache)
            {
                if (InterruptCleaner == Interrupt)
                {
                    SetDirty(true);
                    LoaderInUse = LoaderNotUsed;
                    return nCount;
                }

                // Nodes in use are written only when Parent is -1, under a lock on the node, and
                // are not counted; other nodes in use stay dirty.
                if (pair.Value.isUsed != 0)
                {
                    if (pair.Value.Parent == -1)
                    {
                        if (pair.Value.Dirty)
                        {
                            lock (pair.Value)
                            {
                                Cache.Set(pair.Key, pair.Value.Serialize());
                                pair.Value.Dirty = false;
                            }
                        }
                        continue;
                    }
                    SetDirty(true);
                    continue;
                }

                if (!pair.Value.Dirty)
                    continue;

                Cache.Set(pair.Key, pair.Value.Serialize());
                pair.Value.Dirty = false;
                nCount++;

                // Limit reached and more nodes may be dirty, so the flag is set again; a limit of
                // 0 still writes one node.
                if (nCount >= nodesToClean)
                {
                    SetDirty(true);
                    LoaderInUse = LoaderNotUsed;
                    return nCount;
                }
            }
            LoaderInUse = LoaderNotUsed;
            return nCount;
        }

        /// <summary>
        /// Each of maxKeyCount slots takes 16 bytes on top of 40 fixed bytes: 100 keys give 1640.
        /// </summary>
        protected override int GetPageSize(int keySize, int maxKeyCount)
        {
            return 40 + (maxKeyCount << 4);
        }

        /// <summary>
        /// Dispatches by node type; any other type returns -1 and nothing is saved.
        /// </summary>
        internal override long SaveNode(DataNode Node)
        {
            switch (Node.Type)
            {
                case ObjectType.DataIndexNode:
                    return SaveDataIndexNode(Node as DataIndexNode);
                case ObjectType.DataLeaf:
                    return SaveDataLeaf(Node as DataLeaf);
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Drops all cached nodes and the deleted-pages chain; PageToSave 1 makes the next
        /// allocated page 2.
        /// </summary>
        internal override void Reset()
        {
            StopCleaning();

            PageToSave = 1;
            CurDelPagesPage = -1;
            ExDelPagesPage = -1;
            DataNodeCache.Clear();
        }

        /// <summary>
        /// Nodes built by the Load methods receive this tree, so it should be set before the first
        /// load.
        /// </summary>
        internal void SetDataTree(DataTree DTree)
        {
            this.DTree = DTree;
        }
    }
}
