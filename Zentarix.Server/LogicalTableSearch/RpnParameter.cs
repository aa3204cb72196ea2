/*
 * Supplies the operand items of an RPN expression that read field values. RpnParameter names a
 * field and carries its resolved metadata. EnumerableParameter turns a field path that passes
 * through array fields into a sequence of values for one starting row, and ConstantExternalArray
 * yields the elements of an in-memory array instead. The expected order is SetDatabase once,
 * StartIteration for each row uid, then MoveNext and Current (or GetLength) until MoveNext returns
 * false, with Reset to start the same row again. Values come back in pooled value objects owned by
 * each instance, so each call reuses and overwrites them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zentarix.LogicalTable;
using Zentarix.Common;
using Zentarix.LogicalTable.SQLJoin;
using Zentarix.Client;

namespace LogicalTableSearch
{
    /// <summary>
    /// Represents parameter (i.e. field name), put in RPN expression
    /// </summary>
    internal class RpnParameter : RpnItem
    {
        internal SingleTable baseTable;
        /// <summary>
        /// Field metadata for each link of the path. For the final link EnumerableParameter reads
        /// FieldInfo instead of the last entry.
        /// </summary>
        internal List<FieldMetatable> infoChain;
        /// <summary>
        /// Metadata keyed by table Mask. MoveNext swaps FieldInfo for the lastFieldByType entry
        /// when a row's table mask differs from that of FieldInfo's parent.
        /// </summary>
        internal Dictionary<long, FieldMetatable> firstFieldByType, lastFieldByType;
        internal FieldMetatable FieldInfo;
        /// <summary>
        /// How array values are matched, for example All or Any; EnumerableParameter treats
        /// NoneArray as Default.
        /// </summary>
        internal ArraySearcher ArraySearcherMethod;

        /// <summary>
        /// The string that represents the field name
        /// </summary>
        public string Name;

        /// <summary>
        /// Contains type of parameter
        /// </summary>
        internal ParamTypeEnum ParamType;

        /// <summary>
        /// Initializes the parameter as a field parameter
        /// </summary>
        public RpnParameter()
        {
            // A new parameter is a plain field until a subclass changes ParamType.
            ItemType = RpnItemTypes.Parameter;
            ParamType = ParamTypeEnum.Field;
        }

        public RpnParameter(string name):this()
        {
            Name = name;
        }

        public override string ToString()
        {
            // Shows the FieldOrder of the resolved field, or 0 while FieldInfo is unset.
            return string.Format("{0} CN:{1}", Name, FieldInfo == null ? 0 : FieldInfo.FieldOrder);
        }

        public override RpnItem Clone()
        {
            // The shared AlmostOrder instance is returned as it is, so every clone of it is the
            // same object. Other clones keep only Name and ArraySearcherMethod and lose their
            // resolved metadata.
            if (this == almostOrder)
                return this;
            return new RpnParameter(this.Name) { ArraySearcherMethod= this.ArraySearcherMethod };
        }

        private static RpnParameter almostOrder;
        /// <summary>
        /// Single instance describing a Long pseudo-field at FieldOrder 1. It is created on first
        /// read and reused afterwards.
        /// </summary>
        internal static RpnParameter AlmostOrder
        {
            get
            {
                if (almostOrder == null)
                {
                    almostOrder = new RpnParameter("$ALMOST WEIGHT");
                    almostOrder.FieldInfo = new FieldMetatable();
                    almostOrder.FieldInfo.FieldName = "$ALMOST WEIGHT";
                    almostOrder.FieldInfo.FieldOrder = 1;
                    almostOrder.FieldInfo.FieldType =(long) DBTypes.Long;                    
                }
                return almostOrder;
            }
        }


    }

    /// <summary>
    /// Enumerates the values reached from one row by following infoChain, stepping through every
    /// array along the way. arrays holds one ArrayEnumerator per array link, outermost first, and
    /// infoChainIndexes gives the chain position of each, so arrays[k] belongs to link
    /// infoChainIndexes[k].
    /// </summary>
    class EnumerableParameter : RpnParameter
    {
        protected Database curDb;
        protected List<ArrayEnumerator> arrays;
        protected List<int> infoChainIndexes;
        protected long startUid;
        internal bool isConstant = false;
        internal bool alreadyCalculated = false;        
        private bool inited = false;

        /// <summary>
        /// Pooled results reused by Obj2Value and Current. Each call overwrites the same object, so
        /// a caller must use a value before asking for the next one.
        /// </summary>
        protected RpnBoolValue blValue = new RpnBoolValue(true);
        protected RpnNumericValue numValue = new RpnNumericValue(DBTypes.Long);
        protected RpnStringValue strValue = new RpnStringValue(String.Empty);
        protected RpnObjectValue objValue = new RpnObjectValue(0L);
        protected RpnDateTimeValue dtValue = new RpnDateTimeValue(DateTime.MinValue);
        
        /// <summary>
        /// Init object
        /// </summary>
        internal EnumerableParameter()
        {
            InitValues();
            ParamType = ParamTypeEnum.Array;
        }
        internal EnumerableParameter(string name):base(name)
        {
            InitValues();
            ParamType = ParamTypeEnum.Array;
        }

        /// <summary>
        /// Init object by it's descriptive class
        /// </summary>
        internal EnumerableParameter(RpnParameter param)
        {
            this.infoChain = param.infoChain;
            // An unset searcher method (NoneArray) falls back to ArraySearcher.Default.
            this.ArraySearcherMethod = (param.ArraySearcherMethod == ArraySearcher.NoneArray) ? ArraySearcher.Default : param.ArraySearcherMethod;
            this.baseTable = param.baseTable;
            this.FieldInfo = param.FieldInfo;
            this.firstFieldByType = param.firstFieldByType;
            this.lastFieldByType = param.lastFieldByType;
            this.Name = param.Name;
            this.ParamType = ParamTypeEnum.Array;
            this.InitValues();
        }

        /// <summary>
        /// The body runs only once per instance; later calls, even with another Database, change
        /// nothing.
        /// </summary>
        internal virtual void SetDatabase(Database curDb)
        {
            if (!inited)
            {
                this.noMoreElements = false;
                inited = true;
                this.curDb = curDb;
                // Without a path, a single enumerator reads the field's own array from curDb.ldt,
                // starting from the uid given to StartIteration.
                if (infoChain == null)
                {
                    infoChainIndexes = null; // not used for conatainer with arrays
                    arrays = new List<ArrayEnumerator>();
                    arrays.Add(new ArrayEnumerator(curDb.ldt, FieldInfo.IsArray));
                }
                else
                {
                    infoChainIndexes = new List<int>();
                    // Array links before the last get an enumerator and a recorded chain position;
                    // the last link is checked through FieldInfo. Example: a three-link path whose
                    // links 0 and 2 are arrays gives infoChainIndexes [0, 2].
                    for (int i = 0; i < infoChain.Count - 1; i++)
                    {
                        if (infoChain[i].IsArray > 0)
                        {
                            arrays.Add(new ArrayEnumerator(curDb.ldt, infoChain[i].IsArray));
                            infoChainIndexes.Add(i);
                        }
                    }
                    if (FieldInfo.IsArray > 0)
                    {
                        arrays.Add(new ArrayEnumerator(curDb.ldt, FieldInfo.IsArray));
                        infoChainIndexes.Add(infoChain.Count - 1);
                    }
                }
            }
        }

        /// <summary>
        /// Prepares for a new row; a uid of 0 means there is no row, so the value starts as null.
        /// </summary>
        internal virtual void StartIteration(long startUid)
        {
            this.noMoreElements = false;
            this.alreadyCalculated = false;
            this.startUid = startUid;
            if (startUid == 0)
            {
                this.CurrentIsNull = true;
            }
            else
            {
                this.CurrentIsNull = false;                
            }
            current = numValue;
            // Enumerators are only marked unstarted here; MoveNext restarts each one from the uid
            // it reaches.
            foreach (var enumerator in arrays)
            {
                enumerator.Inited = false;
            }
            // For All and Any the first element is fetched at once, so Current already holds it. A
            // row with no element leaves the parameter null.
            if (this.ArraySearcherMethod == ArraySearcher.All || this.ArraySearcherMethod == ArraySearcher.Any)
            {
                if (!MoveNext())
                {
                    this.CurrentIsNull = true;
                }
            }
        }

        /// <summary>
        /// It is true if current value is NULL but there is element in LDT. In case of no element in h-table CurrentIsNull= true
        /// </summary>
        private bool CurrentIsEmpty
        {
            get
            {
                return currentIsEmpty;
            }
            set
            {
                if (value == true)
                {
                    this.CurrentIsNull = true;
                }
                else
                {
                    this.CurrentIsNull = false;
                }
                currentIsEmpty = value;
            }
        }    

        internal bool IsNullPath { get; set; }

        /// <summary>
        /// Null takes precedence over empty. With neither set, this returns the last value stored
        /// by MoveNext or NextElement, which is numValue right after StartIteration.
        /// </summary>
        internal virtual RpnValueItem Current
        {
            get 
	        {
                if (CurrentIsNull)
                {
                    return RpnObjectValue.nullVal;
                }
                else
                {
                    if (CurrentIsEmpty)
                    {
                        return numValue;
                    }                    
                }
                return current;
	        }
        }

        internal bool CurrentIsNull = false;
        private bool currentIsEmpty;
        
        private RpnValueItem current;
        private bool noMoreElements = false;
        /// <summary>
        /// Yields the next value of the path for the current row, or false at the end. Once false
        /// is returned, later calls stay false until Reset or StartIteration.
        /// </summary>
        public virtual bool MoveNext()
        {
            this.IsNullPath = false;
            if (noMoreElements)
            {
                return false;
            }
            // Path-less case: the single enumerator is started at startUid on the first call, and
            // its elements are converted with the field's type.
            if (infoChain == null)
            {
                if (!arrays[0].Inited)
                {
                    if (startUid == 0)
                    {
                        this.CurrentIsNull = true;
                        noMoreElements = true;
                        return false;
                    }
                    arrays[0].SetStartUid(startUid);
                }
                if (arrays[0].MoveNext())
                {
                    current = Obj2Value(arrays[0].Current, this.FieldInfo.FieldType);
                    return true;
                }
                noMoreElements = true;
                return false;
            }
            int chainLastIdx = infoChain.Count - 1;
            long nextUid = startUid;
            long rowId;
            RawField column;
            Zentarix.LogicalTable.LogicalTable st = null;
            if (nextUid < 0)
            {
                noMoreElements = true;
                return false;                
            }
            // Link 0 is handled before the loop, so the walk continues at link 1 unless
            // NextElement moves startIdx.
            int startIdx = 1;
            if (!arrays[0].Inited)
            {
                do
                {
                    // Elements of the first link that are null references (uid 0) are passed over;
                    // a negative result means nothing is left to read.
                    nextUid = NextRow(chainLastIdx, nextUid, 0, infoChain[0]);
                } while (nextUid == 0);
                if (nextUid < 0)
                {
                    noMoreElements = true;
                    return false;
                }
            }
            else
            {
                //go to next array elements
                while (true)
                {
                    // Advances the innermost enumerator that still has elements. 0 means it
                    // produced the final value, -1 that every enumerator is exhausted, and 1 that
                    // the walk resumes at link startIdx from nextUid.
                    int nextElementResult =
                        NextElement(arrays.Count - 1, chainLastIdx,  ref nextUid, ref startIdx);
                    if (nextElementResult == 0)
                    {
                        return true;
                    }
                    else if (nextElementResult == -1)
                    {
                        noMoreElements = true;
                        return false;
                    }
                    if (nextUid == 0)
                    {
                        continue;
                    }

                    break;
                }
            }
            
            for (int i = startIdx; i <= chainLastIdx; i++)
            {
                // FieldInfo stands in for the last link's entry, because it may have been switched
                // to another table's field below.
                FieldMetatable FieldMd = i < chainLastIdx ? infoChain[i] : FieldInfo;
                // A null reference partway along the path. For field types above Object this
                // reports a null value, which the next value read clears; otherwise the walk moves
                // on in the innermost array before the null.
                if (nextUid == 0)
                {
                    if (this.FieldInfo.FieldType > (long)DBTypes.Object)
                    {
                        this.CurrentIsNull = true;
                        return true;
                    }
                    // Finds the index into arrays of the innermost array link before link i.
                    // Without one there is nothing to advance, so the walk ends.
                    int chIndex = infoChainIndexes.FindLastIndex(x => x < i);
                    if (chIndex < 0)
                    {
                        noMoreElements = true;
                        return false;
                    }

                    int nexRes;

                    nexRes = NextElement(chIndex, chainLastIdx, ref nextUid, ref startIdx);
                    if (nexRes < 0)
                    {
                        noMoreElements = true;
                        return false;
                    }
                    if (nextUid == 0)
                    {
                        // A following null is passed over the same way, at the top of the loop.
                        i = startIdx - 1;
                        continue;
                    }
                    // 0 means the enumerator already stored the final value in current; 1 resumes
                    // the loop at startIdx, set one lower to allow for the loop's increment.
                    if (nexRes <= 0)
                    {
                        return true;
                    }
                    i = startIdx-1;
                    continue;
                }


                // Each uid must belong to some logical table; a uid that does not is reported as
                // an internal server error.
                if (!curDb.GetLTbyUid(nextUid, out st))
                {
                    throw new ZentarixException(Zentarix.LogicalTable.Text.InternalServerError);
                }
                 
                // A row reached by reference may belong to a table other than the one FieldMd came
                // from, so the same-named field of the row's own table is used.
                if (st.tableInfo != FieldMd.Parent)
                {
                    FieldMd = st.tableInfo[FieldMd.FieldName];
                }
                // st.pk turns the uid into the row id passed to GetColumn.
                rowId = st.pk[nextUid];
                if (i < chainLastIdx)
                {
                    column = st.pTable.GetColumn(FieldMd.FieldOrder, rowId);
                }
                else
                {
                    // The final field is looked up per table mask, so FieldInfo follows the row's
                    // table for this value and later ones.
                    if (st.tableInfo.Mask != this.FieldInfo.Parent.Mask)
                    {
                        this.FieldInfo = lastFieldByType[st.tableInfo.Mask];
                    }
                    column = st.pTable.GetColumn(FieldInfo.FieldOrder, rowId);
                    if (FieldInfo.IsArray > 0)
                    {
                        // An array field's column holds the uid of the array. NextRow starts the
                        // innermost enumerator there and stores its first element in current.
                        nextUid = Utils.CastToLong(column.Content, column.Offset);
                        if (NextRow(chainLastIdx, nextUid, i, FieldMd) < 0)
                        {
                            // An empty or missing array is passed over for the next element of the
                            // arrays before it.
                            if (NextElement(arrays.Count - 1, chainLastIdx, ref nextUid, ref startIdx) < 0)
                            {
                                noMoreElements = true;
                                return false;
                            }
                            i = startIdx - 1;
                            continue;
                        }
                        this.CurrentIsNull = false;
                        current = Obj2Value(arrays[arrays.Count-1].Current, this.FieldInfo.FieldType);
                        return true;
                    }
                    else
                    {
                        this.CurrentIsNull = false;
                        // A scalar final field gives one value per path, converted from the raw
                        // column. Non-null results are flagged IsArray, like the pooled values.
                        current = RpnCalculator.Binary2Rpn(column,this);
                        if (current.ItemSubType != RpnItemTypes.NullValue)
                        {
                            current.IsArray = true;                            
                        }

                        return true;
                    }
                }
                // An intermediate link's column holds the uid of the next row, or of an array
                // holding such uids; NextRow steps into that array when the link is an array.
                if (i < chainLastIdx)
                {
                    nextUid = Utils.CastToLong(column.Content, column.Offset);
                }
                nextUid = NextRow(chainLastIdx, nextUid, i, FieldMd);
                // A null reference or an empty array here is taken as a null at the next link.
                if (nextUid < 0)
                {
                    nextUid = 0;
                }
            }// for(int i=0;i<=chainLastIdx;i++)


            // Reached only when the loop does not run, that is, when startIdx is above
            // chainLastIdx.
            return false;
        }

        /// <summary>
        /// Moves an inner enumerator to next element and returns resul
        /// </summary>
        /// <param name="firstArIndex">The maximum index of inner enumerator into this.arrays list that can be used.</param>
        /// <param name="chainLastIdx">The index of the last element of the info chain</param>
        /// <param name="nextUid">The next uid for further processing</param>
        /// <param name="startIdx">Shows that a next level element must be claculated farther.</param>
        /// <returns>0 means true, -1 - moved to end of the list, 1 - was moved</returns>
        private int NextElement(int firstArIndex, int chainLastIdx, ref long nextUid, ref int startIdx)
        {
            // Walks the enumerators from firstArIndex outwards and leaves exhausted ones
            // unstarted, so they restart on the next row. Example: with arrays at links [1, 3] and
            // chainLastIdx 3, if arrays[1] moves, its element is the value and 0 is returned. If
            // it is done, arrays[0] moves, its element becomes nextUid, startIdx becomes 2 and 1
            // is returned. If both are done, the result is -1.
            for (int i = firstArIndex; i >= 0; i--)
            {
                ArrayEnumerator enumerator = arrays[i];
                if (enumerator.MoveNext())
                {
                    if (infoChainIndexes[i] == chainLastIdx)
                    {
                        current = Obj2Value(enumerator.Current, this.FieldInfo.FieldType);
                        return 0;
                    }
                    nextUid = (long)enumerator.Current;
                    startIdx = infoChainIndexes[i] + 1;
                    break;
                }
                if (i == 0)
                {
                    return -1;
                }
                arrays[i].Inited = false;
            }
            return 1;
        }

        /// <summary>
        /// Steps into link i. For an array link, the enumerator for position i is started at
        /// nextUid if unstarted (a zero uid also marks the value null), and -1 comes back when it
        /// has no more elements. Otherwise an intermediate link returns the element as the next row
        /// uid, while the last link stores the element in current and returns nextUid unchanged. A
        /// non-array link passes nextUid through, turning 0 into -1.
        /// </summary>
        private long NextRow(int chainLastIdx, long nextUid, int i, FieldMetatable  curField)
        {
            if (curField.IsArray > 0)
            {
                int enumIndex = infoChainIndexes.IndexOf(i);
                ArrayEnumerator enumerator = arrays[enumIndex];
                if (!enumerator.Inited)
                {                    
                    if(nextUid==0)
                    {
                        this.CurrentIsNull = true;                                               
                    }
                    enumerator.SetStartUid(nextUid);
                }
                if (!enumerator.MoveNext())
                {
                    return -1;
                }
                if (i < chainLastIdx)
                {
                    nextUid = (long)enumerator.Current;
                }
                else
                {
                    current = Obj2Value(enumerator.Current, curField.FieldType);
                }
            }
            else
            {
                if (nextUid == 0)
                {
                    return -1;
                }
            }
            return nextUid;
        }

        /// <summary>
        /// Counts elements by running MoveNext, then calls Reset so iteration starts over. With one
        /// enumerator, the first step is enough to read its Length. With several, the innermost
        /// enumerator's Length is added once per successful MoveNext. A row with no element gives
        /// 0.
        /// </summary>
        public virtual int GetLength()
        {            
            int ret;
            if (MoveNext())
            {
                if (arrays.Count == 1)
                {
                    ret = arrays[arrays.Count - 1].Length;
                    Reset();
                    return ret;
                }
                ret = 0;
                do
                {
                    ret += arrays[arrays.Count - 1].Length;
                }
                while (MoveNext());
                Reset();
                return ret;
            }
            return 0;
        }

        /// <summary>
        /// startUid is kept, so the next MoveNext starts the same row again.
        /// </summary>
        public virtual void Reset()
        {
            foreach (var enumerator in arrays)
            { 
                enumerator.Inited = false;
                enumerator.Reset();
            }
            this.noMoreElements = false;
        }

        /// <summary>
        /// Marks every pooled value as an array element and starts with an empty enumerator list,
        /// which SetDatabase fills.
        /// </summary>
        private void InitValues()
        {
            blValue.IsArray = true;
            strValue.IsArray = true;
            dtValue.IsArray = true;
            numValue.IsArray = true;
            objValue.IsArray = true;
            arrays = new List<ArrayEnumerator>();
        }

        /// <summary>
        /// Converts an enumerator element into the matching pooled value; a null element becomes
        /// the shared null value.
        /// </summary>
        protected RpnValueItem Obj2Value(object  obj,long type)
        {
            if (obj == null)
            {
                return RpnObjectValue.nullVal;
            }
            // Type codes above Object are treated as Object and reach the default branch.
            DBTypes et = (DBTypes)(type>(int)DBTypes.Object ? (int)DBTypes.Object : type);
            long cellUid;
            byte[] header;
            byte[][] cells;
            switch (et)
            {
                case DBTypes.Bool:
                    blValue.Value = (bool)obj;
                    return blValue;
                case DBTypes.Byte:
                    numValue.SetValue((byte)obj);
                    return numValue;
                case DBTypes.Int:
                    numValue.SetValue((int)obj);
                    return numValue;    
                case DBTypes.Uint:
                    numValue.SetValue((uint)obj);
                    return numValue;
                case DBTypes.Ulong:
                    numValue.SetValue((UInt64)obj);
                    return numValue;
                case DBTypes.Ushort:
                    numValue.SetValue((ushort)obj);
                    return numValue;
                case DBTypes.Long:
                    numValue.SetValue((Int64)obj);
                    return numValue;
                case DBTypes.Sbyte:
                    numValue.SetValue((sbyte)obj);
                    return numValue;
                case DBTypes.Short:
                    numValue.SetValue((Int16)obj);
                    return numValue;                
                case DBTypes.DateTime:
                    if (obj is String)
                    {
                        // String dates are parsed with DateTime.Parse, so the current culture
                        // decides the accepted format.
                        dtValue.Value = DateTime.Parse((String)obj);
                    }
                    else
                    {
                        dtValue.Value = (DateTime)obj;
                    }
                    return dtValue;
                case DBTypes.Decimal:
                    numValue.SetValue((decimal)obj);
                    return numValue;
                case DBTypes.Double:                    
                     numValue.SetValue((double)obj);
                    return numValue;
                case DBTypes.Float:
                    numValue.SetValue((float)obj);
                    return numValue;
                case DBTypes.Guid:
                    strValue.Value = ((Guid)obj).ToString();
                    return strValue;
                case DBTypes.String:
                    // For strings the element is the uid of a cell in curDb.ldt. A uid of 0 means
                    // there is no string; otherwise the text is read from the cell's first part.
                    if ((Int64)obj == 0)
                    {
                        return RpnObjectValue.nullVal;                        
                    }
                    cellUid = curDb.ldt.pk[(Int64)obj];
                    curDb.ldt.pTable.Get(cellUid, out header, out cells);
                    strValue.Value = (et == DBTypes.String) ? 
                        Utils.CastToString(cells[0], 0):Utils.CastToGuid(cells[0], 0).ToString();
                    return strValue;                
                default:
                        // Remaining types, including references, come back as the element's uid
                        // stored in objValue.
                        objValue.uid = (Int64)obj;
                        return objValue;                        
            } // switch (et)

        }

       

        #region ICloneable Members

        /// <summary>
        /// base.Clone keeps only Name and ArraySearcherMethod, so the copy has no path or field
        /// metadata and has not been through SetDatabase. A NoneArray searcher becomes Default.
        /// </summary>
        public override RpnItem Clone()
        {
            return new EnumerableParameter(base.Clone() as RpnParameter);
        }

        #endregion
    }

    /// <summary>
    /// Enumerates a caller-supplied array instead of database rows. SetValues must be called before
    /// MoveNext, GetLength or Clone, since they use the array or its enumerator.
    /// </summary>
    class ConstantExternalArray :EnumerableParameter
    {
        private bool inited = false;
        private bool noMoreValues = false;
        private System.Array constAr = null;
        private System.Collections.IEnumerator ienum = null;
        private DBTypes type = DBTypes.Object;
        
        public ConstantExternalArray(string name):base(name)
        {
            isConstant = true;
            ParamType = ParamTypeEnum.ConstantArray;
            FieldInfo = new FieldMetatable();
        }
        /// <summary>
        /// Keeps the array and takes a new enumerator over it.
        /// </summary>
        internal void SetValues(System.Array constAr)
        {
            this.constAr = constAr;
            this.ienum = constAr.GetEnumerator();            
        }

        internal ConstantExternalArray(RpnParameter param) : base(param) {
            this.isConstant = true;
            this.infoChainIndexes = null;
            ParamType = ParamTypeEnum.ConstantArray;
            this.FieldInfo = new FieldMetatable();
        }

        #region ICloneable Members

        /// <summary>
        /// The copy holds a shallow copy of the array and no enumerator list; its own overrides
        /// never use arrays.
        /// </summary>
        public override RpnItem Clone()
        {
            return new ConstantExternalArray(this.Name)
            {
                inited = this.inited,
                isConstant = this.isConstant,
                infoChainIndexes = null,
                arrays = null,
                FieldInfo = new FieldMetatable(),
                type = this.type,
                constAr = (Array)this.constAr.Clone(),
                ienum = this.constAr.GetEnumerator()
            };
        }

        #endregion

        /// <summary>
        /// Returns numValue before the first MoveNext, and the shared null value after the last
        /// element.
        /// </summary>
        internal override RpnValueItem Current
        {
            get
            {
                if (this.noMoreValues)
                {
                    return RpnObjectValue.nullVal;
                }
                    
                if (!inited)
                {
                    return numValue;
                }
                // The element type is taken from the first element's runtime type and kept for the
                // rest. Example: new int[] {3, 5} sets Int, and 3 comes back in numValue.
                if (this.type == DBTypes.Object)
                {
                    Type arElementType = this.ienum.Current.GetType();
                    if (arElementType == typeof(Int32))
                    {
                        this.type = DBTypes.Int;
                    }
                    else if (arElementType == typeof(bool))
                    {
                        this.type = DBTypes.Bool;
                    }
                    else if (arElementType == typeof(byte))
                    {
                        this.type = DBTypes.Byte;
                    }
                    else if (arElementType == typeof(DateTime))
                    {
                        this.type = DBTypes.DateTime;
                    }
                    else if (arElementType == typeof(decimal))
                    {
                        this.type = DBTypes.Decimal;
                    }
                    else if (arElementType == typeof(double))
                    {
                        this.type = DBTypes.Double;
                    }
                    else if (arElementType == typeof(float))
                    {
                        this.type = DBTypes.Float;
                    }
                    else if (arElementType == typeof(Int64))
                    {
                        this.type = DBTypes.Long;
                    }
                    else if (arElementType == typeof(sbyte))
                    {
                        this.type = DBTypes.Sbyte;
                    }
                    else if (arElementType == typeof(Int16))
                    {
                        this.type = DBTypes.Short;
                    }
                    else if (arElementType == typeof(String))
                    {
                        this.type = DBTypes.String;
                    }
                    else if (arElementType == typeof(UInt32))
                    {
                        this.type = DBTypes.Uint;
                    }
                    else if (arElementType == typeof(UInt64))
                    {
                        this.type = DBTypes.Ulong;
                    }
                    else if (arElementType == typeof(UInt16))
                    {
                        this.type = DBTypes.Ushort;
                    }
                    else if (arElementType == typeof(Guid))
                    {
                        this.type = DBTypes.Guid;
                    }
                }
                // Strings are returned directly, because Obj2Value's String branch reads its
                // argument as a cell uid.
                if (this.type == DBTypes.String)
                {
                    strValue.Value = (string)this.ienum.Current;
                    return strValue;
                }
                
                return this.Obj2Value(this.ienum.Current, (int)this.type);                                    
            }
        }

        /// <summary>
        /// Length of the whole array, whatever the enumerator's position.
        /// </summary>
        public override int GetLength()
        {            
            return this.constAr.Length;
        }

        public override bool MoveNext()
        {
            inited = true;
            if (!this.ienum.MoveNext())
            {
                this.noMoreValues = true;
                return false;
            }
            return true;
        }

        public override void Reset()
        {
            this.noMoreValues = false;
            this.inited = false;
            this.ienum.Reset();
        }

        /// <summary>
        /// The database and the row uid play no part here; both SetDatabase and StartIteration
        /// simply restart the array.
        /// </summary>
        internal override void SetDatabase(Database curDb)
        {
            this.Reset();           
        }

        internal override void StartIteration(long startUid)
        {
            this.Reset();
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
