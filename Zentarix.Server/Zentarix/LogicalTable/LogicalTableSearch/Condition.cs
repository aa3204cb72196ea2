/*
 * Keeps one query condition as an array of items in reverse Polish order. Assigning RpnValues
 * scans the items: array parameters go into the All or Any list, named parameters and constant
 * arrays are indexed by name with their positions, and the other parameters are counted.
 * SetNamedParameters later overwrites the recorded positions with value items built from the
 * supplied parameters. NextAndArrayCond and NextOrArrayCondition step through combinations of
 * array values, and ResetAndConditions rewinds the All list. Clone copies the items and assigns
 * them through RpnValues, so the lists and name index are rebuilt for the copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zentarix.FileSystem;
using Zentarix.Common;
using Zentarix.Client;
using LogicalTableSearch;

namespace Zentarix.LogicalTable.LogicalTableSearch
{
    /// <summary>
    /// Represents a single condition of a statement .
    /// </summary>
    internal class Condition
    {
        /// <summary>
        /// Filled by the RpnValues setter with All and Default parameters, and by MakeArray with
        /// All parameters; stays null until the first one arrives, which the stepping methods take
        /// to mean there is nothing to step.
        /// </summary>
        internal List<EnumerableParameter> ArrayAllParameters;
        /// <summary>
        /// Filled by the RpnValues setter with Any parameters, and by MakeArray with Any and
        /// Default parameters; null while empty.
        /// </summary>
        internal List<EnumerableParameter> ArrayAnyParameters;

        /// <summary>
        /// Set to true whenever a parameter is put into either array list; it is never set back to
        /// false here.
        /// </summary>
        internal bool ContainsArrays;

        public bool DifficultIndex;

        public bool IsWhereCond ;

        /// <summary>
        /// Named parameters can appear several times in this query, but we need only
        /// to put a value once on every of them.
        /// </summary>
        Dictionary<string, List<int>> namedParams;

        /// <summary>
        /// Counts parameters whose name does not start with '@', constant arrays included and the
        /// AlmostOrder marker left out; recounted from zero on each RpnValues assignment.
        /// </summary>
        public int parametersCount;

        /// <summary>
        /// contains rpn parsed output expression
        /// </summary>
        RpnItem[] rpnValues;


        /// <summary>
        /// Reset to parametersCount on each RpnValues assignment.
        /// </summary>
        public int unresolvedParameters;

        /// <summary>
        /// rpnValues and namedParams stay null until RpnValues is assigned, so Fields,
        /// SetParametersType, getNamedParams and SetNamedParameters need that assignment first.
        /// </summary>
        public Condition()
        {
            IsProcessed = false;
        }

        public Condition(RpnItem[] rpnValues)
            : this()
        {
            // Goes through the property so that the scan runs and the lists and counts are built.
            RpnValues = rpnValues;
        }

        /// <summary>
        /// A condition made of one item, such as a constant true.
        /// </summary>
        public Condition(RpnItem single)
            : this(new RpnItem[] { single })
        {
        }

        /// <summary>
        /// The binary condition "left op right", in RPN order: left, right, op.
        /// </summary>
        public Condition(RpnItem left, RpnItem right, RpnOperation op)
            : this(new RpnItem[] { left, right, op })
        {
        }

        /// <summary>
        /// Returns one entry per parameter item, in RPN order and with repeats. For RPN [a, b,
        /// &gt;], where a has an info chain [x, y], the result is [x, b.FieldInfo]: the head of a
        /// chain is used, otherwise FieldInfo.
        /// </summary>
        public List<FieldMetatable> Fields
        {
            get
            {
                List<FieldMetatable> tmp = new List<FieldMetatable>();
                foreach (RpnItem ri in rpnValues)
                {
                    if (ri.ItemType == RpnItemTypes.Parameter)
                    {
                        RpnParameter val = (RpnParameter)ri;
                        if (val.infoChain == null)
                        {
                            tmp.Add(val.FieldInfo);
                        }
                        else tmp.Add(val.infoChain[0]);
                    }
                }

                return tmp;
            }
        }

        public RpnItem[] RpnValues
        {
            get { return rpnValues; }
            set
            {
                // Only namedParams and the count start afresh; the array lists and ContainsArrays
                // keep what they already hold, and the scan adds to them.
                this.namedParams = new Dictionary<string, List<int>>();
                this.parametersCount = 0;

                // Counts every item, not only parameters, so the stored indexes are positions in
                // the RPN array that SetNamedParameters overwrites.
                int i = 0;
                foreach (RpnItem ri in value)
                {
                    // Items that are not parameters, such as operators and values, match no case
                    // and are only counted by position.
                    switch (ri.ItemType)
                    {
                        case RpnItemTypes.Parameter:
                            RpnParameter par = (RpnParameter)ri;
                            //skip RpnOrder
                            if (par == RpnParameter.AlmostOrder) break;
                            // Every parameter other than a plain field is assumed to be an
                            // EnumerableParameter. The cast throws if another subtype reaches this
                            // point.
                            if (par.ParamType != ParamTypeEnum.Field)
                            {
                                // A searcher method other than All, Default or Any matches no
                                // case, so that parameter goes into neither list.
                                switch (par.ArraySearcherMethod)
                                {
                                    case ArraySearcher.All:
                                    case ArraySearcher.Default:
                                        if (this.ArrayAllParameters == null)
                                        {
                                            this.ArrayAllParameters = new List<EnumerableParameter>();
                                        }
                                        this.ArrayAllParameters.Add((EnumerableParameter)par);
                                        this.ContainsArrays = true;
                                        break;
                                    case ArraySearcher.Any:
                                        if (this.ArrayAnyParameters == null)
                                        {
                                            this.ArrayAnyParameters = new List<EnumerableParameter>();
                                        }
                                        this.ArrayAnyParameters.Add((EnumerableParameter)par);
                                        this.ContainsArrays = true;
                                        break;
                                }
                            }
                            // The '@' is removed before storing, so "@id" is indexed under "id".
                            // Named parameters are not counted in parametersCount.
                            if (par.Name.StartsWith("@"))
                            {  //named parameter
                                AddNamedParameter(i, par, true);
                            }
                            else
                            {//REGULAR PARAMETER
                                // A constant array is indexed under its full name and is also
                                // counted as a regular parameter.
                                if (par.ParamType == ParamTypeEnum.ConstantArray)
                                {
                                    //constant arrays ( only applicable for oids) 
                                    AddNamedParameter(i, par, false);
                                }

                                //all other parameters
                                parametersCount++;
                            }
                            break;
                    }
                    i++;
                }
                // The array itself is kept, not a copy, so MakeArray and SetNamedParameters write
                // into the same array the caller passed in.
                this.rpnValues = value;
                // unresolvedParameters starts equal to parametersCount, which is counted afresh
                // for each assignment, so a clone counts its parameters once.
                this.unresolvedParameters = parametersCount;
            }
        }


        private void AddNamedParameter(int i, RpnParameter param, bool cutName)
        {
            List<int> oneNamedParams;
            string name = cutName ? param.Name.Substring(1) : param.Name;
            if (namedParams.ContainsKey(name))
            {
                oneNamedParams = namedParams[name];
            }
            else
            {
                oneNamedParams = new List<int>();
                namedParams[name] = oneNamedParams;
            }
            oneNamedParams.Add(i);

        }

        public bool IsProcessed
        {
            get;
            set;
        }

        /// <summary>
        /// Only plain field parameters are changed; named ones, constant arrays and the AlmostOrder
        /// marker are skipped. A positive firstTypeMask swaps the head of the chain, or FieldInfo
        /// when there is no chain, for the entry stored under that mask. A positive lastTypeMask
        /// then sets FieldInfo, so with no chain and both masks positive the last one wins. A mask
        /// of zero or less leaves the field unchanged.
        /// </summary>
        public void SetParametersType(long firstTypeMask, long lastTypeMask)
        {
            foreach (RpnItem ri in rpnValues)
            {
                if (ri.ItemType == RpnItemTypes.Parameter)
                {
                    RpnParameter val = (RpnParameter)ri;

                    //skip RpnConst
                    if (val.ParamType != ParamTypeEnum.ConstantArray && val.Name[0] != '@' && val.Name != RpnParameter.AlmostOrder.Name)
                    {
                        if (firstTypeMask > 0)
                        {
                            if (val.infoChain != null)
                            {
                                val.infoChain[0] = val.firstFieldByType[firstTypeMask];
                            }
                            else val.FieldInfo = val.firstFieldByType[firstTypeMask];
                        }

                        if (lastTypeMask > 0)
                        {
                            val.FieldInfo = val.lastFieldByType[lastTypeMask];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the names as stored: named parameters without their '@', constant arrays with
        /// their full name. The order follows the dictionary's key order.
        /// </summary>
        public string[] getNamedParams()
        {
            string[] tmp = new string[namedParams.Keys.Count];
            int i = 0;
            foreach (string s in namedParams.Keys)
            {
                tmp[i++] = s;
            }
            return tmp;
        }

        /// <summary>
        /// Only plain Field parameters are wrapped. The wrapper replaces the item in the RPN array
        /// at index and is registered in the All or Any list. Any other parameter is returned by
        /// cast, and the cast throws if it is not already enumerable.
        /// </summary>
        internal EnumerableParameter MakeArray(RpnParameter param, int index, bool constant)
        {
            // With constant true the wrapper is a ConstantArray, otherwise an EnumerableParameter.
            // Here Default is grouped with Any; a wrapper with any other method joins neither list
            // and leaves ContainsArrays as it was.
            EnumerableParameter arrayParam;
            if (param.ParamType == ParamTypeEnum.Field)
            {
                arrayParam = constant ? new ConstantArray(param) : new EnumerableParameter(param);
                this.RpnValues[index] = arrayParam;
                switch (arrayParam.ArraySearcherMethod)
                {
                    case ArraySearcher.All:
                        if (ArrayAllParameters == null)
                        {
                            this.ContainsArrays = true;
                            ArrayAllParameters = new List<EnumerableParameter>();
                        }
                        ArrayAllParameters.Add(arrayParam);
                        break;

                    case ArraySearcher.Any:
                    case ArraySearcher.Default:
                        if (ArrayAnyParameters == null)
                        {
                            this.ContainsArrays = true;
                            ArrayAnyParameters = new List<EnumerableParameter>();
                        }
                        ArrayAnyParameters.Add(arrayParam);
                        break;
                }
                return arrayParam;
            }
            return (EnumerableParameter)param;

        }

        /// <summary>
        /// Steps the All parameters like a counter whose lowest digit is the first list entry,
        /// skipping entries marked alreadyCalculated. For two parameters A and B, a call first
        /// tries to step A. If A is exhausted, it is rewound and stepped once, and then B is
        /// stepped. When every entry is exhausted, each has been rewound and stepped once, and
        /// false is returned, as it is for a null or empty list.
        /// </summary>
        public bool NextAndArrayCond()
        {
            if (ArrayAllParameters == null)
            {
                return false;
            }

            int i = 0;
            while (i != ArrayAllParameters.Count)
            {
                if (ArrayAllParameters[i].alreadyCalculated)
                {
                    i++;
                    continue;
                }
                if (ArrayAllParameters[i].MoveNext())
                {
                    return true;
                }
                if (ArrayAllParameters != null)
                {
                    ArrayAllParameters[i].Reset();
                }
                // The first child array is exhausted, so advance the second one.
                if (!ArrayAllParameters[i].MoveNext())
                {
                    return false;
                }

                i++;
            }
            return false;
        }

        /// <summary>
        /// Rewinds every All parameter, including those marked alreadyCalculated; does nothing when
        /// the list is null.
        /// </summary>
        public void ResetAndConditions()
        {
            if (ArrayAllParameters == null)
            {
                return;
            }
            foreach (EnumerableParameter ep in ArrayAllParameters)
            {
                ep.Reset();
            }
         }

        /// <summary>
        /// Uses the same carry scheme as NextAndArrayCond on the Any list. The inner loop keeps
        /// stepping while the current position reports IsNullPath, so a step returns true only on a
        /// position that is not a null path.
        /// </summary>
        public bool NextOrArrayCondition()
        {
            if (ArrayAnyParameters == null)
            {
                return false;
            }

            int i = 0;
            while (i != ArrayAnyParameters.Count)
            {
                if (ArrayAnyParameters[i].alreadyCalculated)
                {
                    i++;
                    continue;
                }

                do
                {
                    if (ArrayAnyParameters[i].MoveNext() && !ArrayAnyParameters[i].IsNullPath)
                    {
                        return true;
                    }
                }
                while (ArrayAnyParameters[i].IsNullPath);

                // The first child array is exhausted, so advance the second one.
                ArrayAnyParameters[i].Reset();
                if (!ArrayAnyParameters[i].MoveNext())
                {
                    return false;
                }

                i++;
            }
            return false;
        }

        internal static void SetNamedParameters(Parameters parameters, List<RpnItem> rpnChain)
        {
        }

        /// <summary>
        /// Each stored name must be present in parameters, otherwise a ZentarixException is thrown.
        /// Every position recorded for that name is replaced by an item built from the parameter's
        /// Type, and a type with no case leaves the slot unchanged. Returns false only when the
        /// condition has no named entries.
        /// </summary>
        internal bool SetNamedParameters(Parameters parameters, Database db)
        {
            bool someSet = false;
            foreach (string s in namedParams.Keys)
            {
               someSet = true;
                if (parameters.ContainsParameter(s))
                {
                    Parameter par = parameters.GetParameter(s);
                    
                    List<int> oneNamedParams = namedParams[s];
                    
                    foreach (int i in oneNamedParams)
                    {

                        switch (par.Type)
                        {
                            case LooseTypes.Object:
                                // The mask keeps the upper 24 bits of the Uid. When they equal the
                                // database's UidMask, the slot becomes a constant array iterated
                                // from that Uid. A Uid of 0 becomes the shared null value, and any
                                // other Uid becomes an object value.
                                if ((par.Uid & unchecked((long)0xFFFFFF0000000000)) == db.ldt.UidMask)
                                {
                                    // This wraps the slot only if it is a plain field parameter;
                                    // otherwise the slot must already be enumerable for the cast
                                    // inside MakeArray to succeed.
                                    EnumerableParameter constArr = MakeArray((RpnParameter)rpnValues[i], i, true);
                                    constArr.SetDatabase(db);
                                    constArr.StartIteration(par.Uid);
                                }
                                else if( par.Uid == 0)
                                {
                                    rpnValues[i] = RpnObjectValue.nullVal;
                                }
                                else
                                {
                                    this.rpnValues[i] = new RpnObjectValue(par.Uid);
                                }
                                break;
                            case LooseTypes.StringArray:
                            case LooseTypes.SimpleArray:
                                // Array-typed parameters replace the slot with an external
                                // constant array. The slot's All/Any search method carries over,
                                // so the replacing item keeps the quantifier written in the query;
                                // a slot without one gets Default, so the list is rewound each row.
                                ConstantExternalArray cea = new ConstantExternalArray(par.Name);
                                // Value must be an Array, otherwise the cast throws.
                                cea.SetValues((Array)par.Value);
                                RpnParameter prp = (RpnParameter)this.rpnValues[i];
                                if (prp.ArraySearcherMethod == ArraySearcher.NoneArray)
                                {
                                    cea.ArraySearcherMethod = ArraySearcher.Default;
                                }
                                else
                                {
                                    cea.ArraySearcherMethod = prp.ArraySearcherMethod;
                                }
                                this.rpnValues[i] = cea;
                                break;

                            case LooseTypes.VariableType:
                                // Strings and Guids both end up as string values through ToString.
                                this.rpnValues[i] = new RpnStringValue((par.Value).ToString());
                                break;
                            case LooseTypes.BoolType:
                                this.rpnValues[i] = new RpnBoolValue((bool)par.Value);
                                break;
                            case LooseTypes.ByteType:
                                this.rpnValues[i] = new RpnNumericValue(Convert.ToInt64(par.Value));
                                break;
                            case LooseTypes.DateTimeType:
                                this.rpnValues[i] = new RpnDateTimeValue((DateTime)par.Value);
                                break;
                            case LooseTypes.GuidType:
                                this.rpnValues[i] = new RpnStringValue((par.Value).ToString());
                                break;
                            case LooseTypes.DecimalType:
                                this.rpnValues[i] = new RpnNumericValue((decimal)par.Value);
                                break;
                            case LooseTypes.DoubleType:
                                this.rpnValues[i] = new RpnNumericValue((double)par.Value);
                                break;
                            // FloatType values are widened to double; ByteType, SByteType,
                            // ShortType, UShortType and UIntType to long.
                            case LooseTypes.FloatType:
                                this.rpnValues[i] = new RpnNumericValue(Convert.ToDouble(par.Value));
                                break;
                            case LooseTypes.IntType:
                                this.rpnValues[i] = new RpnNumericValue((int)par.Value);
                                break;
                            case LooseTypes.LongType:
                                this.rpnValues[i] = new RpnNumericValue((long)par.Value);
                                break;
                            case LooseTypes.SByteType:
                                this.rpnValues[i] = new RpnNumericValue(Convert.ToInt64(par.Value));
                                break;
                            case LooseTypes.ShortType:
                                this.rpnValues[i] = new RpnNumericValue(Convert.ToInt64(par.Value));
                                break;
                            case LooseTypes.UIntType:
                                this.rpnValues[i] = new RpnNumericValue(Convert.ToInt64(par.Value));
                                break;
                            case LooseTypes.ULongType:
                                // ulong keeps its own numeric constructor, so values above
                                // long.MaxValue are not narrowed.
                                this.rpnValues[i] = new RpnNumericValue((ulong)par.Value);
                                break;
                            case LooseTypes.UShortType:
                                this.rpnValues[i] = new RpnNumericValue(Convert.ToInt64(par.Value));
                                break;
                        }
                    }

                }
                else throw new ZentarixException(string.Format(Text.Parameter0NotFound, s));
            }
            return someSet;
        }

        public RpnOperationType mainOperation { get; set; }

        public RpnParameter mainParameter { get; set; }

        public int StatDistCount { get; set; }

        /// <summary>
        /// Starts true for every new condition; Clone copies it.
        /// </summary>
        public bool SecondaryOptimizationReq = true;

        /// <summary>
        /// Make a clone without setting all of the variables
        /// Used only for nested queries parameters.
        /// </summary>
        /// <returns></returns>
        public Condition Clone()
        {
            // The initializer copies flags and counters. The array lists and name index are not
            // copied; they are rebuilt from the cloned items when RpnValues is assigned below.
            Condition res = new Condition() {
                IsProcessed = this.IsProcessed,
                mainOperation = this.mainOperation,
                mainParameter = this.mainParameter == null ? null : (RpnParameter)this.mainParameter.Clone(),
                StatDistCount = this.StatDistCount,
                ContainsArrays = this.ContainsArrays,
                DifficultIndex = this.DifficultIndex,
                IsWhereCond = this.IsWhereCond,
                parametersCount = this.parametersCount,
                SecondaryOptimizationReq = this.SecondaryOptimizationReq,
                unresolvedParameters = this.unresolvedParameters
            };
            // A new array is used so that MakeArray or SetNamedParameters on the clone leave the
            // source condition's slots untouched.
            RpnItem[] rpnArr = new RpnItem[this.rpnValues.Length];
            int i = 0;
            foreach (RpnItem item in this.rpnValues)
            {
                rpnArr[i++] = item.Clone();
            }
            // This assignment recounts parametersCount and sets unresolvedParameters to it,
            // replacing the values copied in the initializer.
            res.RpnValues = rpnArr;
            return res;
        }
    }
}
