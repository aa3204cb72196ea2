using System.Collections.Generic;
using Zentarix.Common;

namespace Zentarix.FileSystem.Cache
{
    /// <summary>
    /// This component isolates a single caching level. A couple of action are allwed:
    /// 1. Check if a single page items is present in the cache (pay attention. Page reference are always casted to long, since
    ///    template method was not a "goer" and casting to long adds no overhead)
    /// 2. Add a page to this level as the most recently used one, move a present page to the MRU in the eviction queue,
    ///    or remove the least recently used page
    /// </summary>
    internal class Level
    {
        /// <summary>
        /// Data and EvictionQueue must always hold the same page numbers. Each description stores
        /// its node so the node can be removed in O(1).
        /// </summary>
        internal readonly Dictionary<long, PageDescription> Data;
        internal readonly LinkedList<long> EvictionQueue;

        internal Level()
        {
            Data = new Dictionary<long, PageDescription>();
            EvictionQueue = new LinkedList<long>();
        }

        internal int Length
        {
            get
            {
                return EvictionQueue.Count;
            }
        }

        internal bool Hit(long PageNumber)
        {
            return Data.ContainsKey(PageNumber);
        }

        /// <summary>
        /// Key must be present; check with Hit first. Moves the page to the front (MRU) and stores
        /// the new node, because PageDescription is copied back in.
        /// </summary>
        internal byte[] UpdateHit(long PageNumber)
        {
            PageDescription description = Data[PageNumber];
            EvictionQueue.Remove(description.Node);
            EvictionQueue.AddFirst(PageNumber);
            description.Node = EvictionQueue.First;
            Data[PageNumber] = description;
            return description.Page;
        }

        /// <summary>
        /// Same as UpdateHit, but also replaces the cached page contents.
        /// </summary>
        internal byte[] UpdateHit(long PageNumber, byte[] Page)
        {
            PageDescription description = Data[PageNumber];
            EvictionQueue.Remove(description.Node);
            EvictionQueue.AddFirst(PageNumber);
            description.Node = EvictionQueue.First;
            description.Page = Page;
            Data[PageNumber] = description;
            return description.Page;
        }

        internal byte[] Delete(long PageNumber)
        {
            PageDescription description = Data[PageNumber];
            EvictionQueue.Remove(description.Node);
            Data.Remove(PageNumber);
            return description.Page;
        }
        /// <summary>
        /// Inserts a new PageDescription item in the cache level, with the page describe as the most recently used one
        /// </summary>
        /// <param name="Page">The PageDescription item to insert</param>
        internal void InsertMRU(long PageNumber, byte[] Page)
        {
            EvictionQueue.AddFirst(PageNumber);
            Data[PageNumber] = new PageDescription
            {
                Node = EvictionQueue.First,
                Page = Page
            };
        }

        /// <summary>
        /// Deletes the element pointed by the LRU node within the eviction queue
        /// </summary>
        internal void DeleteLRU(out long PageNumber, out byte[] Page)
        {
            PageNumber = EvictionQueue.Last.Value;
            EvictionQueue.RemoveLast();
            Page = Data[PageNumber].Page;
            Data.Remove(PageNumber);
        }

        /// <summary>
        /// Gets the value of a single page item, without any further checking, since this is a responsibility delegated to the
        /// Hit() method. This implies that the given "key" is valid and matches a value
        /// </summary>
        /// <param name="PageNumber">The page number acting as key to the page cache</param>
        /// <returns>The actual page</returns>
        internal byte[] Get(long PageNumber)
        {
            return Data[PageNumber].Page;
        }

        /// <summary>
        /// Throws on an empty level.
        /// </summary>
        internal bool IsMRU(long PageNumber)
        {
            return EvictionQueue.First.Value == PageNumber;
        }

        internal void Clear()
        {
            Data.Clear();
            EvictionQueue.Clear();
        }
    }
}
