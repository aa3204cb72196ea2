/*
 * Keeps many named entries inside one stream, either a file or an in-memory stream, behind a small
 * header. The header sits at offset 0. A chain of fixed-size entry tables follows at
 * EntryTableStart; each table holds MaxEntries slots and the offset of the next table, with -1
 * ending the chain. Each entry records its stored name, its length and the offset of its first FAT
 * block, which holds fragment positions and a link to a further FAT block. CreateStorage writes
 * the initial layout, the constructor opens it and checks the signature, and the entry methods
 * walk the table chain under a lock on the shared stream. GetStream hands a found entry to
 * EntryStream for data access.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using Zentarix.Client;
using Zentarix.Common;
using Zentarix.LogicalTable;
using Zentarix.BPlusTree;
using Zentarix.BPlusTree.Tree;
using Text = Zentarix.LogicalTable.Text;

namespace Zentarix.FileSystem.SystemStorage
{
    internal class Storage
    {
        /// <summary>
        /// Entry tables begin right after the marshalled header; with Pack=1 that header is four
        /// longs, 32 bytes.
        /// </summary>
        private static readonly int EntryTableStart = Marshal.SizeOf(typeof(StorageHeader));
        /// <summary>
        /// Name written into a slot to mark it free. RemoveEntry writes it and CreateEntry reuses
        /// such slots, so callers cannot use it as an entry name.
        /// </summary>
        private const string EmptyFile = "%";
        /// <summary>
        /// Written into every new header and compared by the constructor, which rejects any stream
        /// whose header does not carry it.
        /// </summary>
        private const long Signature = 1002855685071154106;
        /// <summary>
        /// Sets both the marshalled name width of an Entry and the fragment array length of a FAT,
        /// so changing it changes the stored layout.
        /// </summary>
        private const int MaxEntryNameLen = 500;
        /// <summary>
        /// Slot count of each entry table; it is also part of the stored layout.
        /// </summary>
        private const int MaxEntries = 10;
        private readonly string StorageName;
        /// <summary>
        /// Header read by the constructor. CreateEntry writes it back to offset 0, and Compact
        /// reuses its sizes.
        /// </summary>
        private StorageHeader SHeader;

        /// <summary>
        /// The entry methods both lock on this stream and seek it, so any code that moves its
        /// position should hold the same lock.
        /// </summary>
        internal Stream StorageStream { get; set; }

        /// <summary>
        /// With Pack=1 this marshals to 8 + 4 + 500 * 8 = 4012 bytes. CreateEntry allocates the
        /// array at full length before marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        internal struct FAT
        {
            internal long NextFAT;//start position of next FAT
            internal int FreeSeekPos;//Relative position into Fragments offset array
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=MaxEntryNameLen)]
            internal long[] FragmentsSeekPos;//real position inside raw file
        }

        /// <summary>
        /// ProgressiveGrows holds 1 or 0, not a bool. CreateStorage fills both size fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        internal struct StorageHeader
        {
            internal long FragmentStartSize;
            internal long ProgressiveGrows;
            internal long Signature;
            internal long Reserved2;
        }

        [StructLayout(LayoutKind.Sequential, Pack=1)]
        internal struct Entry
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=MaxEntryNameLen)]
            internal string EntryName;
            /// <summary>
            /// Starts at 0 when CreateEntry fills a slot.
            /// </summary>
            internal long EntryLen;
            /// <summary>
            /// Stream offset of the entry's first FAT block, set when the append path of
            /// CreateEntry writes the FAT.
            /// </summary>
            internal long FATStart;
        }

        [StructLayout(LayoutKind.Sequential, Pack=1)]
        internal struct EntryTableHeader
        {
            /// <summary>
            /// Offset of the next table in the chain, or -1 for the last table.
            /// </summary>
            internal long NextEntryTable;
            /// <summary>
            /// Counts only the slots filled by the append path of CreateEntry. Reusing a freed slot
            /// and removing an entry both leave it unchanged.
            /// </summary>
            internal int EntriesNo;
        }

        internal struct EntryTable
        {
            internal EntryTableHeader Header;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=MaxEntries)]
            internal Entry[] Entries;
        }

        /// <summary>
        /// Appends a received number of bytes to the given stream and consider the current length as start of the new block
        /// </summary>
        internal static long AppendBlock(Stream StorageStream, long Size)
        {
            // The added bytes are only reserved, not written. If the stream cannot grow, the
            // process exits with code -1 instead of throwing, so callers never see a failed
            // extension.
            long seekValue;
            lock(StorageStream)
            {
                seekValue = StorageStream.Length;
                try 
                {
                    StorageStream.SetLength(seekValue + Size);
                }
                catch (IOException ex)
                {
                    Console.WriteLine("Not enough disk space to extend file size to " + (seekValue + Size));
                    Console.WriteLine(ex.ToString());
                    System.Environment.Exit(-1);
                }
            }
            return seekValue;
        }

        /// <summary>
        /// Appends a received block of bytes to the given stream and  consider the start of block at the end of current stream
        /// </summary>
        internal static long AppendBlock(Stream StorageStream, byte[] Block)
        {
            long seekValue;
            lock(StorageStream)
            {
                // The lock keeps the seek and the write together. The returned offset is where the
                // block begins.
                seekValue = StorageStream.Seek(0, SeekOrigin.End);
                StorageStream.Write(Block, 0, Block.Length);
            }
            return seekValue;
        }

        /// <summary>
        /// Stores a block of bytes at a specified position in the given stream
        /// </summary>
        internal static void StoreBlock(Stream StorageStream, long SeekPos, byte[] Block)
        {
            lock(StorageStream)
            {
                // The seek is absolute, and afterwards the stream is positioned just past the
                // written block.
                StorageStream.Seek(SeekPos, SeekOrigin.Begin);
                StorageStream.Write(Block, 0, Block.Length);
            }
        }

        /// <summary>
        /// Static, so it applies to every Storage. CreateStorage and the constructor use it to
        /// choose between InMemoryStream and BinaryFileStream.
        /// </summary>
        public static bool InMemoryDatabase { get; set; }

        /// <summary>
        /// Together with InMemoryDatabase, makes the constructor load the file into memory and
        /// makes Close write the memory back to the file.
        /// </summary>
        public static bool Persist { get; set; }

        /// <summary>
        /// Set by CreateStorage in in-memory mode and picked up by the next constructor, so in that
        /// mode CreateStorage has to run before a Storage is constructed.
        /// </summary>
        public static InMemoryStream MemoryStream { get; set; }

        public static void CreateStorage(string storageName, long chunkStartSize, bool progressiveGrows)
        {
            MemoryStream = null;
            Stream fs;
            StorageHeader SHeader = new StorageHeader();
            SHeader.FragmentStartSize = chunkStartSize;
            SHeader.Signature = Signature;

            // The in-memory stream is sized by chunkStartSize cast to int, and progressive growth
            // is forced off.
            if (InMemoryDatabase)
            {
                SHeader.ProgressiveGrows = 0;
                MemoryStream = new InMemoryStream((int)chunkStartSize);
                fs = MemoryStream;
            }
            else
            {
                SHeader.ProgressiveGrows = (progressiveGrows ? 1 : 0);
                fs = new BinaryFileStream(storageName, FileMode.Create);
            }

            // The header goes at offset 0 and the empty first table at EntryTableStart; with
            // Pack=1 the two are adjacent.
            byte[] Block = Utils.CastToBytes(SHeader);
            fs.Write(Block, 0, Block.Length);
           
            EntryTable ETable = new EntryTable();
            // Mono's marshaller leaves a null ByValArray unwritten, so the slots are allocated.
            ETable.Entries = new Entry[MaxEntries];
            ETable.Header.NextEntryTable = -1;
            ETable.Header.EntriesNo = 0;
            StoreBlock(fs, EntryTableStart, Utils.CastToBytes(ETable));

            fs.Close();
        }

        /// <summary>
        /// Walks the table chain and renames the first slot whose stored name matches the hashed
        /// old name, rewriting that whole table in place. If no slot matches, nothing changes and
        /// no error is raised.
        /// </summary>
        public void RenameEntry(string entryFullName, string newEntryFullName)
        {
            EntryTable ETable;
            lock (StorageStream)
            {
                if (entryFullName == EmptyFile)
                {
                    throw new ZentarixException(string.Format(Text.EntryNameCannotBe0, EmptyFile));
                }

                // Both names are hashed the same way as in CreateEntry, so they are compared in
                // stored form.
                string entryName = GetHashedEntryName(entryFullName);
                string newEntryName = GetHashedEntryName(newEntryFullName);

                // A single buffer, sized to one marshalled table, is reused for each table in the
                // chain.
                byte[] Block = new byte[Marshal.SizeOf(typeof(EntryTable))];

                long seekEntryTableStart = EntryTableStart;

                StorageStream.Seek(seekEntryTableStart, SeekOrigin.Begin);
                while (true)
                {
                    int bytesRead = StorageStream.Read(Block, 0, Block.Length);
                    if (bytesRead < 0)
                    {
                        throw new ZentarixException(Text.DatabaseFileIsCorrupted);
                    }

                    ETable = (EntryTable)Utils.CastToObject(Block, 0, typeof(EntryTable));
                    for (int i = 0; i < ETable.Entries.Length; i++)
                    {
                        if (ETable.Entries[i].EntryName == entryName)
                        {
                            ETable.Entries[i].EntryName = newEntryName;
                            // The table is written back at the offset it was read from, which
                            // seekEntryTableStart tracks.
                            StoreBlock(StorageStream, seekEntryTableStart, Utils.CastToBytes(ETable));
                            return;
                        }
                    }
                    if (ETable.Header.NextEntryTable >= 0)
                    {
                        seekEntryTableStart = ETable.Header.NextEntryTable;
                        StorageStream.Seek(seekEntryTableStart, SeekOrigin.Begin);
                        continue;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Frees an entry by overwriting its name with EmptyFile. Its FAT and data blocks stay in
        /// the stream, and Compact later copies only the entries that are still named. An unknown
        /// name is silently ignored.
        /// </summary>
        public void RemoveEntry(string entryFullName)
        {
            EntryTable ETable;
            lock (StorageStream)
            {
                if (entryFullName == EmptyFile)
                {
                    throw new ZentarixException(string.Format(Text.EntryNameCannotBe0, EmptyFile));
                }

                string entryName = GetHashedEntryName(entryFullName);

                byte[] Block = new byte[Marshal.SizeOf(typeof(EntryTable))];

                long seekEntryTableStart = EntryTableStart;

                StorageStream.Seek(seekEntryTableStart, SeekOrigin.Begin);
                while (true)
                {
                    int bytesRead = StorageStream.Read(Block, 0, Block.Length);
                    if (bytesRead < 0)
                    {
                        throw new ZentarixException(Text.DatabaseFileIsCorrupted);
                    }

                    ETable = (EntryTable)Utils.CastToObject(Block, 0, typeof(EntryTable));
                    for (int i = 0; i < ETable.Entries.Length; i++)
                    {
                        if (ETable.Entries[i].EntryName == entryName)
                        {
                            ETable.Entries[i].EntryName = EmptyFile;
                            StoreBlock(StorageStream, seekEntryTableStart, Utils.CastToBytes(ETable));
                            return;
                        }
                    }
                    if (ETable.Header.NextEntryTable >= 0)
                    {
                        seekEntryTableStart = ETable.Header.NextEntryTable;
                        StorageStream.Seek(seekEntryTableStart, SeekOrigin.Begin);
                        continue;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Returns false for the reserved name or for an existing entry. Otherwise the first pass
        /// reuses the first freed slot found anywhere in the chain. Failing that, the second pass
        /// walks to the last table, appends an empty FAT block whose offset becomes the entry's
        /// FATStart, and places the entry either in that table or, when it already holds MaxEntries
        /// entries, in a newly appended table linked from it.
        /// </summary>
        public bool CreateEntry(string entryFullName)
        {
            lock (StorageStream)
            {
                if (entryFullName == EmptyFile)
                {
                    return false;
                }

                string entryName = GetHashedEntryName(entryFullName);

                if (EntryExists(entryName))
                {
                    return false;
                }

                byte[] Block = new byte[Marshal.SizeOf(typeof(EntryTable))];
                EntryTable ETable;

                long seekEntryTableStart = EntryTableStart;
                int BytesRead;

                StorageStream.Seek(seekEntryTableStart, SeekOrigin.Begin);
                while (true)
                {
                    BytesRead = StorageStream.Read(Block, 0, Block.Length);
                    ETable = (EntryTable)Utils.CastToObject(Block, 0, typeof(EntryTable));
                    for (int i = 0; i < ETable.Entries.Length; i++)
                    {
                        if (ETable.Entries[i].EntryName == EmptyFile)
                        {
                            ETable.Entries[i].EntryName = entryName;
                            ETable.Entries[i].EntryLen = 0;
                            StoreBlock(StorageStream, seekEntryTableStart, Utils.CastToBytes(ETable));
                            return true;
                        }
                    }
                    if (ETable.Header.NextEntryTable >= 0)
                    {
                        seekEntryTableStart = ETable.Header.NextEntryTable;
                        StorageStream.Seek(seekEntryTableStart, SeekOrigin.Begin);
                        continue;
                    }
                    break;
                }

                long seekPos;
                Block = new byte[Marshal.SizeOf(typeof(EntryTable))];
                EntryTable NextETable;

                // The lock is on the same object and is already held by this thread, so it is
                // reentrant and does not block.
                lock (StorageStream)
                {
                    seekEntryTableStart = EntryTableStart;
                    StorageStream.Seek(seekEntryTableStart, SeekOrigin.Begin);
                    while (true)
                    {
                        BytesRead = StorageStream.Read(Block, 0, Block.Length);
                        ETable = (EntryTable)Utils.CastToObject(Block, 0, typeof(EntryTable));

                        FAT SFATable = new FAT();
                        // The fragment array is allocated so that it marshals at full size.
                        // NextFAT -1 and FreeSeekPos 0 describe an empty fragment list.
                        SFATable.FragmentsSeekPos = new long[MaxEntryNameLen];
                        SFATable.NextFAT = -1;
                        SFATable.FreeSeekPos = 0;

                        Entry SEntry = new Entry();
                        SEntry.EntryName = entryName;
                        SEntry.EntryLen = 0;


                        seekPos = AppendBlock(StorageStream, Utils.CastToBytes(SFATable));

                        SEntry.FATStart = seekPos;

                        // A full last table gets a successor. The new table is appended first, so
                        // its offset is known before it is stored in NextEntryTable and the old
                        // table is rewritten.
                        if (ETable.Header.EntriesNo == MaxEntries && ETable.Header.NextEntryTable < 0)
                        {
                            NextETable = new EntryTable();

                            NextETable.Header.NextEntryTable = -1;
                            NextETable.Header.EntriesNo = 0;
                            NextETable.Entries = new Entry[MaxEntries];

                            NextETable.Entries[NextETable.Header.EntriesNo] = SEntry;
                            NextETable.Header.EntriesNo++;

                            ETable.Header.NextEntryTable = AppendBlock(StorageStream, Utils.CastToBytes(NextETable));
                            StoreBlock(StorageStream, seekEntryTableStart, Utils.CastToBytes(ETable));
                            break;
                        }
                        else if (ETable.Header.NextEntryTable < 0)
                        {
                            // On this path slots fill in order, so EntriesNo is also the index of
                            // the next free slot in the last table.
                            ETable.Entries[ETable.Header.EntriesNo] = SEntry;
                            ETable.Header.EntriesNo++;

                            StoreBlock(StorageStream, seekEntryTableStart, Utils.CastToBytes(ETable));
                            break;
                        }
                        else
                        {
                            seekEntryTableStart = ETable.Header.NextEntryTable;
                            StorageStream.Seek(seekEntryTableStart, SeekOrigin.Begin);
                        }
                    }
                }

                // The cached header is rewritten at offset 0; this method does not change its
                // fields.
                StoreBlock(StorageStream, 0, Utils.CastToBytes(SHeader));
            }
            return true;
        }

        /// <summary>
        /// Produces the form in which names are stored and compared, passing MaxEntryNameLen - 2 to
        /// Utils.GetHashedString.
        /// </summary>
        internal static string GetHashedEntryName(string entryFullName)
        {
            return Utils.GetHashedString(entryFullName, MaxEntryNameLen - 2);
        }


        /// <summary>
        /// Opens the storage, reusing the in-memory stream left by CreateStorage when there is one,
        /// then reads the header and throws if its signature differs.
        /// </summary>
        public Storage(string StorageName)
        {
            this.StorageName = StorageName;

            if (InMemoryDatabase && MemoryStream != null)
            {
                StorageStream = MemoryStream;
            }
            else
            {
                StorageStream = new BinaryFileStream(StorageName, FileMode.Open);
            }

            // Stops the stream's finalizer from running, so the stream stays open until Close is
            // called.
            GC.SuppressFinalize(StorageStream);
            byte[] Block = new byte[Marshal.SizeOf(SHeader)];
            StorageStream.Read(Block, 0, Block.Length);
            SHeader = (StorageHeader)Utils.CastToObject(Block, 0, typeof(StorageHeader));
            if (SHeader.Signature != Signature)
            {
                throw new ZentarixException(Text.StorageFileIsCorrupted);
            }

            // The signature has already been checked on the memory stream. In persisted in-memory
            // mode, an existing file's contents are then copied over the memory stream from offset
            // 0 in 10 MiB chunks, and the position is reset afterwards.
            if (InMemoryDatabase && Persist)
            {
                if(File.Exists(StorageName))
                {
                    StorageStream.Seek(0, SeekOrigin.Begin);
                    Stream fs = new BinaryFileStream(StorageName, FileMode.Open);

                    byte[] readBuffer = new byte[1024 * 1024 * 10];
                    while (true)
                    {
                        int readBytes = fs.Read(readBuffer, 0, readBuffer.Length);
                        if (readBytes <= 0)
                        {
                            break;
                        }
                        StorageStream.Write(readBuffer, 0, readBytes);
                    }

                    fs.Close();
                    StorageStream.Seek(0, SeekOrigin.Begin);
                }
            }
        }

        /// <summary>
        /// Returns true when any slot in the chain holds the hashed form of the argument.
        /// </summary>
        private bool EntryExists(string entryFullName)
        {
            string entryName = GetHashedEntryName(entryFullName);

            byte[] Block = new byte[Marshal.SizeOf(typeof(EntryTable))];
            EntryTable ETable;

            lock (StorageStream)
            {
                long seekEntryTableStart = EntryTableStart;

                StorageStream.Seek(seekEntryTableStart, SeekOrigin.Begin);
                while (true)
                {
                    StorageStream.Read(Block, 0, Block.Length);
                    ETable = (EntryTable)Utils.CastToObject(Block, 0, typeof(EntryTable));
                    int index = 0;
                    foreach (var entry in ETable.Entries)
                    {
                        if (entry.EntryName == entryName)
                        {
                            return true;
                        }
                        index++;
                    }
                    if (ETable.Header.NextEntryTable >= 0)
                    {
                        seekEntryTableStart = ETable.Header.NextEntryTable;
                        StorageStream.Seek(seekEntryTableStart, SeekOrigin.Begin);
                        continue;
                    }
                    break;
                }
                return false;
            }
        }

        /// <summary>
        /// Finds the entry by its hashed name and wraps it in an EntryStream, passing the table
        /// offset, the slot index and the header. The index counts every slot in that table, filled
        /// or not.
        /// </summary>
        public Stream GetStream(string entryFullName)
        {
            Logger.WriteLine(LoggerMode.Debug, "Storage.GetStream method: " + entryFullName);

            string entryName = GetHashedEntryName(entryFullName);

            byte[] Block = new byte[Marshal.SizeOf(typeof(EntryTable))];
            EntryTable ETable;

            lock (StorageStream)
            {
                long seekEntryTableStart = EntryTableStart;

                StorageStream.Seek(seekEntryTableStart, SeekOrigin.Begin);
                while (true)
                {
                    StorageStream.Read(Block, 0, Block.Length);
                    ETable = (EntryTable)Utils.CastToObject(Block, 0, typeof(EntryTable));
                    int index = 0;
                    foreach (var entry in ETable.Entries)
                    {
                        if (entry.EntryName == entryName)
                        {
                            return new EntryStream(entryName, StorageStream, 
                                entry, seekEntryTableStart, index, SHeader);
                        }
                        index++;
                    }

                    if (ETable.Header.NextEntryTable >= 0)
                    {
                        seekEntryTableStart = ETable.Header.NextEntryTable;
                        StorageStream.Seek(seekEntryTableStart, SeekOrigin.Begin);
                        continue;
                    }
                    else
                    {
                        // default(Stream) is null, so callers receive null for an unknown name.
                        return default(Stream);
                    }
                }
            }
        }

        /// <summary>
        /// Collects the stored, hashed names of the live slots across the whole chain. Within a
        /// table, the first slot with an empty name ends the scan of that table, but later tables
        /// are still read.
        /// </summary>
        public List<string> GetAllFileNames()
        {
            lock (StorageStream)
            {
                List<string> fileNamesList = new List<string>();
                byte[] Block = new byte[Marshal.SizeOf(typeof(EntryTable))];
                EntryTable ETable;

                long seekEntryTableStart = EntryTableStart;
                StorageStream.Seek(seekEntryTableStart, SeekOrigin.Begin);
                while (true)
                {
                    StorageStream.Read(Block, 0, Block.Length);
                    ETable = (EntryTable)Utils.CastToObject(Block, 0, typeof(EntryTable));
                    int index = 0;
                    foreach (var entry in ETable.Entries)
                    {
                        if (entry.EntryName != EmptyFile)
                        {
                            if (entry.EntryName.Length == 0)
                            {
                                break;
                            }
                            fileNamesList.Add(entry.EntryName);
                            index++;
                        }
                    }

                    if (ETable.Header.NextEntryTable >= 0)
                    {
                        seekEntryTableStart = ETable.Header.NextEntryTable;
                        StorageStream.Seek(seekEntryTableStart, SeekOrigin.Begin);
                        continue;
                    }
                    break;
                }
                return fileNamesList;
            }
        }
        
        public void Flush()
        {
            lock (StorageStream)
            {
                StorageStream.Flush();
            }
        }

        /// <summary>
        /// In persisted in-memory mode the whole memory stream is copied over the file, which
        /// FileMode.Create truncates first, before the stream is closed.
        /// </summary>
        public void Close()
        {
            lock (StorageStream)
            {
                if(Persist && InMemoryDatabase)
                {
                    StorageStream.Seek(0, SeekOrigin.Begin);
                    Stream writeFileStream = new BinaryFileStream(StorageName, FileMode.Create);

                    byte[] readBuffer = new byte[1024 * 1024 * 10];
                    while (true)
                    {
                        int readBytes = StorageStream.Read(readBuffer, 0, readBuffer.Length);
                        if (readBytes <= 0) 
                        { 
                            break; 
                        }
                        writeFileStream.Write(readBuffer, 0, readBytes);
                    }

                    writeFileStream.Close();
                }
                StorageStream.Close();
            }
        }

        /// <summary>
        /// Rebuilds the storage in a temporary file that holds only the named entries, then swaps
        /// that file in for the original. It uses the same chain walk as GetAllFileNames to list
        /// the entries to copy.
        /// </summary>
        public void Compact()//use self locking methods only
        {
            lock (StorageStream)
            {
                List<string> fileNamesList = new List<string>();
                byte[] Block = new byte[Marshal.SizeOf(typeof(EntryTable))];
                EntryTable ETable;

                long seekEntryTableStart = EntryTableStart;
                StorageStream.Seek(seekEntryTableStart, SeekOrigin.Begin);
                while (true)
                {
                    StorageStream.Read(Block, 0, Block.Length);
                    ETable = (EntryTable)Utils.CastToObject(Block, 0, typeof(EntryTable));
                    int index = 0;
                    foreach (var entry in ETable.Entries)
                    {
                        if(entry.EntryName != EmptyFile)
                        {
                            if (entry.EntryName.Length == 0)
                            {
                                break;
                            }
                            fileNamesList.Add(entry.EntryName);
                            index++;
                        }
                    }
                    
                    if (ETable.Header.NextEntryTable >= 0)
                    {
                        seekEntryTableStart = ETable.Header.NextEntryTable;
                        StorageStream.Seek(seekEntryTableStart, SeekOrigin.Begin);
                        continue;
                    }
                    break;
                }

                string NewStoragePath = Path.GetTempFileName();

                // The new storage keeps the current fragment start size and growth setting.
                CreateStorage(NewStoragePath, SHeader.FragmentStartSize, SHeader.ProgressiveGrows == 1);
                Storage NewStorage = new Storage(NewStoragePath);

                if (fileNamesList.Count > 0)
                {
                    byte[] readValueBuffer = new byte[1024 * 1024 * 10];

                    foreach (var fileName in fileNamesList)
                    {
                        Stream readStream = GetStream(fileName);

                        NewStorage.CreateEntry(fileName);
                        Stream writeStream = NewStorage.GetStream(fileName);

                        // Each entry's data is copied in 10 MiB reads until Read returns 0.
                        while (true)
                        {
                            int readValueSize = readStream.Read(readValueBuffer, 0, readValueBuffer.Length);
                            if (readValueSize == 0)
                            {
                                break;
                            }
                            writeStream.Write(readValueBuffer, 0, readValueSize);
                        }
                    }
                }

                NewStorage.Close();

                // The current stream is closed before File.Delete, so the file is no longer held
                // open when it is replaced.
                StorageStream.Close();
                File.Delete(StorageName);

                File.Move(NewStoragePath, StorageName);
                // The lock was taken on the old stream object; later callers lock on this new one.
                StorageStream = new BinaryFileStream(StorageName, FileMode.Open);
            }
        }
    }
}
