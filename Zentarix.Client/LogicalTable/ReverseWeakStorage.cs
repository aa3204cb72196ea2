/*
 * Dictionary from id to weak reference that periodically purges entries whose targets have been
 * collected. The hiding Remove and indexer count their calls and trigger the purge. Inherited
 * members such as TryGetValue and ContainsKey are not counted.
 */
using System;
using System.Collections.Generic;

namespace Zentarix.LogicalTable
{
    /// <summary>
    /// Reverse weak storage
    /// </summary>
    internal class ReverseWeakStorage : Dictionary<long, WeakReference>
    {
        private const int maxThreshold = 65535;
        private int threshold = 0;

        #region Remove
        public new void Remove(long key)
        {
            this.CleanUp();
            base.Remove(key);
        }
        #endregion

        #region Indexer
        public new WeakReference this[long key]
        {
            get
            {
                this.CleanUp();
                return base[key];
            }
            set
            {
                this.CleanUp();
                base[key] = value;
            }
        }
        #endregion

        #region CleanUp
        /// <summary>
        /// Every 65535th counted call sweeps the whole map and resets the counter. The loop
        /// iterates over a copy because removing from the dictionary while enumerating it would
        /// throw.
        /// </summary>
        private void CleanUp()
        {
            //This an optimization feature to ensure that memory is released
            if ((++threshold) < maxThreshold)
                return;

            threshold = 0;

            foreach (var pair in new Dictionary<long, WeakReference>(this))
                if (!pair.Value.IsAlive)
                    base.Remove(pair.Key);

        }
        #endregion

    }
}
