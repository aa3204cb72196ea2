/*
 * Maps live objects to long ids and ids back to objects without keeping the objects alive. Objects
 * are hashed into a fixed array of buckets, each an ObjList of weak ObjPackets that are searched
 * by reference identity, while a ReverseWeakStorage keyed by id gives the reverse lookup. Add
 * fills both sides, the object indexer reads the buckets, and the long indexer reads the id map.
 * Dead weak references are pruned lazily during searches and lookups.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Zentarix.LogicalTable
{
    /// <summary>
    /// Represents an easy-to-use weak reference storage mechanism
    /// </summary>
    /// <remarks>
    /// This structure should be able to store upto 2 billions object.
    /// </remarks>
    internal class ObjectWeakStorage
    {
        /// <summary>
        /// Internal class to represent a list of strong references
        /// </summary>
        internal class ObjList : List<ObjPacket>
        {
            /// <summary>
            /// Indexes of slots nulled by RemoveAt. Add reuses them first-in, first-out, so the
            /// list does not grow while holes exist and the index of a live entry never shifts.
            /// </summary>
            LinkedList<int> pEmptySlots;
            #region Constructor
            public ObjList() : base(NODE_SIZE)
            {
                pEmptySlots = new LinkedList<int>();
            }
            #endregion

            #region RemoveAt
            /// <summary>
            /// Nulls the slot instead of shifting, so positions returned by FindItem stay valid. A
            /// position of -1 (not found) and slots that are already empty are ignored, so a slot
            /// is never queued twice.
            /// </summary>
            public new void RemoveAt(int pos)
            {
                if (pos > -1)
                    if (this[pos] != null)
                    {
                        this[pos] = null;
                        pEmptySlots.AddLast(pos);
                    }
            }
            #endregion

            #region Add
            /// <summary>
            /// Example: after RemoveAt(2) and then RemoveAt(0), the next two adds fill slot 2 and
            /// then slot 0 before anything is appended.
            /// </summary>
            public new void Add(ObjPacket obj)
            {

                if (pEmptySlots.First == null)
                {
                    base.Add(obj);
                    return;
                }

                this[pEmptySlots.First.Value] = obj;
                pEmptySlots.RemoveFirst();

            }
            #endregion

        }

        ObjList[] buckets;
        ReverseWeakStorage uidMapping;

        #region Constructor
        /// <summary>
        /// Creates an instance of Weak Storage
        /// </summary>
        public ObjectWeakStorage()
            : this(MemoryStrategy.WebOrientedStrategy)
        {
        }


        /// <summary>
        /// Creates an instance of WeakStorage
        /// </summary>
        /// <param name="strategy">The memory usage strategy to use</param>
        public ObjectWeakStorage(MemoryStrategy strategy)
        {
            // The desktop strategy gets 65536 buckets and any other strategy 8192. Mask is the
            // bucket count minus one, so hash & Mask is always a valid non-negative index; for
            // example, 70000 & 8191 = 4464.
            Mask = MemoryStrategy.DesktopOrientedStrategy == strategy ? 65535 : 8191;
            buckets = new ObjList[Mask + 1];
            uidMapping = new ReverseWeakStorage();
        }
        #endregion

        #region GetObjectHashCode

        /// <summary>
        /// Null hashes to 0. If an object's GetHashCode throws, the hash of its type's
        /// assembly-qualified name is used instead.
        /// </summary>
        internal int GetObjectHashCode(object obj)
        {
            if (obj == null)
            {
                return 0;
            }
            else
            {
                try
                {
                    return obj.GetHashCode();
                }
                catch
                {
                    //Hash code based on the type name
                    return obj.GetType().AssemblyQualifiedName.GetHashCode();
                }
            }
        }
        #endregion

        #region Add

        /// <summary>
        /// A bucket list is created on first use. An object already present by reference is not
        /// added again and keeps its existing id; otherwise both the bucket and the id map get a
        /// weak entry.
        /// </summary>
        public void Add(object obj, long id)
        {
            ObjList pCurList;
            int hash = 0;
            if (buckets[(hash = (GetObjectHashCode(obj)) & Mask)] == null)
            {
                buckets[hash] = pCurList = new ObjList();
                pCurList.Add(new ObjPacket(obj, id));
                uidMapping[id] = new WeakReference(obj);
            }
            else
            {
                pCurList = buckets[hash];
                if (!Contains(pCurList, obj))
                {
                    pCurList.Add(new ObjPacket(obj, id));
                    uidMapping[id] = new WeakReference(obj);
                }
            }
        }

        #endregion

        #region Contains
        internal static bool Contains(ObjList objList, object obj)
        {
            return FindItem(objList, obj) >= 0 ? true : false;
        }
        #endregion

        #region Remove
        /// <summary>
        /// FindItem returns -1 when the object is absent, which ObjList.RemoveAt ignores. Only the
        /// bucket entry is removed; the id map is left as it is.
        /// </summary>
        public void Remove(object obj)
        {
            int hash = 0;
            if (buckets[(hash = GetObjectHashCode(obj) & Mask)] != null)
            {
                buckets[hash].RemoveAt(FindItem(buckets[hash], obj));
            }
        }
        #endregion

        #region RemoveViaUID

        /// <summary>
        /// A collected target cannot be found in its bucket, so its packet is left for FindItem to
        /// prune later. The id mapping is dropped in either case.
        /// </summary>
        public void RemoveViaUid(long uid)
        {
            WeakReference pWr = null;
            if (uidMapping.TryGetValue(uid, out pWr))
            {
                if (pWr.IsAlive)
                {
                    Remove(pWr.Target);
                }
                uidMapping.Remove(uid);
            }
        }
        #endregion

        #region FindItem
        /// <summary>
        /// Compares by reference rather than Equals, so distinct but equal objects get separate
        /// entries. Packets whose target has been collected are nulled during the scan; because
        /// RemoveAt does not shift, the loop index and count stay valid.
        /// </summary>
        private static int FindItem(ObjList objList, object obj)
        {
            ObjPacket pair;
            int nCount = objList.Count;
            object target = null;
            for (int i = 0; i < nCount; i++)
            {
                pair = objList[i];
                if (pair != null)
                {
                    if ((target = pair.reference.Target) != null)
                    {
                        if (target == obj)
                            return i;
                    }
                    else
                    {
                        //Reference is lost
                        objList.RemoveAt(i);
                    }
                }
            }
            return - 1;
        }
        #endregion

        #region Object Resolver routines

        //Resolve the object to its uid
        public long this[object obj]
        {
            // Returns -1 for null or for objects not tracked in any bucket.
            get
            {
                if (obj != null)
                {
                    ObjList objList = null;
                    int pos = -1;
                    if ((objList = buckets[(pos = (GetObjectHashCode(obj)) & Mask)]) != null)
                    {
                        if ((pos = FindItem(objList, obj)) > -1)
                        {
                            return objList[pos].ID;
                        }
                    }
                }
                return -1;
            }
        }

        //Resolve uid to object
        public object this[long objid]
        {
            // An id whose target has been collected has its entry removed and reads as null, the
            // same as an unknown id.
            get
            {
                WeakReference pWr=null;
                
                if (uidMapping.TryGetValue(objid,out pWr))
                {
                    if (pWr.IsAlive)
                        return pWr.Target;
                    uidMapping.Remove(objid);
                }
                return null;
            }
            // Assigning null drops the mapping, and any other value replaces it with a new weak
            // reference. The buckets are not updated.
            internal set
            {
                if (value == null)
                {
                    if (uidMapping.ContainsKey(objid))
                        uidMapping.Remove(objid);
                    return;
                }
                uidMapping[objid] = new WeakReference(value);
            }
        }
        #endregion
        
        #region Internal Variables
        /// <summary>
        /// Each storage keeps the mask of its own bucket count.
        /// </summary>
        int Mask = 0xFFFF;
        /// <summary>
        /// Initial capacity of each new bucket list.
        /// </summary>
        static int NODE_SIZE = 4;
        #endregion
        
        #region ObjPacket
        /// <summary>
        /// One bucket entry: a weak reference to the object plus the id it was added with.
        /// </summary>
        internal class ObjPacket
        {
            public System.WeakReference reference;
            public long ID;

            #region Constructor
            public ObjPacket(object obj, long ID)
            {
                reference = new System.WeakReference(obj);
                this.ID = ID;
            }
            #endregion

        }
        #endregion
    }
}
