using System;
using System.Reflection;
using Zentarix.Client;

namespace Zentarix.Common.LogicalTable
{
    /// <summary>
    /// Describes one stored field or property of a class together with the storage facts the
    /// layout and the generated serializers need. Offset and ColumnNo are set by TypeParser.
    /// </summary>
    internal class MemberInfoExt
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MemberInfoExt"/> class for a field.
        /// </summary>
        /// <param name="fieldInfo">The field.</param>
        internal MemberInfoExt(FieldInfo fieldInfo)
            : this((MemberInfo)fieldInfo)
        {
            AsField = fieldInfo;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MemberInfoExt"/> class for a property.
        /// </summary>
        /// <param name="propertyInfo">The property.</param>
        internal MemberInfoExt(PropertyInfo propertyInfo)
            : this((MemberInfo)propertyInfo)
        {
            AsProperty = propertyInfo;
        }

        private MemberInfoExt(MemberInfo memberInfo)
        {
            Type = TypeParser.GetMemberType(memberInfo);
            Name = memberInfo.Name;
            DeclaringTypeName = ObjectAccessor.GetFullName(memberInfo.DeclaringType);

            // Strings are the only variable-size data and are stored by value, so they are not
            // references.
            IsObjectReference = !Type.IsValueType && Type != typeof(string);
            IsStructure = Type.IsValueType && !Type.IsEnum && !Type.IsPrimitive && Type != typeof(DateTime) && Type != typeof(Guid) && Type != typeof(decimal);

            // The column type is the innermost element type of an array and the underlying type
            // of an enum, e.g. "System.Int32" for both an int[] and an enum based on int.
            Type columnType = ArrayParser.GetElementType(Type);
            for (Type t = Type; t.IsArray; t = t.GetElementType())
            {
                ArrayLevel++;
            }
            if (columnType.IsEnum)
            {
                columnType = Enum.GetUnderlyingType(columnType);
            }
            TypeName = ObjectAccessor.GetFullName(columnType);

            // Elementary types take their slot size from TypesInfo; references and structures
            // are stored as an 8-byte uid. Any other type has no slot.
            TypeInfo info;
            if (TypeParser.TypesInfo.TryGetValue((Type.IsEnum ? Enum.GetUnderlyingType(Type) : Type).FullName, out info))
            {
                IsFixedData = info.IsFixed;
                FixedSize = info.Size;
            }
            else if (IsObjectReference || IsStructure)
            {
                IsFixedData = true;
                FixedSize = 8;
            }

            object[] indexes = memberInfo.GetCustomAttributes(typeof(IndexAttribute), false);
            if (indexes.Length > 0)
            {
                IndexData = (IndexAttribute)indexes[0];
            }
        }

        /// <summary>
        /// Creates a copy whose Offset and ColumnNo can change without affecting this instance.
        /// </summary>
        internal MemberInfoExt Clone()
        {
            return (MemberInfoExt)MemberwiseClone();
        }

        /// <summary>
        /// Gets the type of the field or property.
        /// </summary>
        public Type Type { get; private set; }

        /// <summary>
        /// Gets the member name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the full name of the stored column type: the innermost element type for arrays,
        /// the underlying type for enums.
        /// </summary>
        public string TypeName { get; private set; }

        /// <summary>
        /// Gets the full name of the type that declares the member.
        /// </summary>
        public string DeclaringTypeName { get; private set; }

        /// <summary>
        /// Gets the field, or null for a property.
        /// </summary>
        public FieldInfo AsField { get; private set; }

        /// <summary>
        /// Gets the property, or null for a field.
        /// </summary>
        public PropertyInfo AsProperty { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the member is a property.
        /// </summary>
        public bool IsProperty { get { return AsProperty != null; } }

        /// <summary>
        /// Gets a value indicating whether the member holds a reference to another stored object
        /// (any class, interface or array type other than string).
        /// </summary>
        public bool IsObjectReference { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the member is a user structure, stored as a separate
        /// object.
        /// </summary>
        public bool IsStructure { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the member occupies a fixed-size slot.
        /// </summary>
        public bool IsFixedData { get; private set; }

        /// <summary>
        /// Gets the size in bytes of the member's fixed slot; 0 when it has none.
        /// </summary>
        public int FixedSize { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the member is an array.
        /// </summary>
        public bool IsArray { get { return Type.IsArray; } }

        /// <summary>
        /// Gets the array nesting level; 0 when the member is not an array.
        /// </summary>
        public int ArrayLevel { get; private set; }

        /// <summary>
        /// Gets or sets the offset in the fixed record, or the index among the strings.
        /// </summary>
        public int Offset { get; set; }

        /// <summary>
        /// Gets or sets the column number.
        /// </summary>
        public int ColumnNo { get; set; }

        /// <summary>
        /// Gets a value indicating whether the member carries an <see cref="IndexAttribute"/>.
        /// </summary>
        public bool IsIndexed { get { return IndexData != null; } }

        /// <summary>
        /// Gets the index settings, or null when the member is not indexed.
        /// </summary>
        public IndexAttribute IndexData { get; private set; }
    }
}
