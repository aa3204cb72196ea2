using System.Collections.Generic;

namespace Zentarix.Common
{
    /// <summary>
    /// Dictionary shared by the client sessions: the members below take a lock. Keys and Values
    /// are copies taken under the lock, so they can be enumerated while the dictionary changes.
    /// Clear, and a caller that casts it to Dictionary&lt;K, V&gt;, go without the lock.
    /// </summary>
    internal class SyncLockDictionary<K, V> : Dictionary<K, V>
    {
        private readonly object sync = new object();

        public SyncLockDictionary()
            : base()
        {
        }

        public SyncLockDictionary(int capacity)
            : base(capacity)
        {
        }

        public new V this[K key]
        {
            get { lock (sync) return base[key]; }
            set { lock (sync) base[key] = value; }
        }

        public new int Count
        {
            get { lock (sync) return base.Count; }
        }

        public new KeyCollection Keys
        {
            get { lock (sync) return new Dictionary<K, V>(this, Comparer).Keys; }
        }

        public new ValueCollection Values
        {
            get { lock (sync) return new Dictionary<K, V>(this, Comparer).Values; }
        }

        public new void Add(K key, V value)
        {
            lock (sync)
                base.Add(key, value);
        }

        public new bool Remove(K key)
        {
            lock (sync)
                return base.Remove(key);
        }

        public new bool ContainsKey(K key)
        {
            lock (sync)
                return base.ContainsKey(key);
        }

        public new bool TryGetValue(K key, out V value)
        {
            lock (sync)
                return base.TryGetValue(key, out value);
        }
    }
}
