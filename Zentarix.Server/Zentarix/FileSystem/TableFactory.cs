/*
 * Names and creates the storage entries behind a table: a fixed-record file with the .zfd suffix,
 * an optional variable-data file with .zvd, and a primary-key name helper. CreateTable derives a
 * type code and byte offset for each column and the total record length. It then initializes a
 * linked file in the new entry and writes a header chunk that references separately stored type
 * and offset chunks. GetAllTableNames recovers table names by scanning storage for fixed-record
 * files.
 */
namespace Zentarix.FileSystem
{
    using Zentarix.FileSystem.SystemStorage;
    using Client;
    using Common;
    using LogicalTable;
    using SystemStorage;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;

    internal class TableFactory
    {
        private const string FIXED_DATA_FILE_EXT = ".zfd";
        private const string VARIABLE_DATA_FILE_EXT = ".zvd";
        private const string TREE_FILE_EXT = ".ztr";
        private const string PrimaryKeyExt = ".pkidx";

        internal const string LdtTableName = "$LDT";


        public static string GetFixedTableName(string TableName)
        {
            return TableName + FIXED_DATA_FILE_EXT;
        }

        public static string GetVariableTableName(string TableName)
        {
            return TableName + VARIABLE_DATA_FILE_EXT;
        }

        public static string GetPrimaryKeyName(string tableName)
        {
            return tableName + PrimaryKeyExt;
        }

        public static void CreateLooseTable(Storage storage, string TableName, int VariableSectorSize)
        {
            // A loose table has three fixed columns of 8, 8 and 4 bytes plus one variable column.
            CreateTable(storage, TableName, new int[] { 8, 8, 4 }, 1, VariableSectorSize);
        }

        public static void CreateTable(Storage storage, string TableName,
                                       int[] FixedRecordLength, int VarRecordsCount, int VariableSectorSize)
        {
            int i;
            int totalLen = 0;
            int totalStorage = 0;
            int maxOffset = 0;
            // There is one slot more than the fixed columns for the variable-data marker; when
            // VarRecordsCount is zero that slot stays 0.
            int cnt = FixedRecordLength.Length + 1;
            byte[] ColumnType = new byte[cnt];
            int[] AbsoluteColumnOffset = new int[cnt];

            for (i = 0; i < FixedRecordLength.Length; i++)
            {
                int len = FixedRecordLength[i];
                // Each column's byte length doubles as its type code, and offsets accumulate:
                // lengths 8, 8 and 4 give offsets 0, 8 and 16.
                ColumnType[i] = (byte)len;
                AbsoluteColumnOffset[i] = maxOffset;
                maxOffset += len;
                totalLen += len;
            }
            if (VarRecordsCount > 0)
            {
                ColumnType[i] = 0xFF;
                AbsoluteColumnOffset[i] = maxOffset;
                // The variable part adds one Reference plus 4 bytes per variable column; for the
                // loose table that is 20 + 8 + 4 = 32.
                totalLen += Marshal.SizeOf(typeof(Reference)) + (VarRecordsCount << 2);
                CreateVariableTable(storage, TableFactory.GetVariableTableName(TableName), VariableSectorSize);
            }
            string FixedName = TableFactory.GetFixedTableName(TableName);
            storage.CreateEntry(FixedName);
            Stream secondaryStream = storage.GetStream(FixedName);
            // The length handed to InitializeLinkedFileInStream is never below the size of the
            // header struct.
            if (totalLen < Marshal.SizeOf(typeof(PhysicalTable.HeaderLayout)))
            {
                totalLen = Marshal.SizeOf(typeof(PhysicalTable.HeaderLayout));
            }
            LinkedFile LF = LinkedFile.InitializeLinkedFileInStream(secondaryStream, totalLen);
            PhysicalTable.HeaderLayout head = new PhysicalTable.HeaderLayout();
            head.VarColumns = VarRecordsCount;
            byte[] buf = Utils.CastToBytes(head);
            // A header without refs is stored first to take its chunk. The type and offset chunks
            // can only be referenced once they exist, and then the completed header is written
            // over the first one.
            LF.StoreNewSysChunk(buf, 0, buf.Length);
            head.TypesRef = LF.StoreNewSysChunk(ColumnType, 0, ColumnType.Length);
            buf = Utils.CastToBytes(AbsoluteColumnOffset);
            head.AbsoluteColumnOffsetRef = LF.StoreNewSysChunk(buf, 0, buf.Length);
            buf = Utils.CastToBytes(head);
            long headerPage = LF.ReplaceSysChunk(PhysicalTable.HeaderLayoutPageNo, buf, 0, buf.Length);
            // If the rewrite did not land on HeaderLayoutPageNo, creation fails rather than
            // leaving the header on another page.
            if (headerPage != PhysicalTable.HeaderLayoutPageNo)
            {
                throw new ZentarixException(Zentarix.LogicalTable.Text.CannotUpdateHeader);
            }
            LF.Flush();
            LF.Close();
        }

        private static void CreateTree(Storage storage, string TreeName, byte type, int KeyLength,
                                       int NodeSize, string CultureInfo, bool CaseInsensitive)
        {
            storage.CreateEntry(TreeName);
            Stream stream = storage.GetStream(TreeName);
            switch (type)
            {
                case 1:
                case 2:
                case 3:
                case 4:
                case 8:
                case 0xFE:
                    {
                        return;
                    }
            }
        }

        private static void CreateVariableTable(Storage storage, string VariableTableName, int VariableSectorSize)
        {
            storage.CreateEntry(VariableTableName);
            Stream secondaryStream = storage.GetStream(VariableTableName);
            // The variable-data file is initialized with VariableSectorSize and closed at once,
            // leaving an empty file for later writes.
            LinkedFile Lf = LinkedFile.InitializeLinkedFileInStream(secondaryStream, VariableSectorSize);
            Lf.Close();
        }

        public static List<string> GetAllTableNames(Storage storage)
        {
            List<string> Result = new List<string>();
            List<string> allNames = storage.GetAllFileNames();
            // Only names ending in the fixed-data suffix count as tables. The suffix is stripped
            // and repeats are skipped, so each table is listed once.
            foreach (string e in allNames)
            {
                if (e.EndsWith(FIXED_DATA_FILE_EXT))
                {
                    string s = ExtractFileName(e);
                    if (!Result.Contains(s))
                    {
                        Result.Add(s);
                    }
                }
            }
            return Result;
        }
        /// <summary>
        /// Extracts file name without extension from a Path.
        /// </summary>
        private static string ExtractFileName(string Path)
        {
            // The greedy Name group takes everything before the last dot: 'orders.zfd' gives
            // 'orders' and 'a.b.zfd' gives 'a.b'.
            Regex r = new Regex(@"(?<Name>.+)\.([^\.]+)$");
            return r.Match(Path).Groups["Name"].Value;
        }

        /// <summary>
        /// Sequential layout with Pack = 1 makes Marshal.SizeOf report exactly the 8 bytes of the
        /// single long.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Reference
        {
            private long reference;
        }
    }
}
