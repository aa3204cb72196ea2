/*
 * Serves client requests on the server and, as a MarshalByRefObject, is called by reference across
 * application domain boundaries. Every call carries a connection id that must equal
 * DbPool.currentDbPoolId, checked either inline or inside GetDb. GetDb also maps the database code
 * to an open Database. Operations then forward to that Database or to DbPool, passing this
 * instance where the callee takes it. Insert and both ExecuteQuery overloads let ZentarixException
 * pass through unchanged and wrap any other exception in a new ZentarixException.
 */
using System;
using Zentarix.Client;
using Zentarix.Common;

namespace Zentarix.LogicalTable {
    sealed class ClientInterface : MarshalByRefObject, IClientInterface {

        public ClientInterface () {
            // Every new instance writes the static Database.DatabasePath from the server
            // configuration, overwriting whatever was set before.
            Database.DatabasePath = ConfigManager<ServerConfig>.Config.ServerSettings.DatabasePath;
        }

        public long[] Insert (Guid connectionId, int dbCode, long[] typeMask, byte[][] fixedData, byte[][][] varData, int[] typeMap, int[] objectMap, ClientTypeInfo[] typeInfo) {
            try {
                return GetDb (connectionId, dbCode).Insert (typeMask, fixedData, varData, typeMap, objectMap, typeInfo, this);
            }catch (ZentarixException) {
                // Exceptions of the library's own type are rethrown as they are; anything else is
                // wrapped with a generic message and kept as the inner exception.
                throw;
            } catch (Exception e) {
                throw new ZentarixException (Text.CannotPerformOperation, e);
            }
        }

        public string GetTypeNameForUid (Guid connectionId, int dbCode, long uid) {
            return GetDb (connectionId, dbCode).ResolveUidType (uid);
        }

        public void CreateDatabase (Guid connectionId, string dbName, string physicalPath, bool InMemory, bool Persist) {
            // A call whose id does not match the pool's current id is refused before the database
            // is touched.
            if (connectionId != DbPool.currentDbPoolId) {
                throw new ZentarixException (Text.DatabaseConnectionBroken);
            }

            Database.CreateDatabase (dbName, physicalPath, InMemory, Persist, this);
        }

        public void DeleteDatabase (Guid connectionId, string dbName, bool forceClose) {
            if (connectionId != DbPool.currentDbPoolId) {
                throw new ZentarixException (Text.DatabaseConnectionBroken);
            }

            Database.DeleteDatabase (dbName, forceClose, this);
        }

        public int OpenDatabase (Guid connectionId, string dbName) {
            if (connectionId != DbPool.currentDbPoolId) {
                throw new ZentarixException (Text.DatabaseConnectionBroken);
            }

            return DbPool.OpenDatabase (dbName, this);
        }

        public string[] GetProperties (Guid connectionId, int dbCode, Property property) {
            if (connectionId != DbPool.currentDbPoolId) {
                throw new ZentarixException (Text.DatabaseConnectionBroken);
            }

            // A dbCode of -1 asks for server-wide properties, so no database is looked up.
            if (dbCode == -1) {
                return Database.GetServerProperties (property);
            }

            string[] properties = GetDb (connectionId, dbCode).GetDbProperties (property);
            // This is a reference comparison with Utils.EmptyStringArray, so only that shared
            // instance, not just any empty array, triggers the fallback to server properties.
            if (properties == Utils.EmptyStringArray) {
                properties = Database.GetServerProperties (property);
            }

            return properties;
        }

        public UserTypeInfo GetTypeInfo (Guid connectionId, int dbCode, string typeName) {
            return GetDb (connectionId, dbCode).GetTypeInfo (typeName);
        }

        static Database GetDb (Guid connectionId, int dbCode) {
            if (connectionId != DbPool.currentDbPoolId) {
                // GetDb reports a wrong id as ZentarixDbException, while the inline checks
                // elsewhere throw ZentarixException. A null from DbPool.GetDb is reported as an
                // out-of-range code.
                throw new ZentarixDbException (Text.DatabaseConnectionBroken);
            }

            Database db = DbPool.GetDb (dbCode);
            if (db == null) {
                throw new ZentarixException (Text.DbCodeIsOutOfRange);
            }
            return db;
        }

        public long[] ExecuteQuery (Guid connectionId, int dbCode, string query, byte[][] paramData) {
            // GetDb runs outside the try, so its exceptions reach the caller unwrapped and
            // unlogged. Failures inside the try are logged before being wrapped.
            Database db = GetDb (connectionId, dbCode);
            try {
                Parameters parameters = new Parameters (paramData);
                return db.Get (query, parameters, false, false);
            } catch (ZentarixException) {
                throw;
            } catch (Exception ex) {
                Logger.WriteLine (LoggerMode.Error, "ExecuteQuery(int, string, byte[][]) :\n" + ex.ToString () + "\n\n");
                throw new ZentarixException (Text.CannotExecuteQuery, ex);
            }
        }

        public long[] ExecuteQuery (Guid connectionId, int dbCode, string query, out string[] aliases, out int columnsCount, byte[][] paramData) {
            Database db = GetDb (connectionId, dbCode);
            try {
                Parameters parameters = new Parameters (paramData);
                return db.GetJoined (query, parameters, out aliases, false, false, out columnsCount);
            } catch (ZentarixException) {
                throw;
            } catch (Exception ex) {
                Logger.WriteLine (LoggerMode.Error, "ExecuteQuery(int, string, out string[], out int, byte[][]) :\n" + ex.ToString () + "\n\n");
                throw new ZentarixException (Text.CannotExecuteQuery, ex);
            }
        }

        public Guid OpenConnection (string userName, string password) {
            // Returns the current pool id, which later calls must present as their connection id.
            return DbPool.currentDbPoolId;
        }

        public int Get (Guid connectionId, int dbCode, string typeName, out byte[][] fixedData, out byte[][][] varData) {
            return GetDb (connectionId, dbCode).GetRecords (typeName, out fixedData, out varData);
        }

        int IClientInterface.GetRecords (Guid connectionId, int dbCode, long[] uids, int depth, out byte[][] fixedData, out byte[][][] varData) {
            return GetDb (connectionId, dbCode).GetRecordsFull (uids, depth, out fixedData, out varData);
        }

        public void Delete (Guid connectionId, int dbCode, string typeName, long objectUid) {
            // A null typeName deletes the single object by uid; any non-null name calls DeleteAll
            // with the same uid.
            if (typeName == null) {
                GetDb (connectionId, dbCode).Delete (objectUid);
            } else {
                GetDb (connectionId, dbCode).DeleteAll (objectUid);
            }
        }

        public void CloseDb (Guid connectionId, int dbCode) {
            if (connectionId != DbPool.currentDbPoolId) {
                throw new ZentarixException (Text.DatabaseConnectionBroken);
            }

            DbPool.CloseDb (dbCode);
        }

        public void Backup (Guid connectionId, int curDbCode, int dbBackupCode) {
            GetDb (connectionId, curDbCode).BackupDb (this, dbBackupCode);
        }

        public void Restore (Guid connectionId, int curDbCode, int dbRestoreCode) {
            GetDb (connectionId, curDbCode).RestoreDb (this, dbRestoreCode);
        }

        public void Compact (Guid connectionId, int curDbCode) {
            // After compaction, the database is reopened under the same code through DbPool.
            GetDb (connectionId, curDbCode).Compact ();
            DbPool.Reopen (curDbCode, this);
        }
        
        public void Update (Guid connectionId, int dbCode, long objectUid, byte[] fixedData, byte[][] varData) {
            GetDb (connectionId, dbCode).Update (objectUid, fixedData, varData);
        }

    }
}
