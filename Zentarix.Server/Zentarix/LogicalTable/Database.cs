/*
 * Manages one database: it creates, lists and deletes database files, owns the storage, physical
 * tables, metatables and logical tables, and routes inserts, reads, deletes and SQL queries to
 * them. Logical tables are reached two ways: by type name through the indexer, which creates and
 * caches them in LTables on first use, and by uid mask through LTbyMask, which InitializeLTbyMask
 * rebuilds from the metatables. Whenever metadata changes, the sequence Meta.LoadMetaInfo,
 * FillLTables, InitializeLTbyMask is rerun so both caches agree with it. The constructor only
 * prepares storage; InitializeDbData must run before Meta, ldt or LTbyMask are usable. Inserts
 * resolve or create the batch's tables, assign uids, patch cross-references and then write rows.
 * Queries are parsed, optimized against the cached B+ tree indexes, run through index or
 * physical-table searches, and trimmed by TOP and SKIP.
 */
using System;
using System.Collections.Generic;
using Zentarix.FileSystem.Cache;
using System.IO;
using Zentarix.Client;
using Zentarix.FileSystem.SystemStorage;
using Zentarix.FileSystem;
using Zentarix.Common;
using System.Runtime.CompilerServices;
using System.Globalization;
using Zentarix.LogicalTable.SQLJoin;
using Zentarix.BPlusTree;
using Zentarix.BPlusTree.Comparers;
using Zentarix.Common.LogicalTable;
using Zentarix.Common.ClientInterface;
using Zentarix.LogicalTable.LogicalTableSearch;
using Zentarix.LogicalTable.Optimizer;
using Zentarix.LogicalTable.Backup;

namespace Zentarix.LogicalTable
{
    /// <summary>
    /// Defines the methods to create, operate and close an Zentarix database object
    /// </summary>
    internal class Database
    {
        /// <summary>
        /// Compared against incoming type names in GetOrCreateLogicalTables so that writes to the
        /// two metatables go straight to their existing tables without any table creation.
        /// </summary>
        internal const string MetaTableTypeName = "Zentarix.LogicalTable.TypeMetatable";
        internal const string MetaFieldTypeName = "Zentarix.LogicalTable.FieldMetatable";

        /// <summary>
        /// Assigned once in the static constructor from the full names of the metatable classes;
        /// FillLTables uses them to make sure both metatable logical tables are always cached.
        /// </summary>
        public static readonly string MetaTypeName;
        public static readonly string MetaFieldName;

        /// <summary>
        /// Result item of UidToLTSector: the logical table that owns a uid, paired with the sector
        /// that LogicalTable.GetSector returned for it.
        /// </summary>
        internal class LogicalTableSector
        {
            public LogicalTable LogicalTable;
            public long Sector;
        }

        /// <summary>
        /// Runs before the first use of Database, so the server configuration must already be
        /// loadable at that point; it also copies the Smart runtime setting into the static flag of
        /// the indexed search engine, which makes that flag process-wide.
        /// </summary>
        static Database()
        {
            MetaTypeName = typeof(TypeMetatable).FullName;
            MetaFieldName = typeof(FieldMetatable).FullName;
            global::LogicalTableSearch.IndexedTableSearch.SmartRuntime
                = ConfigManager<ServerConfig>.Config.RuntimeSettings.Smart;
        }

        /// <summary>
        /// Holds the Zentarix data files directory base path.
        /// </summary>
        public static string DatabasePath { get; set; }

        /// <summary>
        /// Holds the Database descriptor code for client session
        /// </summary>
        public int DbCode { get; set; }

        /// <summary>
        /// Set from the constructor argument; only internal code can change it afterwards.
        /// </summary>
        public string Name { get; internal set; }


        /// <summary>
        /// Holds the indexes currently opened.
        /// </summary>
        public IndexSearcher Indexes { get; private set; }


        // internal variables
        /// <summary>
        /// provides access to the metatables content
        /// </summary>
        internal MetaTables Meta { get; set; }
        /// <summary>
        /// Holds an instance to the ldt logical table.
        /// </summary>
        internal LogicalTable ldt { get; set; }
        /// <summary>
        /// Provides access to the physical tables used by the logical tables
        /// </summary>
        public Dictionary<string, PhysicalTable> PhysicalTables { get; internal set; }
        /// <summary>
        /// Provides access to the storage systems of database 
        /// </summary>
        public Storage Storage { get; internal set; }

        object lockerCreateLogicalTable = new object();
        /// <summary>
        /// Provides access to a dictionary of LogicalTables indexed by type name
        /// </summary>
        internal SyncLockDictionary<string, LogicalTable> LTables
            = new SyncLockDictionary<string, LogicalTable>();
        /// <summary>
        /// Provides access to a dictionary of LogicalTables indexed by uid mask
        /// </summary>
        internal SyncLockDictionary<long, LogicalTable> LTbyMask
            = new SyncLockDictionary<long, LogicalTable>();
        /// <summary>
        /// The size of a chunk on the variable table
        /// </summary>
        /// <remarks>NOT USED YET</remarks>
        public int VarFieldChunkSize = 64;

        /// <summary>
        /// Taken around the check-and-add on Indexes in OpenIndex so that two callers cannot both
        /// open streams for the same index entry and both add it.
        /// </summary>
        private object treeLocker = new object(); // used to avoid race condition on opening indexes

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dbName">Name of the database</param>
        /// <param name="StoragePath">Path where the database files are stored</param>        
        ///<param name="client">Initial client web service</param>
        internal Database(string dbName, string StoragePath, IClientInterface client, bool isCreating)
        {
            PhysicalTables = new Dictionary<string, PhysicalTable>();
            Storage = new Storage(StoragePath);
            Name = dbName;
            Indexes = new IndexSearcher();
        }

        /// <summary>
        /// The order matters: ldt is built before Meta, FillLTables needs Meta to enumerate types,
        /// and InitializeLTbyMask needs the logical tables that FillLTables cached so each mask
        /// maps to the same instance.
        /// </summary>
        public void InitializeDbData(IClientInterface client)
        {
            ldt = new LogicalTable(this, "$LDT");
            Meta = new MetaTables(this, client);
            FillLTables();
            InitializeLTbyMask();
        }

        /// <summary>
        /// Constructor on database load
        /// </summary>
        public Database(string dbName, string StoragePath, IClientInterface client)
            : this(dbName, StoragePath, client, false)
        {
        }

        /// <summary>
        /// Creates a database 
        /// </summary>
        /// <param name="dbname">The name of the database</param>
        /// <param name="path">Directory where the database files will be stored</param>
        /// <param name="InMemory">Set to true to create the database in memory.</param>
        /// <param name="Persist">Set to true to save the database changes to disk after close.</param>
        /// <param name="client">Initial client web service</param>
        public static void CreateDatabase(string dbname, string path, bool InMemory, bool Persist, IClientInterface client)
        {
            // Resolves and validates the target file; a name that would leave the base directory
            // throws here, before anything is written.
            path = GetDbPath(dbname, path);
            if (File.Exists(path))
            {
                throw new ZentarixException(string.Format(Text.DatabaseFileAlreadyExists0, path));
            }
            // The in-memory request is honoured for storage only when the server configuration
            // allows it; Persist is copied as given.
            Storage.InMemoryDatabase = InMemory && ConfigManager<ServerConfig>
                .Config.ServerSettings.InMemoryAllowed;
            Storage.Persist = Persist;
            // Creates the storage file at the resolved path with the page value 4096 before any
            // table streams are requested from it.
            Storage.CreateStorage(path, 4096, true);
            ZentarixCache.InMemory = InMemory;
            Database newDB = new Database(dbname, path, client, true);
            // The two metatable tables are created first, with their definitions taken from the
            // object accessor rather than from a client.
            newDB.CreateTable(typeof(TypeMetatable));
            newDB.CreateTable(typeof(FieldMetatable));
            // Creates the $LDT table with no fields; GetSpecialMask gives this name its special
            // mask.
            LogicalTable.CreateTable(newDB, new ClientTypeInfo()
            {
                TypeName = "$LDT",
                FieldData = new FieldData[0]
            }, client);
            // InitializeDbData was never called, so Meta and ldt are still null and Close skips
            // them; DbCode is still 0, so the close branch runs and the storage is closed.
            newDB.Close();
        }

        /// <summary>
        /// Returns the file path "&lt;base&gt;/&lt;dbname&gt;.eq", where base is the given path or
        /// DatabasePath when it is empty, and throws unless the full path stays inside the full
        /// base directory.
        /// </summary>
        private static string GetDbPath(string dbname, string path)
        {
            string baseDir = String.IsNullOrEmpty(path) ? DatabasePath : path;
            path = System.IO.Path.Combine(baseDir, dbname + ".eq");
            // An empty base resolves against the current directory so GetFullPath has a valid
            // argument.
            string fullBase = System.IO.Path.GetFullPath(String.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // A trailing separator is added so that a base of "/db" does not accept a sibling
            // directory such as "/db2"; with it, "/db2/x.eq" no longer starts with "/db/".
            if (!fullBase.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())
                && !fullBase.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()))
            {
                fullBase += System.IO.Path.DirectorySeparatorChar;
            }
            string fullPath = System.IO.Path.GetFullPath(path);
            // Example: base "/db" and dbname "../etc/x" give the full path "/etc/x.eq", which does
            // not start with "/db/", so the name is rejected; the comparison ignores case.
            if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new ZentarixException("Invalid database name: " + dbname);
            }
            return path;
        }

        /// <summary>
        /// Removes a database file from the DatabasePath directory; a missing file is not an error.
        /// </summary>
        internal static void DeleteDatabase(string dbName, bool forceClose, ClientInterface clientInterface)
        {
            // The pool is keyed by the lowercased name, so the lookup and the close use
            // ToLowerInvariant; without forceClose an open pooled database is left as it is.
            if (forceClose && DbPool.dbNameList.ContainsKey(dbName.ToLowerInvariant()))
            {
                DbPool.CloseDb(DbPool.dbNameList[dbName.ToLowerInvariant()]);
            }
            // A null path forces the DatabasePath base, and the same traversal check as in
            // CreateDatabase applies.
            string path = GetDbPath(dbName, null);
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                // Any failure while deleting is wrapped, with the original exception kept as the
                // inner exception.
                throw new ZentarixException("Cannot delete database file", ex);
            }
        }

        /// <summary>
        /// Queries the server for server related properties
        /// </summary>
        /// <param name="property">Property of the server to retrieve</param>
        /// <returns>Property value</returns>
        public static string[] GetServerProperties(Zentarix.Client.Property property)
        {
            // Only the database list and the base path are supported; any other property yields an
            // empty array, never null.
            switch (property)
            {
                case Zentarix.Client.Property.DatabasesList:
                    return GetDbList();
                case Zentarix.Client.Property.DatabasePath:
                    return new string[] { DatabasePath };
                default:
                    return Utils.EmptyStringArray;
            }
        }

        /// <summary>
        /// Lists database names, meaning ".eq" files in DatabasePath without their extension, and
        /// skips names that both start and end with "#".
        /// </summary>
        private static string[] GetDbList()
        {
            string[] files = Directory.GetFiles(DatabasePath, "*.eq");
            List<string> result = new List<string>(files.Length);
            for (int i = 0; i < files.Length; i++)
            {
                files[i] = System.IO.Path.GetFileNameWithoutExtension(files[i]);
                // Example: "#tmp#" is hidden, while "#a" and "a#" are still listed because only
                // one of the two conditions holds.
                if (!files[i].StartsWith("#") || !files[i].EndsWith("#"))
                {
                    result.Add(files[i]);
                }
            }
            return result.ToArray();
        }


        ObjectAccessor lazyObjectAccessor;
        /// <summary>
        /// The accessor is built on first access, after construction has finished, and is reused by
        /// every later CreateTable call.
        /// </summary>
        ObjectAccessor objectAccessor
        {
            get
            {
                if (lazyObjectAccessor == null)
                {
                    lazyObjectAccessor = new ObjectAccessor(this);
                }
                return lazyObjectAccessor;
            }
        }

        /// <summary>
        /// Creates the physical table of a built-in type using the client type description produced
        /// by the object accessor; no client is passed.
        /// </summary>
        private void CreateTable(Type type)
        {
            LogicalTable.CreateTable(this, objectAccessor.Accessors[type].ClientTypeInfo, null);
        }

        /// <summary>
        /// Called only for its side effect: reading each name through the indexer caches a
        /// LogicalTable in LTables for every type in the metatables, and the two metatable types
        /// are added explicitly whether or not they are listed.
        /// </summary>
        void FillLTables()
        {
            foreach (TypeMetatable meta in Meta.tables.Values)
            {
                LogicalTable l = this[meta.TypeName];
            }
            LogicalTable l1 = this[MetaTypeName];
            LogicalTable l2 = this[MetaFieldName];
        }

        /// <summary>
        /// Returns the logical table with the given type name
        /// </summary>
        /// <param name="tableName">type name</param>
        internal LogicalTable this[string tableName]
        {
            // Looks the name up in LTables first; on a miss it asks Meta for the stored type name
            // and retries with that, and only then creates and caches a new LogicalTable, so it
            // never returns null even for names with no metadata.
            get
            {
                LogicalTable lt;
                if (!LTables.TryGetValue(tableName, out lt))
                {
                    if (Meta != null)
                    {
                        if (Meta[tableName] != null)
                        {
                            // The canonical name from metadata replaces the requested one, so the
                            // new table is cached under the metadata name and later lookups with
                            // that name hit the cache directly.
                            tableName = Meta[tableName].TypeName;
                        }
                    }
                    if (!LTables.TryGetValue(tableName, out lt))
                    {
                        LTables.Add(tableName, lt = new LogicalTable(this, tableName));
                    }
                }
                return lt;
            }
        }

        /// <summary>
        /// Removes a type and all of its descendants; unknown names are ignored.
        /// </summary>
        public void RemoveType(string typeName, IClientInterface client)
        {
            if (Meta[typeName] == null)
            {
                return;
            }
            TypeMetatable[] children = Meta[typeName].Children;
            foreach (TypeMetatable child in children)
            {
                // Children are removed first, recursively, so a base type is removed only after
                // every type derived from it.
                RemoveType(child.TypeName, client);
            }
            // If the cached table is null the method stops here, before any storage or metadata is
            // touched.
            LogicalTable lt = LTables[typeName];
            if (lt == null)
            {
                return;
            }
            // The table is closed before its storage is deleted, then its metadata is removed, the
            // cache entry is dropped and storage is flushed so the removal is written out.
            lt.Close();
            LogicalTable.DeleteTable(this, typeName, client);
            Meta.DeleteType(typeName, client);
            LTables.Remove(typeName);
            Storage.Flush();
        }

        public void RenameType(string typeName, string newTypeName, IClientInterface client)
        {
            LogicalTable.RenameTable(this, typeName, newTypeName, client);
        }

        /// <summary>
        /// Returns a physical that holds the given table name
        /// </summary>
        internal PhysicalTable GetPhysicalTable(string TableName)
        {
            // Physical tables are cached per table name; the first request opens its fixed and
            // variable streams, whose entry names TableFactory derives from the table name.
            if (PhysicalTables.ContainsKey(TableName))
                return PhysicalTables[TableName];

            PhysicalTable pTable = new PhysicalTable(
                Storage.GetStream(TableFactory.GetFixedTableName(TableName)),
                Storage.GetStream(TableFactory.GetVariableTableName(TableName)));

            PhysicalTables.Add(TableName, pTable);
            return pTable;
        }

        /// <summary>
        /// Changes the default memory footprint (20%) of the cache
        /// </summary>
        public static void SetFootPrint(double Percent)
        {
            // Forwards to the cache manager singleton, so the setting applies to every database in
            // the process.
            CacheManager.GetInstance().SetFootPrint(Percent);
        }

        internal List<string> GetTableNames()
        {
            return TableFactory.GetAllTableNames(Storage);
        }

        internal void DeleteTable(string TableName)
        {
            Flush(TableName);
        }

        /// <summary>
        /// Writes changes to disk
        /// </summary>
        internal void Flush(string TableName)
        {
            PhysicalTable pTable = GetPhysicalTable(TableName);
            pTable.Flush();
        }

        /// <summary>
        /// Compress the database files and reclaim unused storage.
        /// </summary>
        public void Compact()
        {
            Close(false);
            Storage.Compact();
            Storage.Close();
        }
        /// <summary>
        /// Closes the database
        /// </summary>
        /// <param name="closeStorage">closes underlying data file stream. Must be FALSE if the method is being called inside a backup operation. Otherwise, TRUE</param>
        internal void Close(bool closeStorage)
        {
            // DbCode -1 marks a closed database, so a second call does nothing; this also covers
            // Compact followed by Close.
            if (DbCode >= 0)
            {
                // Only tables registered by mask are closed here; ldt and the metatables are
                // closed through their own fields below.
                foreach (LogicalTable table in LTbyMask.Values)
                {
                    table.Close();
                }
                // Index trees are closed but stay in the Indexes dictionary.
                foreach (ITree index in Indexes.Values)
                {
                    index.Close();
                }
                if (Meta != null)
                {
                    Meta.Close();
                }
                if (ldt != null)
                {
                    ldt.Close();
                }
                // Storage is closed last, after every object that reads or writes through its
                // streams.
                if (closeStorage)
                {
                    Storage.Close();
                }
                DbCode = -1;
            }
        }

        /// <summary>
        /// Closes the database
        /// </summary>
        public void Close()
        {
            Close(true);
        }

        /// <summary>
        /// Convenience overload that forwards with notifyClients set to false.
        /// </summary>
        internal long[] Insert(long[] typeMasks,
            byte[][] fixedData,
            byte[][][] varData,
            int[] typeMap, int[] objMap,
            ClientTypeInfo[] typesInfo, IClientInterface client)
        {
            return Insert(typeMasks, fixedData, varData, typeMap, objMap, typesInfo, client, false);
        }

        /// <summary>
        /// Synchronized locks on this Database instance, so inserts into one database run one at a
        /// time, together with the synchronized CreateLogicalTable overloads.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal long[] Insert(long[] typeMasks,
            byte[][] fixedData,
            byte[][][] varData,
            int[] typeMap, int[] objMap,
            ClientTypeInfo[] typesInfo, IClientInterface client, bool notifyClients)
        {
            // Tables are resolved before anything else because this call can also create new types
            // or remove one, depending on the first mask.
            LogicalTable[] mapLogicalTable = GetOrCreateLogicalTables(typeMasks, typesInfo, client);
            if (typeMasks.Length > 0)
            {
                // These first-mask values are control requests whose effect already happened
                // inside GetOrCreateLogicalTables, so no rows are written and an empty array is
                // returned.
                if (typeMasks[0] == -1L ||
                    typeMasks[0] == -2L ||
                    typeMasks[0] == -3L
                    )
                {
                    return Utils.EmptyLongArray;
                }
            }

            // Prepare a list of uids to return
            int count = fixedData.Length;
            // uids and isUpdate are parallel to fixedData; a null row keeps uid 0 and is skipped
            // by every later loop.
            long[] uids = new long[count];
            bool[] isUpdate = new bool[count];
            for (int i = 0; i < count; i++)
            {
                if (fixedData[i] != null)
                {
                    // The first 8 bytes of each fixed row hold the object's uid; a nonzero value
                    // means the row updates an existing object, zero means a new one.
                    uids[i] = Utils.CastToLong(fixedData[i], 0);
                    isUpdate[i] = uids[i] != 0;
                    // if it is really an insert, then we need a uid
                    if (!isUpdate[i])
                    {
                        LogicalTable thisLt;
                        // Simple arrays (-2), LDT records (-3) and complex arrays (-6) all live in
                        // the ldt table; any other negative or out-of-range map value leaves the
                        // uid at 0.
                        if (typeMap[i] == -3 || typeMap[i] == -2 || typeMap[i] == -6)
                        {
                            thisLt = ldt;
                        }
                        else if (typeMap[i] < 0 || typeMap[i] >= mapLogicalTable.Length)
                        {
                            continue;
                        }
                        else
                        {
                            thisLt = mapLogicalTable[typeMap[i]];
                        }
                        // A new uid is the number allocated by the physical table OR'd with the
                        // table's mask, so the owning table can be found from the uid later; for
                        // example an allocated 5 with mask M gives M | 5.
                        uids[i] = thisLt.pTable.AllocateUUID() | thisLt.UidMask;
                        // The uid is written back into the row so the stored record carries its
                        // own uid.
                        Utils.CastToBytes(uids[i], fixedData[i], 0);
                    }
                    // For complex arrays the first variable column begins with a long; a negative
                    // value -k refers to the batch's type list and is replaced with the mask of
                    // entry k-1, for example -1 becomes the mask of mapLogicalTable[0].
                    if (typeMap[i] == -6)
                    {
                        long uid = Utils.CastToLong(varData[i][0], 0);
                        if (uid < 0)
                        {
                            int whichObject = -(int)Utils.CastToLong(varData[i][0], 0) - 1;
                            Utils.CastToBytes(mapLogicalTable[whichObject].UidMask, varData[i][0], 0);
                        }
                    }
                }
            }
            // Translate internal logical reference to real uids
            ObjectMap map = new ObjectMap(objMap);
            for (int im = 0, count1 = map.Count; im < count1; im++)
            {
                ObjectMapItem item = map[im];
                if (fixedData[item.Object] != null)
                {
                    // Where -1 means the reference lives in the fixed row at Offset; otherwise
                    // Where selects the variable column; in both cases the uid of record
                    // WhichObject is written into record Object.
                    if (item.Where == -1) // If the object is in the FixedData array
                        Utils.CastToBytes(uids[item.WhichObject], fixedData[item.Object], item.Offset);
                    else
                        Utils.CastToBytes(uids[item.WhichObject], varData[item.Object][item.Where], item.Offset);
                }
            }
            // insert on the tables
            for (int i = 0, count1 = uids.Length; i < count1; i++)
            {
                // Rows are written in batch order; each one goes to ldt or to its mapped table and
                // is an update or an insert according to isUpdate.
                if (fixedData[i] == null)
                {
                    continue;
                }
                LogicalTable lt;
                switch (typeMap[i])
                {
                    case -2: // Simple array
                        lt = ldt;
                        if (isUpdate[i])
                            lt.UpdateSimpleArray(uids[i], varData[i]);
                        else
                            lt.InsertSimpleArray(uids[i], varData[i]);
                        break;
                    case -3: // LDT
                        lt = ldt;
                        if (isUpdate[i])
                            lt.Update(uids[i], fixedData[i], varData[i]);
                        else
                            lt.Insert(fixedData[i], varData[i]);
                        break;
                    case -6: // Complex array
                        lt = ldt;
                        if (isUpdate[i])
                            lt.UpdateComplexArray(uids[i], varData[i]);
                        else
                            lt.InsertComplexArray(uids[i], varData[i]);
                        break;
                    default:
                        lt = mapLogicalTable[typeMap[i]];
                        if (isUpdate[i])
                        {
                            lt.Update(uids[i], fixedData[i], varData[i]);
                        }
                        else
                        {
                            lt.Insert(fixedData[i], varData[i]);
                        }
                        break;
                }
            }
            // Returned uids keep the input order, with 0 for null rows and for rows whose table
            // could not be determined.
            return uids;
        }

        /// <summary>
        /// Returns an array parallel to typeMasks holding the logical table for each type in the
        /// batch, creating tables, masks and metadata for types the database does not know yet.
        /// </summary>
        private LogicalTable[] GetOrCreateLogicalTables(long[] typeMasks, ClientTypeInfo[] typesInfo, IClientInterface client)
        {
            LogicalTable[] result = new LogicalTable[typeMasks.Length];
            bool replace = false;

            // A single type with mask 0 that names a metatable is served directly by the indexer,
            // skipping validation and creation.
            if (typeMasks.Length > 0 && typeMasks[0] == 0L && typesInfo.Length == 1)
            {
                string name = typesInfo[0].TypeName;
                if (name == Database.MetaTableTypeName || name == Database.MetaFieldTypeName)
                {
                    result[0] = this[name];
                    return result;
                }
            }

            int storedLength = typeMasks.Length;
            Dictionary<ClientTypeInfo, LogicalTable> created = new Dictionary<ClientTypeInfo, LogicalTable>();
            Dictionary<string, ClientTypeInfo> createdNames = new Dictionary<string, ClientTypeInfo>();
            // A single mask of -2 or -3 selects the special path; -3 removes the first type and
            // returns null, while -2 queues every distinct type in typesInfo for creation.
            bool deleteAction = (storedLength == 1 &&
                (typeMasks[0] == -2L || typeMasks[0] == -3L)
                );
            if (deleteAction)
            {
                replace = typeMasks[0] == -3L;
                if (replace)
                {
                    if (typesInfo.Length > 0)
                    {
                        // RemoveType also removes the type's descendants; the caller sees mask -3
                        // and returns an empty uid array.
                        RemoveType(typesInfo[0].TypeName, client);
                    }
                    return null;
                }
                for (int i = 0; i < typesInfo.Length; i++)
                {
                    if (!createdNames.ContainsKey(typesInfo[i].TypeName))
                    {
                        created.Add(typesInfo[i], null);
                        createdNames[typesInfo[i].TypeName] = typesInfo[i];
                    }
                }
            }
            else
            {
                for (int i = 0; i < typesInfo.Length; i++)
                {
                    // A type counts as known when its mask, reduced with ExtractMask, is
                    // registered in LTbyMask; otherwise it is resolved by name or queued for
                    // creation.
                    if (i >= storedLength || typeMasks[i] == -1L
                        || !LTbyMask.TryGetValue(typeMasks[i] & MetaTables.ExtractMask, out result[i]))
                    {
                        string name = typesInfo[i].TypeName;
                        // A type sent with mask -1, or already present in metadata, must match the
                        // stored definition or the call throws; if metadata has no entry for it,
                        // its result slot stays null.
                        if (i < storedLength && (typeMasks[i] == -1L
                            || Meta.ContainsTable(name)))
                        {
                            if (Meta[name] == null)
                            {
                                continue;
                            }
                            if (!Meta.ValidateType(Meta[name], typesInfo[i]))
                            {
                                throw new ZentarixException(string.Format(Text.DefinitionInDatabaseIsDifferentToOneOnTheClient, name));
                            }
                            result[i] = LTables[name];
                        }
                        else
                        {
                            // createdNames removes duplicates by type name, so a type listed
                            // twice, or listed and also a parent, is created only once.
                            if (!createdNames.ContainsKey(typesInfo[i].TypeName))
                            {
                                created.Add(typesInfo[i], null);
                                createdNames[name] = typesInfo[i];
                            }
                            // Parent is in the current typed batch?
                            for (int par = 0; par < typesInfo[i].Parents.Length; par++)
                            {
                                ClientTypeInfo parent = typesInfo[i].Parents[par];
                                if (Meta[parent.TypeName] == null && !createdNames.ContainsKey(parent.TypeName))
                                {
                                    created.Add(parent, null);
                                    createdNames[parent.TypeName] = parent;
                                }
                            }
                        }
                    }
                }
            }
            if (created.Count > 0)
            {
                // create new masks for those logical tables
                foreach (ClientTypeInfo ti in created.Keys)
                {
                    ti.Type = Meta.GetNewMask();
                }
                // update the field details with assigned masks to object types
                foreach (ClientTypeInfo ti in created.Keys)
                {
                    foreach (FieldData fd in ti.FieldData)
                    {
                        // A field type of -1 marks an object reference still to be resolved: to an
                        // existing type's mask, to the System.Type placeholder mask, to the new
                        // mask of a type in this batch, or else an exception is thrown.
                        if (fd.Type == -1L)
                        {
                            if (Meta.ContainsTable(fd.TypeName))
                            {
                                fd.Type = Meta[fd.TypeName].Mask;
                            }
                            else if (fd.TypeName == typeof(Type).FullName) // type for non database type (System.Type)
                            {
                                fd.Type = Zentarix.LogicalTable.Client.LdtPlaceholder.SystemTypeMask;
                            }
                            else if (createdNames.ContainsKey(fd.TypeName))
                            {
                                fd.Type = createdNames[fd.TypeName].Type;
                            }
                            else
                            {
                                throw new ZentarixException(string.Format(Text.TheType0IsNotAvailable, fd.TypeName));
                            }
                        }
                    }
                }
                // Create logical tables
                foreach (ClientTypeInfo newTypeInfo in new List<ClientTypeInfo>(created.Keys))
                {
                    string typeName = newTypeInfo.TypeName;
                    if (replace && Meta.ContainsTable(typeName) && !Meta.ValidateType(Meta[typeName], newTypeInfo))
                    {
                        string oldName = typeName + "_backup";
                        if (Meta.ContainsTable(oldName))
                        {
                            RemoveType(oldName, client);
                        }
                        RenameType(typeName, oldName, client);
                    }
                    created[newTypeInfo] = CreateLogicalTable(newTypeInfo, client);
                }
                // put the newly created LogicalTables into the result
                for (int i = 0; i < storedLength; i++)
                {
                    if (result[i] == null)
                    {
                        result[i] = created[typesInfo[i]];
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Synchronized on this instance, like Insert, so creation and the cache rebuild below run
        /// in one step.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal LogicalTable CreateLogicalTable(ClientTypeInfo typeInfo, IClientInterface client)
        {
            // The table itself is created only when metadata does not already have it; the parents
            // are handed to LogicalTable.CreateTables in either case.
            if (Meta == null || !Meta.ContainsTable(typeInfo.TypeName))
            {
                LogicalTable.CreateTable(this, typeInfo, client);
            }
            LogicalTable.CreateTables(this, typeInfo.Parents, client);
            // After creation, metadata is reloaded and both caches are rebuilt so the new type's
            // mask becomes resolvable; while Meta is null, as during CreateDatabase, this is
            // skipped.
            if (Meta != null)
            {
                Meta.LoadMetaInfo(client, DbCode);
                FillLTables();
                InitializeLTbyMask();
            }
            // Looked up through the indexer, which now finds the table cached by FillLTables.
            return this[typeInfo.TypeName];
        }

        /// <summary>
        /// Should be used for adding new fields to a pre existing type
        /// </summary>
        internal LogicalTable UpdateLogicalTable(ClientTypeInfo typeInfo, IClientInterface client)
        {
            if (Meta == null)
                return null;
            if (!Meta.ContainsTable(typeInfo.TypeName))
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Creates storage for a type described by a metatable entry when metadata does not have it
        /// yet; unlike the other overload it does not reload metadata, which LoadMeta does.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal void CreateLogicalTable(TypeMetatable meta, IClientInterface client)
        {
            if (Meta == null || !Meta.ContainsTable(meta.TypeName))
            {
                LogicalTable.CreateTable(this, meta, client);
            }
        }

        /// <summary>
        /// Reloads metadata for this database's code and rebuilds LTables and LTbyMask from it;
        /// does nothing before InitializeDbData has set Meta.
        /// </summary>
        internal void LoadMeta(IClientInterface client)
        {
            if (Meta != null)
            {
                Meta.LoadMetaInfo(client, DbCode);
                FillLTables();
                InitializeLTbyMask();
            }
        }

        /// <summary>
        /// Retrieve all objects of the request type name
        /// </summary>
        public long[] Get(string typeName)
        {
            // Only names already cached in LTables are accepted; unlike the indexer, an unknown
            // name throws instead of creating a table.
            LogicalTable lt;
            if (!LTables.TryGetValue(typeName, out lt))
            {
                throw new ZentarixException(Text.TypeCouldNotBeFoundInTheDatabase + typeName);
            }
            return lt.Get();
        }

        /// <summary>
        /// Reads every object of a cached type: all its uids first, then their records; the count
        /// comes from LogicalTable.GetRecords.
        /// </summary>
        public int GetRecords(string typeName, out byte[][] fixedData, out byte[][][] varData)
        {
            LogicalTable lt;
            if (!LTables.TryGetValue(typeName, out lt))
            {
                throw new ZentarixException(Text.TypeCouldNotBeFoundInTheDatabase + typeName);
            }
            long[] uids = lt.Get();
            return lt.GetRecords(uids, out fixedData, out varData);
        }

        /// <summary>
        /// Collects each uid and everything it references up to depth into one shared set, so an
        /// object reached from several roots is emitted once; the count comes from
        /// SerializedObjectSet.ToArrays.
        /// </summary>
        internal int GetRecordsFull(long[] uids, int depth, out byte[][] fixedData, out byte[][][] varData)
        {
            SerializedObjectSet set = new SerializedObjectSet();
            for (int i = 0, count = uids.Length; i < count; i++)
            {
                GetContentByUid(uids[i], depth, set);
            }
            return set.ToArrays(out fixedData, out varData);
        }


        // recursively find the whole state of one object
        private void GetContentByUid(long uid, SerializedObjectSet objectSet)
        {
            // Depth -1 keeps decreasing below zero and never reaches 0, so the walk follows
            // references without a limit; DeleteAll relies on this.
            GetContentByUid(uid, -1, objectSet);
        }

        /// <summary>
        /// Gets an object state reference, depth first search
        /// </summary>
        /// <param name="depth">-1 gets unlimited levels</param>
        private void GetContentByUid(long uid, int depth, SerializedObjectSet objectSet)
        {
            LogicalTable lt;
            if (!GetLTbyUid(uid, out lt))
            {
                return;
            }
            long sector;
            if (!lt.pk.TryGetValue(uid, out sector))
            {
                return;
            }
            byte[] fixedData;
            byte[][] varData;
            lt.pTable.Get(sector, out fixedData, out varData);
            if (fixedData == null)
            {
                return;
            }
            // AddIfNew returning false means the object was already collected, which stops the
            // walk on cycles and shared references.
            if (!objectSet.AddIfNew(fixedData, varData))
            {
                return;
            }
            // Depth 0 still adds the object but follows no references; for example depth 2
            // collects the root, the objects it references and their references, which are not
            // followed further.
            if (depth == 0)
            {
                return;
            }
            // recursively find references to other objects
            if (lt == ldt && ArrayParser.IsComplexArray(fixedData) && depth != 1)
            {
                long[] uids = ArrayParser.ExtractUidsFromComplexArray(varData[0]);
                foreach (long aUid in uids)
                {
                    GetContentByUid(aUid, depth - 1, objectSet);
                }
            }
            else if (lt.tableInfo != null)
            {
                // ObjectFieldOffsets gives the byte positions of reference fields in the fixed
                // row; each is read as a uid and visited one level deeper.
                int[] fieldOffsets = lt.tableInfo.ObjectFieldOffsets;
                for (int i = 0, count = fieldOffsets.Length; i < count; i++)
                {
                    GetContentByUid(Utils.CastToLong(fixedData, fieldOffsets[i]), depth - 1, objectSet);
                }
            }
        }

        /// <summary>
        /// Name of the storage entry holding an index's tree.
        /// </summary>
        internal static string IndexEntryName(string entryName)
        {
            return entryName + ".idx";
        }

        /// <summary>
        /// Name of the storage entry holding the data part of a non-unique index.
        /// </summary>
        internal static string IndexDataEntryName(string entryName)
        {
            return entryName + ".idd";
        }

        internal static void GetIndexEntriesNames(
            string typeName,
           string fieldName,
           int fieldPosition,
            out string entryName,
            out string idxEntryName,
            out string datEntryName)
        {
            // The base entry name also keys the Indexes cache, so OpenIndex and CloseIndex derive
            // it the same way from type, field and position.
            entryName = IndexSearcher.GetEntryName(typeName, fieldName, fieldPosition);
            idxEntryName = IndexEntryName(entryName);
            datEntryName = IndexDataEntryName(entryName);
        }

        /// <summary>
        /// Creates an index for a non-string field type, with key size 0.
        /// </summary>
        internal void CreateFixedSizeIndex(string typeName, string fieldName, int fieldPosition,
            int fieldType, bool isUnique)
        {
            CreateIndex(typeName, fieldName, fieldPosition, fieldType, isUnique, 0);
        }

        internal void CreateIndex(string typeName, string fieldName, int fieldPosition,
            long fieldType, bool isUnique, int keySize)
        {
            // Missing type or field names are ignored without error.
            if (String.IsNullOrEmpty(typeName) || string.IsNullOrEmpty(fieldName))
            {
                return;
            }
            string idxEntryName, datEntryName, entryName;
            GetIndexEntriesNames(typeName, fieldName, fieldPosition, out entryName, out idxEntryName, out datEntryName);
            // Nothing is built when the index entry cannot be created in storage.
            if (!Storage.CreateEntry(idxEntryName))
            {
                return;
            }
            // Non-unique indexes need a second entry for their data; if it cannot be created, the
            // index entry is removed again so no half-built index is left.
            if (!isUnique && !Storage.CreateEntry(datEntryName))
            {
                Storage.RemoveEntry(idxEntryName);
                return;
            }
            Stream stIdx;
            Stream stData = null;

            stIdx = Storage.GetStream(idxEntryName);
            if (!isUnique)
            {
                stData = Storage.GetStream(datEntryName);
            }

            TreeHeader header = new TreeHeader(128, isUnique ? 1 : 16);

            // Several field types share one key type: uint and object use long keys, float uses
            // double, and the small integers and bool use int; OpenIndex must pick the same key
            // type for the same field type.
            switch (Utils.ToDBTypes(fieldType))
            {
                case DBTypes.Ulong:
                    TreeFactory<ulong>.CreateTree(header, stIdx, stData);
                    break;
                case DBTypes.Long:
                case DBTypes.Uint:
                case DBTypes.Object:
                    TreeFactory<long>.CreateTree(header, stIdx, stData);
                    break;
                case DBTypes.Double:
                case DBTypes.Float:
                    TreeFactory<double>.CreateTree(header, stIdx, stData);
                    break;
                case DBTypes.DateTime:
                    TreeFactory<DateTime>.CreateTree(header, stIdx, stData);
                    break;
                case DBTypes.Int:
                case DBTypes.Short:
                case DBTypes.Ushort:
                case DBTypes.Byte:
                case DBTypes.Sbyte:
                case DBTypes.Bool:
                    TreeFactory<int>.CreateTree(header, stIdx, stData);
                    break;
                case DBTypes.Guid:
                    TreeFactory<Guid>.CreateTree(header, stIdx, stData);
                    break;
                case DBTypes.String:
                    // Only string keys take the caller's key size.
                    header.KeySize = keySize;
                    TreeFactory<string>.CreateTree(header, stIdx, stData);
                    break;
                case DBTypes.Decimal:
                    TreeFactory<decimal>.CreateTree(header, stIdx, stData);
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Opens an index
        /// </summary>
        internal ITree OpenIndex(string typeName, string fieldName, int fieldPosition,
            int fieldType, bool isUnique,
            string culture, bool isCaseSensitive)
        {
            string idxEntryName, datEntryName, entryName;
            GetIndexEntriesNames(typeName, fieldName, fieldPosition, out entryName, out idxEntryName, out datEntryName);

            ITree opentree;

            // This lock here is to avoid a race condition between the INSERT method
            lock (treeLocker)
            {
                // The cache key is the entry name only, so a cached tree is returned even if
                // culture or case sensitivity differ from this call.
                if (Indexes.TryGetValue(entryName, out opentree))
                {
                    return opentree;
                }

                Stream stIdx = Storage.GetStream(idxEntryName);
                Stream stData = isUnique ? null : Storage.GetStream(datEntryName);

                // A unique index needs just the tree stream; a non-unique one also needs its data
                // stream.
                if (stIdx == null || (!isUnique && stData == null))
                {
                    return null;
                }

                // Unique trees open with no comparer argument, non-unique ones pass a comparer for
                // their data part, except DateTime, which passes null.
                switch (Utils.ToDBTypes(fieldType))
                {
                    case DBTypes.Ulong:
                        if (isUnique)
                        {
                            opentree = TreeFactory<ulong>.OpenTree(stIdx);
                        }
                        else
                        {
                            opentree = TreeFactory<ulong>.OpenTree(stIdx, stData, new ComparerNumber());
                        }
                        break;
                    case DBTypes.Long:
                    case DBTypes.Uint:
                    case DBTypes.Object:
                        if (isUnique)
                        {
                            opentree = TreeFactory<long>.OpenTree(stIdx);
                        }
                        else
                        {
                            opentree = TreeFactory<long>.OpenTree(stIdx, stData, new ComparerNumber());
                        }
                        break;
                    case DBTypes.Double:
                    case DBTypes.Float:
                        if (isUnique)
                        {
                            opentree = TreeFactory<double>.OpenTree(stIdx);
                        }
                        else
                        {
                            opentree = TreeFactory<double>.OpenTree(stIdx, stData, new ComparerNumber());
                        }
                        break;
                    case DBTypes.DateTime:
                        if (isUnique)
                        {
                            opentree = TreeFactory<DateTime>.OpenTree(stIdx);
                        }
                        else
                        {
                            opentree = TreeFactory<DateTime>.OpenTree(stIdx, stData, null);
                        }
                        break;
                    case DBTypes.Int:
                    case DBTypes.Short:
                    case DBTypes.Ushort:
                    case DBTypes.Byte:
                    case DBTypes.Sbyte:
                    case DBTypes.Bool:
                        if (isUnique)
                        {
                            opentree = TreeFactory<int>.OpenTree(stIdx);
                        }
                        else
                        {
                            opentree = TreeFactory<int>.OpenTree(stIdx, stData, new ComparerNumber());
                        }
                        break;
                    case DBTypes.Guid:
                        if (isUnique)
                        {
                            opentree = TreeFactory<Guid>.OpenTree(stIdx);
                        }
                        else
                        {
                            opentree = TreeFactory<Guid>.OpenTree(stIdx, stData, new ComparerGuid());
                        }
                        break;
                    case DBTypes.String:
                        // An empty culture name means the current culture of the calling thread;
                        // the string comparer is told to ignore case when the index is not
                        // case-sensitive.
                        CultureInfo cultureCache = string.IsNullOrEmpty(culture) ? CultureInfo.CurrentCulture : new CultureInfo(culture);
                        if (isUnique)
                        {
                            opentree = TreeFactory<string>.OpenTree(stIdx, new Zentarix.Common.StringComparer(!isCaseSensitive, cultureCache));
                        }
                        else
                        {
                            opentree = TreeFactory<string>.OpenTree(stIdx, stData, new Zentarix.Common.StringComparer(!isCaseSensitive, cultureCache));
                        }
                        break;
                    case DBTypes.Decimal:
                        if (isUnique)
                        {
                            opentree = TreeFactory<decimal>.OpenTree(stIdx);
                        }
                        else
                        {
                            opentree = TreeFactory<decimal>.OpenTree(stIdx, stData, new ComparerNumber());
                        }
                        break;
                    default:
                        return null;
                }
                // A null tree is not cached, so a later call tries to open it again.
                if (opentree != null)
                {
                    Indexes.Add(entryName, opentree);
                }
            }
            return opentree;
        }

        /// <summary>
        /// Close an open Index instance
        /// </summary>
        public void CloseIndex(string typeName, string fieldName, int fieldPosition)
        {
            string idxEntryName, datEntryName, entryName;
            GetIndexEntriesNames(typeName, fieldName, fieldPosition, out entryName, out idxEntryName, out datEntryName);
            ITree oldTree;
            if (!Indexes.TryGetValue(entryName, out oldTree))
            {
                return;
            }
            oldTree.Close();
            Indexes.Remove(entryName);
        }

        internal void CloseIndex(FieldMetatable fieldData)
        {
            // The field's parent type name, field name and field order give the same entry name
            // the index was opened under.
            CloseIndex(fieldData.Parent.TypeName, fieldData.FieldName, fieldData.FieldOrder);
        }

        /// <summary>
        /// Runs a query with a real join and returns the matching uids; aliases and columnsCount
        /// describe the result columns.
        /// </summary>
        public long[] GetJoined(string query, Parameters parameters, out string[] aliases, bool throwOnWhereError, bool throwOnOrderError, out int columnsCount)
        {
            global::SQLParser.PreparsedQuery pq = global::SQLParser.QueryParser.PreParsing(query);
            // A missing root or a single-table root means the query has no join, which this method
            // rejects.
            if (pq.Root == null || pq.Root.itemType == JoinItemType.Single)
            {
                throw new ZentarixException(Text.SyntaxErrorInSelectClauseJOINQueryExpected);
            }
            // A parameterized TOP must be bound to a non-negative int; any other type throws.
            if (pq.topParameter != null)
            {
                object p = parameters[pq.topParameter];
                if (p is int)
                {
                    pq.top = (int)p;
                    if (pq.top < 0)
                    {
                        throw new ZentarixException(Text.TOPMustBePositiveInteger);
                    }
                }
                else
                {
                    throw new ZentarixException(Text.OnlyIntIsAllowedForTopArgument);
                }
            }
            // TOP 0 returns an empty result with no columns, before any join work is done.
            if (pq.top == 0)
            {
                columnsCount = 0;
                aliases = new string[0];
                return BTreeUtils.EmptyArray;
            }
            JoinQueryHandler qh = new JoinQueryHandler(Meta, this);
            Condition commonConditions;
            List<string> sAliases = new List<string>();
            // SetQueryParameters fills the alias list and returns the conditions common to the
            // join, which the optimizer uses with the open indexes.
            qh.SetQueryParameters(query, pq, sAliases, out commonConditions, parameters);
            columnsCount = sAliases.Count;
            aliases = sAliases.ToArray();
            bool containsDistinctArray;
            JoinOptimizer.Optimize((JoinedTable)pq.Root, Indexes, commonConditions, query, LTbyMask, out containsDistinctArray);
            // When the optimizer reports a distinct-array case, the query returns no uids.
            if (containsDistinctArray)
            {
                return Utils.EmptyLongArray;
            }
            return qh.ExecuteJoinedQuery();
        }

        /// <summary>
        /// Drops the first skip items; for example 5 uids with skip 2 give the last 3, skip 5 or
        /// more gives an empty array, and skip &lt;= 0 returns the input array itself.
        /// </summary>
        private long[] Skip(long[] input, int skip)
        {
            if (skip <= 0 || input == null || input.Length == 0)
            {
                return input;
            }
            if (skip >= input.Length)
            {
                return Utils.EmptyLongArray;
            }
            int count = input.Length - skip;
            long[] result = new long[count];
            Utils.MemCopy(input, skip, result, count);
            return result;
        }

        public long[] Get(string query, Parameters parameters, bool throwOnWhereError, bool throwOnOrderError)
        {
            // A null or empty query returns no uids instead of failing in the parser.
            if (query == null || query == string.Empty)
            {
                return Utils.EmptyLongArray;
            }
            // Newlines become spaces before pre-parsing, so a query written over several lines is
            // parsed as one line.
            query = query.Replace('\n', ' ');
            global::SQLParser.PreparsedQuery pq = global::SQLParser.QueryParser.PreParsing(query);
            if (pq.retTypes.Count > 1)
            {
                throw new ZentarixException(Text.QueryHasMoreThan1TypeInSELECTStatementButOnly1InFROMStatement);
            }

            // TOP and SKIP parameters must each be bound to an int; a negative value or another
            // type throws.
            if (pq.topParameter != null)
            {
                object p = parameters[pq.topParameter];
                if (p is int)
                {
                    pq.top = (int)p;
                    if (pq.top < 0)
                    {
                        throw new ZentarixException(Text.TOPMustBePositiveInteger);
                    }
                }
                else
                {
                    throw new ZentarixException(Text.OnlyIntIsAllowedForTopArgument);
                }
            }
            if (pq.skipParameter != null)
            {
                object p = parameters[pq.skipParameter];
                if (p is int)
                {
                    pq.skip = (int)p;
                    if (pq.skip < 0)
                    {
                        throw new ZentarixException(Text.TOPMustBePositiveInteger);
                    }
                }
                else
                {
                    throw new ZentarixException(Text.OnlyIntIsAllowedForTopArgument);
                }
            }

            // TOP 0 returns an empty array before any type lookup.
            if (pq.top == 0)
            {
                return BTreeUtils.EmptyArray;
            }

            // A joined root here holds a single table in join form, so the join engine runs it and
            // returns the uids of its first alias.
            if (pq.Root != null && pq.Root.itemType == JoinItemType.Joined)
            {
                // no real join, but still in join mode:
                List<string> aliases = new List<string>();
                JoinQueryHandler qh = new JoinQueryHandler(Meta, this);
                Condition commonConditions;
                qh.SetQueryParameters(query, pq, aliases, out commonConditions, parameters);
                bool joinContainsDistinctArray;
                JoinOptimizer.Optimize((JoinedTable)pq.Root, Indexes, commonConditions, query, LTbyMask, out joinContainsDistinctArray);
                if (joinContainsDistinctArray)
                {
                    return Utils.EmptyLongArray;
                }
                return qh.ExecuteSingleJoinedQuery(aliases[0]);
            }

            // Without a parsed root, the table is described only by the first type named in the
            // SELECT part.
            SingleTable table;
            if (pq.Root == null)
            {
                table = new SingleTable();
                table.typeName = pq.retTypes[0].alias;
            }
            else
            {
                table = (SingleTable)pq.Root;
            }

            // Spaces are removed from the type name before the metadata lookup.
            table.type = Meta[table.typeName.Replace(" ", "")];
            // With both TOP and SKIP, the fetch limit grows by the skip count so that TOP items
            // remain after Skip; for example TOP 10 SKIP 5 fetches 15 and then drops 5.
            int top = pq.top;
            if (pq.skip > 0 && top > 0)
            {
                top += pq.skip;
            }
            if (table.type == null)
            {
                throw new ZentarixException(string.Format(Text.CouldnTFindRequestedType0, table.typeName));
            }
            bool onlyThisType = pq.retTypes[0].only;

            Condition[] conditions;
            Condition mainCondition = null;
            global::LogicalTableSearch.OrderParameter[] orderPart;

            // mainCondition receives the WHERE clause, conditions the ORDER BY expressions and
            // orderPart their directions; a null conditions means no ORDER BY.
            global::SQLParser.QueryParser.ParseQuery(query, pq.whereString, pq.orderByString, out mainCondition, out conditions, out orderPart);

            if (mainCondition != null)
            {
                // Named parameters are bound into the conditions before any optimizing or type
                // checking.
                mainCondition.SetNamedParameters(parameters, this);
            }
            if (conditions != null)
            {
                foreach (Condition orCond in conditions)
                {
                    orCond.SetNamedParameters(parameters, this);
                }
            }

            RpnOptimizer.SetFieldInfo(table, conditions, this.LTbyMask);
            Condition[] whereClause;
            Condition[] orderClause;
            Zentarix.Common.RpnOperationType additionalNextOrOperation;
            bool containsDistinctArray;
            // Splits the WHERE clause into index conditions (orderClause, later passed to the
            // index search) and residual row conditions (whereClause), and reports any extra OR
            // operation and whether a distinct-array case was found.
            RpnOptimizer.OptimizeSingle(table, Indexes, mainCondition, string.Empty, this.LTbyMask, out whereClause, out orderClause, out additionalNextOrOperation, out containsDistinctArray);
            if (mainCondition != null)
            {
                foreach (Condition cond in whereClause)
                {
                    RpnOptimizer.TypeCompatibilityCheck(cond.RpnValues, false, this.LTbyMask);
                }
                foreach (Condition cond in orderClause)
                {
                    RpnOptimizer.TypeCompatibilityCheck(cond.RpnValues, false, this.LTbyMask);
                }
            }
            if (conditions != null)
            {
                foreach (Condition cond in conditions)
                {
                    RpnOptimizer.TypeCompatibilityCheck(cond.RpnValues, true, this.LTbyMask);
                }
            }

            // A type without children behaves like an ONLY query, which enables the single-type
            // fast paths below.
            if (table.type.Children == null || table.type.Children.Length == 0)
            {
                onlyThisType = true;
            }

            // if no index requested, return everything
            if (mainCondition == null)
            {
                if (conditions == null)
                {
                    // Returns all objects on just the specified type / or specified with subtypes
                    long[] uids = null;
                    List<TypeMetatable> types = GetTypesForQuery(table, onlyThisType);
                    foreach (TypeMetatable type in types)
                    {
                        List<long> lUids = new List<long>();
                        foreach (long _uid in LTbyMask[type.Mask].pk.Keys)
                        {
                            if (top > 0)
                            {
                                top--;
                            }
                            else if (top == 0)
                            {
                                break;
                            }
                            lUids.Add(_uid);
                        }
                        uids = Utils.ArrayConcat(uids, lUids.ToArray());
                        // Once the limit is used up, later types are not read at all.
                        if (top == 0)
                        {
                            return Skip(uids, pq.skip);
                        }
                    }
                    return Skip(uids, pq.skip);
                }
                else
                {
                    // if only for this type, then perform the order search:
                    if (onlyThisType &&
                        conditions.Length == 1 && conditions[0].RpnValues.Length == 1
                        && conditions[0].RpnValues[0].ItemType == Zentarix.Common.RpnItemTypes.Parameter)
                    {
                        global::LogicalTableSearch.RpnParameter param = (global::LogicalTableSearch.RpnParameter)conditions[0].RpnValues[0];
                        table.GetField(param, true, LTbyMask);
                        // Array fields cannot be used for ordering.
                        if (param.ArraySearcherMethod != global::LogicalTableSearch.ArraySearcher.NoneArray)
                        {
                            throw new ZentarixException(Text.ArraysAreNotSupportedInORDERBYStatement);
                        }
                        FieldMetatable fd = param.FieldInfo;
                        if (fd.IndexKind > 0)
                        {
                            // for a field with an index
                            if (param.infoChain == null || param.infoChain.Count < 2)
                            {
                                //simple search path, without using chain
                                if (orderPart[0].Ascend)
                                {
                                    RpnStringValue idxMin = new RpnStringValue();
                                    idxMin.ParamName = "$min";
                                    mainCondition = new Condition(conditions[0].RpnValues[0], idxMin, new global::LogicalTableSearch.RpnOperation(Zentarix.Common.RpnOperationType.GreaterEquals));
                                    mainCondition.mainParameter = (global::LogicalTableSearch.RpnParameter)conditions[0].RpnValues[0];
                                    mainCondition.mainOperation = Zentarix.Common.RpnOperationType.GreaterEquals;

                                }
                                else
                                {
                                    RpnStringValue idxMax = new RpnStringValue();
                                    idxMax.ParamName = "$max";
                                    mainCondition = new Condition(conditions[0].RpnValues[0], idxMax, new global::LogicalTableSearch.RpnOperation(Zentarix.Common.RpnOperationType.LessEquals));
                                    mainCondition.mainParameter = (global::LogicalTableSearch.RpnParameter)conditions[0].RpnValues[0];
                                    mainCondition.mainOperation = Zentarix.Common.RpnOperationType.LessEquals;
                                }

                                long[] uidsResult = global::LogicalTableSearch.IndexedTableSearch.Find(this, new Condition[] { mainCondition }, null,
                                    additionalNextOrOperation, top, true);

                                // Descending order reverses the index order, and the array is then
                                // trimmed to top.
                                if (!orderPart[0].Ascend)
                                {
                                    Array.Reverse(uidsResult);
                                }

                                if (top > 0 && uidsResult.Length > top)
                                {
                                    Utils.Resize(ref uidsResult, top);
                                }
                                return Skip(uidsResult, pq.skip);
                            }
                        }
                    }

                    // General ORDER BY without WHERE: every row of each type is read with an
                    // always-true condition, ORDER BY values are collected, and everything is
                    // sorted together.
                    List<TypeMetatable> allTypes;

                    // handle order clause with multiple types
                    // hash and sort the results
                    List<OrderedRecord> records = new List<OrderedRecord>();
                    allTypes = GetTypesForQuery(table, onlyThisType);
                    foreach (TypeMetatable aType in allTypes)
                    {
                        table.type = aType;
                        records.AddRange(global::LogicalTableSearch.PhysicalTableSearch.Find(table, null, new Condition[] { new Condition(new RpnBoolValue(true)) },
                            Zentarix.Common.RpnOperationType.And, conditions, throwOnWhereError, throwOnOrderError, this));
                    }
                    // sort
                    OrderedRecord[] recordArray = global::LogicalTableSearch.OrderWeightSorter.SortByOrder(records.ToArray(), orderPart);
                    long[] responseUids;
                    // The result holds the first min(top, count) sorted records; with no positive
                    // top all are kept.
                    if (top > 0 && top < recordArray.Length)
                    {
                        responseUids = new long[top];
                    }
                    else
                    {
                        responseUids = new long[recordArray.Length];
                    }
                    int cont = 0;
                    foreach (OrderedRecord record in recordArray)
                    {
                        responseUids[cont] = recordArray[cont].Uid;
                        cont++;
                        if (cont == responseUids.Length)
                            break;
                    }
                    return Skip(responseUids, pq.skip);
                }
            }
            else
            { // if mainCondition != null
                if (conditions == null)
                {
                    // WHERE without ORDER BY: for each type, index candidates come first and
                    // residual conditions then filter the matching rows.
                    List<TypeMetatable> allTypes = GetTypesForQuery(table, onlyThisType);
                    long[] result = new long[0];

                    foreach (TypeMetatable aType in allTypes)
                    {
                        table.type = aType;
                        long[] resultByType = null;
                        if (orderClause != null && orderClause.Length > 0)
                        {
                            List<Condition> indexConditions;
                            // The index search is limited to top only when no residual condition
                            // will follow; otherwise it is unlimited (-1), since filtering may
                            // drop some of the candidates.
                            resultByType = global::LogicalTableSearch.IndexedTableSearch.Find(this, orderClause, aType, additionalNextOrOperation, (whereClause == null || whereClause.Length == 0) ? top : -1, false, out indexConditions);
                            // Conditions the index search hands back are kept as row filters,
                            // placed after any existing residual conditions.
                            if (indexConditions.Count > 0)
                            {
                                if (whereClause == null)
                                {
                                    whereClause = indexConditions.ToArray();
                                }
                                else
                                {
                                    indexConditions.InsertRange(0, whereClause);
                                    whereClause = indexConditions.ToArray();
                                }
                            }
                        }
                        // With no residual filter the index result is used as is; when the running
                        // total passes top it is cut, and top set to 0 ends the loop.
                        if (whereClause == null || whereClause.Length == 0)
                        {
                            result = Utils.ArrayConcat(result, resultByType);
                            if (top > 0)
                            {
                                if (result.Length > top)
                                {
                                    Utils.Resize(ref result, top);
                                    top = 0;
                                }
                            }
                        }
                        else
                        {
                            List<long> tResult = new List<long>();
                            IEnumerable<long> realUids;
                            if (resultByType != null)
                            {
                                // Index candidates are turned into sectors of this table; null
                                // candidates mean the physical search scans the whole table.
                                realUids = UidToSector(resultByType);
                            }
                            else
                            {
                                realUids = null;
                            }
                            foreach (long uid in global::LogicalTableSearch.PhysicalTableSearch.Find(table,
                            realUids,
                            whereClause, additionalNextOrOperation,
                            throwOnWhereError, this))
                            {
                                // Same countdown as above: the uid that finds top at 0 stops
                                // collecting, and a negative top collects everything.
                                if (top > 0)
                                {
                                    top--;
                                }
                                else if (top == 0)
                                {
                                    break;
                                }
                                tResult.Add(uid);
                            }
                            result = Utils.ArrayConcat(result, tResult.ToArray());
                        }
                        if (top == 0)
                        {
                            return Skip(result, pq.skip);
                        }
                    }
                    return Skip(result, pq.skip);
                }
                else
                {
                    // ORDER (+ QUERY) + CONDITIONS (full)
                    int cont = 0;
                    // In the distinct-array case, a single ORDER BY on the same field as the first
                    // index condition can take its order straight from the index.
                    if (containsDistinctArray)
                    {
                        // if only for this type, then peform path search
                        if (onlyThisType &&
                            conditions.Length == 1
                            && conditions[0].RpnValues[0].ItemType == Zentarix.Common.RpnItemTypes.Parameter)
                        {
                            global::LogicalTableSearch.RpnParameter param = (global::LogicalTableSearch.RpnParameter)conditions[0].RpnValues[0];
                            if (param.FieldInfo == orderClause[0].mainParameter.FieldInfo)
                            {
                                List<Condition> indexConditions;
                                long[] uids = global::LogicalTableSearch.IndexedTableSearch.Find(this, orderClause, table.type, additionalNextOrOperation, -1, true, out indexConditions);
                                // If the index search leaves row conditions, the candidates are
                                // filtered on the physical table, sorted and cut to top.
                                if (indexConditions.Count > 0)
                                {
                                    long[] realUids;
                                    if (uids != null)
                                    {
                                        realUids = UidToSector(uids);
                                    }
                                    else
                                    {
                                        realUids = null;
                                    }
                                    OrderedRecord[] pathRecords = global::LogicalTableSearch.PhysicalTableSearch.Find(table,
                                        realUids, orderClause, additionalNextOrOperation, conditions, throwOnWhereError, throwOnOrderError, this);
                                    pathRecords = global::LogicalTableSearch.OrderWeightSorter.SortByOrder(pathRecords, orderPart);
                                    // sort by record weight
                                    long[] pathUids;
                                    if (top > 0 && top < pathRecords.Length)
                                    {
                                        pathUids = new long[top];
                                    }
                                    else
                                    {
                                        pathUids = new long[pathRecords.Length];
                                    }
                                    foreach (OrderedRecord record in pathRecords)
                                    {
                                        pathUids[cont] = pathRecords[cont].Uid;
                                        cont++;
                                        if (cont == pathUids.Length)
                                            break;
                                    }
                                    return Skip(pathUids, pq.skip);
                                }
                                else
                                {
                                    // Otherwise the index output is final: it is reversed for
                                    // descending order and trimmed to top.
                                    if (!orderPart[0].Ascend)
                                    {
                                        Array.Reverse(uids);
                                    }
                                    if (top > 0 && uids.Length > top)
                                    {
                                        Utils.Resize(ref uids, top);
                                    }
                                    return Skip(uids, pq.skip);
                                }
                            }
                        }
                    }
                    // General WHERE with ORDER BY: per type, index candidates and residual
                    // conditions select rows, whose order values are collected; all types are then
                    // sorted together and cut to top.
                    List<TypeMetatable> allTypes = GetTypesForQuery(table, onlyThisType);
                    List<OrderedRecord> orderedList = new List<OrderedRecord>();
                    foreach (TypeMetatable aType in allTypes)
                    {
                        table.type = aType;
                        List<Condition> indexConditions;
                        long[] orderUids = global::LogicalTableSearch.IndexedTableSearch.Find(this, orderClause, aType, additionalNextOrOperation, -1, false, out indexConditions);
                        if (indexConditions.Count > 0)
                        {
                            if (whereClause == null)
                            {
                                whereClause = indexConditions.ToArray();
                            }
                            else
                            {
                                indexConditions.InsertRange(0, whereClause);
                                whereClause = indexConditions.ToArray();
                            }
                        }
                        if (whereClause == null || whereClause.Length == 0)
                        {
                            // Without any row condition, an always-true condition lets the
                            // physical search still collect the ORDER BY values.
                            whereClause = new Condition[] { new Condition(new RpnBoolValue(true)) };
                        }
                        IEnumerable<long> realUids = null;
                        if (orderUids != null)
                        {
                            realUids = UidToSector(orderUids);
                        }
                        OrderedRecord[] sRecords = global::LogicalTableSearch.PhysicalTableSearch.Find(table,
                            realUids,
                            whereClause, additionalNextOrOperation, conditions, throwOnWhereError, throwOnOrderError, this);
                        orderedList.AddRange(sRecords);
                    }
                    OrderedRecord[] records = global::LogicalTableSearch.OrderWeightSorter.SortByOrder(orderedList.ToArray(), orderPart);
                    // sort by record weight
                    long[] responseUids;
                    if (top > 0 && top < records.Length)
                    {
                        responseUids = new long[top];
                    }
                    else
                    {
                        responseUids = new long[records.Length];
                    }
                    foreach (OrderedRecord record in records)
                    {
                        responseUids[cont] = records[cont].Uid;
                        cont++;
                        if (cont == responseUids.Length)
                            break;
                    }
                    return Skip(responseUids, pq.skip);
                }
            }
        }


        /// <summary>
        /// Returns the queried type followed, unless onlyThisType is set, by the entries of its
        /// Children array.
        /// </summary>
        private List<TypeMetatable> GetTypesForQuery(SingleTable table, bool onlyThisType)
        {
            List<TypeMetatable> allTypes = new List<TypeMetatable>();
            allTypes.Add(table.type);
            if (!onlyThisType)
            {
                allTypes.AddRange(table.type.Children);
            }
            return allTypes;
        }

        /// <summary>
        /// Lazy iterator: each uid is resolved only when enumerated, so the LTbyMask contents at
        /// that time apply; uids with no registered mask or no sector are dropped without error.
        /// </summary>
        internal IEnumerable<LogicalTableSector> UidToLTSector(IEnumerable<long> uids)
        {
            foreach (long uid in uids)
            {
                LogicalTable lt;
                if (LTbyMask.TryGetValue(uid & -1099511627776L, out lt))
                {
                    long sector;
                    if ((sector = lt.GetSector(uid)) >= 0)
                    {
                        yield return new LogicalTableSector() { LogicalTable = lt, Sector = sector };
                    }
                }
            }
        }

        /// <summary>
        /// Lazy variant returning sectors only; the owning table is not reported, so callers must
        /// already know which table the sectors belong to.
        /// </summary>
        internal IEnumerable<long> UidToSector(IEnumerable<long> uids)
        {
            foreach (long uid in uids)
            {
                LogicalTable lt;
                if (LTbyMask.TryGetValue(uid & -1099511627776L, out lt))
                {
                    long sector;
                    if ((sector = lt.GetSector(uid)) >= 0)
                    {
                        yield return sector;
                    }
                }
            }
        }

        /// <summary>
        /// Eager variant using ExtractMask; unknown masks and missing sectors are skipped, so the
        /// result can be shorter than the input and no longer index-aligned with it.
        /// </summary>
        internal LogicalTableSector[] UidToLTSector(long[] uids)
        {
            int count = uids.Length;
            List<LogicalTableSector> result = new List<LogicalTableSector>(count);
            {
                for (int i = 0; i < count; i++)
                {
                    LogicalTable lt;
                    long sec;
                    if (LTbyMask.TryGetValue(uids[i] & MetaTables.ExtractMask, out lt))
                    {
                        if ((sec = lt.GetSector(uids[i])) >= 0)
                        {
                            result.Add(new LogicalTableSector() { Sector = sec, LogicalTable = lt });
                        }
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Eager sector lookup; Get calls this overload because it passes long[] candidates, and
        /// the sectors are used with the single table being searched.
        /// </summary>
        internal long[] UidToSector(long[] uids)
        {
            int count = uids.Length;
            List<long> result = new List<long>(count);
            {
                for (int i = 0; i < count; i++)
                {
                    long sec;
                    if ((sec = this.LTbyMask[uids[i] & MetaTables.ExtractMask].GetSector(uids[i])) >= 0)
                    {
                        result.Add(sec);
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Retrieve all related information about a group of objects
        /// </summary>
        /// <param name="uids"></param>
        /// <param name="fixedData">the objects content column ordered</param>
        /// <param name="varData">the variable columns</param>
        public int Get(string tableName, long[] uids, out byte[][] fixedData, out byte[][][] varData)
        {
            // Null or empty uid arrays, and names not cached in LTables, return 0 with both
            // outputs set to null.
            if (uids != null && uids.Length > 0)
            {
                // Without a table name, each uid is resolved through its own mask, so one call can
                // mix types.
                if (string.IsNullOrEmpty(tableName))
                {
                    GetRecords(uids, out fixedData, out varData);
                    return fixedData.Length;
                }

                LogicalTable lt;
                if (LTables.TryGetValue(tableName, out lt))
                {
                    lt.GetRecords(uids, out fixedData, out varData);
                    return fixedData.Length;
                }
            }
            fixedData = null;
            varData = null;
            return 0;
        }

        /// <summary>
        /// Uids whose table or record cannot be found are skipped silently, so the outputs may be
        /// shorter than uids and not aligned with it.
        /// </summary>
        internal void GetRecords(long[] uids, out byte[][] fixedData, out byte[][][] varData)
        {
            List<byte[]> fd = new List<byte[]>();
            List<byte[][]> vd = new List<byte[][]>();
            foreach (long uid in uids)
            {
                byte[] fdtemp;
                byte[][] vdtemp;
                LogicalTable lt;
                if (GetLTbyUid(uid, out lt))
                {
                    if (lt.GetRecord(uid, out fdtemp, out vdtemp) == true)
                    {
                        fd.Add(fdtemp);
                        vd.Add(vdtemp);
                    }
                }
            }
            fixedData = fd.ToArray();
            varData = vd.ToArray();
        }
        /// <summary>
        /// All object returned by queries contain uids of their original creation.
        /// This method retrieves the logical table originated by the mask
        /// </summary>
        internal bool GetLTbyUid(long uid, out LogicalTable logicalTable)
        {
            // LDT types has a special mask
            if ((uid & MetaTables.ExtractMask) == MetaTables.LdtMask)
            {
                // The LDT mask is checked first so ldt records resolve even without an LTbyMask
                // entry.
                logicalTable = ldt;
                return true;
            }
            return LTbyMask.TryGetValue(uid & MetaTables.ExtractMask, out logicalTable);
        }

        /// <summary>
        /// Associates a logical table id with its representation in meta tables
        /// </summary>
        internal void InitializeLTbyMask()
        {
            // Cleared and refilled from the metatables, so a removed type's mask disappears;
            // reading through the indexer also caches any table still missing from LTables.
            LTbyMask.Clear();
            foreach (TypeMetatable type in Meta.tables.Values)
            {
                LTbyMask[type.Mask] = this[type.TypeName];
            }
        }


        /// <summary>
        /// Queries the server for database related properties
        /// </summary>
        /// <param name="property">Property of the database to retrieve</param>
        /// <returns>Property value</returns>
        public string[] GetDbProperties(Zentarix.Client.Property property)
        {
            // Only the types list is supported; any other property yields an empty array.
            switch (property)
            {
                case Zentarix.Client.Property.TypesList:
                    return GetLTableList();
                default:
                    return Utils.EmptyStringArray;
            }
        }

        public UserTypeInfo GetTypeInfo(string typeName)
        {
            UserTypeInfo result = new UserTypeInfo();
            // Reads through the indexer, so the name is canonicalized by metadata; the object
            // count comes from the physical table.
            LogicalTable lt = this[typeName];
            result.TypeName = typeName;
            result.ObjectsCount = lt.pTable.Count;
            result.CreatedAt = lt.tableInfo.CreatedAt;
            result.FieldNames = new string[lt.tableInfo.Fields.Length];
            result.FieldTypes = new string[lt.tableInfo.Fields.Length];
            for (int i = 0; i < lt.tableInfo.Fields.Length; i++)
            {
                result.FieldNames[i] = lt.tableInfo.Fields[i].FieldName;
                // Each stored field type code is cast to DBTypes to get its display name.
                result.FieldTypes[i] = Utils.GetTypeName((DBTypes)lt.tableInfo.Fields[i].FieldType);
            }
            return result;
        }
        private string[] GetLTableList()
        {
            // A snapshot of the type names known to metadata.
            List<string> lst = new List<string>(Meta.tables.Keys);
            return lst.ToArray();

        }
        /// <summary>
        /// Delete an object using its uid reference
        /// </summary>
        public void Delete(long objectUid)
        {
            // The owning table comes from the uid's mask; an unregistered mask means nothing is
            // deleted and no error is raised.
            long mask = objectUid & MetaTables.ExtractMask;
            LogicalTable lt;
            if (LTbyMask.TryGetValue(mask, out lt))
            {
                lt.Delete(objectUid);
            }
        }

        internal void Update(long objectUid, byte[] fixedData, byte[][] varData)
        {
            // Same mask lookup as Delete; an unregistered mask leaves the data unchanged.
            long mask = objectUid & MetaTables.ExtractMask;
            LogicalTable lt;
            if (LTbyMask.TryGetValue(mask, out lt))
            {
                lt.Update(objectUid, fixedData, varData);
            }
        }

        public string ResolveUidType(long uid)
        {
            LogicalTable lt;
            // Returns null for uids whose mask no logical table is registered under.
            if (!LTbyMask.TryGetValue(uid & MetaTables.ExtractMask, out lt))
            {
                return null;
            }
            return lt.name;
        }

        internal long GetSpecialMask(string name)
        {
            switch (name)
            {
                // Only "$LDT" has a special mask; any other name returns 0.
                case "$LDT": return MetaTables.LdtMask;
            }
            return 0;
        }

        internal void DeleteAll(long objectUid)
        {
            // Collects every object reachable from objectUid with no depth limit, including the
            // root itself when it can be read, and deletes each of them.
            SerializedObjectSet objectSet = new SerializedObjectSet();
            GetContentByUid(objectUid, objectSet);
            foreach (long uid in objectSet.Keys)
            {
                Delete(uid);
            }
            // The root is deleted explicitly as well, which covers the case where its row could
            // not be read and the walk collected nothing.
            Delete(objectUid);
        }

        internal void BackupDb(IClientInterface client, int backupCode)
        {
            // Builds a DB handle for the current pool with the backup code, runs the backup of
            // this database through it, and then closes that handle.
            DB db = new DB(client, DbPool.currentDbPoolId, backupCode);
            Backup.Backup.BackupDb(db, this);
            client = new ClientInterface();
            db.CloseInternal();
        }

        internal void RestoreDb(IClientInterface client, int restoreCode)
        {
            // test db is empty:
            if (LTables.Count > 2)
            {
                throw new ZentarixException(Text.DatabaseForRestoreOperationMustBeEmpty);
            }
            // The restore runs through a DB handle for the current pool with the restore code and
            // the caller's client.
            DB db = new DB(client, DbPool.currentDbPoolId, restoreCode);
            Backup.Backup.RestoreDb(db, this, client);
        }

    }
}
