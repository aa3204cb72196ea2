/*
 * Declares the calls a client makes on a logical table store: inserting, updating, deleting and
 * reading records, running queries with byte-array parameters, and creating, opening, closing,
 * backing up and restoring databases. Record contents travel as jagged byte arrays split into
 * fixedData and varData. Most calls name their database by an int code, the same type OpenDatabase
 * returns.
 */
using System;

namespace Zentarix.LogicalTable
{
	public interface IClientInterface
	{
		long[] Insert(int dbCode, long[] typeMask, byte[][] fixedData, byte[][][] varData, int[] typeMap, int[] objectMap, ClientTypeInfo[] typeInfo);
		/// <summary>
		/// Update takes an array of object uids, while Delete below takes a single uid.
		/// </summary>
		void Update(int dbCode, string typeName, long[] objectUid, byte[][] fixedData, byte[][][] varData);
		void Delete(int dbCode, string typeName, long objectUid);
		long[] Get(int dbCode, string typeName);
		int Get(int dbCode, string typeName, out byte[][] fixedData, out byte[][][] varData);
		int Get(int dbCode, string tableName, long[] sectors, out byte[][] fixedData, out byte[][][] varData);
		int GetRecords(int dbCode, long[] uids, int depth, out byte[][] fixedData, out byte[][][] varData);
		long[] ExecuteQuery(int dbCode, string query, byte[][] parameters);
		long[] ExecuteQuery(int dbCode, string query, out string[] aliases, out int columnsCount, byte[][] parameters);
		string GetTypeNameForUid(int dbCode, long uid);
		void CreateDatabase(string dbName, string physicalPath);
		int OpenDatabase(string dbName);
		Guid OpenConnection(string username, string password);
		string[] GetProperties(int dbCode, string propName);
		void CloseDb(int dbCode);
		void Backup(int curDbCode, int dbBackupCode);
		void Restore(int curDbCode, int dbRestoreCode);
	}
}
