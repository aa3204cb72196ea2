/*
 * Keeps an in-memory catalogue of the type and field metadata of one database, indexed three ways:
 * by full type name, by short name and by UID. The constructor opens the meta type and meta field
 * logical tables and loads the catalogue. LoadMetaInfo groups field rows by their owning type,
 * builds each type's name-keyed field caches and object field offsets, and then links each type to
 * all of its descendants. AddTableData writes a new type and its fields through a client DB, and
 * RenameType and DeleteType change both the stored rows and the dictionaries. Masks for new types
 * grow from a running maximum.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Zentarix.BPlusTree;
using Zentarix.Client;
using Zentarix.Common;
using Zentarix.FileSystem;

namespace Zentarix.LogicalTable
{
    internal class MetaTables
    {
        /// <summary>
        /// Each mask step is 2^40, so from the starting value 2^48 (MinUserTypeMask) the first
        /// generated mask is 2^48 + 2^40 and the next is 2^48 + 2*2^40.
        /// </summary>
        internal const long MaskIncreaseStep = 0x10000000000;
        /// <summary>
        /// Keeps bits 40 to 62 and clears the low 40 bits and the sign bit; ResolveType uses it on
        /// a uid before looking it up.
        /// </summary>
        internal const long ExtractMask = 0x7fffff0000000000L;
        internal const long ExtractSpecialMask = 0xFF0000000000L;
        internal const long MinUserTypeMask = 0x1000000000000L;
        /// <summary>
        /// Equal to one mask step; LoadMetaInfo counts a field whose FieldType is at least this
        /// value as an object field.
        /// </summary>
        internal const long LdtMask = 0x10000000000L;

        /// <summary>
        /// The same TypeMetatable objects are stored under the full TypeName here, under UID in
        /// uids and under ShortName in shortNames.
        /// </summary>
        internal SyncLockDictionary<string, TypeMetatable> tables;
        private SyncLockDictionary<long, TypeMetatable> uids;
        private SyncLockDictionary<string, TypeMetatable> shortNames;
        /// <summary>
        /// Highest mask known to this instance; it is raised by loading, GetNewMask and
        /// AddTableData, so each mask generated here is above every mask seen before.
        /// </summary>
        private long currentMaxMask = MinUserTypeMask;
        private Database db;
        private LogicalTable ltTypes;
        private LogicalTable ltFields;

        /// <summary>
        /// ltTypes and ltFields are opened here and used later by UpdateMetaTable, DeleteType and
        /// Close.
        /// </summary>
        public MetaTables(Database db, IClientInterface client) 
        {
            Logger.WriteLine(LoggerMode.Debug, "MetaTables constructor: " + db.Name);
            this.db = db;
            tables = new SyncLockDictionary<string, TypeMetatable>();
            shortNames = new SyncLockDictionary<string, TypeMetatable>();
            uids = new SyncLockDictionary<long, TypeMetatable>();
            ltTypes = db[Database.MetaTypeName];
            ltFields = db[Database.MetaFieldName];
            LoadMetaInfo(client, db.DbCode);
        }

        /// <summary>
        /// Creating dictionary for tables and dictionary for fields
        /// </summary>
        internal void LoadMetaInfo(IClientInterface client, int dbCode)
        {
            Zentarix.Client.DB DB = new Zentarix.Client.DB(client, DbPool.currentDbPoolId, dbCode);

            // Clearing first makes a reload rebuild the dictionaries from scratch; currentMaxMask
            // is not reset, so it can only rise.
            tables.Clear();
            uids.Clear();
            shortNames.Clear();

            // Local type validation is turned off while the meta rows are read and put back to its
            // earlier value once the fields are read.
            var valTypes = DB.ValidateLocalTypes;
            DB.ValidateLocalTypes = false;
            var typeEnv = DB.GetEnvelope<TypeMetatable>();

            foreach (var type in typeEnv)
            {
                // The envelope's Uid is copied onto the value so that UpdateMetaTable and
                // DeleteType can later address the row through type.UID.
                type.Value.UID = type.Uid;
                tables.Add(type.Value.TypeName, type.Value);
                uids.Add(type.Uid, type.Value);
                shortNames.Add(type.Value.ShortName, type.Value);
                if (type.Value.Mask > currentMaxMask)
                {
                    currentMaxMask = type.Value.Mask;
                }
            }
            // Field rows are grouped by the UID of their owning type before any type is touched.
            var fieldsGrouped = new Dictionary<long, List<FieldMetatable>>();

            var fields = DB.Get<FieldMetatable>();

            foreach (var field in fields)
            {
                field.UID = DB.GetUid(field);
                long TypeId;
                TypeId = field.TypeUID;
                List<FieldMetatable> fl;
                if (!fieldsGrouped.TryGetValue(TypeId, out fl))
                    fieldsGrouped.Add(TypeId, fl = new List<FieldMetatable>());
                fl.Add(field);
            }

            DB.ValidateLocalTypes = valTypes;

            // Only types that own at least one field row get Fields, the three name caches and
            // ObjectFieldOffsets set here.
            foreach (var typeId in fieldsGrouped.Keys)
            {
                var type = uids[typeId];
                type.Fields = fieldsGrouped[typeId].ToArray();
                var fieldCount = type.Fields.Length;
                var objectFields = new List<int>();
                // fieldsCache is keyed by full type name plus field, fieldsCacheMedium by short
                // type name plus field, and fieldsCacheShort by the bare field name unless the
                // name is decorated.
                type.fieldsCache = new Dictionary<string, FieldMetatable>(fieldCount);
                type.fieldsCacheShort = new Dictionary<string, FieldMetatable>(fieldCount);
                type.fieldsCacheMedium = new Dictionary<string, FieldMetatable>(fieldCount);

                for (var i = 0; i < fieldCount; i++)
                {
                    var field = type.Fields[i];
                    field.Parent = type;

                    // DecorateName prefixes the declaring type's short name in both short-keyed
                    // caches. Example: field Name declared on App.Base (short name Base) gets the
                    // keys "Base.Name" in the short and medium caches and "App.Base.Name" in the
                    // full cache, so it does not clash with another Name.
                    if (field.DecorateName)
                    {
                        var fieldName = tables[field.DeclaringTypeName].ShortName + "." + field.FieldName;
                        type.fieldsCacheShort.Add(fieldName, field);
                        type.fieldsCacheMedium.Add(fieldName, field);
                    }
                    else
                    {
                        type.fieldsCacheShort.Add(field.FieldName, field);
                        type.fieldsCacheMedium.Add(uids[typeId].ShortName + "." + field.FieldName, field);
                    }
                    // When a declaring type is recorded, the full key uses that type's name and
                    // not the owning type's name.
                    if (String.IsNullOrEmpty(field.DeclaringTypeName))
                        type.fieldsCache.Add(uids[typeId].TypeName + "." + field.FieldName, field);
                    else 
                        type.fieldsCache.Add(tables[field.DeclaringTypeName].TypeName + "." + field.FieldName, field);
                    // Fields at or above LdtMask, and array fields, have their offsets collected
                    // in the order the field rows were read.
                    if (field.FieldType >= LdtMask || field.IsArray > 0 )
                        objectFields.Add(field.FieldOffset);
                }

                type.ObjectFieldOffsets = objectFields.ToArray();
            }
            InitializeChildren(tables);
        }


        /// <summary>
        /// Gives each type an array of all of its descendants, not only its direct children. For
        /// each type with a parent, it walks up ParentTypeName through the indexer until a type has
        /// no parent, adding the type to each ancestor once. Example: with C under B under A, C
        /// goes to B and A and B goes to A, so A.Children holds B and C.
        /// </summary>
        private void InitializeChildren(Dictionary<string, TypeMetatable> tables)
        {
            var children = new Dictionary<string, List<TypeMetatable>>();
            foreach (var typeName in tables.Keys)
                children[typeName] = new List<TypeMetatable>();
            string parentName;

            foreach (var kvp in tables)
            {
                if (string.IsNullOrEmpty(kvp.Value.ParentTypeName))
                    continue;

                // The direct parent gets the type here, and the Contains check in the loop keeps
                // it from being added a second time.
                children[parentName = kvp.Value.ParentTypeName].Add(kvp.Value);   
                while (!String.IsNullOrEmpty(parentName))
                {
                    if (!children[parentName].Contains(kvp.Value))
                        children[parentName].Add(kvp.Value);
                    parentName = this[parentName].ParentTypeName;
                }

            }

            foreach (var tn in tables.Keys)
                this[tn].Children = children[tn].ToArray();
        }

        /// <summary>
        /// Advances the running maximum by one step and returns the new value.
        /// </summary>
        internal long GetNewMask()
        {
            return currentMaxMask += MaskIncreaseStep;
        }

        /// <summary>
        /// The last entry of typeInfo.Parents is taken as the direct parent; with no parents, both
        /// parent names stay empty. The type and field rows are written to the database, and the
        /// in-memory dictionaries are filled when LoadMetaInfo runs.
        /// </summary>
        public void AddTableData(ClientTypeInfo typeInfo, IClientInterface client, int dbCode)
        {
            Zentarix.Client.DB DB = new Zentarix.Client.DB(client, DbPool.currentDbPoolId, dbCode);

            var parentTypeName = String.Empty;
            var parentShortName = String.Empty;
            var par = typeInfo.Parents.Length > 0 ? typeInfo.Parents[typeInfo.Parents.Length - 1] : null;
            if (par != null)
            {
                parentTypeName = par.TypeName;
                parentShortName = par.TypeShortName;
            }

            // Fields gets one slot for $ID plus one per elementary and string field. A
            // typeInfo.Type of 0 draws a new mask and raises currentMaxMask; any other value is
            // used directly as the mask.
            var tableMeta =
                new TypeMetatable()
                    {
                        TypeName = typeInfo.TypeName,
                        ShortName = typeInfo.TypeShortName,
                        FileName = TableFactory.GetFixedTableName(typeInfo.TypeName),
                        IndexFile = TableFactory.GetPrimaryKeyName(typeInfo.TypeName),
                        CreatedAt = DateTime.Now,
                        CreatedBy = Thread.CurrentPrincipal.Identity.Name,
                        Fields = new FieldMetatable[typeInfo.elementaryFields.Length + typeInfo.stringFieldCount], 
                        TrueVarFieldsCount = typeInfo.realStringFieldCount,
                        Mask = typeInfo.Type == 0 ? currentMaxMask += MaskIncreaseStep : typeInfo.Type,
                        ParentTypeName = parentTypeName,
                        ParentShortName = parentShortName
                    };
            // The type row is inserted first because its uid becomes the TypeUID of every field
            // row.
            var uid = DB.InsertInternal(tableMeta);

            // Slot 0 holds the $ID field at offset 0 with IndexKind 1, and user fields start at
            // slot 1, which is why this method and ValidateType shift indexes by one.
            if (tableMeta.Fields.Length > 0)
            {
                var fieldMeta = new FieldMetatable()
                                    {
                                        FieldName = "$ID",
                                        FieldType = 0,
                                        FieldOffset = 0,
                                        FieldOrder = 0,
                                        TypeUID = uid,
                                        IndexKind = 1,
                                        Parent = tableMeta
                                    };
                tableMeta.Fields[0] = fieldMeta;
                DB.Store(fieldMeta);
            }

            // Sorting puts equal names next to each other, and each repeated name is listed once.
            // Example: names [Id, Name, Name] give fieldDupList [Name].
            var fieldCount = typeInfo.FieldData.Length;
            var sortFields = new string[fieldCount];
            for (int i = 0; i < fieldCount; i++)
                sortFields[i] = typeInfo.FieldData[i].Name;
            Array.Sort(sortFields);
            var fieldDupList = new List<string>();
            for (var i = 0; i < sortFields.Length - 1; i++)
                if (sortFields[i] == sortFields[i + 1] && !fieldDupList.Contains(sortFields[i]))
                    fieldDupList.Add(sortFields[i]);

            // FieldData entry i fills slot i+1, and the loop runs Fields.Length - 1 times, so
            // FieldData needs at least that many entries; with no slots the loop does not run.
            for (int i = 0; i < tableMeta.Fields.Length - 1; i++)
            {
                var fieldData = typeInfo.FieldData[i];
                // DecorateName is true only for a name that appears more than once and has a
                // declaring type, and it drives the prefixed keys built in LoadMetaInfo.
                var fieldMeta = new FieldMetatable
                                    {
                                        FieldName = fieldData.Name,
                                        FieldType = fieldData.Type,
                                        FieldOffset = fieldData.FieldOffset,
                                        FieldOrder = fieldData.FieldNo,
                                        TypeUID = uid,
                                        IndexKind = fieldData.IsIndexed ? 2 : 0, // 0x02 maps to indexed
                                        IsArray = fieldData.IsArray,    
                                        DeclaringTypeName = fieldData.DeclaringTypeFullName,
                                        Parent = tableMeta,
                                        DecorateName = fieldDupList.Contains(fieldData.Name) && !String.IsNullOrEmpty(fieldData.DeclaringTypeFullName)
                                    };
                // Culture and case sensitivity are kept only for indexed string fields.
                if (fieldMeta.IndexKind != 0 && fieldMeta.FieldType == (long)DBTypes.String)
                {
                    fieldMeta.Culture = typeInfo.FieldData[i].IndexCulture;
                    fieldMeta.IsCaseSensitive = typeInfo.FieldData[i].IsIndexCaseSensitive ? 1 : 0; 

                }
                // Each field row is stored as soon as it is built, and the in-memory Fields array
                // is filled alongside.
                tableMeta.Fields[i + 1] = fieldMeta;
                DB.Store(fieldMeta);
            }
        }

        /// <summary>
        /// Matches full or short names, and also the two meta table names, which are not in the
        /// dictionaries, so the indexer returns null for them.
        /// </summary>
        public bool ContainsTable(string typeName)
        {
            return tables.ContainsKey(typeName) || shortNames.ContainsKey(typeName)
                   || typeName == Database.MetaTypeName || typeName == Database.MetaFieldName;
        }

        /// <summary>
        /// Full names are tried before short names, so when a short name equals another type's full
        /// name, the full-name match wins; an unknown name gives null.
        /// </summary>
        public virtual TypeMetatable this[string typeName]
        {
            get
            {
                TypeMetatable result;
                return tables.TryGetValue(typeName, out result) || shortNames.TryGetValue(typeName, out result)
                           ? result
                           : null;
            }
        }

        /// <summary>
        /// Each meta table is closed and then set to null, so a second call does nothing.
        /// </summary>
        internal void Close()
        {
            if (ltTypes != null)
            {
                ltTypes.Close();
                ltTypes = null;    
            }
            if (ltFields != null)
            {
                ltFields.Close();
                ltFields = null;
            }

            GC.KeepAlive(ltTypes);
            GC.KeepAlive(ltFields);
        }

        /// <summary>
        /// Returns true only when both names match, the stored type has exactly one more field than
        /// typeInfo (the $ID slot), and each user field matches by name in the same order. A
        /// negative incoming Type skips the type check for that field. Example: stored [$ID, A, B]
        /// matches incoming [A, B] but not [B, A].
        /// </summary>
        internal bool ValidateType(TypeMetatable typeMeta, ClientTypeInfo typeInfo)
        {
            //1. Check names
            if (typeMeta.TypeName == typeInfo.TypeName && typeMeta.ShortName == typeInfo.TypeShortName)
            {
                //2. Check number of fields

                if (typeInfo.FieldData == null || typeMeta.Fields == null
                    || typeInfo.FieldData.Length != typeMeta.Fields.Length - 1)
                    return false;
                
                //3. Check names of fields
                for (int i = 0; i < typeInfo.FieldData.Length; i++)
                {
                    if (typeMeta.Fields[i + 1].FieldName != typeInfo.FieldData[i].Name)
                        return false;
                    //4. check data types
                    if (typeMeta.Fields[i + 1].FieldType != typeInfo.FieldData[i].Type && typeInfo.FieldData[i].Type >= 0)
                        return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The low 40 bits and the sign bit are cleared before the lookup, so uids that differ only
        /// in those bits resolve to the same type; a uid with no match gives null.
        /// </summary>
        internal string ResolveType(long uid)
        {
            TypeMetatable type;
            if (!uids.TryGetValue(uid & ExtractMask, out type))
                return null;
            return type.TypeName;
        }

        /// <summary>
        /// The short name becomes the text after the last '.', or the whole name when there is no
        /// dot, because LastIndexOf gives -1 and Substring(0) returns everything; for example
        /// "App.Model.Person" gives "Person". The stored row is updated before the name
        /// dictionaries are rekeyed, and uids needs no change because the UID stays the same. An
        /// unknown old name does nothing.
        /// </summary>
        internal void RenameType(string oldTypeName, string newTypeName, IClientInterface client)
        {
            TypeMetatable type;
            if (tables.TryGetValue(oldTypeName, out type))
            {
                type.TypeName = newTypeName;
                var ind = newTypeName.LastIndexOf('.');

                var oldShortName = type.ShortName;
                type.ShortName = newTypeName.Substring(ind + 1);
                UpdateMetaTable(type, client);
                tables[newTypeName] = tables[oldTypeName];
                tables.Remove(oldTypeName);

                shortNames.Remove(oldShortName);
                shortNames[type.ShortName] = type;
            }

        }

        /// <summary>
        /// Serializes the type and overwrites its row at UID in the meta type table, so it has to
        /// run before Close sets ltTypes to null.
        /// </summary>
        internal void UpdateMetaTable(TypeMetatable metaTable, IClientInterface client)
        {
            Zentarix.Client.DB DB = new Zentarix.Client.DB(client, DbPool.currentDbPoolId, db.DbCode);

            byte[] data;
            byte[][] varData;
            DB.SerializeObsolete(metaTable, out data, out varData);
            ltTypes.Update(metaTable.UID, data, varData);
        }

        /// <summary>
        /// Deletes the type row and each field row by UID, then removes the type from all three
        /// dictionaries; an unknown name does nothing.
        /// </summary>
        internal void DeleteType(string oldName, IClientInterface client)
        {
            TypeMetatable curr;
            if (tables.TryGetValue(oldName, out curr))
            {
                ltTypes.Delete(curr.UID);
                foreach (var field in curr.Fields)
                    ltFields.Delete(field.UID);

                tables.Remove(curr.TypeName);
                shortNames.Remove(curr.ShortName);
                uids.Remove(curr.UID);
            }
        }
    }
}
