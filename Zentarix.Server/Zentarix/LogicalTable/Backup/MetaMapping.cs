using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using Zentarix.Client;
using Zentarix.Common;

namespace Zentarix.LogicalTable.Backup
{
    /// <summary>
    /// Turns the metadata of a type (TypeMetatable and its FieldMetatable rows) into backup rows
    /// and back. The rows hold one value per stored member; the mapping names those members and
    /// their types in row order. A backup database keeps the mapping it was made with, so a
    /// restore reads each value by name into the members this server has.
    /// </summary>
    internal class MetaMapping
    {
        internal string[] typeMembers;
        internal string[] typeMemberTypes;
        internal string[] fieldMembers;
        internal string[] fieldMemberTypes;

        private static MetaMapping instance;

        /// <summary>
        /// The mapping of this server.
        /// </summary>
        internal static MetaMapping Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MetaMapping();
                }
                return instance;
            }
        }

        /// <summary>
        /// Builds the mapping of this server: the members the metadata tables store, that is the
        /// public instance fields without [Ignore].
        /// </summary>
        internal MetaMapping()
        {
            GetMembers(typeof(TypeMetatable), out typeMembers, out typeMemberTypes);
            GetMembers(typeof(FieldMetatable), out fieldMembers, out fieldMemberTypes);
        }

        /// <summary>
        /// Writes the metadata of a type as backup rows.
        /// </summary>
        /// <param name="meta">The type</param>
        /// <param name="metaType">One value per member of the type, then the masks of its
        /// subtypes</param>
        /// <param name="metaFields">The values of each field, one row per field</param>
        internal void BackupMeta(TypeMetatable meta, out byte[][] metaType, out byte[][][] metaFields)
        {
            metaType = new byte[typeMembers.Length + 1][];
            WriteRow(meta, typeMembers, metaType);
            TypeMetatable[] children = meta.Children ?? new TypeMetatable[0];
            byte[] masks = new byte[children.Length * Constants.llSizeInBytes];
            for (int i = 0; i < children.Length; i++)
            {
                Array.Copy(BitConverter.GetBytes(children[i].Mask), 0, masks, i * Constants.llSizeInBytes, Constants.llSizeInBytes);
            }
            metaType[typeMembers.Length] = masks;

            FieldMetatable[] fields = meta.Fields ?? new FieldMetatable[0];
            metaFields = new byte[fields.Length][][];
            for (int i = 0; i < fields.Length; i++)
            {
                metaFields[i] = new byte[fieldMembers.Length][];
                WriteRow(fields[i], fieldMembers, metaFields[i]);
            }
        }

        /// <summary>
        /// Reads the metadata of a type back from the rows BackupMeta wrote.
        /// </summary>
        /// <param name="typeMap">The type codes of the server that made the backup</param>
        /// <param name="oldMap">The mapping the rows were written with</param>
        /// <param name="metaType">The row of the type</param>
        /// <param name="metaFields">The rows of its fields</param>
        /// <param name="references">The masks of the subtypes of the type</param>
        internal TypeMetatable RecoveryMeta(TypeMapping typeMap, MetaMapping oldMap, byte[][] metaType, byte[][][] metaFields, out long[] references)
        {
            TypeMetatable meta = new TypeMetatable();
            ReadRow(meta, oldMap.typeMembers, oldMap.typeMemberTypes, metaType);
            byte[] masks = metaType[oldMap.typeMembers.Length];
            references = new long[masks == null ? 0 : masks.Length / Constants.llSizeInBytes];
            for (int i = 0; i < references.Length; i++)
            {
                references[i] = BitConverter.ToInt64(masks, i * Constants.llSizeInBytes);
            }

            meta.Fields = new FieldMetatable[metaFields == null ? 0 : metaFields.Length];
            for (int i = 0; i < meta.Fields.Length; i++)
            {
                FieldMetatable field = new FieldMetatable();
                ReadRow(field, oldMap.fieldMembers, oldMap.fieldMemberTypes, metaFields[i]);
                field.FieldType = TypeMapping.Instance.ToCurrentCode(typeMap, field.FieldType);
                field.Parent = meta;
                meta.Fields[i] = field;
            }
            return meta;
        }

        private static void GetMembers(Type type, out string[] names, out string[] typeNames)
        {
            List<string> n = new List<string>();
            List<string> t = new List<string>();
            foreach (FieldInfo fi in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!fi.IsDefined(typeof(IgnoreAttribute), false))
                {
                    n.Add(fi.Name);
                    t.Add(fi.FieldType.FullName);
                }
            }
            names = n.ToArray();
            typeNames = t.ToArray();
        }

        private static void WriteRow(object item, string[] members, byte[][] row)
        {
            Type type = item.GetType();
            for (int i = 0; i < members.Length; i++)
            {
                row[i] = ToBytes(type.GetField(members[i]).GetValue(item));
            }
        }

        /// <summary>
        /// Sets each value of the row to the member of the same name; values of members this
        /// server no longer has are skipped.
        /// </summary>
        private static void ReadRow(object item, string[] members, string[] memberTypes, byte[][] row)
        {
            Type type = item.GetType();
            for (int i = 0; i < members.Length; i++)
            {
                FieldInfo fi = type.GetField(members[i], BindingFlags.Instance | BindingFlags.Public);
                if (fi == null || fi.IsDefined(typeof(IgnoreAttribute), false))
                {
                    continue;
                }
                object value = FromBytes(row[i], memberTypes[i]);
                if (value != null && value.GetType() != fi.FieldType)
                {
                    value = Convert.ChangeType(value, fi.FieldType, CultureInfo.InvariantCulture);
                }
                fi.SetValue(item, value);
            }
        }

        /// <summary>
        /// The bytes of a member value: a string is marked by a leading 1 (no bytes at all for
        /// null) and kept as UTF-8; a date is kept in its binary form.
        /// </summary>
        private static byte[] ToBytes(object value)
        {
            if (value == null)
            {
                return new byte[0];
            }
            if (value is string)
            {
                byte[] text = Encoding.UTF8.GetBytes((string)value);
                byte[] result = new byte[text.Length + 1];
                result[0] = 1;
                Array.Copy(text, 0, result, 1, text.Length);
                return result;
            }
            if (value is DateTime)
            {
                return BitConverter.GetBytes(((DateTime)value).ToBinary());
            }
            if (value is bool)
            {
                return BitConverter.GetBytes((bool)value);
            }
            if (value is int)
            {
                return BitConverter.GetBytes((int)value);
            }
            return BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture));
        }

        private static object FromBytes(byte[] data, string typeName)
        {
            if (typeName == typeof(string).FullName)
            {
                return data == null || data.Length == 0 ? null : Encoding.UTF8.GetString(data, 1, data.Length - 1);
            }
            if (data == null || data.Length == 0)
            {
                return null;
            }
            if (typeName == typeof(DateTime).FullName)
            {
                return DateTime.FromBinary(BitConverter.ToInt64(data, 0));
            }
            if (typeName == typeof(bool).FullName)
            {
                return BitConverter.ToBoolean(data, 0);
            }
            if (typeName == typeof(int).FullName)
            {
                return BitConverter.ToInt32(data, 0);
            }
            return BitConverter.ToInt64(data, 0);
        }
    }
}
