using System;
using System.Collections.Generic;
using Zentarix.Client;
namespace Zentarix.LogicalTable
{
#if PORTABLE
    public
#endif
    sealed class TypeMetatable
    {
        public long UID;
        public long Mask;
        public string TypeName;
        public string ShortName;
        public string FileName;
        public string IndexFile;
        public string StorageName;
        public string ServerName;
        public int ExtentNo;
        public long MinUID;
        public long MaxUID;
        public DateTime CreatedAt;
        public string CreatedBy;
        public int TrueVarFieldsCount;
        public string ParentTypeName;
        public string ParentShortName;

        [IgnoreAttribute]
        public FieldMetatable[] Fields;
        [IgnoreAttribute]
        public TypeMetatable[] Children;
        [IgnoreAttribute]
        public Dictionary<string, FieldMetatable> fieldsCache;
        [IgnoreAttribute]
        public Dictionary<string, FieldMetatable> fieldsCacheShort;
        [IgnoreAttribute]
        public Dictionary<string, FieldMetatable> fieldsCacheMedium;
        [IgnoreAttribute]
        public int[] ObjectFieldOffsets;
        //Array containing the offsets in the attribute "Fields" legal TypeMetatables with 
        // literal objects, like string or DateTime, that are also IPersistable

        
        [IgnoreAttribute]
        public FieldMetatable this[string fieldName]
        {
            get
            {
                FieldMetatable res;
                if (fieldsCacheShort.TryGetValue(fieldName, out res)
                    || fieldsCacheMedium.TryGetValue(fieldName, out res)
                    || fieldsCache.TryGetValue(fieldName, out res))
                    return res;
                throw new ZentarixException(String.Format(Text.Field0DoesNotExist, fieldName));
            }
        }

        public bool TryGetField(string fieldName, out FieldMetatable fieldInfo)
        {
            if (fieldsCacheShort.TryGetValue(fieldName, out fieldInfo)
                || fieldsCacheMedium.TryGetValue(fieldName, out fieldInfo)
                || fieldsCache.TryGetValue(fieldName, out fieldInfo))
                return true;
            fieldInfo = null;
            return false;
        }

        public bool ContainsField(string fieldName)
        {
            return fieldsCacheShort.ContainsKey(fieldName)
                   || fieldsCacheMedium.ContainsKey(fieldName)
                   || fieldsCache.ContainsKey(fieldName);
        }

        private string GetFullFieldName(string fieldName)
        {
            if (fieldName.IndexOf('.') < 0)
                return TypeName + "." + fieldName;
            return fieldName;
        }
    }

#if PORTABLE
    public
#endif
    sealed class FieldMetatable
    {
        [IgnoreAttribute]
        public long UID;
        public long TypeUID;
        public string FieldName;
        public long FieldType;
        public int IsArray;
        public int IndexKind;
        public string IndexName;
        public string IDataName;
        public string Culture;
        public int IsCaseSensitive;
        public int FieldOffset;
        public int FieldOrder;
        public string DeclaringTypeName;
        public bool DecorateName;
        [IgnoreAttribute]
        public TypeMetatable Parent;
    }
}
