using System;
using System.Collections.Generic;
using LogicalTableSearch;
using Zentarix.Client;
using Zentarix.Common;
using Zentarix.LogicalTable.LogicalTableSearch;

namespace Zentarix.LogicalTable.SQLJoin
{
    /// <summary>
    /// One table of a query: the type named in SELECT or FROM, with its alias.
    /// </summary>
#if PORTABLE
    public
#else
    internal
#endif
        sealed class SingleTable : JoinItem
    {
        /// <summary>
        /// The type bits of a uid or of the type of a reference field.
        /// </summary>
        private const long TypeMaskBits = 0x7FFFFF0000000000L;

        public string typeName;
        /// <summary>
        /// ONLY: the type without its subtypes
        /// </summary>
        public bool isOnly;
        public TypeMetatable type;

        public SingleTable()
        {
            itemType = JoinItemType.Single;
        }

        /// <summary>
        /// Binds a parameter to the field of this table its name gives: a field ("Name", also in
        /// the forms "Person.Name" and "MyApp.Person.Name"), a path through reference fields
        /// ("Home.City.Name"), or either after the alias of this table ("p.Name").
        /// </summary>
        /// <param name="parameter">The parameter; its field, chain and base table are set</param>
        /// <param name="throwIfMissing">Throw instead of returning false when the table has no
        /// such field</param>
        /// <param name="ltByMask">Logical tables of the database by uid mask</param>
        /// <returns>True when the field belongs to this table</returns>
        public bool GetField(RpnParameter parameter, bool throwIfMissing, SyncLockDictionary<long, LogicalTable> ltByMask)
        {
            string path = parameter.Name;
            if (alias != null && path.StartsWith(alias + ".", StringComparison.Ordinal))
            {
                path = path.Substring(alias.Length + 1);
            }
            string[] parts = path.Split('.');
            List<FieldMetatable> chain = new List<FieldMetatable>();
            TypeMetatable current = type;
            int start = 0;
            while (start < parts.Length)
            {
                // the longest run of names that is a field of the current type
                FieldMetatable field = null;
                int end = parts.Length;
                while (end > start && !current.TryGetField(string.Join(".", parts, start, end - start), out field))
                {
                    end--;
                }
                if (field == null)
                {
                    if (throwIfMissing)
                    {
                        throw new ZentarixException(string.Format(Text.Field0DoesNotExist, parameter.Name));
                    }
                    return false;
                }
                chain.Add(field);
                start = end;
                if (start < parts.Length)
                {
                    LogicalTable referenced;
                    if (!ltByMask.TryGetValue(field.FieldType & TypeMaskBits, out referenced) || referenced.tableInfo == null)
                    {
                        if (throwIfMissing)
                        {
                            throw new ZentarixException(string.Format(Text.Field0DoesNotExist, parameter.Name));
                        }
                        return false;
                    }
                    current = referenced.tableInfo;
                }
            }

            parameter.baseTable = this;
            parameter.FieldInfo = chain[chain.Count - 1];
            parameter.infoChain = chain.Count > 1 ? chain : null;
            parameter.firstFieldByType = FieldsByType(type, chain[0]);
            parameter.lastFieldByType = FieldsByType(current, chain[chain.Count - 1]);
            // a path through an array is iterated (Default) unless ANY or ALL asked otherwise
            if (parameter.ArraySearcherMethod == ArraySearcher.NoneArray && chain.Exists(f => f.IsArray > 0))
            {
                parameter.ArraySearcherMethod = ArraySearcher.Default;
            }
            return true;
        }

        /// <summary>
        /// The field in the type and in each of its subtypes, by type mask.
        /// </summary>
        private static Dictionary<long, FieldMetatable> FieldsByType(TypeMetatable owner, FieldMetatable field)
        {
            Dictionary<long, FieldMetatable> result = new Dictionary<long, FieldMetatable>();
            result[owner.Mask] = field;
            if (owner.Children != null)
            {
                string declaringType = string.IsNullOrEmpty(field.DeclaringTypeName) ? owner.TypeName : field.DeclaringTypeName;
                foreach (TypeMetatable child in owner.Children)
                {
                    FieldMetatable childField;
                    if (child.TryGetField(declaringType + "." + field.FieldName, out childField)
                        || child.TryGetField(field.FieldName, out childField))
                    {
                        result[child.Mask] = childField;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Takes the condition for a scan of this table when all its field parameters are fields
        /// of this table.
        /// </summary>
        public override int AddCondition(Condition cond, SyncLockDictionary<long, LogicalTable> ltByMask)
        {
            int found = 0;
            foreach (RpnItem item in cond.RpnValues)
            {
                if (item.ItemType == RpnItemTypes.Parameter && GetField((RpnParameter)item, false, ltByMask))
                {
                    found++;
                }
            }
            if (found == cond.parametersCount)
            {
                physicalConditions.Add(cond);
            }
            return found;
        }
    }
}
