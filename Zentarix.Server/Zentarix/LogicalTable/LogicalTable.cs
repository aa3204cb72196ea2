/*
 * Binds one stored type to its physical table, which has a fixed-size part and a variable part, to
 * a primary index that maps each object uid to a record number, and to one secondary index for
 * each indexed field. Static methods create, rename and delete the storage entries of a type.
 * Instance methods insert, update, delete and read records, and they keep the primary and
 * secondary indexes in step with the physical table. The constructor opens the secondary indexes
 * from metadata before OpenTable opens the streams and the uid index, and Close releases all of
 * them. The "$LDT" table is a loose table that gets a special uid mask and no secondary indexes.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Zentarix.BPlusTree;
using Zentarix.FileSystem;
using Zentarix.Common;
using Zentarix.Client;
using Zentarix.FileSystem.Cache;

namespace Zentarix.LogicalTable
{
    internal class LogicalTable
    {
        /// <summary>
        /// Field name under which the uid index entries are named, always with field order 0.
        /// </summary>
        public const string UidFieldName = "$ID";
        public Database db;
        internal string name;
        public PhysicalTable pTable;
        /// <summary>
        /// Maps an object uid to the record number that pTable returned when the record was stored.
        /// </summary>
        internal SingleKeyTree<long> pk;
        private bool isLdtTable;
        /// <summary>
        /// OR-ed into every uid allocated by Insert. It comes from db.GetSpecialMask for "$LDT" and
        /// from the metadata Mask otherwise, and it stays 0 when no metadata exists for the table.
        /// </summary>
        internal long UidMask { get; private set; }
        /// <summary>
        /// Stays null for "$LDT" and when db.Meta is null, so every user checks for null before
        /// looping.
        /// </summary>
        internal IndexedField[] indexedFields;
        /// <summary>
        /// Lets Close run more than once without closing streams and trees twice.
        /// </summary>
        private bool isOpen;

        /// <summary>
        /// Looked up in db.Meta by name on every access, so it is null while the type has no
        /// metadata entry.
        /// </summary>
        public TypeMetatable tableInfo { get { return db.Meta[name]; } }

        internal LogicalTable(Database db, string name)
        {
            if (db == null)
                throw new ZentarixException(Text.BIsNull);


            this.db = db;
            this.name = name;
            isLdtTable = name == "$LDT";

            if (isLdtTable)
                UidMask = db.GetSpecialMask(name);

            // Secondary indexes are opened only for ordinary tables with metadata. A table with no
            // metadata entry gets an empty array, so fieldCount is 0.
            if (db.Meta != null && !isLdtTable)
            {
                if ( tableInfo != null)
                    UidMask = tableInfo.Mask;
                int fieldCount = tableInfo == null ? 0 : tableInfo.Fields.Length;
                int indexKind;
                List<IndexedField> ifs = new List<IndexedField>(fieldCount);
                // Starts at 1, so field 0 is never given a secondary index here. Insert and Update
                // treat the first bytes of the fixed record as the uid.
                for (int i = 1; i < fieldCount; i++) 
                {
                    FieldMetatable fm = tableInfo.Fields[i];
                    if ((indexKind = fm.IndexKind) > 0)
                    {
                        // The boolean argument is true only when IndexKind is 1. Case sensitivity
                        // is on for any nonzero IsCaseSensitive.
                        ITree tree = db.OpenIndex(name, fm.FieldName, fm.FieldOrder, (int)fm.FieldType, indexKind == 1, fm.Culture, fm.IsCaseSensitive==0 ? false : true);
                        ifs.Add(new IndexedField(tree, fm.FieldOffset, (int)fm.FieldType));
                    }
                }
                indexedFields = ifs.ToArray();
            }
            // Streams and the uid index open after the metadata-driven indexes, so a failure above
            // leaves pTable and pk unset.
            OpenTable();
            Logger.WriteLine(LoggerMode.Debug, "LogicalTable constructor: " + name);
        }

        /// <summary>
        /// Synchronized on a static method locks on the LogicalTable type, so UpdateTable,
        /// RenameTable, DeleteTable and the first CreateTable exclude one another.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static void UpdateTable(Database db, ClientTypeInfo typeInfo, IClientInterface client)
        {
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static void RenameTable(Database db, string oldName, string newName, IClientInterface client)
        {
            // The metadata object is fetched under the old name before the rename, so its field
            // list is still available for renaming the index entries below.
            TypeMetatable meta = db.Meta[oldName];
            db.Meta.RenameType(oldName, newName, client);

            db.Storage.RenameEntry(TableFactory.GetFixedTableName(oldName), TableFactory.GetFixedTableName(newName));
            db.Storage.RenameEntry(TableFactory.GetVariableTableName(oldName), TableFactory.GetVariableTableName(newName));
            string entryName;
            string idxEntryName;
            string datEntryName;
            // Only the index entry of the uid index is renamed. It has no data entry, as
            // DeleteTable notes.
            Database.GetIndexEntriesNames(oldName, UidFieldName, 0, out entryName, out idxEntryName, out datEntryName);
            string newEntryName;
            string newIdxEntryName;
            string newDatEntryName;
            Database.GetIndexEntriesNames(newName, UidFieldName, 0, out newEntryName, out newIdxEntryName, out newDatEntryName);
            db.Storage.RenameEntry(idxEntryName, newIdxEntryName);

            int fCount = meta.Fields.Length;
            List<IndexedField> ifs = new List<IndexedField>(fCount);
            for (int i = 1; i < fCount; i++)
            {
                FieldMetatable fm = meta.Fields[i];
                if (fm.IndexKind > 0)
                {
                    // Each secondary index has its own entries, named by table, field and order.
                    Database.GetIndexEntriesNames(oldName, fm.FieldName, fm.FieldOrder, out entryName, out idxEntryName, out datEntryName);
                    Database.GetIndexEntriesNames(newName, fm.FieldName, fm.FieldOrder, out newEntryName, out newIdxEntryName, out newDatEntryName);
                    // Secondary indexes have both an index entry and a data entry, and both follow
                    // the new table name.
                    db.Storage.RenameEntry(idxEntryName, newIdxEntryName);
                    db.Storage.RenameEntry(datEntryName, newDatEntryName);
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static void DeleteTable(Database db, string typeName, IClientInterface client)
        {
            // Only storage entries are removed here. db.Meta is not changed by this method.
            TypeMetatable meta = db.Meta[typeName];

            db.Storage.RemoveEntry(TableFactory.GetFixedTableName(typeName));
            db.Storage.RemoveEntry(TableFactory.GetVariableTableName(typeName));
            string idxEntryName;
            string datEntryName;
            string entryName;
            // The uid index is unique, so it has an index entry but no data entry to remove.
            Database.GetIndexEntriesNames(typeName, UidFieldName, 0, out entryName, out idxEntryName, out datEntryName);
            db.Storage.RemoveEntry(idxEntryName);

            int fCount = meta.Fields.Length;
            List<IndexedField> ifs = new List<IndexedField>(fCount);
            // Unlike RenameTable, this loop also examines field 0.
            for (int i = 0; i < fCount; i++)
            {
                FieldMetatable fm = meta.Fields[i];
                if (fm.IndexKind > 0)
                {
                    Database.GetIndexEntriesNames(typeName, fm.FieldName, fm.FieldOrder, out entryName, out idxEntryName, out datEntryName);
                    db.Storage.RemoveEntry(idxEntryName);
                    db.Storage.RemoveEntry(datEntryName);
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static void CreateTable(Database db, ClientTypeInfo typeInfo, IClientInterface client)
        {
            // "$LDT" is built as a loose table with no field layout. Other types take their fixed
            // layout and string count straight from typeInfo.
            if (typeInfo.TypeName == "$LDT")
                TableFactory.CreateLooseTable(db.Storage, "$LDT", db.VarFieldChunkSize);
            else
                TableFactory.CreateTable(db.Storage, typeInfo.TypeName, typeInfo.elementaryFields, typeInfo.stringFieldCount, db.VarFieldChunkSize);
            // Every table gets the uid index before any secondary index is created.
            db.CreateFixedSizeIndex(typeInfo.TypeName, UidFieldName, 0, 0, true); // only uid index
            // Metadata is recorded only when a client and a metadata store both exist, so a table
            // created without them is not registered in db.Meta.
            if (client != null && db.Meta != null)
                db.Meta.AddTableData(typeInfo, client, db.DbCode);
            // Each secondary index uses the field's own FieldNo and IndexSize.
            for (int i = 0; i < typeInfo.FieldData.Length; i++)
                if (typeInfo.FieldData[i].IsIndexed)
                    db.CreateIndex(typeInfo.TypeName, typeInfo.FieldData[i].Name, typeInfo.FieldData[i].FieldNo,
                            typeInfo.FieldData[i].Type, false, typeInfo.FieldData[i].IndexSize);
            // Asks the cache manager to share memory again now that new streams and trees exist.
            CacheManager.GetInstance().DistributeMemory();
        }

        /// <summary>
        /// Builds the layout from metadata. String fields only add to the variable-part count.
        /// Every other field adds its type size to the fixed layout, in field order.
        /// </summary>
        internal static void CreateTable(Database db, TypeMetatable meta, IClientInterface client)
        {
            if (meta.TypeName == "$LDT")
                TableFactory.CreateLooseTable(db.Storage, "$LDT", db.VarFieldChunkSize);
            else
            {
                // Worked case: fields long, string and int[] give strings = 1 and fixedFields =
                // [size of Long, llSizeInBytes]. An array field takes llSizeInBytes whatever its
                // element type, and that includes string arrays.
                int strings = 0;
                List<int> fixedFields = new List<int>();
                foreach (FieldMetatable fmt in meta.Fields)
                {
                    if (fmt.FieldType == (int)DBTypes.String && fmt.IsArray == 0)
                        strings++;
                    else
                        fixedFields.Add(fmt.IsArray > 0 ? Constants.llSizeInBytes : Utils.GetSize((DBTypes)fmt.FieldType));
                }
                TableFactory.CreateTable(db.Storage, meta.TypeName, fixedFields.ToArray(), strings, db.VarFieldChunkSize);
            }
            db.CreateFixedSizeIndex(meta.TypeName, UidFieldName, 0, 0, true); // only uid index
            // The type's own metatable record is inserted through a client DB connection. That
            // gives meta.UID, which is then copied into each field record before the field is
            // stored.
            if (client != null && db.Meta != null)
            {
                DB dbclient = new DB(client, DbPool.currentDbPoolId, db.DbCode);
                meta.UID = dbclient.InsertInternal(meta); // Insert the typeMetatable record
                foreach (FieldMetatable fmt in meta.Fields) // update the fields' TypeUID
                {
                    fmt.TypeUID = meta.UID;
                    dbclient.Store(fmt);
                }
            }
            foreach (FieldMetatable fmt in meta.Fields)
            {
                // Secondary indexes built from metadata always use size 128, unlike the
                // ClientTypeInfo overload, which uses each field's IndexSize.
                if (fmt.IndexKind > 0)
                    db.CreateIndex(meta.TypeName, fmt.FieldName, fmt.FieldOrder, fmt.FieldType, false, 128);
            }
            // When db.Meta is null, registration above is skipped, and the metadata store is
            // created only after this table and its indexes exist.
            if (db.Meta == null)
                db.Meta = new MetaTables(db, client);
            CacheManager.GetInstance().DistributeMemory();
        }

        /// <summary>
        /// Types already present in db.Meta are skipped, so repeating the call creates nothing
        /// twice. db.Meta must not be null.
        /// </summary>
        internal static void CreateTables(Database db, ClientTypeInfo[] typesInfo, IClientInterface client)
        {
            foreach (ClientTypeInfo ti in typesInfo)
                if (!db.Meta.ContainsTable(ti.TypeName))
                    LogicalTable.CreateTable(db, ti, client);
        }

        private void OpenTable()
        {
            // "$LDT" is read through LoosePhysicalTable, which the array methods below depend on.
            if (isLdtTable)
                pTable = new LoosePhysicalTable(db.Storage.GetStream(TableFactory.GetFixedTableName(name)), db.Storage.GetStream(TableFactory.GetVariableTableName(name)));
            else
            {
                var fixedS = db.Storage.GetStream(TableFactory.GetFixedTableName(name));
                var varS = db.Storage.GetStream(TableFactory.GetVariableTableName(name));
                pTable = new PhysicalTable(fixedS, varS);
            }
            // The uid index is opened with the same name, field and order that CreateTable used,
            // and it is cast to SingleKeyTree<long> so it can be indexed by uid.
            pk = (SingleKeyTree<long>)db.OpenIndex(name, UidFieldName, 0, 0, true, null, false);
            isOpen = true;
        }

        public long Insert(byte[] fixedData, byte[][] varData)
        {
            // The uid is stored in the first eight bytes of the fixed record, and 0 means a new
            // object.
            long uid = Utils.CastToLong(fixedData, 0);
            if (uid == 0L)
            { // new record			
                // Worked case: if AllocateUUID returns 5 and UidMask is 0x100000000, the uid is
                // 0x100000005. It is written back into fixedData, so both the stored record and
                // the caller's buffer carry it.
                uid = pTable.AllocateUUID() | UidMask;
                Common.Utils.CastToBytes(uid, fixedData, 0);
            }
            // A nonzero uid supplied by the caller is stored as given, with no allocation and no
            // mask.
            long nRec = pTable.Insert(fixedData, varData);
            pk[uid] = nRec;
            if (indexedFields != null)
                foreach (IndexedField f in indexedFields)
                    f.AddIndexValue(uid, fixedData, varData);

            return uid;
        }

        internal long InsertSimpleArray(long uid, byte[][] arrayRecord)
        {
            // The cast limits these four array methods to the loose "$LDT" table. On any other
            // table it throws InvalidCastException. CreateFixedRec places the uid and the loose
            // type tag in the fixed part.
            byte[] fixedRec = ((LoosePhysicalTable)pTable).CreateFixedRec(uid, LooseTypes.SimpleArray);
            // With uid 0, Insert allocates a new masked uid as usual.
            return Insert(fixedRec, arrayRecord);
        }
        internal void UpdateSimpleArray(long uid, byte[][] arrayRecord)
        {
            byte[] fixedRec = ((LoosePhysicalTable)pTable).CreateFixedRec(uid, LooseTypes.SimpleArray);
            Update(uid, fixedRec, arrayRecord);
        }

        internal long InsertComplexArray(long uid, byte[][] arrayRecord)
        {
            byte[] fixedRec = ((LoosePhysicalTable)pTable).CreateFixedRec(uid, LooseTypes.ComplexArray);
            return Insert(fixedRec, arrayRecord);
        }

        internal void UpdateComplexArray(long uid, byte[][] arrayRecord)
        {
            byte[] fixedRec = ((LoosePhysicalTable)pTable).CreateFixedRec(uid, LooseTypes.ComplexArray);
            Update(uid, fixedRec, arrayRecord);
        }

        internal long[] Get()
        {
            List<long> r = new List<long>();
            // Returns every uid in the order that pk.Keys yields them.
            foreach (long l in pk.Keys)
                r.Add(l);
            return r.ToArray();
        }

        internal IEnumerable<long> Get(LogicalTable table, string query)
        {
           
            return null;
        }

        internal IEnumerable<long> GetSectors(IEnumerable<long> uids)
        {
            // Lazy: the lookups run only as the result is enumerated. Uids missing from pk are
            // skipped, so result positions need not match input positions.
            foreach (long uid in uids)
            {
                long nSector;
                if (pk.TryGetValue(uid, out nSector))
                    yield return nSector;
            }
        }

        internal long[] GetSectors(long[] uids)
        {
            long nSector;
            List<long> r = new List<long>();
            // Eager version of the method above, and it also skips missing uids silently.
            for (int i = 0; i < uids.Length; i++)
            {
                if (pk.TryGetValue(uids[i], out nSector))
                    r.Add(nSector);
            }
            return r.ToArray();
        }

        internal int GetRecords(IEnumerable<long> uids, out byte[][] fixedData, out byte[][][] varData)
        {
            int count = 0;
            List<byte[]> fds = new List<byte[]>();
            List<byte[][]> vds = new List<byte[][]>();
            byte[] fd;
            byte[][] vd;
            // Missing uids are skipped. fixedData[i] and varData[i] belong to the same record, and
            // count equals the length of both arrays.
            foreach (long uid in uids)
                if (GetRecord(uid, out fd, out vd))
                {
                    fds.Add(fd);
                    vds.Add(vd);
                    count++;
                }
            fixedData = fds.ToArray();
            varData = vds.ToArray();
            return count;
        }

        internal bool GetRecord(long uid, out byte[] fixedRec, out byte[][] varRec)
        {
            fixedRec = null;
            varRec = null;
            long nSector;
            if (pk.TryGetValue(uid, out nSector))
            {
                // Returns false when the uid is not in pk or when pTable yields no fixed part for
                // its record number.
                pTable.Get(nSector, out fixedRec, out varRec);
                return fixedRec != null ;
            }
            return false;
        }

        internal void Close()
        {
            Logger.WriteLine(LoggerMode.Debug, "Logical table Close(): " + name);
            // Secondary indexes are closed through db.CloseIndex for each indexed field in the
            // metadata, not through indexedFields. When tableInfo is null, only the table and pk
            // are closed.
            if (isOpen)
            {
                pTable.Close();
                pk.Close();

                if (tableInfo != null ) 
                    foreach (FieldMetatable fm in tableInfo.Fields) 
                        if (fm.IndexKind > 0) 
                            db.CloseIndex(fm); 
            }
            // Cleared even when the table was already closed, which keeps later calls harmless.
            isOpen = false;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void Delete(long objectUid)
        {
            long nRec;
            // An unknown uid, or a record with no fixed part, makes Delete do nothing.
            if (!pk.TryGetValue(objectUid, out nRec))
                return;
            byte[] fixedData;
            byte[][] varData;
            // The old record must be read first, because the secondary index keys to remove are
            // decoded from its bytes.
            pTable.Get(nRec, out fixedData, out varData);
            if (fixedData == null)
                return;
            if (indexedFields != null)
                foreach (IndexedField f in indexedFields)
                    f.DeleteIndexValue(objectUid, fixedData, varData);
            // Order: secondary index keys, then the uid mapping, then the physical record.
            pk.Remove(objectUid);
            pTable.Remove(nRec);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void Update(long objectUid, byte[] fixedData, byte[][] varData)
        {
            // A non-positive uid or a null fixed part is ignored without error.
            if (objectUid <= 0 || fixedData == null)
                return;

            long nRec;
            nRec = pk[objectUid];
            byte[] fd;
            byte[][] vd;
            // The old contents are read so their index keys can be removed after the write.
            pTable.Get(nRec, out fd, out vd);

            if (fixedData == null)
                return;
            // Forces the stored record to carry objectUid in its first eight bytes, whatever the
            // caller's buffer held there.
            Common.Utils.CastToBytes(objectUid, fixedData, 0);
            // pTable.Update returns the record number to keep, which can differ from nRec, so pk
            // is reassigned.
            pk[objectUid] = pTable.Update(nRec, fixedData, varData);
            if (indexedFields != null)
                foreach (IndexedField f in indexedFields)
                    f.UpdateIndexValue(objectUid, objectUid, fd, vd, fixedData, varData);
        }

        internal long GetSector(long uid)
        {
            long nRec = -1;
            // Unlike GetRecord, this gives no found flag. The result is whatever pk.TryGetValue
            // writes to its out parameter.
            pk.TryGetValue(uid, out nRec);
            return nRec;
        }

        /// <summary>
        /// Wraps one secondary index tree and decodes its key from the record bytes. Inserts and
        /// removals go through delegates bound to that tree's typed Insert and Remove methods.
        /// </summary>
        internal class IndexedField
        {
            /// <summary>
            /// Byte offset into the fixed record for most types. For String it is an index into the
            /// variable-part array instead.
            /// </summary>
            private int offset;
            public DBTypes type;
            /// <summary>
            /// Holds one of the AddTo delegates, and deleteValue holds the matching RemoveFromTree.
            /// They are stored as object and cast back by type in AddIndexValue and
            /// DeleteIndexValue.
            /// </summary>
            private object insertValue;
            private object deleteValue;

            internal delegate long AddToULongTree(ulong key, long value);
            internal delegate long AddToLongTree(long key, long value);
            internal delegate long AddToDoubleTree(double key, long value);
            internal delegate long AddToDateTimeTree(DateTime key, long value);
            internal delegate long AddToStringTree(string key, long value);
            internal delegate long AddToDecimalTree(decimal key, long value);
            internal delegate long AddToGuidTree(Guid key, long value);
            internal delegate long AddToIntTree(int key, long value);
            internal delegate bool RemoveFromTree<T>(T key, long value);

            public IndexedField(ITree tree, int fieldOffset, int type)
            {
                this.type = Utils.ToDBTypes(type);
                offset = fieldOffset;
                // Narrow types share wider trees. Uint goes to a long tree because values such as
                // 4,000,000,000 exceed int range. Ulong has its own tree because it can exceed
                // long. Float shares the double tree, and Bool, Byte, Sbyte, Short and Ushort
                // share the int tree.
                switch (this.type)
                {
                    case DBTypes.Ulong:
                        insertValue = new AddToULongTree(((ITree<ulong>)tree).Insert);
                        deleteValue = new RemoveFromTree<ulong>(((ITree<ulong>)tree).Remove);
                        break;
                    case DBTypes.Long:
                    case DBTypes.Uint:
                    case DBTypes.Object:
                        insertValue = new AddToLongTree(((ITree<long>)tree).Insert);
                        deleteValue = new RemoveFromTree<long>(((ITree<long>)tree).Remove);
                        break;
                    case DBTypes.Double:
                    case DBTypes.Float:
                        insertValue = new AddToDoubleTree(((ITree<double>)tree).Insert);
                        deleteValue = new RemoveFromTree<double>(((ITree<double>)tree).Remove);
                        break;
                    case DBTypes.DateTime:
                        insertValue = new AddToDateTimeTree(((ITree<DateTime>)tree).Insert);
                        deleteValue = new RemoveFromTree<DateTime>(((ITree<DateTime>)tree).Remove);
                        break;
                    case DBTypes.Guid:
                        insertValue = new AddToGuidTree(((ITree<Guid>)tree).Insert);
                        deleteValue = new RemoveFromTree<Guid>(((ITree<Guid>)tree).Remove);
                        break;
                    case DBTypes.Int:
                    case DBTypes.Bool:
                    case DBTypes.Short:
                    case DBTypes.Ushort:
                    case DBTypes.Byte:
                    case DBTypes.Sbyte:
                        insertValue = new AddToIntTree(((ITree<int>)tree).Insert);
                        deleteValue = new RemoveFromTree<int>(((ITree<int>)tree).Remove);
                        break;
                    case DBTypes.String:
                        insertValue = new AddToStringTree(((ITree<string>)tree).Insert);
                        deleteValue = new RemoveFromTree<string>(((ITree<string>)tree).Remove);
                        break;
                    case DBTypes.Decimal:
                        insertValue = new AddToDecimalTree(((ITree<decimal>)tree).Insert);
                        deleteValue = new RemoveFromTree<decimal>(((ITree<decimal>)tree).Remove);
                        break;
                    default:
                        insertValue = null;
                        deleteValue = null;
                        break;
                }
                // Any type not handled above makes construction fail, so a table cannot open with
                // an unsupported indexed field.
                if (insertValue == null)
                    throw new ZentarixException(Text.TheParameterIsNotOfAValidOrSupportedTreeType);
            }
            /// <summary>
            /// The value passed as sectorNo is whatever the caller supplies. LogicalTable passes
            /// the object uid.
            /// </summary>
            public void AddIndexValue(long sectorNo, byte[] fixedData, byte[][] varData)
            {
                switch (this.type)
                {
                    case DBTypes.Ulong:
                        ((AddToULongTree)insertValue)(Utils.CastToUlong(fixedData, offset), sectorNo);
                        break;
                    case DBTypes.Long:
                        ((AddToLongTree)insertValue)(Utils.CastToLong(fixedData, offset), sectorNo);
                        break;
                    case DBTypes.Uint:
                        ((AddToLongTree)insertValue)(Utils.CastToUint(fixedData, offset), sectorNo);
                        break;
                    case DBTypes.Double:
                        ((AddToDoubleTree)insertValue)(Utils.CastToDouble(fixedData, offset), sectorNo);
                        break;
                    case DBTypes.Float:
                        ((AddToDoubleTree)insertValue)(Utils.CastToFloat(fixedData, offset), sectorNo);
                        break;
                    // DateTime fields hold DateTime.ToBinary form as eight bytes at the offset.
                    case DBTypes.DateTime:
                        ((AddToDateTimeTree)insertValue)(DateTime.FromBinary(Utils.CastToLong(fixedData, offset)), sectorNo);
                        break;
                    case DBTypes.Int:
                        ((AddToIntTree)insertValue)(Utils.CastToInt(fixedData, offset), sectorNo);
                        break;
                    case DBTypes.Short:
                        ((AddToIntTree)insertValue)(Utils.CastToShort(fixedData, offset), sectorNo);
                        break;
                    case DBTypes.Ushort:
                        ((AddToIntTree)insertValue)(Utils.CastToUshort(fixedData, offset), sectorNo);
                        break;
                    case DBTypes.Byte:
                    case DBTypes.Bool:
                        ((AddToIntTree)insertValue)(Utils.CastToByte(fixedData, offset), sectorNo);
                        break;
                    case DBTypes.Sbyte:
                        ((AddToIntTree)insertValue)(Utils.CastToSbyte(fixedData, offset), sectorNo);
                        break;
                    // For String fields the offset is an index into varData, not a byte offset
                    // into fixedData. The string is decoded from the start of that entry.
                    case DBTypes.String:
                        ((AddToStringTree)insertValue)(Utils.CastToString(varData[offset], 0), sectorNo);
                        break;
                    case DBTypes.Decimal:
                        ((AddToDecimalTree)insertValue)(Utils.CastToDecimal(fixedData, offset), sectorNo);
                        break;
                    case DBTypes.Guid:
                        ((AddToGuidTree)insertValue)(Utils.CastToGuid(fixedData, offset), sectorNo);
                        break;
                }
            }
            /// <summary>
            /// Decodes the key exactly as AddIndexValue does, so the same bytes remove the entry
            /// they added.
            /// </summary>
            public void DeleteIndexValue(long sectorNo, byte[] fixedData, byte[][] varData)
            {
                switch (this.type)
                {
                    case DBTypes.Ulong:
                        ((RemoveFromTree<ulong>)deleteValue)(Utils.CastToUlong(fixedData, offset), sectorNo);
                        break;
                    case DBTypes.Long:
                        ((RemoveFromTree<long>)deleteValue)(Utils.CastToLong(fixedData, offset), sectorNo);
                        break;
                    case DBTypes.Uint:
                        ((RemoveFromTree<long>)deleteValue)(Utils.CastToUint(fixedData, offset), sectorNo);
                        break;
                    case DBTypes.Double:
                        ((RemoveFromTree<double>)deleteValue)(Utils.CastToDouble(fixedData, offset), sectorNo);
                        break;
                    case DBTypes.Float:
                        ((RemoveFromTree<double>)deleteValue)(Utils.CastToFloat(fixedData, offset), sectorNo);
                        break;
                    case DBTypes.DateTime:
                        ((RemoveFromTree<DateTime>)deleteValue)(DateTime.FromBinary(Utils.CastToLong(fixedData, offset)), sectorNo);
                        break;
                    case DBTypes.Int:
                        ((RemoveFromTree<int>)deleteValue)(Utils.CastToInt(fixedData, offset), sectorNo);
                        break;
                    case DBTypes.Short:
                        ((RemoveFromTree<int>)deleteValue)(Utils.CastToShort(fixedData, offset), sectorNo);
                        break;
                    case DBTypes.Ushort:
                        ((RemoveFromTree<int>)deleteValue)(Utils.CastToUshort(fixedData, offset), sectorNo);
                        break;
                    case DBTypes.Byte:
                    case DBTypes.Bool:
                        ((RemoveFromTree<int>)deleteValue)(Utils.CastToByte(fixedData, offset), sectorNo);
                        break;
                    case DBTypes.Sbyte:
                        ((RemoveFromTree<int>)deleteValue)(Utils.CastToSbyte(fixedData, offset), sectorNo);
                        break;
                    case DBTypes.String:
                        ((RemoveFromTree<string>)deleteValue)(Utils.CastToString(varData[offset], 0), sectorNo);
                        break;
                    case DBTypes.Decimal:
                        ((RemoveFromTree<decimal>)deleteValue)(Utils.CastToDecimal(fixedData, offset), sectorNo);
                        break;
                    case DBTypes.Guid:
                        ((RemoveFromTree<Guid>)deleteValue)(Utils.CastToGuid(fixedData, offset), sectorNo);
                        break;
                }
            }
            /// <summary>
            /// Always removes and then adds, even when the key is unchanged. The old data must be
            /// the record as it was stored before the update.
            /// </summary>
            public void UpdateIndexValue(long oldSectorNo, long newSectorNo, byte[] oldFixedData, byte[][] oldVarData, byte[] newFixedData, byte[][] newVarData)
            {
                DeleteIndexValue(oldSectorNo, oldFixedData, oldVarData);
                AddIndexValue(newSectorNo, newFixedData, newVarData);
            }
        }
    }
}
