using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Zentarix.Common;
using Zentarix.LogicalTable;

namespace Zentarix.FileSystem
{
    /// <summary>
    /// Row store of one table over two LinkedFiles, laid out as TableFactory.CreateTable made
    /// them. Each row is one HEAD page of the fixed file (its page number is the row's sector):
    /// the fixed columns at their absolute offsets, then a Reference to the head page of the
    /// row's chunk in the variable file (-1 when there is none), then one int per variable
    /// column with its length (-1 for null). The chunk holds the variable columns one after
    /// the other, stored with the row's uid as ParentUUID. The uid sits in the first 8 bytes of
    /// every row; its low 40 bits are the number AllocateUUID hands out.
    /// </summary>
    internal class PhysicalTable
    {
        /// <summary>
        /// Page 0 holds the LinkedFile header, so the first SYS chunk, the layout, lands on page 1.
        /// </summary>
        internal const long HeaderLayoutPageNo = 1;
        private const long NoVariableData = -1;
        private const long UidNumberMask = 0xFFFFFFFFFFL;
        private static readonly int ReferenceSize = Marshal.SizeOf(typeof(TableFactory.Reference));

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct HeaderLayout
        {
            internal int VarColumns;
            /// <summary>
            /// SYS chunk with one type byte per fixed column (its length), then 0xFF for the
            /// variable part, or 0 when the table has no variable columns.
            /// </summary>
            internal long TypesRef;
            /// <summary>
            /// SYS chunk with the int offset of each column of the type chunk.
            /// </summary>
            internal long AbsoluteColumnOffsetRef;
        }

        /// <summary>
        /// Called with the columns fetched so far. With stopFlag false it asks for the columns in
        /// nextFields and is called again; with stopFlag true its result decides the row.
        /// </summary>
        internal delegate bool ColumnValidator(out List<FieldMetatable> nextFields, Dictionary<FieldMetatable, RawField> fieldValues, out bool stopFlag, List<RpnValueItem> calcCache);

        /// <summary>
        /// With getColumns true it only names the columns it needs; then it is called once per
        /// accepted row and returns the row's ORDER BY values.
        /// </summary>
        internal delegate OrderedRecord WeightCalculator(out List<FieldMetatable> rowFields, Dictionary<FieldMetatable, RawField> fieldValues, bool getColumns, List<RpnValueItem> calcCache);

        private readonly LinkedFile FixedFile;
        private readonly LinkedFile VariableFile;
        private readonly int VarColumns;
        private readonly byte[] ColumnTypes;
        private readonly int[] ColumnOffsets;
        private readonly int FixedColumns;
        private readonly int FixedLength;
        private readonly int RecordLength;
        private readonly object CountersLock = new object();
        /// <summary>
        /// Both are found by one scan of the rows when first needed (-1 until then).
        /// </summary>
        private long RowCount = -1;
        private long LastUUID = -1;

        /// <summary>
        /// The variable stream is null for a table without variable columns, since TableFactory
        /// creates no variable entry then.
        /// </summary>
        public PhysicalTable(Stream fixedStream, Stream variableStream)
        {
            FixedFile = LinkedFile.SetupFromExistingStream(fixedStream, BufferFile.DEFAULT_C);
            if (variableStream != null)
            {
                VariableFile = LinkedFile.SetupFromExistingStream(variableStream, BufferFile.DEFAULT_C);
            }

            HeaderLayout head = (HeaderLayout)Utils.CastToObject(FixedFile.GetChunk(HeaderLayoutPageNo), 0, typeof(HeaderLayout));
            VarColumns = head.VarColumns;
            ColumnTypes = FixedFile.GetChunk(head.TypesRef);
            ColumnOffsets = Utils.CastToInt(FixedFile.GetChunk(head.AbsoluteColumnOffsetRef));
            // The type chunk has one slot more than there are fixed columns.
            FixedColumns = ColumnTypes.Length - 1;
            FixedLength = FixedColumns > 0 ? ColumnOffsets[FixedColumns - 1] + ColumnTypes[FixedColumns - 1] : 0;
            RecordLength = FixedLength + (VarColumns > 0 ? ReferenceSize + (VarColumns << 2) : 0);
        }

        public long AllocateUUID()
        {
            lock (CountersLock)
            {
                if (LastUUID < 0)
                {
                    CountRows();
                }
                return ++LastUUID;
            }
        }

        public long Count
        {
            get
            {
                lock (CountersLock)
                {
                    if (RowCount < 0)
                    {
                        CountRows();
                    }
                    return RowCount;
                }
            }
        }

        private void CountRows()
        {
            long rows = 0;
            long last = 0;
            foreach (KeyValuePair<long, byte[]> row in Records(null))
            {
                rows++;
                last = Math.Max(last, Utils.CastToLong(row.Value, 0) & UidNumberMask);
            }
            RowCount = rows;
            LastUUID = Math.Max(LastUUID, last);
        }

        /// <summary>
        /// Returns the sector of the new row.
        /// </summary>
        public long Insert(byte[] fixedData, byte[][] varData)
        {
            byte[] record = MakeRecord(fixedData, varData);
            long sector = FixedFile.StoreFixedRecord(record, 0, record.Length);
            lock (CountersLock)
            {
                if (RowCount >= 0)
                {
                    RowCount++;
                }
            }
            return sector;
        }

        /// <summary>
        /// Rows have a fixed size, so the row stays in its sector; its variable chunk is written
        /// anew and the old one released.
        /// </summary>
        public long Update(long sector, byte[] fixedData, byte[][] varData)
        {
            byte[] oldRecord = FixedFile.GetFixedRecord(sector);
            byte[] record = MakeRecord(fixedData, varData);
            FixedFile.ReplaceFixedRecord(sector, record, 0, record.Length);
            ReleaseVariableData(oldRecord);
            return sector;
        }

        public void Remove(long sector)
        {
            byte[] record = FixedFile.GetFixedRecord(sector);
            ReleaseVariableData(record);
            FixedFile.ReleaseChunk(sector);
            lock (CountersLock)
            {
                if (RowCount >= 0)
                {
                    RowCount--;
                }
            }
        }

        /// <summary>
        /// fixedData comes back null when the sector holds no row.
        /// </summary>
        public void Get(long sector, out byte[] fixedData, out byte[][] varData)
        {
            byte[] record = FixedFile.GetFixedRecord(sector);
            if (record == null)
            {
                fixedData = null;
                varData = null;
                return;
            }
            fixedData = new byte[FixedLength];
            Utils.BlockCopy(record, 0, fixedData, 0, FixedLength);
            varData = ReadVariableData(record);
        }

        public IEnumerable<long> GetAll()
        {
            foreach (KeyValuePair<long, byte[]> row in Records(null))
            {
                yield return row.Key;
            }
        }

        /// <summary>
        /// Field orders number the fixed columns first, then the variable ones.
        /// </summary>
        public RawField GetColumn(int fieldOrder, long rowId)
        {
            byte[] record = FixedFile.GetFixedRecord(rowId);
            if (record == null)
            {
                return new RawField(null, -1, -1);
            }
            byte[][] varData = null;
            return Column(fieldOrder, record, ref varData);
        }

        /// <summary>
        /// Uids of the rows the validator accepts, over all rows.
        /// </summary>
        public IEnumerable<long> Get(ColumnValidator validator)
        {
            return Find(null, validator);
        }

        /// <summary>
        /// Uids of the rows the validator accepts, over the given sectors.
        /// </summary>
        public IEnumerable<long> Get(IEnumerable<long> sectors, ColumnValidator validator)
        {
            return Find(sectors, validator);
        }

        public OrderedRecord[] Get(ColumnValidator validator, WeightCalculator weightCalculator)
        {
            return Find(null, validator, weightCalculator);
        }

        public OrderedRecord[] Get(IEnumerable<long> sectors, ColumnValidator validator, WeightCalculator weightCalculator)
        {
            return Find(sectors, validator, weightCalculator);
        }

        private IEnumerable<long> Find(IEnumerable<long> sectors, ColumnValidator validator)
        {
            Dictionary<FieldMetatable, RawField> fieldValues = new Dictionary<FieldMetatable, RawField>();
            List<RpnValueItem> calcCache = new List<RpnValueItem>();
            foreach (KeyValuePair<long, byte[]> row in Records(sectors))
            {
                byte[][] varData = null;
                if (IsValid(row.Value, ref varData, validator, fieldValues, calcCache))
                {
                    yield return Utils.CastToLong(row.Value, 0);
                }
            }
        }

        private OrderedRecord[] Find(IEnumerable<long> sectors, ColumnValidator validator, WeightCalculator weightCalculator)
        {
            Dictionary<FieldMetatable, RawField> fieldValues = new Dictionary<FieldMetatable, RawField>();
            List<RpnValueItem> calcCache = new List<RpnValueItem>();
            List<FieldMetatable> orderFields;
            weightCalculator(out orderFields, fieldValues, true, calcCache);

            List<OrderedRecord> result = new List<OrderedRecord>();
            foreach (KeyValuePair<long, byte[]> row in Records(sectors))
            {
                byte[][] varData = null;
                if (!IsValid(row.Value, ref varData, validator, fieldValues, calcCache))
                {
                    continue;
                }
                FetchColumns(orderFields, row.Value, ref varData, fieldValues);
                List<FieldMetatable> rowFields;
                OrderedRecord record = weightCalculator(out rowFields, fieldValues, false, calcCache);
                record.Uid = Utils.CastToLong(row.Value, 0);
                result.Add(record);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Runs the validator protocol on one row, starting with no columns fetched.
        /// </summary>
        private bool IsValid(byte[] record, ref byte[][] varData, ColumnValidator validator,
            Dictionary<FieldMetatable, RawField> fieldValues, List<RpnValueItem> calcCache)
        {
            fieldValues.Clear();
            calcCache.Clear();
            List<FieldMetatable> nextFields;
            bool stopFlag;
            bool valid = validator(out nextFields, fieldValues, out stopFlag, calcCache);
            while (!stopFlag)
            {
                FetchColumns(nextFields, record, ref varData, fieldValues);
                valid = validator(out nextFields, fieldValues, out stopFlag, calcCache);
            }
            return valid;
        }

        private void FetchColumns(List<FieldMetatable> fields, byte[] record, ref byte[][] varData,
            Dictionary<FieldMetatable, RawField> fieldValues)
        {
            if (fields == null)
            {
                return;
            }
            foreach (FieldMetatable field in fields)
            {
                if (field != null && !fieldValues.ContainsKey(field))
                {
                    fieldValues[field] = Column(field.FieldOrder, record, ref varData);
                }
            }
        }

        /// <summary>
        /// A null variable column gives offset and length -1. The variable chunk is read only
        /// when a variable column is asked for.
        /// </summary>
        private RawField Column(int fieldOrder, byte[] record, ref byte[][] varData)
        {
            if (fieldOrder < FixedColumns)
            {
                return new RawField(record, ColumnOffsets[fieldOrder], ColumnTypes[fieldOrder]);
            }
            if (varData == null)
            {
                varData = ReadVariableData(record);
            }
            byte[] column = varData[fieldOrder - FixedColumns];
            if (column == null)
            {
                return new RawField(null, -1, -1);
            }
            return new RawField(column, 0, column.Length);
        }

        /// <summary>
        /// Every row when sectors is null (the HEAD pages of the fixed file, in page order),
        /// otherwise the given sectors that hold a row.
        /// </summary>
        private IEnumerable<KeyValuePair<long, byte[]>> Records(IEnumerable<long> sectors)
        {
            byte[] record;
            if (sectors == null)
            {
                long page = FixedFile.ResetChunkCounter();
                long head;
                while ((record = FixedFile.NextChunk(out head, ref page)) != null)
                {
                    yield return new KeyValuePair<long, byte[]>(head, record);
                }
                yield break;
            }
            foreach (long sector in sectors)
            {
                record = FixedFile.GetFixedRecord(sector);
                if (record != null)
                {
                    yield return new KeyValuePair<long, byte[]>(sector, record);
                }
            }
        }

        private byte[] MakeRecord(byte[] fixedData, byte[][] varData)
        {
            byte[] record = new byte[RecordLength];
            Utils.BlockCopy(fixedData, 0, record, 0, Math.Min(fixedData.Length, FixedLength));
            if (VarColumns == 0)
            {
                return record;
            }

            int total = 0;
            for (int i = 0; i < VarColumns; i++)
            {
                byte[] column = (varData != null && i < varData.Length) ? varData[i] : null;
                Utils.CastToBytes(column == null ? -1 : column.Length, record, FixedLength + ReferenceSize + (i << 2));
                if (column != null)
                {
                    total += column.Length;
                }
            }

            long reference = NoVariableData;
            if (total > 0)
            {
                byte[] chunk = new byte[total];
                int pos = 0;
                for (int i = 0; i < VarColumns && i < varData.Length; i++)
                {
                    if (varData[i] != null && varData[i].Length > 0)
                    {
                        Utils.BlockCopy(varData[i], 0, chunk, pos, varData[i].Length);
                        pos += varData[i].Length;
                    }
                }
                reference = VariableFile.StoreVariableField(chunk, 0, total, Utils.CastToLong(fixedData, 0));
            }
            Utils.CastToBytes(reference, record, FixedLength);
            return record;
        }

        private byte[][] ReadVariableData(byte[] record)
        {
            byte[][] columns = new byte[VarColumns][];
            if (VarColumns == 0)
            {
                return columns;
            }

            byte[] chunk = null;
            long reference = Utils.CastToLong(record, FixedLength);
            if (reference != NoVariableData)
            {
                long parentUUID;
                chunk = VariableFile.GetVariableField(reference, out parentUUID);
            }
            int pos = 0;
            for (int i = 0; i < VarColumns; i++)
            {
                int len = Utils.CastToInt(record, FixedLength + ReferenceSize + (i << 2));
                if (len < 0)
                {
                    continue;
                }
                columns[i] = new byte[len];
                if (len > 0)
                {
                    Utils.BlockCopy(chunk, pos, columns[i], 0, len);
                    pos += len;
                }
            }
            return columns;
        }

        private void ReleaseVariableData(byte[] record)
        {
            if (record == null || VarColumns == 0)
            {
                return;
            }
            long reference = Utils.CastToLong(record, FixedLength);
            if (reference != NoVariableData)
            {
                VariableFile.ReleaseChunk(reference);
            }
        }

        public void Flush()
        {
            FixedFile.Flush();
            if (VariableFile != null)
            {
                VariableFile.Flush();
            }
        }

        public void Close()
        {
            FixedFile.Close();
            if (VariableFile != null)
            {
                VariableFile.Close();
            }
        }
    }
}
