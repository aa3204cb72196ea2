using System;
using Zentarix.Client;
using Zentarix.Common;

namespace Zentarix.LogicalTable
{
    /// <summary>
    /// Client side representation of a type
    /// </summary>
    [Serializable]
    internal sealed class ClientTypeInfo
    {
        /// <summary>
        /// Includes ExplicitRef fields, so this count and these positions are not limited to value
        /// types; keep that in mind when sizing fixed data from it.
        /// </summary>
        internal int[] elementaryFields; // positions of fields with elementary data types. Includes ExplicitRef!

        /// <summary>
        /// Two string counts are kept separately; code reading fields should not assume they are
        /// equal.
        /// </summary>
        internal int stringFieldCount;
        internal int realStringFieldCount;

        internal string TypeName;

        internal string TypeShortName;

        internal long Type;

        /// <summary>
        /// Size of the fixed data chunk taken up by the elementary fields listed above.
        /// </summary>
        internal int elemFieldSize;

        internal int Complexity;

        internal FieldData[] FieldData;

        /// <summary>
        /// Parent type descriptions travel with this object when it is serialized, so the whole
        /// chain is sent to the server.
        /// </summary>
        internal ClientTypeInfo[] Parents;

        public ClientTypeInfo()
        {
        }
    }

    #region serializable structs
    /// <summary>
    /// Description for a field
    /// </summary>
    [Serializable]
    internal sealed class FieldData
    {
        /// <summary>
        /// Name of field with correct letter case
        /// </summary>
        internal string Name;
        /// <summary>
        /// Code of the class. For structs is defined to Struct.Code
        /// </summary>
        internal long Type;


        internal string TypeName;
        /// <summary>
        /// Indexed (yes/no). This means that there is BTree indexed for this field.
        /// Field must be of simple type for this to happen.
        /// Structures can't be indexed. For structures, this flag must be correct
        /// or the whole system will be damaged.
        /// </summary>
        internal bool IsIndexed;
        /// <summary>
        /// Index size. Required for string fields.
        /// </summary>
        internal int IndexSize;
        /// <summary>
        /// Index culture
        /// </summary>
        internal string IndexCulture;

        /// <summary>
        /// Keep track of the case sensitiviness of the field
        /// </summary>
        internal bool IsIndexCaseSensitive;

        /// <summary>
        /// Position of the field from the beginning of data chunk. <br />
        /// -1 for fields that require serialization. <br />
        /// For fields that are either simple types or simple structures, this points to the location of storage
        /// in Data chunk (fixed offset or variable length index)
        /// </summary>
        internal int FieldOffset;
        /// <summary>
        /// Position of the field in a collection of all fields (".fields" subsection of a class)
        /// </summary>
        internal int FieldNo;
        /// <summary>
        /// Full name (including namespace) of declarating type. For debugging and tracing only, not always filled
        /// </summary>
        internal string DeclaringTypeFullName;

        internal int IsArray;

        /// <summary>
        /// The int type widens to the long Type field; FieldOffset and FieldNo are left at zero
        /// here, so callers must set them afterwards.
        /// </summary>
        internal FieldData(string name, int type, bool isIndexed, int indexSize, string culture, bool isCaseSensitive, int arrayLevel, ClientTypeInfo parent)
        {
            this.Name = name;
            this.Type = type;
            this.IsIndexed = isIndexed;
            this.IndexSize = indexSize;
            this.IndexCulture = culture;
            this.IsIndexCaseSensitive = isCaseSensitive;
            // A null parent leaves DeclaringTypeFullName null, which is allowed because it is for
            // tracing only.
            this.DeclaringTypeFullName = parent == null ? null : parent.TypeName;
            // The array nesting level is stored as an int, not a flag; zero means the field is not
            // an array.
            this.IsArray = arrayLevel;
        }

        /// <summary>
        /// Parameterless constructor used when an instance is built field by field rather than
        /// through the full constructor.
        /// </summary>
        internal FieldData()
        {
        }

        /// <summary>
        /// Marked Ignore so this computed value is not treated as stored field data.
        /// </summary>
        [Ignore]
        public bool IsHidden
        {
            get
            {
                // A negative FieldNo marks a hidden field, so any field number assigned must be
                // zero or more to stay visible.
                return this.FieldNo < 0;
            }
        }
    }

    #endregion
}
