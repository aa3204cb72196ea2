/*
 * Tests the storage layer beneath the tables: Storage entries written in interleaved pieces and
 * read back after reopening, InMemoryFileSystem sectors, ZentarixCache eviction and deferred
 * writes, a LinkedFile variable field with its parent uid, and PhysicalTable rows through insert,
 * update, remove and reopen. Several tests flip static switches (ZentarixCache.InMemory,
 * ZentarixCache.WriteThru, Storage.InMemoryDatabase) and restore them in finally blocks. The class
 * belongs to the xUnit collection named Storage, and xUnit does not run classes of one collection
 * in parallel.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using Zentarix.FileSystem;
using Zentarix.FileSystem.Cache;
using Zentarix.FileSystem.SystemStorage;
using Zentarix.LogicalTable.FileSystem.SystemStorage;

namespace Zentarix.Tests
{
    [Collection("Storage")]
    public class StorageTests
    {
        static byte[] Bytes(int count, int seed)
        {
            // A repeatable pattern for each seed; the byte cast wraps at 256. Example: Bytes(3, 9)
            // is 9, 16, 23.
            return Enumerable.Range(0, count).Select(i => (byte)(i * 7 + seed)).ToArray();
        }

        [Fact]
        public void EntriesSurviveReopen()
        {
            string path = Path.GetTempFileName();
            // 16-byte fragments: the 10000-byte entry needs 625 of them, more than one FAT holds.
            Storage.CreateStorage(path, 16, false);
            var storage = new Storage(path);
            string[] names = { "a", "b", "c" };
            foreach (string name in names)
                Assert.True(storage.CreateEntry(name));
            // All three streams stay open together, so the writes below interleave between
            // entries.
            Stream[] streams = names.Select(storage.GetStream).ToArray();
            byte[] big = Bytes(10000, 1);
            // Ten rounds: each adds 1000 bytes of big to entry a and 5 bytes, seeded 0 to 9, to
            // entry b.
            for (int i = 0; i < big.Length; i += 1000)
            {
                streams[0].Write(big, i, 1000);
                streams[1].Write(Bytes(5, i / 1000), 0, 5);
            }
            streams[2].Write(Bytes(3, 9), 0, 3);
            // Closing and opening again means everything read below comes from the file.
            storage.Close();

            storage = new Storage(path);
            // Entry b's expected bytes are the ten 5-byte pieces in order, 50 bytes in all.
            byte[][] expected = { big, Enumerable.Range(0, 10).SelectMany(i => Bytes(5, i)).ToArray(), Bytes(3, 9) };
            for (int e = 0; e < names.Length; e++)
            {
                Stream s = storage.GetStream(names[e]);
                var read = new byte[s.Length];
                // A single Read must return the whole entry.
                Assert.Equal(read.Length, s.Read(read, 0, read.Length));
                Assert.Equal(expected[e], read);
            }
            storage.Close();
            File.Delete(path);
        }

        [Fact]
        public void InMemorySectorsReadFromAnyPosition()
        {
            // Sectors of 16 bytes.
            var fs = new InMemoryFileSystem(16);
            // pos 20 lands 4 bytes into sector 1, for Read as for Write.
            fs.Write(0, 20, Bytes(8, 3), 0, 8);
            var read = new byte[8];
            Assert.Equal(8, fs.Read(0, 20, read, 0, 8));
            Assert.Equal(Bytes(8, 3), read);
            // A sector never written gives no bytes, from its start or from within.
            Assert.Equal(0, fs.Read(5, 0, read, 0, 8));
            Assert.Equal(0, fs.Read(5, 4, read, 0, 8));
        }

        [Fact]
        public void CachedPagesStayWithinALoweredLimitAndWriteThroughWinsOverTheSaveBuffer()
        {
            bool inMemory = ZentarixCache.InMemory;
            // The earlier value is kept and put back in finally so other tests are not affected.
            ZentarixCache.InMemory = false;
            try
            {
                var stream = new MemoryStream();
                // A cache of eight 16-byte pages over the stream.
                var cache = new ZentarixCache(stream, 8, 16);
                for (int i = 0; i < 8; i++)
                    cache.Set(i, Bytes(16, i));
                // The limit drops from 8 to 4 pages while all eight are held; the next four Set
                // calls must bring the held pages down to the new limit.
                cache.UpdateLimit(4);
                for (int i = 8; i < 12; i++)
                    cache.Set(i, Bytes(16, i));
                Assert.Equal(4, cache.L2.Length);

                // Deferred writes: pages evicted from a cache of two go through a save buffer of four pages.
                cache = new ZentarixCache(stream, 2, 16);
                // 64 bytes is the four 16-byte pages the comment above refers to.
                cache.UpdateSequenceBufferLen(64);
                ZentarixCache.WriteThru = false;
                for (int i = 1; i <= 4; i++)
                    cache.Set(i, Bytes(16, 40 + i));
                // The true argument writes page 2 through; its new bytes must win over the older
                // copy of page 2 waiting in the save buffer.
                cache.Set(2, Bytes(16, 50), true);
                cache.Flush();
                var page = new byte[16];
                // Page 2 starts at byte 2 * 16 = 32 of the stream.
                stream.Position = 2 * 16;
                stream.Read(page, 0, 16);
                Assert.Equal(Bytes(16, 50), page);
            }
            finally
            {
                // Put back to true, as the deferred writes above turned it off.
                ZentarixCache.WriteThru = true;
                ZentarixCache.InMemory = inMemory;
            }
        }

        [Fact]
        public void VariableFieldKeepsItsWholeParentUid()
        {
            string path = Path.GetTempFileName();
            Storage.CreateStorage(path, 4096, false);
            var storage = new Storage(path);
            // Table T with an 8-byte and a 4-byte fixed column, one variable column and 32-byte
            // variable pages.
            TableFactory.CreateTable(storage, "T", new[] { 8, 4 }, 1, 32);
            // A LinkedFile over the table's variable stream.
            LinkedFile file = LinkedFile.SetupFromExistingStream(storage.GetStream(TableFactory.GetVariableTableName("T")), BufferFile.DEFAULT_C);
            // A row's uid carries its table's mask above the low 40 bits.
            long uid = (3L << 40) | 7;
            long head = file.StoreVariableField(Bytes(5, 1), 0, 5, uid);
            // GetVariableField returns the stored bytes and gives the parent uid through its out
            // parameter.
            Assert.Equal(Bytes(5, 1), file.GetVariableField(head, out long parent));
            // The parent must keep the bits above 40 (here 3 << 40), not only the low part, 7.
            Assert.Equal(uid, parent);
            storage.Close();
            File.Delete(path);
        }

        static byte[] Row(long uid, int value)
        {
            // 12 bytes: the uid at offset 0 and the int at offset 8, matching the 8 and 4 byte
            // columns.
            var row = new byte[12];
            Common.Utils.CastToBytes(uid, row, 0);
            Common.Utils.CastToBytes(value, row, 8);
            return row;
        }

        static PhysicalTable Open(Storage storage)
        {
            // Opens table T over its fixed and its variable stream.
            return new PhysicalTable(storage.GetStream(TableFactory.GetFixedTableName("T")),
                storage.GetStream(TableFactory.GetVariableTableName("T")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TableRowsSurviveUpdateRemoveAndReopen(bool inMemory)
        {
            // The theory runs this test once with the in-memory setting and once without.
            string path = Path.GetTempFileName();
            var sectors = new long[3];
            byte[] longer = Encoding.Unicode.GetBytes(new string('x', 100));
            // A static setting; finally sets it back to false even if a step throws.
            Storage.InMemoryDatabase = inMemory;
            Storage storage;
            try
            {
                Storage.CreateStorage(path, 4096, true);
                storage = new Storage(path);
                // columns: uid (8), int (4); two variable columns, 32-byte variable pages
                TableFactory.CreateTable(storage, "T", new[] { 8, 4 }, 2, 32);
                PhysicalTable table = Open(storage);
                // The uids come out as 1, 2 and 3, and each row's second variable field is null.
                for (int i = 0; i < 3; i++)
                    sectors[i] = table.Insert(Row(table.AllocateUUID(), 10 + i),
                        new[] { Encoding.Unicode.GetBytes("row" + i), null });
                // The update must keep the row in its sector even though the first field grows
                // from 8 bytes ("row1" in UTF-16) to 200, more than one 32-byte page; the second
                // field becomes an empty array.
                Assert.Equal(sectors[1], table.Update(sectors[1], Row(2, 21), new[] { longer, new byte[0] }));
                // Removing the first row leaves rows 2 and 3.
                table.Remove(sectors[0]);
                table.Close();
                storage.Close();

                // The storage is opened again before the finally resets the in-memory setting.
                storage = new Storage(path);
            }
            finally
            {
                Storage.InMemoryDatabase = false;
            }
            PhysicalTable reopened = Open(storage);
            // Only the two rows left come back, in sector order.
            Assert.Equal(new[] { sectors[1], sectors[2] }, reopened.GetAll().ToArray());
            Assert.Equal(2, reopened.Count);
            // The next uid, 4, survives the reopen, so uid 1 of the removed row is not given out
            // again.
            Assert.Equal(4, reopened.AllocateUUID());

            reopened.Get(sectors[1], out byte[] fixedData, out byte[][] varData);
            Assert.Equal(Row(2, 21), fixedData);
            Assert.Equal(longer, varData[0]);
            // An empty array stays empty after the reopen, while the null field below stays null:
            // the two are kept apart.
            Assert.Empty(varData[1]);
            reopened.Get(sectors[2], out fixedData, out varData);
            // The row never updated keeps uid 3 and value 12.
            Assert.Equal(Row(3, 12), fixedData);
            Assert.Equal("row2", Encoding.Unicode.GetString(varData[0]));
            Assert.Null(varData[1]);
            // Column 2 is the first variable column, after the two fixed ones, and comes back as a
            // slice of a buffer given by offset and length.
            Common.RawField column = reopened.GetColumn(2, sectors[2]);
            Assert.Equal("row2", Encoding.Unicode.GetString(column.Content, column.Offset, column.Length));
            reopened.Close();
            storage.Close();
            File.Delete(path);
        }
    }
}
