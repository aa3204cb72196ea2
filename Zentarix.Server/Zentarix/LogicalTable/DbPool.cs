using System;
using System.IO;
using Zentarix.Common;
using System.Collections.Generic;

namespace Zentarix.LogicalTable
{
    internal static class DbPool
    {
        const int MaxDbConnections = 10;
        internal static List<Database> dbList = new List<Database>(MaxDbConnections);
        internal static SyncLockDictionary<string, int> dbNameList = new SyncLockDictionary<string, int>(MaxDbConnections);
        /// <summary>
        /// Unique GUID is to be matched by client request in order to ensure that the client's 
        /// local dbDataCache is still valid, if it is not then a full database re-init is required.
        /// This is initialized to Guid.NewGuid() on the server and changes every time the database service is 
        /// shutdown and restarted, thus ensuring that clients with possibly old dbDataCache are always
        /// re-initialized in full.
        /// </summary>
        internal static Guid currentDbPoolId = Guid.NewGuid();
        static object lockMe = new object();

        public static Database GetDb(int dbCode)
        {
            if (dbCode < dbList.Count)
                return dbList[dbCode];
            return null;
        }


        internal static int OpenDatabase(string dbName, IClientInterface client)
        {
            // Names are keyed in lower case, so "Sales" and "sales" share one code.
            dbName = dbName.ToLowerInvariant();

            int dbCode = 0;
            lock (lockMe)
            {
                // A name that is already open returns its existing code, so each file opens once.
                if (dbNameList.TryGetValue(dbName, out dbCode))
                    return dbCode;

                string dbPath = ConfigManager<ServerConfig>.Config.ServerSettings.DatabasePath;
                string dbFile = Path.Combine(dbPath, dbName + ".eq");
                // Names such as "..\x" or rooted paths that would resolve outside the database
                // folder are rejected here.
                if (!IsInsideFolder(dbPath, dbFile))
                    throw new ArgumentException("Invalid database name: " + dbName, "dbName");

                Database db = new Database(dbName, dbFile, client);
                dbList.Add(db);
                // The code is the database's index in dbList, as GetDb expects.
                dbNameList.Add(dbName, dbCode = dbList.Count - 1);
                db.DbCode = dbCode;

                try
                {
                    db.InitializeDbData(client);
                }
                catch
                {
                    // A database that fails to open keeps no code, so the next open tries again.
                    db.Close();
                    dbList.RemoveAt(dbCode);
                    dbNameList.Remove(dbName);
                    throw;
                }
            }

            return dbCode;
        }

        /// <summary>
        /// Opens the database of the given code again under the same code; Compact leaves it
        /// closed.
        /// </summary>
        internal static void Reopen(int dbCode, IClientInterface client)
        {
            lock (lockMe)
            {
                Database db = dbList[dbCode];
                string dbFile = Path.Combine(ConfigManager<ServerConfig>.Config.ServerSettings.DatabasePath, db.Name + ".eq");
                dbList[dbCode] = db = new Database(db.Name, dbFile, client);
                db.DbCode = dbCode;
                db.InitializeDbData(client);
            }
        }

        private static bool IsInsideFolder(string basePath, string filePath)
        {
            // A null or empty base path means the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            // The trailing separator keeps a sibling such as "data2\x.eq" from matching a root of
            // "data".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(filePath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        internal static void Close()
        {
            // Walking from the end keeps RemoveAt from shifting entries not yet visited.
            for (int i = dbList.Count - 1; i >= 0; i--)
            {
                if (dbList[i] != null)
                    dbList[i].Close();
                dbList.RemoveAt(i);
            }
        }

        public static void CloseDb(int dbCode)
        {
            lock (lockMe)
            {
                Database db = GetDb(dbCode);
                if (db != null)
                {
                    db.Close();
                    // The slot is emptied, not removed, so the codes of the other open databases stay.
                    dbList[dbCode] = null;
                    dbNameList.Remove(db.Name.ToLowerInvariant());
                }
            }
        }
    }
}
