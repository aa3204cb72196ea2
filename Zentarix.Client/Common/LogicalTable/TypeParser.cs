using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Text;
using Zentarix.Client;
using Zentarix.LogicalTable;
using System.Collections;

namespace Zentarix.Common.LogicalTable
{
    /// <summary>
    /// Class TypeParser. 
    /// Parses class definitions to declare the basic structure of the classes and their members
    /// </summary>
    internal class TypeParser : IComparer<PropertyInfo>, IComparer<FieldInfo>, IComparer<Type>, IComparer<MemberInfoExt>
    {
        /// <summary>
        /// The decreasing type precedence
        /// </summary>
        internal static readonly Type[] TypesPrecedence = new Type[] {
            typeof(string), 
            typeof(byte),
            typeof(sbyte), 
            typeof(bool),
            typeof(decimal),
            typeof(short),
            typeof(ushort),
            typeof(int),
            typeof(uint),
            typeof(float),
            typeof(DateTime),
            typeof(Guid), 
            typeof(long), 
            typeof(ulong), 
            typeof(double) 
        };
        
        /// <summary>
        /// The types info
        /// </summary>
        internal static readonly Dictionary<string, TypeInfo> TypesInfo = new Dictionary<string, TypeInfo>(TypesPrecedence.Length);

        /// <summary>
        /// Byte sizes of the stored primitive types. String is the only variable-size entry, so it
        /// has IsFixed false and Size 0.
        /// </summary>
        static TypeParser()
        {
            TypesInfo.Add(typeof(string).FullName, new TypeInfo { Type = typeof(string), IsFixed = false, Name = typeof(string).FullName, Size = 0});
            TypesInfo.Add(typeof(byte).FullName, new TypeInfo { Type = typeof(byte), IsFixed = true, Name = typeof(byte).FullName, Size = 1});
            TypesInfo.Add(typeof(sbyte).FullName, new TypeInfo { Type = typeof(sbyte), IsFixed = true, Name = typeof(sbyte).FullName, Size = 1 });
            TypesInfo.Add(typeof(bool).FullName, new TypeInfo { Type = typeof(bool), IsFixed = true, Name = typeof(bool).FullName, Size = 1 });
            TypesInfo.Add(typeof(decimal).FullName, new TypeInfo { Type = typeof(decimal), IsFixed = true, Name = typeof(decimal).FullName, Size = 16 });
            TypesInfo.Add(typeof(short).FullName, new TypeInfo { Type = typeof(short), IsFixed = true, Name = typeof(short).FullName, Size = 2 });
            TypesInfo.Add(typeof(ushort).FullName, new TypeInfo { Type = typeof(ushort), IsFixed = true, Name = typeof(ushort).FullName, Size = 2 });
            TypesInfo.Add(typeof(int).FullName, new TypeInfo { Type = typeof(int), IsFixed = true, Name = typeof(int).FullName, Size = 4 });
            TypesInfo.Add(typeof(uint).FullName, new TypeInfo { Type = typeof(uint), IsFixed = true, Name = typeof(uint).FullName, Size = 4 });
            TypesInfo.Add(typeof(float).FullName, new TypeInfo { Type = typeof(float), IsFixed = true, Name = typeof(float).FullName, Size = 4 });
            TypesInfo.Add(typeof(DateTime).FullName, new TypeInfo { Type = typeof(DateTime), IsFixed = true, Name = typeof(DateTime).FullName, Size = 8 });
            TypesInfo.Add(typeof(Guid).FullName, new TypeInfo { Type = typeof(Guid), IsFixed = true, Name = typeof(Guid).FullName, Size = 16 });
            TypesInfo.Add(typeof(long).FullName, new TypeInfo { Type = typeof(long), IsFixed = true, Name = typeof(long).FullName, Size = 8 });
            TypesInfo.Add(typeof(ulong).FullName, new TypeInfo { Type = typeof(ulong), IsFixed = true, Name = typeof(ulong).FullName, Size = 8 });
            TypesInfo.Add(typeof(double).FullName, new TypeInfo { Type = typeof(double), IsFixed = true, Name = typeof(double).FullName, Size = 8 });
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TypeParser"/> class.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="typeDefs">The type defs.</param>
        /// <param name="accessorList">The accessor list.</param>
        public TypeParser(Type type, TypeDefinitions typeDefs, ObjectAccessor.ObjectAccessorList accessorList)
        {
            // These steps must run in this order. GetStateData fills and sorts StateData and
            // Parents. SeparateData needs the sorted StateData. CalculateOffsets uses FixedData
            // and StringData, and FillChildrenData uses Parents.
            Type = type;
            this.typeRules = typeDefs;
            GetStateData(accessorList);
            SeparateData();
            CalculateOffsets();
            FillChildrenData();
        }

        /// <summary>
        /// The rules.
        /// </summary>
        internal TypeDefinitions typeRules;
        
        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public Type Type { get; internal set; }
        /// <summary>
        /// Gets the name of the type.
        /// </summary>
        /// <value>The name of the type.</value>
        public string TypeName { get { return ObjectAccessor.GetFullName(Type); } }
        /// <summary>
        /// Gets or sets the parents.
        /// </summary>
        /// <value>The parents.</value>
        public TypeParser[] Parents { get; internal set; }
        /// <summary>
        /// Gets or sets the children.
        /// </summary>
        /// <value>The children.</value>
        public TypeParser[] Children { get; internal set; }
        /// <summary>
        /// Gets or sets the readable properties.
        /// </summary>
        /// <value>The readable properties.</value>
        public PropertyInfo[] ReadableProperties { get; internal set; }
        /// <summary>
        /// Gets or sets the state data.
        /// </summary>
        /// <value>The state data.</value>
        public MemberInfoExt[] StateData { get; internal set; }
        /// <summary>
        /// Gets or sets the fixed data.
        /// </summary>
        /// <value>The fixed data.</value>
        public MemberInfoExt[] FixedData { get; internal set; }
        /// <summary>
        /// Gets or sets the var data.
        /// </summary>
        /// <value>The var data.</value>
        public MemberInfoExt[] VarData { get; internal set; }
        /// <summary>
        /// Gets or sets the string data.
        /// </summary>
        /// <value>The string data.</value>
        public MemberInfoExt[] StringData { get; internal set; }
        /// <summary>
        /// Gets or sets the object data.
        /// </summary>
        /// <value>The object data.</value>
        public MemberInfoExt[] ObjectData { get; internal set; }
        /// <summary>
        /// Gets or sets the static map.
        /// </summary>
        /// <value>The static map.</value>
        public Zentarix.LogicalTable.ObjectMap StaticMap { get; internal set; }
        /// <summary>
        /// Gets or sets the size of the fixed data.
        /// </summary>
        /// <value>The size of the fixed data.</value>
        public int FixedDataSize { get; internal set; }
        /// <summary>
        /// Gets or sets the fixed sizes.
        /// </summary>
        /// <value>The fixed sizes.</value>
        public int[] FixedSizes { get; internal set; }

        /// <summary>
        /// Gets the size of the variable data.
        /// </summary>
        /// <value>The size of the variable data.</value>
        public int VarDataSize { get { return VarData.Length; } }

        /// <summary>
        /// Fills the children data.
        /// </summary>
        private void FillChildrenData()
        {
            // Parents runs from the root down to the direct base. Each ancestor j gets as children
            // every deeper ancestor plus this type. For example, with Parents [A, B] for C,
            // A.Children becomes [B, C] and B.Children becomes [C]. The ancestors' arrays are
            // replaced on every derived type parsed.
            for (int i = Parents.Length, j = 0; j < i; j++)
            {
                Parents[j].Children = new TypeParser[i - j];
                int cnt = 0;
                for (int k = j + 1; k < Parents.Length; k++)
                {
                    Parents[j].Children[cnt++] = Parents[k];
                }
                Parents[j].Children[cnt] = this;
            }
            // A type has no children when it is first parsed; it gets them only when a derived
            // type is parsed later.
            Children = new TypeParser[0];
        }

        /// <summary>
        /// Calculates the offsets.
        /// </summary>
        private void CalculateOffsets()
        {
            // Fixed data starts after an 8-byte lead, and columns are numbered from 1. Fields get
            // offsets first (pass 0), then properties (pass 1), the same order GetFixedDataSizes
            // uses. For example, an int field and a long property give offsets 8 and 12 and
            // FixedDataSize 20.
            int offset = 8;
            int column = 1;

            List<MemberInfoExt> smData = new List<MemberInfoExt>(FixedData.Length);
            StaticMap = new Zentarix.LogicalTable.ObjectMap();

            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < FixedData.Length; i++)
                {
                    if (pass == 0 && FixedData[i].IsProperty)
                    {
                        continue;
                    }
                    if (pass == 1 && !FixedData[i].IsProperty)
                    {
                        continue;
                    }
                    FixedData[i].Offset = offset;
                    offset += FixedData[i].FixedSize;
                    FixedData[i].ColumnNo = column++;
                    // Object references and user structs (value types that are not enums,
                    // primitives, DateTime, Guid or decimal) are also listed in ObjectData and
                    // StaticMap, under a 1-based running count.
                    if (FixedData[i].IsObjectReference || (FixedData[i].Type.IsValueType && !FixedData[i].Type.IsEnum && !FixedData[i].Type.IsPrimitive && FixedData[i].Type != typeof(DateTime) && FixedData[i].Type != typeof(Guid) && FixedData[i].Type != typeof(decimal)))
                    {
                        smData.Add(FixedData[i]);
                        StaticMap.AddItem(0, -1, FixedData[i].Offset, smData.Count);
                    }
                }
            }
            Complexity = smData.Count;
            ObjectData = smData.ToArray();
            // This size includes the 8-byte lead.
            FixedDataSize = offset;
            // A string's offset is its index among the strings. Its column follows the last fixed
            // column.
            for (int i = 0; i < StringData.Length; i++)
            {
                StringData[i].Offset = i;
                StringData[i].ColumnNo = column + i;
            }
        }

        /// <summary>
        /// Gets the complexity.
        /// </summary>
        /// <value>The complexity.</value>
        public int Complexity { get; internal set; }

        /// <summary>
        /// Separates the data.
        /// </summary>
        private void SeparateData()
        {
            // StateData is sorted, so the fixed members come first and away ends as their count.
            // Everything after them is VarData.
            int away;
            for (away = 0; away < StateData.Length; away++)
            {
                if (!StateData[away].IsFixedData)
                {
                    break;
                }
            }
            FixedData = new MemberInfoExt[away];
            VarData = new MemberInfoExt[StateData.Length - away];
            FixedSizes = new int[FixedData.Length];
            List<MemberInfoExt> strings = new List<MemberInfoExt>();
            // Strings are collected from the variable members up to the first non-string property.
            for (; away < StateData.Length; away++)
            {
                if (StateData[away].Type == typeof(string))
                {
                    strings.Add(StateData[away]);
                }
                else if (StateData[away].IsProperty)
                {
                    break;
                }
            }
            Array.Copy(StateData, 0, FixedData, 0, FixedData.Length);
            Array.Copy(StateData, FixedData.Length, VarData, 0, VarData.Length);
            StringData = strings.ToArray();
            FixedSizes = GetFixedDataSizes();
        }

        /// <summary>
        /// Determines whether the given clas member is eligible to be stored.
        /// </summary>
        /// <param name="memberInfo">The member info.</param>
        /// <param name="ignoreRules">The ignore rules.</param>
        /// <param name="ignoreType">Type of the ignore.</param>
        /// <returns><c>true</c> if [is member eligible to be stored]; otherwise, <c>false</c>.</returns>
        internal static bool IsMemberEligibleToBeStored(MemberInfo memberInfo, TypeDefinitionCollection ignoreRules, TypeDefinitionCollection ignoreType)
        {
            // Delegate and Type members are never stored. ignoreType is matched on the type's
            // short Name and ignoreRules on the member name.
            Type mt = GetMemberType(memberInfo);
            bool result = mt.IsDelegateType() == true || mt.IsTypeType();  // If true it must be ignored
            
            if (result == true)
            {
                return false;
            }

            if (ignoreType != null && ignoreType.Contains(mt.Name))
            {
                return false;
            }

            result = ignoreRules != null && ignoreRules.Contains(memberInfo.Name);
            if (result == true)
            {
                return false;
            }
            result = memberInfo.GetCustomAttributes(typeof(IgnoreAttribute), false).Length > 0
                     || memberInfo.GetCustomAttributes(typeof(NonSerializedAttribute), false).Length > 0
                     ;
            return !result;
        }

        /// <summary>
        /// Gets the type of the member.
        /// </summary>
        /// <param name="memberInfo">The member info.</param>
        /// <returns>Type.</returns>
        /// <exception cref="System.ArgumentNullException"></exception>
        /// <exception cref="Zentarix.ZentarixInternalException"></exception>
        internal static Type GetMemberType(MemberInfo memberInfo)
        {
            if (memberInfo == null)
            {
                throw new ArgumentNullException("memberInfo");
            }

            FieldInfo fi = memberInfo as FieldInfo;

            if (fi != null)
            {
                return fi.FieldType;
            }

            PropertyInfo pi = memberInfo as PropertyInfo;

            if (pi != null)
            {
                return pi.PropertyType;
            }
            // Only fields and properties can be stored.
            throw new ZentarixInternalException(string.Format("Unexpected member {0} in the class {1}", memberInfo.Name, memberInfo.ReflectedType));
        }

        /// <summary>
        /// Gets the state data.
        /// </summary>
        /// <param name="accessorList">The accessor list.</param>
        private void GetStateData(ObjectAccessor.ObjectAccessorList accessorList)
        {
            List<MemberInfoExt> stateData = new List<MemberInfoExt>();
            List<TypeParser> parents = new List<TypeParser>();

            if (Type.BaseType != null)
            {
                // The base type must already be in accessorList. Its members are cloned so that
                // offsets set here leave the base's own entries unchanged.
                TypeParser baseData = accessorList[Type.BaseType].typeInfo;

                foreach (MemberInfoExt fi in baseData.StateData)
                {
                    stateData.Add(fi.Clone());
                }
                parents.AddRange(baseData.Parents);
                parents.Add(baseData);
            }

            // DeclaredOnly is used because inherited members come from the base's cloned list.
            BindingFlags bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

            PropertyInfo[] props = Type.GetProperties(bf);
            FieldInfo[] flds = Type.GetFields(bf);
            Type dtype;
            MethodInfo mw;

            foreach (FieldInfo fi in flds)
            {
                if (fi.GetCustomAttributes(typeof(IgnoreAttribute), false).Length == 0 &&
                    fi.GetCustomAttributes(typeof(NonSerializedAttribute), false).Length == 0 &&
                    fi.FieldType.IsDelegateType() == false &&
                    fi.FieldType.IsTypeType() == false &&
                    !fi.FieldType.IsPointer
                    )
                {
                    if (fi.FieldType.IsArray)
                    {
                        dtype = ArrayParser.GetElementType(fi.FieldType);

                        if (dtype.IsTypeType() || dtype.IsDelegateType() || fi.FieldType.IsPointer)
                        {
                            continue;
                        }
                    }
                    stateData.Add(new MemberInfoExt(fi));
                }
            }

            foreach (PropertyInfo pi in props)
            {
                // The getter may be non-public. Indexers are excluded by requiring zero
                // parameters.
                mw = pi.GetGetMethod(true);
                if (pi.GetCustomAttributes(typeof(IgnoreAttribute), false).Length == 0 &&
                    pi.GetCustomAttributes(typeof(NonSerializedAttribute), false).Length == 0 &&
                    pi.PropertyType.IsDelegateType() == false &&
                    pi.PropertyType.IsTypeType() == false &&
                    !pi.PropertyType.IsPointer &&
                    mw != null &&
                    mw.GetParameters().Length == 0
                    )
                {
                    if (pi.PropertyType.IsArray)
                    {
                        dtype = ArrayParser.GetElementType(pi.PropertyType);

                        if (dtype.IsTypeType() || dtype.IsDelegateType() || dtype.IsPointer)
                        {
                            continue;
                        }
                    }
                    stateData.Add(new MemberInfoExt(pi));                
                }
            }

            Parents = parents.ToArray();
            StateData = stateData.ToArray();
            // Sorts with this class's comparer, so members of types later in TypesPrecedence come
            // first.
            Array.Sort(StateData, this);
        }

        /// <summary>
        /// Gets the size of the fixed data sizes.
        /// </summary>
        /// <returns>System.Int32[].</returns>
        private int[] GetFixedDataSizes()
        {
            // Fields first, then properties, the same order CalculateOffsets assigns.
            int[] sizes = new int[FixedData.Length];
            int l = 0;
            for (int i = 0; i < FixedData.Length; i++)
            {
                if (!FixedData[i].IsProperty)
                {
                    sizes[l++] = FixedData[i].FixedSize;
                }
            }
            for (int i = 0; i < FixedData.Length; i++)
            {
                if (FixedData[i].IsProperty)
                {
                    sizes[l++] = FixedData[i].FixedSize;
                }
            }
            return sizes;
        }

        /// <summary>
        /// Compares the specified x.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns>System.Int32.</returns>
        public int Compare(FieldInfo x, FieldInfo y)
        {
            int result = this.Compare(x.FieldType, y.FieldType);
            if (result != 0)
            {
                return result;
            }
            return string.CompareOrdinal(x.Name, y.Name);
        }

        /// <summary>
        /// Compares the specified x.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns>System.Int32.</returns>
        public int Compare(PropertyInfo x, PropertyInfo y)
        {
            int result = this.Compare(x.PropertyType, y.PropertyType);
            if (result != 0)
            {
                return result;
            }
            return string.CompareOrdinal(x.Name, y.Name);
        }

        /// <summary>
        /// Compares the specified x.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns>System.Int32.</returns>
        public int Compare(Type x, Type y)
        {
            // The order is reversed, so a higher TypesPrecedence index sorts first: double comes
            // before string. Unlisted types get index -1 and sort last.
            return IndexOfType(y) - IndexOfType(x);
        }

        /// <summary>
        /// Indexes the of type.
        /// </summary>
        /// <param name="t">The t.</param>
        /// <returns>System.Int32.</returns>
        private static int IndexOfType(Type t)
        {
            // Reference types other than string are ranked as long.
            if (t.IsClass || t.IsInterface)
            {
                if (!t.IsPrimitive && t != typeof(string))
                {
                    t = typeof(long);
                }
            }
            if (t.IsEnum)
            {
                return Array.IndexOf(TypesPrecedence, Enum.GetUnderlyingType(t));
            }
            return Array.IndexOf(TypesPrecedence, t);
        }

        /// <summary>
        /// Compares the specified x.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns>System.Int32.</returns>
        public int Compare(MemberInfoExt x, MemberInfoExt y)
        {
            // Among variable-size members, fields always sort before properties, whatever their
            // types.
            if (!x.IsFixedData && !y.IsFixedData)
            {
                if (x.IsProperty && !y.IsProperty)
                {
                    return 1;
                }
                if (!x.IsProperty && y.IsProperty)
                {
                    return -1;
                }
            }
            int result = this.Compare(x.Type, y.Type);
            if (result != 0)
            {
                return result;
            }
            return string.CompareOrdinal(x.Name, y.Name);
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var s in StateData)
            {
                sb.Append(s.ToString() + "\\/");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Compares the current object with another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>A value that indicates the relative order of the objects being compared. The return value has the following meanings:
        /// Less than zero This object is less than the <paramref name="other" /> parameter.
        /// Zero This object is equal to <paramref name="other" />.
        /// Greater than zero This object is greater than <paramref name="other" />.
        /// </returns>
        public int CompareTo(TypeParser other)
        {
            // Layouts compare by member count first, then member by member.
            int result = Comparer<int>.Default.Compare(StateData.Length, other.StateData.Length);
            for (int i = 0; result == 0 && i < StateData.Length; i++)
            {
                result = this.Compare(StateData[i], other.StateData[i]);
            }
            return result;
        }
    }
}
