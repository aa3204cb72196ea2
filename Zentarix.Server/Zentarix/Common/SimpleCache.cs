using System.Collections.Generic;

namespace Zentarix.Common
{
    /// <summary>
    /// Thread-safe cache. When a new entry takes it past maxSize entries, the least recently used
    /// ones are dropped until trimSize remain. ContainsKey counts as a use, so an entry just found
    /// is still there for the indexer that follows.
    /// </summary>
    internal class SimpleCache<K, V>
    {
        private readonly int trimSize;
        private readonly int maxSize;
        private readonly Dictionary<K, LinkedListNode<KeyValuePair<K, V>>> entries
            = new Dictionary<K, LinkedListNode<KeyValuePair<K, V>>>();
        // Most recently used first.
        private readonly LinkedList<KeyValuePair<K, V>> usage = new LinkedList<KeyValuePair<K, V>>();

        public SimpleCache(int trimSize, int maxSize)
        {
            this.trimSize = trimSize;
            this.maxSize = maxSize;
        }

        public bool ContainsKey(K key)
        {
            lock (entries)
            {
                LinkedListNode<KeyValuePair<K, V>> node;
                if (!entries.TryGetValue(key, out node))
                    return false;
                Use(node);
                return true;
            }
        }

        /// <summary>
        /// Gets (KeyNotFoundException when missing) or sets the entry of a key
        /// </summary>
        public V this[K key]
        {
            get
            {
                lock (entries)
                {
                    LinkedListNode<KeyValuePair<K, V>> node = entries[key];
                    Use(node);
                    return node.Value.Value;
                }
            }
            set
            {
                lock (entries)
                {
                    LinkedListNode<KeyValuePair<K, V>> node;
                    if (entries.TryGetValue(key, out node))
                        usage.Remove(node);
                    entries[key] = usage.AddFirst(new KeyValuePair<K, V>(key, value));
                    if (entries.Count > maxSize)
                    {
                        while (entries.Count > trimSize)
                        {
                            entries.Remove(usage.Last.Value.Key);
                            usage.RemoveLast();
                        }
                    }
                }
            }
        }

        private void Use(LinkedListNode<KeyValuePair<K, V>> node)
        {
            usage.Remove(node);
            usage.AddFirst(node);
        }
    }
}
