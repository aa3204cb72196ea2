using System;
using System.IO;
using Zentarix.Common;
using Zentarix.Client;
using Zentarix.LogicalTable;
using System.Runtime.CompilerServices;

namespace Zentarix.FileSystem.Cache
{
    /// <summary>
    /// Page cache over a stream: an L2 level of recent pages, a read-ahead buffer, a save buffer
    /// that batches pages written in ascending order, and a sorted map of dirty pages held until
    /// flushed. Public entry points are synchronized on the instance.
    /// </summary>
    internal class ZentarixCache
    {
        /// <summary>
        /// L2 level cache
        /// </summary>
        public Level L2;

        /// <summary>
        /// Desired Cache size (number of pages)
        /// </summary>
        public int PagesLimit;

        /// <summary>
        /// Page size
        /// </summary>
        public int PageSize;

        public static bool WriteThru { get; set; }

        public static bool InMemory { get; set; }

        public System.IO.Stream stream;

        /// <summary>
        /// Keyed by page number in a sorted tree, so flushing walks dirty pages in ascending order
        /// and consecutive pages can be merged into the save buffer.
        /// </summary>
        public Soldadex.Collections.TreeDictionary<long, byte[]> DirtyPages = new Soldadex.Collections.TreeDictionary<long, byte[]>();

        internal ZentarixCache(Stream stream, int c, int PageSize)
        {
            L2 = new Level();

            PagesLimit = c;
            // Shrink compares against this to notice that PagesLimit was lowered since the last
            // check.
            OldLimit = c;

            this.stream = stream;

            this.PageSize = PageSize;
            PageSizeArray = new byte[PageSize];

            SaveBuffer = new byte[PageSize];

            IsValid = true;
            sbLenBytes = 0;
            // This static is set for every instance, so creating any cache turns write-through
            // back on for all of them.
            WriteThru = true;
        }

        /// <summary>
        /// The finalizer flushes and closes only while IsValid; Close clears it so a closed cache
        /// is not flushed twice.
        /// </summary>
        ~ZentarixCache()
        {
            if (IsValid) { Close(); }
        }

        /// <summary>
        /// If a defragmentation is in progress save buffer will have to save more bytes
        /// </summary>
        /// <param name="B"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void UpdateSequenceBufferLen(int B)
        {
            try
            {
                // Pending sequential bytes are written out first because the old buffer is
                // replaced and its contents would be lost.
                FlushSaveBuffer();

                // Integer division: for a page size of 4096, B = 10000 gives 2 pages (8192 bytes)
                // and any B below 4096 falls back to 2 pages.
                int pagesNeeded = B / PageSize;
                if (pagesNeeded == 0)
                {
                    SaveBuffer = new byte[2 * PageSize];
                }
                else
                {
                    SaveBuffer = new byte[pagesNeeded * PageSize];
                }
            }
            catch (OverflowException)
            {
                SaveBuffer = new byte[PageSize];
            }
        }

        public void UpdateLimit(int PagesLimit)
        {
            // Atomic store because it may be called outside the synchronized methods; the cache
            // reacts on the next access through AnalyzeCacheBehaviour.
            System.Threading.Interlocked.Exchange(ref this.PagesLimit, PagesLimit);
        }

        private byte[] UpdateL2Hit(long PageNumber)
        {
            if (L2.IsMRU(PageNumber))
            {
                return L2.Get(PageNumber);
            }
            else
            {
                return L2.UpdateHit(PageNumber);
            }
        }

        /// <summary>
        /// Remove exceeded pages if IMDB size is too small.
        /// Flush any dirty pages
        /// </summary>
        private void Shrink()
        {
            // Dirty pages are written only when the limit went down; raising it needs no flush.
            if (PagesLimit < OldLimit)
                Flush();
            // Pages above the limit leave, least recently used first; the flush above left them clean.
            while (L2.Length > PagesLimit)
            {
                long evictedPageNumber;
                byte[] evictedPage;
                L2.DeleteLRU(out evictedPageNumber, out evictedPage);
            }

            OldLimit = PagesLimit;
        }

        private long OldLimit;

        private void UpdateMissedCache(long PageNumber, byte[] Page)
        {
            // Exactly one LRU page is evicted when the cache is full, so the size never goes above
            // PagesLimit if it only ever grows by one.
            if (L2.Length == PagesLimit)
            {
                long evictedPageNumber;
                byte[] evictedPage;
                L2.DeleteLRU(out evictedPageNumber, out evictedPage);

                // An evicted page that is still dirty is written before it leaves the cache,
                // otherwise its last content would exist only in DirtyPages.
                if (DirtyPages.ContainsKey(evictedPageNumber))
                {
                    // Commit may flush all of DirtyPages; removing the page afterwards is harmless if it
                    // is already gone.
                    Commit(evictedPageNumber, evictedPage);
                    DirtyPages.Remove(evictedPageNumber);
                }
            }
            L2.InsertMRU(PageNumber, Page);
        }

        private void UpdateCache(long PageNumber, byte[] Page)
        {
            if (L2.Hit(PageNumber))
            {
                // A hit replaces the cached content with the new page rather than inserting a
                // second entry.
                L2.UpdateHit(PageNumber, Page);
            }
            else
            {
                if (L2.Length == PagesLimit)
                {
                    //flush
                    long evictedPageNumber;
                    byte[] evictedPage;
                    L2.DeleteLRU(out evictedPageNumber, out evictedPage);

                    if (DirtyPages.ContainsKey(evictedPageNumber))
                    {
                        Commit(evictedPageNumber, evictedPage);
                        DirtyPages.Remove(evictedPageNumber);
                    }
                    L2.InsertMRU(PageNumber, Page);
                }
                else
                {
                    L2.InsertMRU(PageNumber, Page);
                }
            }
        }

        private int Diff;

        private long LastCheckedPageNumber;

        /// <summary>
        /// Access beyond the threshold: number of pages. If the cache hit rate declines too easily, use 
        /// a high value.
        /// </summary>
        public static long ShallowReadThreshold { get; set; }

        private bool ShallowRead = true;

        /// <summary>
        /// We are not mapping files so we need to use an extra read buffer that doesn't come from the caching mechanism.
        /// The decision is based on the observed access pattern: sequential or random.
        /// </summary>
        /// <param name="PageNumber"></param>
        private void AnalyzeCacheBehaviour(long PageNumber)
        {
            /// This algorithm tests the already-sequential or not behaviour of access 
            /// and returns an access hint: random or sequential, then
            /// we can adapt our cache layer to be more proficient for quick 
            /// repetitive access to secondary memory.
            if (PageNumber == LastCheckedPageNumber) //We may step here more than once
            {
                return;
            }

            //If last analysis showed random access then do checking if we have become sequential
            if (ShallowRead)
            {
                // In random mode Diff moves back toward zero by one step for each access going
                // against its sign; once it reaches zero it stays put.
                if (Diff > 0 && PageNumber < LastCheckedPageNumber)
                {
                    Diff--;
                }
                else if (Diff < 0 && PageNumber > LastCheckedPageNumber)
                {
                    Diff++;
                }

                //Set new page.
                LastCheckedPageNumber = PageNumber;

                //We have become sequential
                int c = Diff;
                if (c < 0)
                {
                    // Turns a negative Diff into its absolute value without Math.Abs: for Diff =
                    // -3, (c & int.MaxValue) is 2147483645 and the result is 3.
                    c = int.MaxValue - (c & int.MaxValue) + 1;
                }
                // With ShallowReadThreshold at 0 (its default), sequential mode returns only when
                // Diff reaches exactly zero.
                if ((c & int.MaxValue) <= ShallowReadThreshold)
                {
                    ShallowRead = false; //a sequential range
                    // Diff restarts at zero so the sequential branch counts net up and down moves
                    // from a clean start.
                    Diff = 0; //RESET IT!!!
                }

            }
            else //Last analysis showed sequential access, check for randomness.
            {
                // In sequential mode Diff is the net count of forward minus backward moves; a
                // swing larger than the threshold either way is treated as random access.
                if (PageNumber > LastCheckedPageNumber)
                {
                    Diff++;
                }
                else
                {
                    Diff--;
                }

                //Set new pageNumber
                LastCheckedPageNumber = PageNumber;

                //DESTROY Negative numbers
                int c = Diff;
                if (c < 0)
                {
                    c = int.MaxValue - (c & int.MaxValue) + 1;
                }
                //And
                //Test up/down access. If there are many up/downs then is random, else we are sequential
                if ((c & int.MaxValue) > ShallowReadThreshold)
                {
                    ShallowRead = true;
                }
            }

            // Checked on every access so a limit lowered through UpdateLimit takes effect on the
            // next Get or Set.
            if (PagesLimit != OldLimit)
            {
                Shrink();
            }
        }

        /// <summary>
        /// Number of pages read ahead in ShallowRead mode.
        /// </summary>
        public static int ShallowReadAhead { get; set; }

        public static int ReadAhead { get; set; }

        private byte[] ReadBuffer;

        private long rbStartPageNumber;

        private int rbLenPages;

        /// <summary>
        /// PS length
        /// </summary>
        private int TargetPoolSize;

        [MethodImpl(MethodImplOptions.Synchronized)]
        public byte[] Get(long PageNumber)
        {
            byte[] Page = null;
            if (InMemory)
            {
                // In-memory mode skips every buffer and reads straight from the stream into a
                // fresh array each time.
                stream.Seek(PageNumber * PageSize, SeekOrigin.Begin);
                ReadBuffer = new byte[PageSize];
                int rr = stream.Read(ReadBuffer, 0, PageSize);
                // A read of zero bytes means the page is past the end of the stream; callers get
                // null, not a zeroed page.
                if (rr == 0)
                {
                    return null;
                }
                return ReadBuffer;
            }

            // Must run before the lookups below, since it can flush dirty pages and switch
            // read-ahead mode.
            AnalyzeCacheBehaviour(PageNumber); //May dynamically update cache size.

            if (L2.Hit(PageNumber))
            {
                //Thread safeness: Can't return a reference object because it
                //could be updated asynchronously. 
                Page = UpdateL2Hit(PageNumber);
            }
            else
            {
                //Handle reading of recently created pages behind the flush buffer.
                if (sbLenBytes > 0 && PageNumber >= sbStartPageNumber && PageNumber < sbStartPageNumber + sbLenBytes / PageSize)
                {
                    byte[] ret = new byte[PageSize];
                    // Copied out so the caller cannot change the save buffer through the returned
                    // array.
                    Utils.BlockCopy(SaveBuffer, (PageNumber - sbStartPageNumber) * PageSize, ret, 0L, PageSize);
                    Page = ret;
                }
                else
                    if (ReadBuffer != null && PageNumber >= rbStartPageNumber && PageNumber < rbStartPageNumber + rbLenPages)
                    {
                        byte[] pRet = new byte[PageSize];
                        Utils.BlockCopy(ReadBuffer, (PageNumber - rbStartPageNumber) * PageSize, pRet, 0, PageSize);
                        //Don't cache sequences.
                        if (!ShallowRead)
                        {
                            UpdateMissedCache(PageNumber, pRet);
                        }
                        Page = pRet;
                    }
                    else
                    {
                        // The read-ahead size is measured in pages and depends on the current
                        // mode; a buffer of the wrong size is replaced.
                        if (ShallowRead)
                            TargetPoolSize = PageSize * ShallowReadAhead;
                        else
                            TargetPoolSize = PageSize * ReadAhead;

                        if (ReadBuffer == null || ReadBuffer.Length != TargetPoolSize)
                        {
                            ReadBuffer = new byte[TargetPoolSize];
                        }
                        stream.Seek(PageNumber * PageSize, SeekOrigin.Begin);
                        // A short read near the end of the stream is fine; rbLenPages counts only
                        // whole pages read.
                        int rr = stream.Read(ReadBuffer, 0, TargetPoolSize);
                        if (rr == 0)
                        {
                            rbLenPages = 0;
                            ReadBuffer = null;
                            return null;
                        }
                        else
                        {
                            byte[] pRet = new byte[PageSize];
                            Utils.BlockCopy(ReadBuffer, 0L, pRet, 0, PageSize);
                            if (!ShallowRead)
                            {
                                UpdateMissedCache(PageNumber, pRet);
                            }
                            rbStartPageNumber = PageNumber;
                            // For a page size of 4096 and rr = 10000, only 2 pages are marked
                            // valid and the partial third page is never served from here.
                            rbLenPages = rr / PageSize;

                            Page = pRet;
                        }
                    }
            }

            return Page;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Set(long PageNumber, byte[] OriginalPage)
        {
            Set(PageNumber, OriginalPage, false);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Set(long PageNumber, byte[] OriginalPage, bool thru)
        {
            //If there is caching going on at this time then the reading buffer
            //is updated with the new content.
            if (OriginalPage.Length > PageSize)
            {
                throw new ZentarixException(string.Format(Zentarix.LogicalTable.Text.PageLength0GreaterThanPageSize1,
                    OriginalPage.Length, PageSize));
            }

            if (InMemory)
            {
                CommitThru(PageNumber, OriginalPage);
                return;
            }

            AnalyzeCacheBehaviour(PageNumber); //May dynamically update cache size.

            // Keeps the read-ahead copy in step with the write, so a later Get from that buffer
            // does not return stale data.
            if (ReadBuffer != null && PageNumber >= rbStartPageNumber && PageNumber < rbStartPageNumber + rbLenPages)
            {
                Utils.BlockCopy(OriginalPage, 0L, ReadBuffer, (PageNumber - rbStartPageNumber) * PageSize, OriginalPage.Length);
            }

            int lenorigpage = OriginalPage.Length;

            // A private copy is stored so later changes to the caller's array do not reach the
            // dirty map or the cache.
            byte[] Page = new byte[lenorigpage];
            Utils.BlockCopy(OriginalPage, 0L, Page, 0L, lenorigpage);
            {
                // The write is deferred only when write-through is off both globally and for this
                // call; otherwise it goes to disk now and is flushed.
                if (WriteThru == false && thru == false)
                {
                    DirtyPages[PageNumber] = Page;
                }
                else
                {
                    CommitThru(PageNumber, Page);
                }
            }
            UpdateCache(PageNumber, Page);
        }

        private readonly byte[] PageSizeArray;

        /// <summary>
        /// Returns the shared PageSizeArray for short pages, so the result is good only until the
        /// next call; it must be written before AlignPage runs again.
        /// </summary>
        private unsafe byte[] AlignPage(byte[] Page)
        {
            if (Page.Length != this.PageSize)
            {
                fixed (byte* pSrcRep = Page, pDestRO = PageSizeArray)
                {
                    Utils.MemSet(pDestRO, 0x00, PageSize);
                    Utils.MemCopy(pSrcRep, pDestRO, Page.Length);
                }
                return PageSizeArray;
            }
            else
                return Page;
        }

        /// <summary>
        /// Buffer for pages that are written sequentially.
        /// </summary>
        public byte[] SaveBuffer;

        /// <summary>
        /// Length of the written buffer in bytes
        /// </summary>
        private int sbLenBytes;

        /// <summary>
        /// First page number held in the save buffer.
        /// </summary>
        public long sbStartPageNumber;

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void FlushSaveBuffer()
        {
            // An empty buffer is left alone; sbStartPageNumber has no meaning until a page is
            // added.
            if (sbLenBytes == 0)
            {
                return;
            }
            stream.Seek(sbStartPageNumber * PageSize, SeekOrigin.Begin);
            stream.Write(SaveBuffer, 0, sbLenBytes);
            sbLenBytes = 0;
        }

        public static int CommitSequenceMaxLength { get; set; }

        public static int SaturationThreshold { get; set; }

        private void Commit(long PageNumber, byte[] Page)
        {
            CommitPage(PageNumber, Page);

            SinglePageFlushCounter++;

            // After more than SaturationThreshold single-page writes, every dirty page is flushed
            // in key order so neighbouring pages can be batched.
            if (SinglePageFlushCounter > SaturationThreshold)
            {
                foreach (long n in DirtyPages.Keys)
                {
                    CommitPage(n, DirtyPages[n]);
                }
                DirtyPages.Clear();
                SinglePageFlushCounter = 0;
            }
        }

        private void CommitPage(long PageNumber, byte[] Page)
        {
            // Any write drops the read-ahead buffer, since it may hold an older copy of this page.
            rbLenPages = 0;
            ReadBuffer = null;

            Page = AlignPage(Page);
            //*Previous content was written sequentially in order.
            if (LastPageNumber == PageNumber - 1 && LastPageNumber > 0)
            {
                // Sequential writes reset the counter so only scattered writes lead to a full
                // dirty flush.
                SinglePageFlushCounter = 0;

                if (sbLenBytes == 0)
                {
                    sbStartPageNumber = PageNumber;
                }

                LastPageNumber = PageNumber;

                Utils.BlockCopy(Page, 0L, SaveBuffer, sbLenBytes, PageSize);
                sbLenBytes = sbLenBytes + PageSize;

                // The buffer is written once it is exactly full; it always grows in whole pages,
                // so it lands on its length precisely.
                if (sbLenBytes == SaveBuffer.Length)
                {
                    FlushSaveBuffer();
                }
            }
            else
            {
                // Pending buffered pages are written before the out-of-order page so the stream
                // sees writes in a consistent order.
                FlushSaveBuffer(); //Flush previously written pages.
                stream.Seek(PageNumber * PageSize, SeekOrigin.Begin);
                stream.Write(Page, 0, PageSize);
                LastPageNumber = PageNumber;
            }
        }

        private long LastPageNumber = -1;

        private long SinglePageFlushCounter = 0;

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CommitThru(long PageNumber, byte[] Page)
        {
            rbLenPages = 0;
            ReadBuffer = null;
            // Pending buffered pages are written first, so an older copy of this page among them
            // cannot overwrite it later.
            FlushSaveBuffer();

            byte[] aligned = AlignPage(Page);
            stream.Seek(PageNumber * PageSize, SeekOrigin.Begin);
            stream.Write(aligned, 0, PageSize);
            // Write-through calls Flush on the stream after each page.
            stream.Flush();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Close()
        {
            // Dirty pages and the save buffer are written before the stream closes; a cache cannot
            // be used after Close.
            Flush();

            stream.Close();
            SaveBuffer = null;
            IsValid = false;
        }

        public bool IsValid;

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Flush()
        {
            // Ascending key order lets runs of consecutive dirty pages go through the save buffer.
            foreach (long n in DirtyPages.Keys)
            {
                CommitPage(n, DirtyPages[n]);
            }
            DirtyPages.Clear();
            FlushSaveBuffer();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Flush(int NumDirtyPages)
        {
            foreach (long n in DirtyPages.Keys)
            {
                CommitPage(n, DirtyPages[n]);
                DirtyPages.Remove(n);
                if (NumDirtyPages-- < 0)
                    break;
            }
            FlushSaveBuffer();
            Reset();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Reset()
        {
            FlushSaveBuffer();

            rbLenPages = 0;
            // -1 together with zero length marks the read-ahead buffer as empty.
            rbStartPageNumber = -1;
            ReadBuffer = null;
            
            sbLenBytes = 0;
            sbStartPageNumber = 0;

            LastPageNumber = 0;

            // Reset starts in sequential mode with a small negative bias and a page number that a
            // real access will not match.
            Diff = -1;
            ShallowRead = false;
            LastCheckedPageNumber = -1;
            SinglePageFlushCounter = 0;
        }
    }
}
