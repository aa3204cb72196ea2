/*
 * Keeps a shared pool of page caches over streams, divides a memory budget among them and flushes
 * them in the background. One lazily created instance copies cache tuning from the server config
 * into static ZentarixCache settings and starts a low-priority flushing loop when it is built.
 * CreateCache adds each new cache to the pool, and Close or Remove take it out. Per-cache limits
 * reflect the pool size at the last DistributeMemory call. The pool list is guarded by locking the
 * list itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zentarix.Client;
using System.Threading;
using Zentarix.Common;
using Zentarix.LogicalTable;
using Text = Zentarix.LogicalTable.Text;
namespace Zentarix.FileSystem.Cache
{
    class CacheManager
    {
        private const int DefaultC = 20000;
        static CacheManager Instance;
        readonly List<ZentarixCache> CachePool;
        double Percent;
        readonly Microsoft.VisualBasic.Devices.ComputerInfo CompInfo;
        
        private CacheManager()
        {
            var c = ConfigManager<ServerConfig>.Config.CacheConfig;
            ZentarixCache.CommitSequenceMaxLength = c.CommitSequenceMaxLength;
            ZentarixCache.ShallowReadThreshold = c.ShallowReadThreshold;
            ZentarixCache.ReadAhead = c.ReadAhead;
            ZentarixCache.ShallowReadAhead = c.ShallowReadAhead;
            ZentarixCache.SaturationThreshold = c.SaturationThreshold;
            CompInfo = new Microsoft.VisualBasic.Devices.ComputerInfo();
            Percent = c.MemoryFootPrint;
            CachePool = new List<ZentarixCache>();
            // The cleaner runs on a pool thread for the life of the process and shares this
            // instance's CachePool.
            ThreadPool.QueueUserWorkItem(Cleaner, this);
        }

        /// <summary>
        /// Reload server cache config
        /// </summary>
        public void ResetConfig()
        {
            var c = ConfigManager<ServerConfig>.Config.CacheConfig;
            ZentarixCache.CommitSequenceMaxLength = c.CommitSequenceMaxLength;
            ZentarixCache.ShallowReadThreshold = c.ShallowReadThreshold;
            ZentarixCache.ReadAhead = c.ReadAhead;
            ZentarixCache.ShallowReadAhead = c.ShallowReadAhead;
            ZentarixCache.SaturationThreshold = c.SaturationThreshold;
            Percent = c.MemoryFootPrint;
            DistributeMemory();
        }

        public static CacheManager GetInstance()
        {
            if (Instance == null)
                Instance = new CacheManager();
            return Instance;
        }

        public ZentarixCache CreateCache(Stream stream, int PageSize)
        {
            // A page size of zero is accepted; only negative sizes are rejected.
            if (PageSize < 0)
                throw new ZentarixException(Text.PageSizeShallBe0);
            if (stream == null)
                throw new ZentarixException(Text.StreamIsNull);
            var Cache = new ZentarixCache(stream, DefaultC, PageSize);
            lock (CachePool)
                CachePool.Add(Cache);
            return Cache;
        }

        /// <summary>
        /// Set total amount of memory that this manager
        /// is allowed to use as a percent out of physical memory
        /// </summary>
        /// <param name="Percent">Memory percent</param>
        public void SetFootPrint(double Percent)
        {
            // The new value is only applied at the next DistributeMemory call.
            this.Percent = Percent;
        }

        public void Close(ZentarixCache Cache)
        {
            Cache.Close();
            Remove(Cache);
        }

        public void Remove(ZentarixCache Cache)
        {
            lock (CachePool)
                CachePool.Remove(Cache);
        }

        public void DistributeMemory()
        {
            lock (CachePool)
            {
                // With in-memory tables, existing limits and sequence buffer lengths are left
                // unchanged.
                if (ZentarixCache.InMemory) //Is table in-memory? Then, return
                    return;
                double TotWorking;
                // Values above 100 are read as an absolute amount in KB, so TotWorking is in MB.
                // Otherwise it is that percent of physical RAM in MB. For example, 8 GiB at 10
                // gives 819.2 MB.
                if (Percent > 100)
                    TotWorking = Percent / 1024;
                else
                    TotWorking = (CompInfo.TotalPhysicalMemory * Percent) / (1024.0 * 102400.0);
                foreach (var Cache in CachePool)
                {
                    // Adds 80 bytes of per-page overhead. A 4096-byte page counts as 4176, so
                    // 819.2 MB shared by 2 caches gives 102848 pages each.
                    var CachePageSize = Cache.PageSize + 8 + 40 + 32;
                    var cnt = (int)(TotWorking * 1024 * 1024 / (CachePool.Count * (double)CachePageSize));
                    // A budget smaller than one page per cache still leaves a floor of 10 pages.
                    if (cnt == 0)
                        cnt = 10;
                    Cache.UpdateLimit(cnt);
                    // The commit sequence budget is split evenly by integer division.
                    var SequenceBufLen = ZentarixCache.CommitSequenceMaxLength * 1024 / CachePool.Count;
                    Cache.UpdateSequenceBufferLen(SequenceBufLen);
                }
            }
        }

        /// <summary>
        /// A low-priority thread to flush written records in background.
        /// </summary>
        static void Cleaner(Object stateInfo)
        {
            Thread.CurrentThread.Priority = ThreadPriority.Lowest;
            var manager = (CacheManager)stateInfo;
            // The batch size is read once, but the sleep period is reread on each pass.
            int CleanerBatchSize = ConfigManager<ServerConfig>.Config.CacheConfig.CleanerBatchSize;
            while (true)
            {
                ZentarixCache[] caches;
                // Flushing works on a snapshot, so caches can be added or removed without waiting
                // for a flush.
                lock (manager.CachePool)
                    caches = manager.CachePool.ToArray();
                foreach (var cache in caches)
                {
                    if (cache.IsValid)
                        cache.Flush(CleanerBatchSize);
                }
                Thread.Sleep(ConfigManager<ServerConfig>.Config.CacheConfig.CleanerPeriod);
            }
        }
    }
}
