using System;

namespace Zentarix.LogicalTable
{
	/// <summary>
	/// Marked serializable because instances travel between server and client through
	/// IClientInterface.
	/// </summary>
	[Serializable]
	public sealed class ClientTypeInfo
	{
		public int[] elementaryFields = null;
		public int stringFieldCount = 0;
		public int realStringFieldCount = 0; // the number of not null string fields.
		public string TypeName = null;
		public string TypeShortName = null;
		public long Type = 0;	// The unique system assigned type of this type.
		public int elemFieldSize = 0;
		public int Complexity = 0;
		public FieldData[] FieldData = null;
		public ClientTypeInfo[] Parents = null; // These may be null.

		public ClientTypeInfo()
		{
		}
	}

	[Serializable]
	public sealed class FieldData
	{
        public string Name = null;
		public long Type = 0;
		public string TypeName = null;
		public bool IsIndexed = false;
		public int IndexSize = 0;
		public string IndexCulture = null;					// The culture used for comparing indexed string values of this field.
		public bool IsIndexCaseSensitive;	// Whether or not the index on the field is case sensitive.
		public int FieldOffset = 0;
		public int FieldNo = 0;
		public string DeclaringTypeFullName = null;
		/// <summary>
		/// Holds the array level passed to the constructor, so 0 means not an array and higher
		/// values give nesting depth.
		/// </summary>
		public int IsArray = 0;

		public FieldData(string name, int type, bool isIndexed, int indexSize, string culture, bool isCaseSensitive, int arrayLevel, ClientTypeInfo parent)
		{
			this.Name = name;
			// The int type code is widened into the long Type, so it matches the width of
			// ClientTypeInfo.Type.
			this.Type = type;
			this.IsIndexed = isIndexed;
			this.IndexSize = indexSize;
			this.IndexCulture = culture;
			this.IsIndexCaseSensitive = isCaseSensitive;
			// Null when no parent is given, so fields without a declaring type carry no owner
			// name.
			this.DeclaringTypeFullName = parent != null ? parent.TypeName : null;
			this.IsArray = arrayLevel;
		}

		/// <summary>
		/// Parameterless constructor leaves every field at its default for serializers that fill
		/// members afterwards.
		/// </summary>
		public FieldData()
		{
		}
	}
}
