/*
 * Walks arrays stored as records of a logical table, going down through levels of child uids to
 * leaf records, then yields the elements of each leaf in turn. Both classes work the same way. A
 * start uid arms a lazy depth-first iterator over leaf buffers. MoveNext reads every element of
 * the current leaf before it pulls the next leaf, and it passes over empty leaves. Length drains
 * the remaining leaves so the running element count is complete. ConstantArray reads the depth
 * from the root record, fixes a type mask from the first element and returns parameter values,
 * while ArrayEnumerator takes a fixed depth and returns raw elements.
 */
using System.Collections;
using System.Collections.Generic;
using Zentarix.LogicalTable;
using Zentarix.Common;
using Zentarix.FileSystem;

namespace LogicalTableSearch
{
    /// <summary>
    /// Represents an in-memory array of constant values. Examples are: [1,"foo",-34,0x7F22] and {"verbose":"kind: redundant pointer - must be available to do a forward roll",lang:167}
    /// </summary>
    internal class ConstantArray : EnumerableParameter
    {
        #region Members

        /// <summary>
        /// Nesting levels read from the root record on the first walk, where 1 means the root
        /// itself holds the elements. It stays 0 until a walk reaches the root, so Reset before
        /// then rebuilds the walk from the record.
        /// </summary>
        int arrayDepth;

        /// <summary>
        /// Element enumerator of the leaf being read; currentArrayContent is that leaf's raw buffer
        /// and arraysIenumerator yields leaf buffers in depth-first order.
        /// </summary>
        IEnumerator currentArrayEnumerator;
        byte[] currentArrayContent;
        IEnumerator<byte[]> arraysIenumerator;
        /// <summary>
        /// Starts at -1 and is set from the first element read, then kept for the life of the
        /// instance, because neither StartIteration nor Reset clears it.
        /// </summary>
        long typeMask = -1;
        /// <summary>
        /// Indicates if the array is represented as an array of array UIDs pointing to a child level in the array
        /// </summary>
        internal bool isComplex;
        /// <summary>
        /// Set when the leaves run out so Current returns the null value; StartIteration and Reset
        /// clear it.
        /// </summary>
        bool noMoreValues;
        Zentarix.LogicalTable.LogicalTable ldt;
        Zentarix.BPlusTree.SingleKeyTree<long> ldtPk;
        /// <summary>
        /// Element count summed over the leaves yielded so far; it is the full array length only
        /// once the walk has been drained.
        /// </summary>
        int length;
        #endregion

        #region Methods
        internal ConstantArray(string name)
            : base(name)
        {
            // A constant array keeps no per-record array buffers or info chain indexes; its
            // elements are read from the table given to SetDatabase.
            isConstant = true;
            arrays = null;
            infoChainIndexes = null;
            ParamType = ParamTypeEnum.ConstantArray;
            FieldInfo = new FieldMetatable();
        }

        internal ConstantArray(RpnParameter param)
            : base(param)
        {
            isConstant = true;
            arrays = null;
            infoChainIndexes = null;
            ParamType = ParamTypeEnum.ConstantArray;
            FieldInfo = new FieldMetatable();
        }

        /// <summary>
        /// Must run before StartIteration, because GetArrayElements reads records through this
        /// table and its primary key tree.
        /// </summary>
        internal override void SetDatabase(Database curDb)
        {
            this.curDb = curDb;
            ldt = curDb.ldt;
            ldtPk = curDb.ldt.pk;
        }

        internal override void StartIteration(long startUid)
        {
            this.startUid = startUid;
            noMoreValues = false;
            currentArrayEnumerator = null;
            // Nothing is read until the first MoveNext. Depth -1 makes the walk take the depth
            // from the root record.
            arraysIenumerator = GetArrayElements(-1, startUid).GetEnumerator();
        }

        IEnumerable<byte[]> GetArrayElements(int depth, long startUid)
        {
            // Only the root call clears the count, so the recursive calls on child uids add to it.
            if (this.startUid == startUid)
                length = 0;
            
            // The primary key tree maps the array uid to the record id used by the physical table.
            long uid = ldtPk[startUid];
            ldt.pTable.Get(uid, out byte[] content, out byte[][] data);
            if (depth <= 0)
            {
                // The depth is an int stored after two 4-byte fields of the root's first data
                // buffer, so it is read at offset 8. A stored 0 is treated as a flat array.
                int ptr = 4/**MLENGTH*/ + 4/**PLENGTH*/;
                int recordDepth = Utils.CastToInt(data[0], ptr);
                depth = recordDepth == 0 ? 1 : recordDepth;
                arrayDepth = depth;
            }
            if (depth == 1)
            {
                isComplex = ArrayParser.IsComplexArray(content);

                ArrayParser.GetLDTType(content);

                // Each leaf adds its own element count, so after a full walk length is the total
                // over all leaves.
                length += ArrayParser.GetArrayLength(content);
                yield return data[0];
                yield break;
            }
            // An inner level holds child uids. Zero entries are empty slots and are skipped, and
            // each child is walked one level shallower. For example, depth 2 with uids [7,0,9]
            // yields the leaf of 7, then the leaf of 9.
            long[] uids = ArrayParser.ExtractUidsFromComplexArray(data[0]);
            for (int i = 0; i < uids.Length; i++)
            {
                long curUid = uids[i];
                if (curUid == 0)
                    continue;
                using (IEnumerator<byte[]> recIenum = GetArrayElements(depth - 1, curUid).GetEnumerator())
                    while (recIenum.MoveNext())
                    {
                        yield return recIenum.Current;
                    }

            }

        }

        #endregion

        internal override RpnValueItem Current
        {
            get
            {
                // Before the first MoveNext there is no leaf enumerator and the fixed value
                // Obj2Value(0, 3) is returned; a null element maps to numValue.
                if (noMoreValues)
                    return RpnObjectValue.nullVal;
                if (currentArrayEnumerator == null)
                    return Obj2Value(0, 3);
                if (currentArrayEnumerator.Current == null)
                    return this.numValue;
                return Obj2Value(currentArrayEnumerator.Current, typeMask);
            }
        }

        /// <summary>
        /// Moves first within the current leaf. When that leaf runs out it pulls the next leaf; an
        /// empty leaf is passed over for the leaves after it.
        /// </summary>
        public override bool MoveNext()
        {
            // A start uid of 0 means there is no array, so the enumeration is empty.
            if (startUid == 0)
                return false;
            // A new leaf is pulled only when there is none yet or the current one is used up.
            if (currentArrayEnumerator == null || !currentArrayEnumerator.MoveNext())
            {
                if (arraysIenumerator.MoveNext())
                {
                    currentArrayContent = arraysIenumerator.Current;
                    currentArrayEnumerator =
                        Utils.ArrayElementsEnumeration(currentArrayContent).GetEnumerator();
                    if (currentArrayEnumerator.MoveNext())
                    {
                        // now try to get the array content type
                        if (typeMask == -1)
                        {
                            // For a complex leaf the type comes from the first element. When that
                            // element's top 24 bits equal the table's uid mask, the mask becomes 2
                            // | 3 << 2, which is 14, so the elements are typed as uids. For a flat
                            // leaf it is the long at offset 0 of the buffer, shifted right by 32
                            // bits.
                            if (isComplex)
                            {
                                typeMask = (long)currentArrayEnumerator.Current;
                                //arrays of uid will have the type set to UID rather than NUMBER
                                if ((typeMask & unchecked((long)0xFFFFFF0000000000)) == ldt.UidMask)
                                    typeMask = 2 | 3 << 2;
                            }
                            else
                                typeMask = Utils.CastToLong(currentArrayContent, 0) >> 32;
                        }
                        return true;
                    }
                    else
                        return MoveNext();
                }
                else
                {
                    // From here Current returns the null value until StartIteration or Reset.
                    noMoreValues = true;
                    return false;
                }
            }
            return true;
        }



        /// <summary>
        /// Counts the lenhth of the reference array (common to all records)
        /// </summary>
        /// <returns>The length of the array</returns>
        public override int GetLength()
        {
            // Length drains the walk and clears the leaf enumerator, so Reset is needed afterwards
            // to read the array again from its start.
            int ret = Length;
            Reset();
            return ret;
        }

        public int Length
        {
            get
            {
                // Draining visits every remaining leaf, and each visit adds its element count to
                // length.
                while (arraysIenumerator.MoveNext())
                    ;
                currentArrayEnumerator = null;
                return length;
            }
        }

        /// <summary>
        /// Rebuilding the walk from the root also sets length back to 0 before it is counted again.
        /// </summary>
        public override void Reset()
        {
            noMoreValues = false;
            // For a flat array only the single leaf is replayed once a MoveNext has read it into
            // currentArrayContent; before that the walk is built again, as for nested arrays.
            if (arrayDepth == 1 && currentArrayContent != null)
                currentArrayEnumerator =
                            Utils.ArrayElementsEnumeration(currentArrayContent).GetEnumerator();
            else
                arraysIenumerator =
                    GetArrayElements(arrayDepth, startUid).GetEnumerator();
        }


    }

    /// <summary>
    /// Walks the same record layout as ConstantArray, but over a table given at construction with a
    /// depth fixed by the caller, and returns raw element objects rather than parameter values.
    /// </summary>
    internal class ArrayEnumerator : IEnumerator
    {
        private LoosePhysicalTable arrayTable;
        private Zentarix.BPlusTree.SingleKeyTree<long> arraysPk;

        long rootUid;
        int arrayDepth;

        IEnumerator currentArrayEnumerator;
        byte[] currentArrayContent;
        IEnumerator<byte[]> arraysIenumerator;
        internal bool Inited = false;
        int length;

        bool noMoreValues;

        internal ArrayEnumerator(Zentarix.LogicalTable.LogicalTable lpd, int arrayDepth)
        {
            // The cast throws InvalidCastException when the table's physical storage is not a
            // LoosePhysicalTable.
            this.arrayTable = (LoosePhysicalTable)lpd.pTable;
            this.arraysPk = lpd.pk;
            this.arrayDepth = arrayDepth;
        }

        /// <summary>
        /// Must be called before MoveNext. It arms a lazy walk from the given root and clears the
        /// end flag.
        /// </summary>
        internal void SetStartUid(long uid)
        {
            Inited = true;
            rootUid = uid;
            noMoreValues = false;
            currentArrayEnumerator = null;
            arraysIenumerator = GetArrayElements(arrayDepth, uid).GetEnumerator();

        }

        IEnumerable<byte[]> GetArrayElements(int depth, long startUid)
        {
            // Only the root call clears the count; child calls add to it.
            if (this.rootUid == startUid)
                length = 0;

            long uid = arraysPk[startUid];
            arrayTable.Get(uid, out byte[] content, out byte[][] data);
            // With a fixed depth, a leaf is reached after arrayDepth - 1 descents, and each leaf
            // adds its element count to length.
            if (depth == 1)
            {

                length += ArrayParser.GetArrayLength(data[0]);
                yield return data[0];
                yield break;
            }
            long[] uids = ArrayParser.ExtractUidsFromComplexArray(data[0]);
            for (int i = 0; i < uids.Length; i++)
            {
                long curUid = uids[i];
                if (curUid == 0)
                    continue;
                using (IEnumerator<byte[]> recIenum = GetArrayElements(depth - 1, curUid).GetEnumerator())
                    while (recIenum.MoveNext())
                    {
                        yield return recIenum.Current;
                    }

            }

        }

        public object Current
        {
            get
            {
                // Once the leaves are exhausted, Current gives null rather than the last element.
                if (noMoreValues)
                    return null;
                return currentArrayEnumerator.Current;
            }
        }

        public bool MoveNext()
        {
            if (rootUid == 0)
                return false;
            if (currentArrayEnumerator == null || !currentArrayEnumerator.MoveNext())
            {
                if (arraysIenumerator.MoveNext())
                {
                    currentArrayContent = arraysIenumerator.Current;
                    currentArrayEnumerator =
                    Utils.ArrayElementsEnumeration(currentArrayContent).GetEnumerator();
                    // An empty leaf is passed over, so the leaves after it are still read.
                    return currentArrayEnumerator.MoveNext() || MoveNext();
                }
                else
                {
                    noMoreValues = true;
                    return false;
                }
            }
            return true;
        }

        public int Length
        {
            get
            {
                // Draining visits every remaining leaf so length holds the full count.
                while (arraysIenumerator.MoveNext())
                    ;
                currentArrayEnumerator = null;
                return length;
            }
        }

        public void Reset()
        {
            noMoreValues = false;
            // A flat array replays the last leaf buffer read, while deeper arrays rebuild the walk
            // from the root.
            if (arrayDepth == 1)
                currentArrayEnumerator =
                            Utils.ArrayElementsEnumeration(currentArrayContent).GetEnumerator();
            else
                arraysIenumerator =
                    GetArrayElements(arrayDepth, rootUid).GetEnumerator();
        }
    }
}
