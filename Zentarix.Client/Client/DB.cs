using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zentarix.LogicalTable;
using Zentarix.LogicalTable.Client;
using Zentarix.Common;
using Zentarix.Common.LogicalTable;
using Zentarix.Common.ClientInterface;
using Zentarix.Linq;
using System.Text.RegularExpressions;


namespace Zentarix.Client
{
    #region DB Class
    /// <summary>
    /// The DB object is the entry point to defining and working with databases on the Zentarix server.
    /// It is also a non-class specific Zentarix database provider that allows to do CRUD operations
    /// on all types of data.
    /// </summary>
    public sealed class DB : IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DB"/> class.
        /// </summary>
        public DB() : base()
        {
            // The accessor is built with this instance so type serializers resolve against this
            // connection's state.
            objectAccessor = new ObjectAccessor(this);
            objectStore = new ObjectWeakStorage();
            // Type lookups by uid go back to the server through ResolveUidType, so the resolver
            // only works once serverConn and currentDb are set.
            typeResolver = new TypeByUidResolver(ResolveUidType);
            // Client instances default to returning cached local objects; the server-side
            // constructor overrides this to always deserialize fresh values.
            RefreshMode = ObjectRefreshMode.AlwaysUseLocalValues;
            ValidateLocalTypes = true;
            typeMaskCache = new Dictionary<Type, long>();
            provider = new DbQueryProvider();
            // The provider must be bound back to this instance before any Query<T> call, otherwise
            // queries have no connection to run on.
            provider.SetDB(this); 
        }

        #region Public Members

        /// <summary>
        /// Gets or sets the refresh mode.
        /// </summary>
        /// <value>
        /// The refresh mode.
        /// </value>
        public ObjectRefreshMode RefreshMode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to validate that the type definitions on the local and remote copies are the same.
        /// When client-side types does not match the ones actually in the database severe data corruption can occur.
        /// Because of the performance penalty this check is performed only once per application run.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if validate that the type definitions on the local and remote copies are the same; otherwise, <c>false</c>. The default value is <c>true</c>.
        /// </value>
        public bool ValidateLocalTypes { get; set; }

        /// <summary>
        /// Gets or sets the connection timeout in seconds.
        /// </summary>
        /// <value>
        /// The connection timeout.
        /// </value>
        public int ConnectionTimeout { get; set; }

        public Zentarix.Linq.Query<T>Query<T>()
        {
            return new Zentarix.Linq.Query<T>(provider);
        }

        /// <summary>
        /// Cast&lt;T&gt; is an alias of Query&lt;T&gt; and returns the same query object over the
        /// current provider.
        /// </summary>
        public Zentarix.Linq.Query<T> Cast<T>() { return Query<T>(); }

        /// <summary>
        /// Gets a value indicating whether a database is open.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if a database is open; otherwise, <c>false</c>.
        /// </value>
        public bool IsOpen
        {
            get
            {
                // currentDb stays -1 until OpenDatabase receives a code from the server, so any
                // non-negative code means a database is open.
                return currentDb >= 0;
            }
        }

        #endregion //PublicMembers

        #region Private members

        /// <summary>
        /// Number of uids fetched from the server per GetRecords round trip when enumerating query
        /// results; e.g. 120 uids are loaded as blocks of 50, 50 and 20.
        /// </summary>
        private const int blockSize = 50;

        private string serverName;
        private string databaseName;
        private string userName;
        private string userPassword;
        [NonSerialized]
        private Server server;        
        [NonSerialized]
        internal IClientInterface serverConn;
        [NonSerialized]
        private ObjectWeakStorage objectStore;
        internal ObjectAccessor objectAccessor;
        private readonly TypeByUidResolver typeResolver;
        internal string serverAssemblyPath;
        /// <summary>
        /// Default port, replaced when the server option carries a ":port" suffix.
        /// </summary>
        private int serverPort = 43962;
        private QueryProvider provider;
        private string connectionString;

        [NonSerialized]
        internal Guid connectionID = Guid.Empty;
        /// <summary>
        /// -1 means no database is open; IsOpen, RegisterType and Close all test for a non-negative
        /// value.
        /// </summary>
        internal int currentDb = -1;
        /// <summary>
        /// Set only by the STOREDELEGATES option.
        /// </summary>
        internal bool storeDelegates = false;
        internal bool InMemory = false;
        internal bool Persist = false;

        private static string[] optionNames = new string[] {
            "server",
            "database",
            "user",
            "password",
            "options"
        };

        [NonSerialized]
        private Dictionary<Type, bool> trustedTypes = new Dictionary<Type, bool>();
        [NonSerialized]
        internal Dictionary<Type, long> typeMaskCache;
        /// <summary>
        /// True only for instances created by the internal server-side constructor, which skips
        /// local caching of uids after an insert.
        /// </summary>
        internal bool isServerMode = false;

        #endregion


        public long UID { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DB"/> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        public DB(string connectionString) : this()
        {
            // Parts are separated by ';' and each must be a single key=value pair, so values
            // cannot contain ';' or '='.
            string[] connStrings = connectionString.Split(';');
            SetupValues(connStrings);
            // The connection is opened before the string is stored, so a failed login throws and
            // leaves no usable instance.
            OpenConnection();
            // Backup and Restore reuse this string to open a second connection of their own.
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Backups the database to the supplied name.
        /// </summary>
        /// <param name="name">The name of the file to back up the current database into.</param>
        public void Backup(string name)
        {
            // The backup target is created and opened over a separate connection so the server can
            // copy between two open database codes.
            DB backupDb = new DB(connectionString);
            backupDb.CreateDatabase(name);
            backupDb.OpenDatabase(name);
            // The copy runs on this connection from the current database into the one opened by
            // backupDb.
            this.serverConn.Backup(connectionID, currentDb, backupDb.currentDb);
        }

        /// <summary>
        /// Restores a backup into current database.
        /// </summary>
        /// <param name="name">The name of the backup to restore.</param>
        public void Restore(string name)
        {
            // The backup must already exist on the server; OpenDatabase is not preceded by
            // CreateDatabase here.
            DB backupDb = new DB(connectionString);
            backupDb.OpenDatabase(name);

            // Data flows from the backup database code into currentDb, the reverse of Backup.
            this.serverConn.Restore(connectionID, currentDb, backupDb.currentDb);
        }
        public void SetProvider(QueryProvider provider)
        {
            // A null provider is ignored and the current one stays bound.
            if (provider != null)
            {
                this.provider = provider;
                // The new provider is bound to this instance just as in the constructor.
                provider.SetDB(this);
            }
        }
        #region Internal methods
        /// <summary>
        /// Initializes a new instance of the <see cref="DB"/> class.
        /// </summary>
        /// <param name="client">The interface.</param>
        /// <param name="connectionGuid">The connection GUID.</param>
        /// <param name="dbCode">The database code.</param>
        internal DB(IClientInterface client, Guid connectionGuid, int dbCode)
            : this()
        {
            // Used when running inside the server: the interface, connection id and database code
            // come ready-made, so no connection string is parsed and no login happens.
            serverConn = client;
            currentDb = dbCode;
            connectionID = connectionGuid;
            // Server-side reads always deserialize, because there is no long-lived client cache to
            // reuse.
            RefreshMode = ObjectRefreshMode.AlwaysReturnUpdatedValues;
            isServerMode = true;
        }
        #endregion
        private void OpenConnection()
        {
            try
            {
                // The connection timeout and local assembly path are passed as they stand when
                // this runs; the constructor calls this before the caller can set
                // ConnectionTimeout.
                server = new Server(serverName, serverPort, userName, userPassword, ConnectionTimeout, serverAssemblyPath);
                serverConn = server.EntryPoint;
                // The server answers with Guid.Empty when the credentials are rejected.
                connectionID = serverConn.OpenConnection(userName, userPassword);
                if (connectionID == Guid.Empty)
                {
                    throw new ZentarixException(Zentarix.Common.Text.AuthenticationFailed);
                }

                // An empty or missing database name leaves currentDb at -1, so the connection
                // opens without a database.
                OpenDatabase(databaseName);
            }
            catch (Exception e)
            {
                // Some exceptions carry an empty message, so the innermost exception's message is
                // used for the text instead.
                if (string.IsNullOrEmpty(e.Message))
                {
                    throw new ZentarixException(
                        string.Format(
                            Zentarix.Common.Text.TheConnectionToTheServer0OnThePort1CannotBeEstablished2,
                                              serverName, serverPort, e.GetBaseException().Message));
                }
                // Every failure, including the authentication one thrown above, is rewrapped as a
                // connection error naming server and port.
                throw new ZentarixException(
                    string.Format(
                    Zentarix.Common.Text.TheConnectionToTheServer0OnThePort1CannotBeEstablished2,
                                      serverName, serverPort, e.Message));
            }
        }

        /// <summary>
        /// Closes the connection to this database.
        /// The connection also gets closed on application termination or garbage collection, but not immediately.
        /// </summary>
        public void Close()
        {
            // Nothing is sent unless a database is open and the server is one this instance loaded
            // in process: a remote server's databases, and those of a server-side instance (server
            // null), are shared with its other clients. The && chain stops before server.IsLocal is
            // read when server is null.
            if (currentDb >= 0 && serverConn != null && server != null && server.IsLocal)            
            {
                serverConn.CloseDb(connectionID, currentDb);
                server.Close();
                currentDb = -1;
            }
        }

        internal void CloseInternal()
        {
            // Unlike Close, this checks nothing and leaves the server object open; the caller must
            // have an open database.
            serverConn.CloseDb(connectionID, currentDb);
        }

        /// <summary>
        /// Setups the values.
        /// </summary>
        /// <param name="parsedConnectionData">The parsed connection data.</param>
        private void SetupValues(string[] parsedConnectionData)
        {
            foreach (string con in parsedConnectionData)
            {
                // Empty parts are skipped, so a trailing or doubled ';' is accepted.
                if (con == "")
                    continue;

                string[] conStr = con.Split('=');
                // A value containing '=' splits into more than two parts and is rejected as
                // invalid syntax.
                if (conStr.Length != 2)
                {
                    throw new ZentarixException(Zentarix.Common.Text.TheConnectionStringHasInvalidSyntax);
                }

                // Keys are matched case-insensitively and with spaces trimmed; values are trimmed
                // per key below.
                switch (conStr[0].ToLowerInvariant().Trim())
                {
                    case "":
                        break;
                    case "server":
                        serverName = conStr[1].Trim();

                        // "host:port" form; e.g. "srv:5000" gives serverName "srv" and serverPort
                        // 5000.
                        if (serverName.IndexOf(':') >= 0)
                        {
                            conStr = serverName.Split(':');
                            serverName = conStr[0].Trim();
                            // A non-numeric port throws; with more than one ':' only the text
                            // before the second is parsed.
                            if (!int.TryParse(conStr[1], out serverPort))
                                throw new ZentarixException(Zentarix.Common.Text.TheConnectionStringHasIncorrectlySpecifiedServerName);
                        }
                        break;
                    case "database":
                        databaseName = conStr[1].Trim();
                        break;
                    case "user":
                        userName = conStr[1].Trim();
                        break;
                    case "password":
                        userPassword = conStr[1].Trim();
                        break;
                    case "authenticate":
                        if (conStr[1].ToUpperInvariant().Equals("WINDOWS"))
                        {
                            // Windows authentication is marked by a single-space user name and
                            // keeps any password given.
                            userName = " ";
                        }
                        break;
                    case "options":
                        if (!string.IsNullOrEmpty(conStr[1]))
                        {
                            ParseOptions(conStr[1]);
                        }
                        break;
                    case "uselocalpath":
                        if (!string.IsNullOrEmpty(conStr[1]))
                        {
                            serverAssemblyPath = conStr[1];
                        }
                        break;
                    default:
                        // Any key not listed above is rejected, so misspelled options fail loudly
                        // instead of being ignored.
                        throw new ZentarixException(Zentarix.Common.Text.TheConnectionStringHasAnUnexpectedParameter + conStr[0] + ".");
                }
            }
        }

        /// <summary>
        /// Parses the options.
        /// </summary>
        /// <param name="options">The options.</param>
        private void ParseOptions(string options)
        {
            // Options are comma-separated and case-insensitive; unknown names are ignored here,
            // unlike unknown connection string keys.
            string[] opts = options.Split(',');

            foreach (string op in opts)
            {
                switch (op.Trim().ToUpperInvariant())
                {
                    case "STOREDELEGATES":
                        storeDelegates = true;
                        break;
                    case "PERSIST": // when InMemory = true and Persist is set to true, data reverts to disk after disconnect
                        Persist = true;
                        break;
                    case "INMEMORY": // when InMemory = true, database files are not created and data lives in memory only
                        InMemory = true;
                        break; 
                }
            }
        }

        internal Type[] Serialize(object obj, out byte[][] fixedRec, out byte[][][] varRec, out object[] objectList, out ObjectMap objectMap)
        {
            // The helper collects the whole reachable graph in one ordered list; index 0 is the
            // root object.
            SerializeHelper helper = SerializeInternal(obj);
            return helper.GetSerializeResults(out fixedRec, out varRec, out objectList, out objectMap);
        }

        /// <summary>
        /// When obj is null the caller must pass type, which decides how the null is encoded.
        /// </summary>
        internal Type SerializeShallow(object obj, out byte[] fixedRec, out byte[][] varRec, out object[] objRef, Type type, ref ObjectMap dynamicMap)
        {
            if (obj != null)
            {
                type = obj.GetType();
            }
            else if (type == null)
            {
                throw new ZentarixException(Text.NullException);
            }

            fixedRec = null;
            varRec = null;
            // Defaults so simple and null values return with no references to follow.
            objRef = Utils.EmptyObjectArray;

            // serialize simple type
            if (ProcessSimpleType(obj, type, ref fixedRec, ref varRec, ref objRef))
            {
                return type;
            }

            // serialize array type            
            if (ProcessArrayType(obj, type, ref fixedRec, ref varRec, ref objRef, ref dynamicMap))
            {
                return type;
            }

            // Regular objects use the generated accessor: one fixed record, VarSize variable parts
            // and Complexity reference slots.
            ObjectAccessor oa = objectAccessor.Accessors[type];
            objRef = new object[oa.Complexity];
            oa.Serializer(obj, (fixedRec = new byte[oa.FixedSize]), (varRec = new byte[oa.VarSize][]), (objRef));            
            return type;
        }

        private static bool ProcessArrayType(object obj, Type type, ref byte[] fixedRec, ref byte[][] varRec, ref object[] objRef, ref ObjectMap dynamicMap)
        {
            if (type.IsArray && obj != null)
            {
                Type arrayType = type.GetElementType();
                if (arrayType != null)
                {
                    // Arrays always get a fixed record of 20 bytes; the element data goes into a
                    // single variable part.
                    fixedRec = new byte[Utils.LdtFixedRecordSize];
                    if (ObjectAccessor.IsSimpleType(arrayType))
                    {
                        varRec = new byte[1][];
                        varRec[0] = ArrayParser.ParseSimpleArray((Array)obj);
                        // Simple-element arrays carry all values in varRec[0] and reference
                        // nothing.
                        objRef = Utils.EmptyObjectArray;

                        return true;
                    }

                    #region  complex array
                    Array array = (Array)obj;
                    int arrayLength = array.Length;
                    int fieldOffset;
                    varRec = new byte[1][];
                    varRec[0] = ArrayParser.ParseComplexArray(array, out fieldOffset);

                    // Complex arrays get their own map of element references because their slots
                    // live in the variable part, not at static field offsets.
                    dynamicMap = new ObjectMap();

                    // we need to serialize all elements
                    List<object> objRefArray = new List<object>(arrayLength);
                    // index counts only non-null elements, so it matches the position of each
                    // entry in objRef.
                    int index = 0;
                    foreach (object arrEl in array)
                    {
                        if (arrEl != null)
                        {
                            objRefArray.Add(arrEl);
                            // Each non-null element is mapped to its 8-byte slot in varRec[0]; the
                            // slot offset advances for nulls too, e.g. with fieldOffset 4 the
                            // third element's slot starts at 20.
                            dynamicMap.AddItem(0, 0, fieldOffset, index++);
                        }
                        fieldOffset += 8;
                    }
                    objRef = objRefArray.ToArray();
                    // varRec - all entries are 0 - they will be set to uids when we register the object and recieve the uids
                    return true;
                    #endregion
                }
            }

            return false;
        }

        private static bool ProcessSimpleType(object obj, Type type, ref byte[] fixedRec, ref byte[][] varRec, ref object[] objRef)
        {
            // Nulls, Type objects, pointers and delegates are not written as data; they return
            // with no record.
            if (obj == null || Utils.IsTypeType(type) || type.IsPointer || Utils.IsDelegateType(type))
            {
                if (Utils.IsTypeType(type) || type.IsPointer || Utils.IsDelegateType(type))
                {
                    // This reassigns only the local copy, so the caller's type is not changed.
                    type = typeof(object);
                }

                return true;
            }

            if (ObjectAccessor.IsSimpleType(type) || type.IsEnum || type == typeof(string))
            {
                // Simple values, enums and strings become one self-contained record with no
                // references.
                ObjectAccessor.GetLdtFormForSimpleType(obj, type, out fixedRec, out varRec, out objRef);
                return true;
            }

            return false;
        }

        private SerializeHelper SerializeInternal(object obj)
        {
            SerializeHelper helper = new SerializeHelper();
            // -1 from the store means the object has no uid yet, so it is new.
            long uid = objectStore[obj];

            SerializeInternal(obj, uid, helper, null);

            // special case for objects that do not go to static formats, they result in uid 0.
            // in order to resolve the uid we have to return the object if it exists
            if (uid == -1 && obj != null && GoesToLdt(obj.GetType()))
            {
                helper.RemoveFirstObject();
            }

            
            return helper;
        }

        private bool GoesToLdt(Type type)
        {
            // These types serialize to the self-contained record form rather than to a registered
            // type's static layout.
            return type.IsArray || type.IsEnum || type.IsPrimitive || type == typeof(string) || type == typeof(decimal);
        }

        private void SerializeInternal(object obj, long uid, SerializeHelper helper, Type objtype)
        {
            Type retType;
            byte[] fixedRec;
            byte[][] varRec;
            object[] objRef;

            ObjectMap dynamicMap = null;
            retType = SerializeShallow(obj, out fixedRec, out varRec, out objRef, objtype, ref dynamicMap);
            // Objects already stored carry their uid in the first 8 bytes of the fixed record so
            // the server updates in place.
            if (uid != -1)
            {
                Utils.CastToBytes(uid, fixedRec, 0);
            }

            // Add returns -1 for null or for an object already in the helper, which stops cycles
            // and shared references from being written twice.
            int position = helper.Add(obj, retType, fixedRec, varRec, objRef);

            // special case where serialization returns all required bytes (new LDT format)
            // in this case we do not serialize referenced objects
            if (retType.IsArray && dynamicMap == null)
            {
                return;
            }

            // we have to check for an empty type record - in some scenarios which are not 100% clear
            // there is no clear definition of this type, e.g. when objtype is null
            TypeParser objectTypeInfo = null;
            // Not every type has an accessor entry, so objectTypeInfo can stay null.
            if (objectAccessor.Accessors[retType] != null)
            {
                objectTypeInfo = objectAccessor.Accessors[retType].typeInfo;
            }

            ObjectMap mapping;
            if (dynamicMap != null)
            {
                mapping = dynamicMap;
            }
            else
            {
                // With no dynamic map and no accessor entry this dereferences null; the static map
                // comes from the type info.
                mapping = objectTypeInfo.StaticMap;
            }
            if (position >= 0) // position == -1 means that object alredy serialized, we do not want that
            {
                int objCount = objRef.Length;
                for (int i = 0; i < objCount; i++)
                {
                    // objRef order matches the mapping order, so index i links each child to its
                    // slot offset.
                    object reference = objRef[i];

                    // if type delegate of type is being serialized, there is not need to serialize them further
                    if (reference != null)
                    {
                        Type referenceType = reference.GetType();

                        // Delegates, Type objects and pointers are skipped entirely: no record and
                        // no mapping for their slot.
                        if (Utils.IsDelegateType(referenceType) || Utils.IsTypeType(referenceType) || referenceType.IsPointer)
                        {
                            continue;
                        }
                    }
                    long uidx = objectStore[reference];

                    if (objectTypeInfo != null)
                    {
                        // The declared field type is passed so a null field is still encoded with
                        // the right type.
                        SerializeInternal(reference, uidx, helper, objectTypeInfo.ObjectData[i].Type);
                    }
                    else
                    {
                        SerializeInternal(reference, uidx, helper, null);
                    }
                    
                    if (dynamicMap == null)
                    {
                        // A known child uid is written straight into the parent's fixed record; a
                        // new child is recorded in the object map so the server fills the slot
                        // after assigning uids.
                        helper.AddStaticMapping(reference, uidx, position, mapping[i].Offset);
                    }
                    else
                    {
                        // Array elements are mapped into the parent's variable part instead of its
                        // fixed record.
                        helper.AddDynamicMapping(reference, uidx, position, mapping[i].Offset);
                    }
                }
            }
        }

        internal T Deserialize<T>(byte[][] fixedRec, byte[][][] varRec)
        {
            // Only the first record is deserialized; any further records in the arrays are
            // ignored.
            return (T)objectAccessor.Accessors[typeof(T)].Deserializer(fixedRec[0], varRec[0]);
        }

        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Dispose releases only the server object and swallows any failure; it does not close
            // the open database first, unlike Close.
            if (server != null)
            {
                try
                {
                    server.Dispose();
                }
                catch { }
            }
        }

        /// <summary>
        /// Registers the type definition on the server for the given type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public int RegisterType(Type type)
        {
            return RegisterType(type, false);
        }

        private int RegisterType(Type type, bool removeType)
        {
            if (currentDb >= 0)
            {
                ClientTypeInfo[] cti = GetFullObjectTypeInfo(type);
                // Registering and deleting a type definition share Insert, selected by the
                // operation code passed as the first type mask, with no object data.
                serverConn.Insert(connectionID, currentDb, new long[] { removeType ? (long)OperationCode.TypeDefinitionDelete : (long)OperationCode.TypeDefinition }, null, null, null, null, cti);
            }
            else
            {
                throw new ZentarixException(Text.NoDatabaseIsOpen);
            }

            // The return value is always 0.
            return 0;
        }

        /// <summary>
        /// Gets the type rules for this session.
        /// </summary>
        /// <value>
        /// The type rules.
        /// </value>
        public TypeDefinitions TypeRules
        {
            get
            {
                // Each call returns a new, empty instance.
                return new TypeDefinitions();
            }
        }

        /// <summary>
        /// Registers the type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="typeDefs">The type defintions.</param>
        public void RegisterType(Type type, TypeDefinitions typeDefs)
        {
            if (currentDb < 0)
            {
                throw new ZentarixException(Text.NoDatabaseIsOpen);
            }

            // Only resolves type information locally; typeDefs is not used and nothing is sent to
            // the server.
            GetFullObjectTypeInfo(type); // possible recursion
        }

        /// <summary>
        /// Removes a given type from the list of registered types.
        /// The operation is a no-op if the type is not on the list.
        /// Removing the type does not immediately remove its data from the database, but
        /// will make the type inaccessible after reopening the database.
        /// </summary>
        /// <param name="type">The type.</param>
        public void UnregisterType(Type type)
        {
            // Throws when no database is open, before the trusted-type entry is removed.
            RegisterType(type, true);
            // remove from trusted types
            trustedTypes.Remove(type);
        }
        #endregion //IDisposable Members


        internal ClientTypeInfo[] GetFullObjectTypeInfo(Type type)
        {
            if(type == null)
                throw new ZentarixException(Text.NullException);

            Dictionary<Type, ClientTypeInfo> dict = new Dictionary<Type, ClientTypeInfo>();
            // The dictionary both collects results and stops recursion on self- or
            // mutually-referencing types.
            GetObjectTypeInfo(type, dict);
            ClientTypeInfo[] typeInfos = new ClientTypeInfo[dict.Values.Count];
            dict.Values.CopyTo(typeInfos, 0);
            return typeInfos;
        }

        private void GetObjectTypeInfo(Type type, Dictionary<Type, ClientTypeInfo> dict)
        {
            if (type.IsArray)
            {
                // Arrays register their element type; the array itself carries no definition.
                type = ArrayParser.GetElementType(type);
            }

            if (ObjectAccessor.IsSimpleType(type))
            {
                return;
            }

            ObjectAccessor acc = objectAccessor.Accessors[type];

            // Types without an accessor are skipped, along with their fields and base types.
            if (acc == null)
            {
                return;
            }

            if (dict.ContainsKey(type))
            {
                return;
            }

            ClientTypeInfo cti = acc.ClientTypeInfo;

            // The type is added before its fields are walked, so a cycle back to it ends at the
            // ContainsKey check.
            dict.Add(type, cti);

            MemberInfoExt[] typeInfo = acc.typeInfo.ObjectData;

            foreach (MemberInfoExt t in typeInfo)
            {
                if (!dict.ContainsKey(t.Type))
                {
                    GetObjectTypeInfo(t.Type, dict);
                }
            }

            // Base types other than object are registered too, since they hold inherited fields.
            if (type.BaseType != typeof(object) && type.BaseType != null && !dict.ContainsKey(type.BaseType))
            {
                GetObjectTypeInfo(type.BaseType, dict);
            }
        }

        /// <summary>
        /// Determines whether the supplied type is registered.
        /// </summary>
        /// <param name="type">The type to check.</param>
        /// <returns>
        /// 	<c>true</c> if the supplied type is registered; otherwise, <c>false</c>.
        /// </returns>
        public bool IsTypeRegistered(Type type)
        {
            return IsTypeRegistered(ObjectAccessor.GetFullName(type));
        }

        /// <summary>
        /// Determins weather the supplied type name is registered.
        /// </summary>
        /// <param name="typeName">Name of the type to check.</param>
        /// <returns>
        /// 	<c>true</c> if the supplied type name is registered; otherwise, <c>false</c>.
        /// </returns>
        public bool IsTypeRegistered(string typeName)
        {
            string[] types = GetRegisteredTypeList();
            // Matching is exact and case-sensitive on the full type name returned by the server.
            return Array.IndexOf(types, typeName) >= 0;
        }

        /// <summary>
        /// Opens an existing database.
        /// </summary>
        /// <param name="dbName">Name of the database to open.</param>
        public void OpenDatabase(string dbName)
        {
            // A null or empty name leaves the current database as it was.
            if (!string.IsNullOrEmpty(dbName))
            {
                // The code returned by the server becomes currentDb; its sign decides IsOpen.
                currentDb = serverConn.OpenDatabase(connectionID, dbName);
            }
        }

        /// <summary>
        /// Gets the list of databases defined within the server.
        /// </summary>
        /// <returns>Returns the the string array list of databases.</returns>
        public string[] GetDbList()
        {
            return GetProperty(Property.DatabasesList);
        }

        /// <summary>
        /// Gets the string array of registered types.
        /// </summary>
        /// <returns></returns>
        public string[] GetRegisteredTypeList()
        {
            return GetProperty(Property.TypesList);
        }

        /// <summary>
        /// Gets a particular type information.
        /// </summary>
        /// <param name="typeName">Name of the type.</param>
        /// <returns>The type information.</returns>
        public UserTypeInfo GetTypeInfo(string typeName)
        {
            if (IsOpen && serverConn!=null)
            {
                return serverConn.GetTypeInfo(connectionID, currentDb, typeName);
            }
            else
            {
                throw new ZentarixException(Text.NoDatabaseIsOpen);
            }
        }

        internal long InsertInternal(object obj)
        {
            if (obj == null)
            {
                // Storing null sends nothing and reports uid 0.
                return 0;
            }

            long[] uids;
            byte[][] fixedRecNew;
            byte[][][] varRecNew;
            object[] objReference;
            ObjectMap om;
            Type[] typeArray = Serialize(obj, out fixedRecNew, out varRecNew, out objReference, out om); // fill structures to send to the server, types is ordered table
            Dictionary<Type, int> typeIndexes = new Dictionary<Type, int>();

            int tmpIndex = 0;
            // Assigns each distinct stored type a dense index in first-seen order; arrays stand in
            // for their element type, and simple, delegate, Type and pointer elements get none.
            for (int i = 0; i < typeArray.Length; i++)
            {
                if (typeArray[i].IsArray)
                {
                    Type tp = ArrayParser.GetElementType(typeArray[i]);
                    if ((ObjectAccessor.IsSimpleType(tp) ||
                        typeIndexes.ContainsKey(tp) ||
                        Utils.IsDelegateType(tp) ||
                        Utils.IsTypeType(tp) ||
                        tp.IsPointer)) continue;

                    typeIndexes.Add(tp, tmpIndex++);
                    continue;
                }

                if (typeIndexes.ContainsKey(typeArray[i]))
                    continue;

                typeIndexes.Add(typeArray[i], tmpIndex++);
            }

            // One entry per serialized object: a type index when non-negative, otherwise a
            // DataType code.
            int[] retypeArray = new int[objReference.Length];

            for (int i = 0; i < objReference.Length; i++) // used to retrieve uids
            {
                if (objReference[i] == null)
                {
                    retypeArray[i] = (int)DataType.Null;
                    continue;
                }

                Type objectType = typeArray[i];
                int jindex = (int)DataType.Null;

                // Delegates, Type objects and pointers are sent as function definitions.
                if (Utils.IsTypeType(objectType) || Utils.IsDelegateType(objectType) || typeArray[i].IsPointer)
                {
                    retypeArray[i] = (int)DataType.IgnoredType;
                    jindex = i;
                }
                else if (objectType.IsArray)
                {
                    // simple array maps to DataType type
                    if (ObjectAccessor.IsSimpleType(objectType.GetElementType()))
                    {
                        retypeArray[i] = (int)DataType.SimpleArray;
                    }
                    else // complex array
                    {
                        retypeArray[i] = (int)DataType.ComplexArray;
                        Type elementType = ArrayParser.GetElementType(typeArray[i]);

                        if (ObjectAccessor.IsSimpleType(elementType)) // simple array - put the type node
                        {
                            // The element type code is written into the first 8 bytes of the
                            // array's variable part.
                            Utils.CastToBytes((long)(int)Utils.ToDBTypes(elementType), varRecNew[i][0], 0);
                        }
                        else
                        {
                            // test whether pointer to type @type@
                            // this is impossible bu (2009-06-03) but may become possible once runtier mechnisms are understood
                            int fallbackIndex = jindex;
                            if (Utils.IsDelegateType(elementType) || Utils.IsTypeType(elementType) || elementType.IsPointer || !typeIndexes.TryGetValue(elementType, out jindex))
                            {
                                jindex = fallbackIndex;
                            }

                            // Element type indexes are stored negated and shifted, e.g. index 2 is
                            // written as -3, so 0 stays distinct from a valid type index.
                            Utils.CastToBytes(-(long)jindex - 1, varRecNew[i][0], 0);
                        }
                    }
                }
                else if (ObjectAccessor.IsSimpleType(objectType) || (objectType == typeof(string)))
                {
                    retypeArray[i] = (int)DataType.SimpleType;
                }
                else if (typeIndexes.ContainsKey(objectType))
                {
                    retypeArray[i] = typeIndexes[objectType];
                }
                else
                {
                    // A type not met in the first pass gets the next free index here so every
                    // object has one.
                    retypeArray[i] = tmpIndex;
                    typeIndexes.Add(objectType, tmpIndex);
                    tmpIndex++;
                }
            }

            Type[] pureTypes = new Type[typeIndexes.Count];

            foreach (KeyValuePair<Type, int> s in typeIndexes)
            {
                // Inverts the index map so pureTypes[index] is the type with that index; indexes
                // are dense from 0.
                pureTypes[s.Value] = s.Key;
            }

            ObjectAccessor[] allObjectAccessors = objectAccessor.Accessors[pureTypes];
            ClientTypeInfo[] sendInfo;
            long[] pruneTypeMasks;

            // fill client type stucts
            CollectClientTypeInfo(allObjectAccessors, out sendInfo, out pruneTypeMasks, typeIndexes);

            // The server returns one uid per serialized object, in the same order as objReference.
            uids = serverConn.Insert(connectionID, currentDb, pruneTypeMasks, fixedRecNew, varRecNew, retypeArray, om.Map.ToArray(), sendInfo);

            // Only the client keeps a local cache of object-to-uid links; server-side instances
            // skip it.
            if (!isServerMode)
            {
                for (int i = 0; i < uids.Length; i++)
                {
                    if (uids[i] != 0 && objReference[i] != null) // store uids in local storage
                    {
                        // Only objects with a real type index, not DataType codes, record a
                        // type-mask uid.
                        if (retypeArray[i] >= 0)   // if 0, do not add
                        {
                            Type t = objReference[i].GetType();
                            if (!typeMaskCache.ContainsKey(t))
                            {
                                // The first uid seen for a type becomes its mask; later inserts of
                                // that type then skip sending full type info.
                                typeMaskCache.Add(t, uids[i]);
                            }
                        }

                        // Linking each stored object to its uid is what lets later Store calls
                        // update rather than duplicate, and Delete find the object.
                        objectStore.Add(objReference[i], uids[i]);
                    }
                }
            }
            // The root object is always first, so uids[0] is the uid of the stored object.
            return uids[0];
        }

        private void CollectClientTypeInfo(ObjectAccessor[] objAcc, out ClientTypeInfo[] clientInfo, out long[] typeMasks, Dictionary<Type, int> typeDict)
        {
            // first we copy all client infos into array we will send to the server
            int objAccLength = objAcc.Length;
            clientInfo = new ClientTypeInfo[objAccLength];
            typeMasks = new long[objAccLength];

            // keep track of references to avoid duplicate type information
            List<ClientTypeInfo> refTypes = null;

            for (int i = 0; i < objAccLength; i++)
            {
                long typeMask;  // default value is 0, we send all type info in this case
                // Types never stored in this session have no cache entry and send full info.
                if (!typeMaskCache.TryGetValue(objAcc[i].pType, out typeMask))
                {
                    typeMask = 0;
                }
                // A positive mask means the server already knows the type, so its info slot stays
                // null and referenced types are not collected.
                if ((typeMasks[i] = typeMask) <= 0)
                {
                    // must have value of 0 to register type, otherwise we may find that the type is obsolete (checked via stack)
                    clientInfo[i] = objAcc[i].ClientTypeInfo;

                    if (refTypes == null)
                    {
                        refTypes = new List<ClientTypeInfo>();
                    }
                    CollectRefTypeInfo(objAcc[i], typeDict, refTypes);
                }
            }

            if (refTypes != null && refTypes.Count > 0)
            {
                // Referenced types are appended after the per-type slots, so clientInfo keeps one
                // slot per index and extra entries follow.
                refTypes.InsertRange(0, clientInfo);
                clientInfo = refTypes.ToArray();
            }
        }

        private void CollectRefTypeInfo(ObjectAccessor objectAccessor, Dictionary<Type, int> typeDict, List<ClientTypeInfo> refTypes)
        {
            TypeParser tp = objectAccessor.typeInfo;
            MemberInfoExt[] fields = tp.ObjectData;

            for (int i = 0; i < fields.Length; i++)
            {
                Type fieldType;
                if (fields[i].IsArray)
                {
                    fieldType = ArrayParser.GetElementType(fields[i].Type);
                    // skip adding type for simple arrays and primitive types - they are saved as DataType things
                    if ((fieldType.IsValueType && !fieldType.IsEnum && fieldType.IsPrimitive) || fieldType == typeof(string) || Utils.IsTypeType(fieldType) || Utils.IsDelegateType(fieldType))
                    {
                        continue;
                    }

                    if (fieldType.IsPointer)
                    {
                        continue;
                    }
                }
                else
                {
                    fieldType = fields[i].Type;
                }

                if (Utils.IsTypeType(fieldType) || Utils.IsDelegateType(fieldType) || fieldType.IsPointer)
                {
                    // Type objects, delegates and pointers are described as object.
                    fieldType = typeof(object);
                }

                if (!typeDict.ContainsKey(fieldType))
                {
                    ObjectAccessor oa = this.objectAccessor.Accessors[fieldType];
                    refTypes.Add(oa.ClientTypeInfo);
                    // The placeholder -1 marks the type as collected so recursion through cyclic
                    // fields stops.
                    typeDict.Add(fieldType, -1);  // we will set this later
                    CollectRefTypeInfo(oa, typeDict, refTypes);
                }
            }
        }

        /// <summary>
        /// Stores an object into the database.
        /// </summary>
        /// <param name="obj">The object to store.</param>
        /// <returns>The unique identifier of the object.</returns>
        public long Store(object obj)
        {
            return InsertInternal(obj);
        }

        /// <summary>
        /// Removes the object from the database.
        /// </summary>
        /// <param name="obj">The object to delete.</param>
        public void Delete(object obj)
        {
            long uid = objectStore[obj];
            // Only objects loaded or stored through this instance can be deleted; others have no
            // uid here.
            if (uid < 0)
            {
                throw new ZentarixException(Text.ObjectDoesNotOriginateFromTheDatabase);
            }
            Delete(uid);
        }

        /// <summary>
        /// Deletes the supplied object and every object it refers to.
        /// </summary>
        /// <param name="obj">The obj.</param>
        public void DeleteAll(object obj)
        {
            long uid = objectStore[obj];
            // Objects without a uid are ignored silently, unlike Delete, which throws.
            if (uid >= 0)
            {
                DeleteAll(uid);
            }
        }
        private void DeleteAll(long uid)
        {
            // The "all" argument widens the delete from the object with this uid to every object
            // it refers to.
            serverConn.Delete(connectionID, currentDb, "all", uid);
        }

        private void Delete(long uid)
        {
            serverConn.Delete(connectionID, currentDb, null, uid);            
        }

        /// <summary>
        /// Gets the unique identifier of the supplied object.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns>The unique identifier of the object.</returns>
        public long GetUid(object obj)
        {
            return objectStore[obj];
        }

        /// <summary>
        /// Creates the database.
        /// </summary>
        /// <param name="dbName">Name of the database.</param>
        public void CreateDatabase(string dbName)
        {
            // The InMemory and Persist options from the connection string apply to every database
            // created here.
            serverConn.CreateDatabase(connectionID, dbName, null, InMemory, Persist);
        }

        /// <summary>
        /// Deletes the database.
        /// </summary>
        /// <param name="dbName">Name of the database to delete.</param>
        /// <param name="forceClose">if set to <c>true</c> forces the database to close, the default is <c>false</c>.</param>
        public void DeleteDatabase(string dbName, bool forceClose)
        {
            serverConn.DeleteDatabase(connectionID, dbName, forceClose);
        }

        /// <summary>
        /// Gets all objects of matching type.
        /// </summary>
        /// <typeparam name="T">The matching type to get instances of.</typeparam>
        /// <returns>The enumaration of matching instances.</returns>
        public IEnumerable<T> Get<T>() where T : class
        {
            byte[][] fixedData = null;
            byte[][][] varData = null;

            try
            {
                // An InvalidOperationException from the server ends the sequence empty instead of
                // failing.
                serverConn.Get(connectionID, currentDb, ObjectAccessor.GetFullName(typeof(T)), out fixedData, out varData);
            }
            catch (InvalidOperationException)
            {
                yield break;
            }

            // Nothing runs until enumeration, and each object passes the cache or refresh rules as
            // it is yielded.
            for (int i = 0; i < fixedData.Length; i++)
            {
                yield return RegisterOrCheckWithObjectStore<T>(fixedData[i], varData[i]);
            }
        }

        private T RegisterOrCheckWithObjectStore<T>(byte[] fixedData, byte[][] varData) where T : class
        {
            // The first 8 bytes hold the uid, so shorter records are rejected.
            if (fixedData == null || fixedData.Length < 8)
            {
                throw new ZentarixException(Text.InvalidValueForFixedDataParameter);
            }

            T returnObject = default(T);

            long uid = Utils.CastToLong(fixedData, 0);

            switch (RefreshMode)
            {
                case ObjectRefreshMode.AlwaysUseLocalValues:
                    // A cached object of the wrong type also counts as a miss and is reloaded.
                    if ((returnObject = objectStore[uid] as T) == null)
                    {
                        goto case ObjectRefreshMode.AlwaysReturnUpdatedValues;
                    }

                    return returnObject;
                case ObjectRefreshMode.AlwaysReturnUpdatedValues:
                    // IsTrustedType either returns true or throws from the server check, so this
                    // branch only adds a round trip the first time per type.
                    if (ValidateLocalTypes && !IsTrustedType(typeof(T)))
                    {
                        throw new ZentarixException(ObjectAccessor.GetFullName(typeof(T)) + Text.DefinitionInDatabaseIsDifferentToOneOnTheClient);
                    }
                    
                    returnObject = Deserialize<T>(fixedData, varData);
                    
                    // The old uid link is removed first so the store holds only the new instance
                    // for this uid.
                    objectStore.RemoveViaUid(uid);
                    objectStore.Add(returnObject, uid);

                    return returnObject;
                case ObjectRefreshMode.UpdateAfterResolve:
                default:
                    // UpdateAfterResolve and unknown modes yield null objects.
                    return null;
            }
        }

        private bool IsTrustedType(Type type)
        {
            if (trustedTypes.ContainsKey(type))
            {
                return true;
            }

            // The server compares the client's definition and is expected to throw on a mismatch;
            // the type is cached as trusted only if no exception occurs.
            serverConn.Insert(connectionID, currentDb, new long[] { (long)OperationCode.TypeCheck }, null, null, null, null, new ClientTypeInfo[] { objectAccessor.Accessors[type].ClientTypeInfo });
            trustedTypes.Add(type, true);
            return true;
        }

        private object RegisterOrCheckWithObjectStore(long uid, SerializedObject so, DeserializeDelegate ds, object obj)
        {
            byte[] fixedData = so.FixedData;
            byte[][] varData = so.VarData;

            if (fixedData == null || fixedData.Length < 8)
            {
                throw new ZentarixException(Text.InvalidValueForFixedDataParameter);
            }

            object returnObject;

            switch (RefreshMode)
            {
                case ObjectRefreshMode.AlwaysUseLocalValues:
                    if ((returnObject = objectStore[uid]) == null)
                    {
                        goto case ObjectRefreshMode.AlwaysReturnUpdatedValues;
                    }

                    return returnObject;
                case ObjectRefreshMode.AlwaysReturnUpdatedValues:
                    objectStore.RemoveViaUid(uid);

                    // Records already built elsewhere are passed in as obj with a null delegate;
                    // others are deserialized here.
                    returnObject = ds != null ? ds(fixedData, varData) : obj;
                   
                    objectStore.Add(returnObject, uid);
                    return returnObject;
                case ObjectRefreshMode.UpdateAfterResolve:
                default:
                    return null;
            }
        }

        private string ResolveUidType(long uid)
        {
            return serverConn.GetTypeNameForUid(connectionID, currentDb, uid);
        }


        /// <summary>
        /// Creates the parameters.
        /// </summary>
        /// <returns>Empty parameters instance.</returns>
        public Parameters CreateParameters()
        {
            return new Parameters(this);
        }


        public IEnumerable ExecuteQuery(string query)
        {
            // Depth -1 is passed when the caller gives none.
            return ExecuteQuery(query, -1, null);
        }

        /// <summary>
        /// Executes the query with the supplied parameters.
        /// </summary>
        /// <param name="query">The query to execute.</param>
        /// <param name="parameters">The parameters for query execution. They must match query pseudoparameters declarations.</param>
        /// <returns>The enumeration of query results described in the query.</returns>
        public IEnumerable ExecuteQuery(string query, Parameters parameters)
        {
            return ExecuteQuery(query, -1, parameters);
        }

        /// <summary>
        /// Executes the query with the default connection.
        /// </summary>
        /// <param name="query">The query to execute against the database.</param>
        /// <param name="depth">Depth of object retrieval. The depth is 0 if not supplied,
        /// which correspond to no children objects retrieved;
        /// Higher number indicate longer recursions (inereasing quadratically).</param>
        /// <returns>The enumeration of query results described in the query.</returns>
        public IEnumerable  ExecuteQuery(string query, int depth)
        {
            // The regex detects a select list with a comma, e.g. "select a, b ...", and routes it
            // to the join path that yields rows of named columns.
            Match m = joinSelect.Match(query);
            if(m.Success)
                return ExecuteJoinQuery(query, depth, null);
            return ExecuteSimpleQuery(query, depth, null);
        }

        /// <summary>
        /// Executes the query with the default connection.
        /// </summary>
        /// <param name="query">The query to execute against the database.</param>
        /// <param name="depth">Depth of object retrieval. The depth is 0 if not supplied,
        /// which correspond to no children objects retrieved;
        /// Higher number indicate longer recursions (inereasing quadratically).</param>
        /// <param name="parameters">Query parameters.</param>
        /// <returns>The enumeration of query results described in the query.</returns>
        public IEnumerable ExecuteQuery(string query, int depth, Parameters parameters)
        {
            Match m = joinSelect.Match(query);
            if (m.Success)
                return ExecuteJoinQuery(query, depth, parameters);
            return ExecuteSimpleQuery(query, depth, parameters);
        }

        private IEnumerable ExecuteSimpleQuery(string query, int depth, Parameters parameters)
        {
            // Parameters are sent as raw byte lists; null sends none.
            byte[][] paramData = parameters == null ? null : parameters.ToParamList();

            long[] uids = serverConn.ExecuteQuery(connectionID, currentDb, query, paramData);
            
            if (uids != null)
            {
                int startRow = 0;
                int endRow = 0;
                // Blocks are fetched lazily as the caller enumerates, so later blocks are never
                // requested if enumeration stops early.
                while (endRow < uids.Length)
                {
                    endRow = startRow + blockSize;
                    if (endRow > uids.Length)
                        endRow = uids.Length;

                    long[] thisBlock = new long[endRow - startRow];
                    Utils.MemCopy(uids, startRow, thisBlock, thisBlock.Length);

                    SerializedObjectDataSet objects = GetRecords(thisBlock, depth);
                    
                    #region Part of workaround. Please refer to bug 9 of Gforge for more details
                    // An empty block ends the whole enumeration, even if later blocks would return
                    // data.
                    if (objects.Count == 0) break;
                    #endregion
                    
                    Dictionary<long, object> objList = DeserializeSet(objects);

                    // Results are yielded in the server's uid order; uids missing from the block's
                    // results are skipped.
                    for (int i = startRow; i < endRow; i++)
                    {
                        object ob;
                        if (objList.TryGetValue(uids[i], out ob))
                        {
                            yield return ob;
                        }
                    }
                    startRow = endRow;
                }
            }
        }

        internal Dictionary<long, object> DeserializeSet(SerializedObjectDataSet objects)
        {
            Dictionary<long, object> objDict = new Dictionary<long, object>();

            foreach (KeyValuePair<long, SerializedObject> pair in objects)
            {
                Type type;
                long uid = pair.Key;

                // Single-part self-contained records, such as arrays or strings, are rebuilt
                // directly without a type accessor.
                if (typeResolver.IsLdtItem(uid) && pair.Value.VarData.Length == 1)
                {
                    object tmp =  ObjectAccessor.GetFromLdtForm(objects[uid].FixedData, objects[uid].VarData, typeResolver);
                    objDict[uid] = RegisterOrCheckWithObjectStore(uid, objects[uid], null, tmp);
                    continue;
                }
                                
                // Uids whose type the resolver cannot map produce a null entry.
                if ((type = typeResolver[uid]) == null)
                {
                    objDict[uid] = null;
                    continue;
                }

                ObjectAccessor oa = objectAccessor.Accessors[type];

                objDict[uid] = RegisterOrCheckWithObjectStore(uid, objects[uid], oa.Deserializer, null);                
            }

            // handle references
            foreach (KeyValuePair<long, object> pair in objDict)
            {
                if (pair.Value != null)
                {
                    Type type = pair.Value.GetType();
                    ObjectAccessor oa = objectAccessor.Accessors[type];
                    long[] uids = null;
                    #region Array resolution
                    // for arrays, first resolve the array (simple and complex) and then the postdeserializer
                    if (type.IsArray && !ObjectAccessor.IsSimpleType(type.GetElementType())) // complex array
                    {
                        byte[] varData = objects[pair.Key].VarData[0];

                        // Complex arrays keep element uids in their variable part; elements
                        // outside this set become null.
                        uids = ArrayParser.ExtractUidsFromComplexArray(varData);
                        object[] refObjects = UidsToObjects(objDict, uids);
                        ArrayParser.SetElementValuesInComplexArray((Array)(pair.Value), refObjects);
                    }
                    #endregion

                    if (oa != null && oa.PostDeserializer != null)
                    {
                        // Field references are read from the fixed record and matched against this
                        // set; missing ones pass as null.
                        uids = GetAllRefUids(oa, objects[pair.Key].FixedData);
                        object[] refObjects = UidsToObjects(objDict, uids);
                        oa.PostDeserializer.Invoke(pair.Value, refObjects);
                    }
                }
            }

            return objDict;
        }

        private static object[] UidsToObjects(Dictionary<long, object> uidObjectMap, long[] refUids)
        {
            object[] refObjects = new object[refUids.Length];
            for (int i = 0; i < refObjects.Length; i++)
            {
                // Missing uids leave the slot null rather than throwing.
                uidObjectMap.TryGetValue(refUids[i], out refObjects[i]);
            }

            return refObjects;
        }

        private long[] GetAllRefUids(ObjectAccessor oa, byte[] fixedRec)
        {
            MemberInfoExt[] flds = oa.typeInfo.ObjectData;

            long[] answer = new long[oa.Complexity];
            int counter = 0;

            for (int i = 0; i < flds.Length; i++)
            {
                // Reference fields are assumed to come before properties in ObjectData; the scan
                // stops at the first property.
                if (flds[i].IsProperty)
                {
                    break;
                }

                // More reference fields than the accessor's Complexity means the record does not
                // match this type.
                if (counter >= oa.Complexity)
                {
                    throw new ZentarixException(string.Format(Text.ObjectWithUID0IsNotOfType1, Utils.CastToLong(fixedRec, 0), oa.ClientTypeInfo.TypeName));
                }

                // Each field offset holds an 8-byte uid.
                answer[counter++] = Utils.CastToLong(fixedRec, flds[i].Offset);
            }

            return answer;
        }

        private IEnumerable ExecuteJoinQuery(string query, int depth, Parameters parameters)
        {
            byte[][] paramData = parameters == null ? null : parameters.ToParamList();
            // The same dictionary is reused for every row, so callers must copy values before
            // moving to the next row.
            Dictionary<string, object> resultRow = new Dictionary<string, object>();

            string[] cols;
            int colsCount;
            long[] uids = serverConn.ExecuteQuery(connectionID, currentDb, query, out cols, out colsCount, paramData);

            // uids is a flat row-major grid of colsCount columns; row i, column j is read through
            // la[i, j].
            LongArray la = new LongArray(uids, colsCount);

            if (uids != null)
            {
                int startrow = 0;
                // Rows count only whole rows, e.g. 10 uids over 3 columns gives 3 rows.
                int rowsCount = uids.Length / colsCount;
                int endrow = 0;

                while (endrow < rowsCount)
                {
                    // Each fetch covers blockSize rows times colsCount uids, starting at the
                    // current row.
                    long[] blockUids = la.GetRange(endrow * colsCount, (endrow + blockSize) * colsCount);

                    SerializedObjectDataSet objects = GetRecords(blockUids, depth);
                    
                    Dictionary<long, object> objList = DeserializeSet(objects);

                    #region Part of workaround. Please refer to bug 9 of Gforge for more details
                    // A uid of 0 marks an empty cell; mapping it to null keeps the row lookup from
                    // throwing.
                    if (!objList.ContainsKey(0)) objList.Add(0, null);
                    #endregion
                    
                    endrow = startrow + blockSize;
                    if (endrow > rowsCount)
                        endrow = rowsCount;

                    for (int i = startrow; i < endrow; i++)
                    {
                        for (int j = 0; j < colsCount; j++)
                        {
                            // Every cell uid must be in this block's results or the lookup throws.
                            resultRow[cols[j]] = objList[la[i, j]];
                        }

                        yield return resultRow;
                    }
                    startrow = endrow;
                }
            }
        }

        private SerializedObjectDataSet GetRecords(long[] uids, int depth)
        {
            byte[][] fixedData;
            byte[][][] varData;

            serverConn.GetRecords(connectionID, currentDb, uids, depth, out fixedData, out varData);

            SerializedObjectDataSet records = new SerializedObjectDataSet();

            // Records come back in server order and are keyed by the uid inside each record.
            for (int i = 0; i < fixedData.Length; i++)
            {
                records.AddObjectData(fixedData[i], varData[i]);
            }

            return records;
        }

        /// <summary>
        /// Executes the query.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="depth">The depth.</param>
        /// <returns>The one object result of the query execution.</returns>
        public object ExecuteScalar(string query, int depth)
        {
            return ExecuteScalar(query, depth, null);
        }

        /// <summary>
        /// Executes the query.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="depth">The depth.</param>
        /// <param name="parameters">The parameters.</param>
        /// <returns>The one object result of the query execution.</returns>
        public object ExecuteScalar(string query, int depth, Parameters parameters)
        {
            // Only the first result is read; the rest of the query's blocks are never fetched.
            IEnumerable enumeration = ExecuteQuery(query, depth, parameters);
            IEnumerator en = enumeration.GetEnumerator();
            
            if (!en.MoveNext())
                return null;

            return en.Current;
        }

        /// <summary>
        /// Executes the query with the supplied parameters and default depth.
        /// </summary>
        /// <param name="query">The query to execute.</param>
        /// <param name="parameters">The parameters matching the query pseudoparameters declarations.</param>
        /// <returns>The first result of the query execution.</returns>
        public object ExecuteScalar(string query, Parameters parameters)
        {
            return ExecuteScalar(query, -1, parameters);
        }

        /// <summary>
        /// Executes the query with default parameters and depth.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <returns>The first result of the query execution.</returns>
        public object ExecuteScalar(string query)
        {
            return ExecuteScalar(query, -1, null);
        }

        /// <summary>
        /// Compacts the database currently in effect.
        /// Compaction defragments the data and reduced disk footpring.
        /// </summary>
        public void Compact()
        {
            serverConn.Compact(connectionID, currentDb);
        }

        #region Unused members
        internal IEnumerable<Envelope<T>> GetEnvelope<T>()
        {
            byte[][] fixedData = null;
            byte[][][] varData = null;

            serverConn.Get(connectionID, currentDb, ObjectAccessor.GetFullName(typeof(T)), out fixedData, out varData);

            // Unlike Get<T>, server errors propagate and no cache or type check is applied.
            for (int i = 0; i < fixedData.Length; i++)
            {
                Envelope<T> env = new Envelope<T>();
                env.Uid = Utils.CastToLong(fixedData[i], 0);
                env.Value = Deserialize<T>(fixedData[i], varData[i]);
                yield return env;
            }
        }


        internal class Envelope<T>
        {
            public long Uid { get; internal set; }
            public T Value { get; set; }

            public Envelope(T obj)
            {
                Uid = -1;
                Value = obj;
            }

            internal Envelope()
            {

            }

            public void Insert(DB db)
            {
                Uid = db.InsertInternal(Value);
            }

            public static Envelope<T> Insert(DB db, T obj)
            {
                Envelope<T> env = new Envelope<T>(obj);
                env.Insert(db);
                return env;
            }

            internal void Update(DB db)
            {
                byte[] fixedData;
                byte[][] varData;
                object[] objects;
                ObjectMap om = new ObjectMap();

                db.SerializeShallow(Value, out fixedData, out varData, out objects, Value.GetType(), ref om);

                // The uid goes into the first 8 bytes so the server updates the existing record.
                Utils.CastToBytes(Uid, fixedData, 0);
                db.serverConn.Update(db.connectionID, db.currentDb, Uid, fixedData, varData);
            }

            internal static Envelope<T> GetEnvelope(DB db, long uid)
            {
                SerializedObjectDataSet records = db.GetRecords((new long[] { uid }), 0);
                // Any result count other than one gives an envelope with uid -1 and a default
                // value.
                if (records.Count == 1)
                {
                    foreach (var v in records.Values)
                    {
                        return new Envelope<T>
                        {
                            Uid = Utils.CastToLong(v.FixedData, 0),
                            Value = db.Deserialize<T>(v.FixedData, v.VarData)
                        };
                    }
                }

                return new Envelope<T>
                {
                    Uid = -1,
                    Value = default(T)
                };
            }

            public static IEnumerable<Envelope<T>> Get(DB db)
            {
                return db.GetEnvelope<T>();
            }
        }
        #endregion

        /// <summary>
        /// Obtains a particular database property (as defined in the Property enumaration.
        /// </summary>
        /// <param name="property">The property to obtain.</param>
        /// <returns>The value of the property. Its type is determined by the Property enum.</returns>
        public string[] GetProperty(Property property)
        {
            if (serverConn != null)
            {
                // Works without an open database; currentDb is passed as it is, possibly -1.
                return serverConn.GetProperties(connectionID, currentDb, property);
            }

            throw new ZentarixException(Text.NotConnectedToTheServer);
        }

        internal T Deserialize<T>(byte[] fixedRec, byte[][] varRec)
        {
            return (T)objectAccessor.Accessors[typeof(T)].Deserializer(fixedRec, varRec);
        }

        internal void SerializeObsolete(object obj, out byte[] fixedRec, out byte[][] varRec)
        {
            ObjectAccessor oa = objectAccessor.Accessors[obj.GetType()];
            fixedRec = new byte[oa.FixedSize];
            varRec = new byte[oa.VarSize][];

            oa.Serializer(obj, fixedRec, varRec, new object[oa.Complexity]);
        }

        internal class Envelope : Envelope<object>
        {
            public Envelope(object obj) : base(obj) { }
            internal Envelope() : base() { }
        }

        
        #region private static members

        /// <summary>
        /// Matches "select", an optional "top" clause with a count, then a word followed by a
        /// comma.
        /// </summary>
        static Regex joinSelect = new Regex(@"^select\s+(top(\s+)?(\+|-|\@)?(\s+)?([\d\w_]+)\s+)?\w+(\s+)?,", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                
        /// <summary>
        /// Collects serialized records in first-visit order and links new child objects to their
        /// parents' reference slots by list position.
        /// </summary>
        private class SerializeHelper
        {
            private Dictionary<object, int> objectPositions;
            private List<byte[]> pFixedData;
            private List<byte[][]> pVarData;
            private List<object> pObjRef;
            private List<Type> pType;
            private ObjectMap pObjectMap;
            /// <summary>
            /// Stored but never read in this class.
            /// </summary>
            private bool isSerializeAll;

            public SerializeHelper(bool isSerializeAll)
            {
                pFixedData = new List<byte[]>();
                pVarData = new List<byte[][]>();
                pObjRef = new List<object>();
                pType = new List<Type>();
                objectPositions = new Dictionary<object, int>();
                pObjectMap = new ObjectMap();
                this.isSerializeAll = isSerializeAll;
            }

            public SerializeHelper() : this(false) { }

            public int Add(object obj, Type type, byte[] fixedData, byte[][] varData, object[] objRef)
            {
                // Keys use the objects' own equality, so two distinct but equal objects are stored
                // once.
                if (obj == null || objectPositions.ContainsKey(obj))
                {
                    return -1;
                }

                // The object's position is its index in every parallel list; all lists grow
                // together.
                objectPositions.Add(obj, pFixedData.Count);

                pFixedData.Add(fixedData);
                pVarData.Add(varData);
                pObjRef.Add(obj);
                pType.Add(type);
                return pFixedData.Count - 1;
            }

            public void AddStaticMapping(object childObj, long uid, int parentPosition, int fieldOffset)
            {
                // A known child uid is written straight into the slot.
                if (uid != -1)
                {
                    Utils.CastToBytes(uid, pFixedData[parentPosition], fieldOffset);
                }
                else
                {
                    // A new child is mapped by position so the server can write its uid once
                    // assigned; the -1 marks a fixed-record slot.
                    if (childObj != null && objectPositions.ContainsKey(childObj))
                    {
                        int position = objectPositions[childObj];
                        pObjectMap.AddItem(parentPosition, -1, fieldOffset, position);
                    }
                }
            }

            /// <summary>
            /// Registeres the reference of a dynamic type (array)
            /// into the containers for later use during serialiation.
            /// </summary>
            /// <param name="childObj">The object representing the child. In case of the UID available, this parameter can be omitted.</param>
            /// <param name="uid">The UID of the child. When known, used for registration.</param>
            /// <param name="parentPosition">The index of the parent within the container.</param>
            /// <param name="fieldOffset">The offset of the field within the fixed record.</param>
            public void AddDynamicMapping(object childObj, long uid, int parentPosition, int fieldOffset)
            {
                // Arrays use a single variable part, so the part index defaults to 0.
                AddDynamicMapping(childObj, uid, parentPosition, fieldOffset, 0);
            }

            public void AddDynamicMapping(object childObj, long uid, int parentPosition, int fieldOffset, int varPosition)
            {
                if (uid != -1)
                {
                    Utils.CastToBytes(uid, pVarData[parentPosition][varPosition], fieldOffset);
                }
                else
                {
                    if (childObj != null && objectPositions.ContainsKey(childObj))
                    {
                        int position = objectPositions[childObj];
                        pObjectMap.AddItem(parentPosition, varPosition, fieldOffset, position);
                    }
                }
            }

            public Type[] GetSerializeResults(out byte[][] fixedRec, out byte[][][] varRec, out object[] serializedObjects, out ObjectMap objectMap)
            {
                fixedRec = pFixedData.ToArray();
                varRec = pVarData.ToArray();
                objectMap = pObjectMap;
                serializedObjects = pObjRef.ToArray();
                return pType.ToArray();
            }

            internal void RemoveFirstObject()
            {
                // Only the fixed record is cleared; the entry keeps its place so every later index
                // stays valid.
                pFixedData[0] = null;
            }
        }
        #endregion
    }
    #endregion //DB class.



}
