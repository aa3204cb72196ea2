/*
 * Declares the remote calls a client makes to the logic layer: connecting, creating, opening and
 * managing databases, storing, reading and deleting objects, running queries and reading type
 * info. Every call but OpenConnection takes a Guid, the type OpenConnection returns, and the
 * database-scoped calls also take an int code like the one OpenDatabase returns. An object's data
 * travels as one fixed byte array plus an array of variable byte arrays.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using Zentarix.Client;
using Zentarix.Common;

namespace Zentarix.LogicalTable
{
    /// <summary>Communications between a client and the logic layer, in remote mode</summary>
    internal interface IClientInterface
    {
        /// <summary>
        /// Batch form of the shape Update takes: fixedData and varData hold one fixed array and one
        /// set of variable arrays per object.
        /// </summary>
        long[] Insert(Guid connectionId, int dbCode, long[] typeMask, byte[][] fixedData, byte[][][] varData, int[] typeMap, int[] objectMap, ClientTypeInfo[] typeInfo);

        void Delete(Guid connectionId, int dbCode, string typeName, long objectUid);

        int Get(Guid connectionId, int dbCode, string typeName, out byte[][] fixedData, out byte[][][] varData); 
        
        /// <summary>
        /// Takes long uids, the type ExecuteQuery returns, and fills the same fixed and variable
        /// layout that Get fills.
        /// </summary>
        int GetRecords(Guid connectionId, int dbCode, long[] uids, int depth, out byte[][] fixedData, out byte[][][] varData);

        long[] ExecuteQuery(Guid connectionId, int dbCode, string query, byte[][] parameters);

        long[] ExecuteQuery(Guid connectionId, int dbCode, string query, out string[] aliases, out int columnsCount, byte[][] parameters);
        
        string GetTypeNameForUid(Guid connectionId, int dbCode, long uid);

        //access methods
        //database
        void CreateDatabase(Guid connectionId, string dbName, string physicalPath, bool InMemory, bool Persist);
        /// <summary>
        /// The returned int is what the other calls take as dbCode.
        /// </summary>
        int OpenDatabase(Guid connectionId, string dbName);

        //security methods
        Guid OpenConnection(string username, string password);
        string[] GetProperties(Guid connectionId, int dbCode, Property property);

        //type info methods
        UserTypeInfo GetTypeInfo(Guid connectionId, int dbCode, string typeName);

        //management methods
        void CloseDb(Guid connectionId, int dbCode);
        /// <summary>
        /// Both codes are database codes; Restore takes the same pair.
        /// </summary>
        void Backup(Guid connectionId, int curDbCode, int dbBackupCode);
        void Restore(Guid connectionId, int curDbCode, int dbRestoreCode);
        void Compact(Guid connectionId, int curDbCode);

        void Update(Guid connectionId, int dbCode, long objectUid, byte[] fixedData, byte[][] varData);

        /// <summary>
        /// Names the database rather than taking a code.
        /// </summary>
        void DeleteDatabase(Guid guid, string dbName, bool forceClose);
    }
}
