/*
 * Stores records of four ints in one flat List<int>, Map: object position, serialization position,
 * offset and referenced object position. Record i starts at Map index i * 4, and ObjectMapItem
 * instances are views that read and write those four slots in place.
 */
using System;
using System.Collections.Generic;
namespace Zentarix.LogicalTable
{
    internal class ObjectMap
    {
        internal List<int> Map;
        public ObjectMapItem NewItem()
        {
            // Appends four zeros from map4, which is never written to, and returns a view on the
            // record just added.
            Map.AddRange(map4);
            return new ObjectMapItem(this, Map.Count - 4);
        }
        public void AddItem(int objectPosition, int serializationPosition, int serializationOffset, int referencedObjectPosition)
        {
            ObjectMapItem newItem = this.NewItem();
            newItem.Object = objectPosition;
            newItem.Where = serializationPosition;
            newItem.Offset = serializationOffset;
            newItem.WhichObject = referencedObjectPosition;
        }
        #region Array declared
        private int[] map4 = new int[4];
        #endregion
        public ObjectMap()
        {
            Map = new List<int>();
        }
        /// <summary>
        /// Count drops any trailing ints short of a full record, e.g. 10 ints give 2.
        /// </summary>
        public ObjectMap(int[] map)
        {
            Map = new List<int>(map);
        }
        public ObjectMapItem this[int i]
        {
            get 
            {
                return new ObjectMapItem(this, i << 2);
            }
        }
        public int Count
        {
            get 
            {
                return Map.Count >> 2;
            }
        }

        /// <summary>
        /// Later records shift down by four slots, so existing item views past idx then see the
        /// next record.
        /// </summary>
        public void RemoveAt(int idx)
        {
            idx = 4 * idx;
            Map.RemoveRange(idx, 4);
        }

    }
}
