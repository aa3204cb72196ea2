/*
 * Gives named access to one four-int record inside an ObjectMap's Map list without copying:
 * Object, Where, Offset and WhichObject are the slots 0 to 3 after parentOffset. The item holds
 * only the parent and a starting index, so writes go straight to the parent list.
 */
using System;
namespace Zentarix.LogicalTable
{
    internal class ObjectMapItem
    {
        private ObjectMap parent;
        private int parentOffset;
        internal ObjectMapItem(ObjectMap parent, int parentOffset)
        {
            this.parent = parent;
            // parentOffset is an index into Map, a multiple of four when made by ObjectMap, not a
            // record number.
            this.parentOffset = parentOffset;
        }
        public int Object
        {
            get
            {
                return parent.Map[parentOffset];
            }
            set
            {
                parent.Map[parentOffset] = value;
            }
        }
        public int Where
        {
            get
            {
                return parent.Map[parentOffset + 1];
            }
            set
            {
                parent.Map[parentOffset + 1] = value;
            }
        }
        public int Offset
        {
            get
            {
                return parent.Map[parentOffset + 2];
            }
            set
            {
                parent.Map[parentOffset + 2] = value;
            }
        }
        public int WhichObject
        {
            get
            {
                return parent.Map[parentOffset + 3];
            }
            set
            {
                parent.Map[parentOffset + 3] = value;
            }
        }
    }
}
