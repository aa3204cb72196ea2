/*
 * Stores variable-length byte chunks in a paged stream as singly linked page chains, and keeps a
 * free list of released pages for reuse. Each page buffer held in the BufferFile cache starts with
 * BUFFEROVERHEAD bytes: a type byte (FREE, HEAD, BODY or SYS) and the next page number written
 * from offset 1; PageSize payload bytes follow. Page 0 holds the file header (prefix, version,
 * page size and free-list head), which is rewritten whenever the free list changes. A chunk's head
 * page begins with its 4-byte length and its BODY pages carry raw data; public methods serialize
 * through LockObject, while the private helpers assume it is held.
 */
using System;
using System.IO;
using Zentarix.Common;
using Zentarix.Client;

namespace Zentarix.FileSystem {

	internal class LinkedFile {
		
		/// <summary>
		/// ReadHeader checks this prefix byte by byte, and its length of 8 fixes where the version
		/// byte sits.
		/// </summary>
		public static byte[] HEADERPREFIX = {0x45, 0x6C, 0x6F, 0x71, 0x75, 0x65, 0x72, 0x61};
		/// <summary>
		/// The prefix plus one version byte, a 4-byte page size and an 8-byte free-list head: 8 + 1
		/// + 4 + 8 = 21 bytes.
		/// </summary>
		private static readonly int HeaderSize = LinkedFile.HEADERPREFIX.Length + 1 + 4 + 8;
		/// <summary>
		/// Marks the end of a page chain and an empty free list.
		/// </summary>
		private const int NULLBUFFERPOINTER = -1;
		/// <summary>
		/// The page helpers also report INVALID when the cache returns no page, and this is how the
		/// scans detect the end of the file.
		/// </summary>
		private const byte INVALID = 0;
		private const byte FREE = 1;
		private const byte HEAD = 2;
		private const byte BODY = 3;
		private const byte SYS = 4;

		/// <summary>
		/// Per-page prefix: one type byte plus the next page number written from offset 1.
		/// </summary>
		public static int BUFFEROVERHEAD = 9;
		private long FreeListHead = NULLBUFFERPOINTER;

		private BufferFile Storage;
		private Cache.ZentarixCache Cache;
		private readonly Object LockObject = new Object();
		private int PageSize;
		
		public static byte VERSION;

		private LinkedFile() {

		}

		private LinkedFile(int PageSize) {
			this.PageSize = PageSize;
		}

		/// <summary>
		/// The header must be read first because the stored page size sets the buffer size of the
		/// BufferFile; c is passed through to it unchanged.
		/// </summary>
		public static LinkedFile SetupFromExistingStream(Stream stream, int c) {
			LinkedFile lf = new LinkedFile();
			lf.ReadHeader(stream);
			lf.Storage = BufferFile.InitializeBufferFileInStream(
					stream, lf.PageSize + BUFFEROVERHEAD, c);
			lf.Cache = lf.Storage.Cache;
			return lf;
		}

		private void ReadHeader(Stream stream) {

			byte[] b = new byte[HeaderSize];
			stream.Seek(0, SeekOrigin.Begin);
			stream.Read(b, 0, HeaderSize);

			/* check prefix */
			int i = 0;
			foreach (byte k in HEADERPREFIX) {
				if (b[i] != k) {
					throw new ZentarixException(LogicalTable.Text.CorruptedHeader);
				}
				i++;
			}
			// Skips the version byte without checking it.
			i++; // jump version
			this.PageSize = Utils.CastToInt(b, i);
			i += 4;
			this.FreeListHead = Utils.CastToInt(b, i);
		}

		/// <summary>
		/// Example: a requested PageSize of 10 is raised to HeaderSize 21 and then grown by 4,
		/// giving 25 payload bytes per page and a 34-byte buffer once the overhead is added.
		/// </summary>
		public static LinkedFile InitializeLinkedFileInStream(Stream stream, int PageSize) {

			// The PageSize must alwais be bigger than the header size, 
			// since each page inside a file must be big enough to fit 
			// the header itself
			if (PageSize < HeaderSize) {
				PageSize = HeaderSize;
			}

			/* The pagesize is added 4 bytes becouse at least one file section requires 4 additional bytes.
			 * Some maintenance code is avoided by just adding the extra-bytes on all pages */
			PageSize += 4; 


			LinkedFile lf = new LinkedFile(PageSize);

			lf.Storage = BufferFile.InitializeBufferFileInStream(
						stream, lf.PageSize + BUFFEROVERHEAD);
			lf.Cache = lf.Storage.Cache;
			lf.SetHeader();
            
			/* allocate the (inexisting) first free page as it is the header */
			lf.Storage.NextPageNumber();

			return lf;
		}
		
		private void SetHeader() {
			this.Cache.Set(0, MakeHeader());
		}

		private byte[] MakeHeader() {
			byte[] by = new byte[HeaderSize];
			HEADERPREFIX.CopyTo(by, 0);
			by[HEADERPREFIX.Length] = VERSION;
			int offset = (HEADERPREFIX.Length + 1);
			Utils.CastToBytes(this.PageSize, by, offset);
			offset += 4;
			Utils.CastToBytes(this.FreeListHead, by, offset);
			return by;
		}

		/// <summary>
		/// Reads only the type byte and the next pointer; a missing page yields INVALID and -1, so
		/// callers treat it as the end of the file.
		/// </summary>
		private void GetPageDetails(long PageNumber, out byte PageType, out long NextPageNumber) {
			byte[] PTR = Cache.Get(PageNumber);
			if (PTR == null) {
				NextPageNumber = NULLBUFFERPOINTER;
				PageType = INVALID;
				return;
			}
			PageType = PTR[0];
			NextPageNumber = Utils.CastToInt(PTR, 1);
		}

		/* returns a trimmed page */
		private byte[] GetPage(long PageNumber, out byte PageType, out long NextPageNumber) {
			// Returns a copy of the payload without the overhead, so offsets in the result start
			// at 0.
			byte[] tmpOut = new byte[PageSize];
			byte[] PTR = Cache.Get(PageNumber);
			if (PTR == null) {
				NextPageNumber = NULLBUFFERPOINTER;
				PageType = INVALID;
				return null;
			}

			PageType = PTR[0];
			NextPageNumber = Utils.CastToInt(PTR, 1);
			Utils.BlockCopy(PTR, BUFFEROVERHEAD, tmpOut, 0, PageSize);
			return tmpOut;
		}

		private byte[] GetDirtyPage(long PageNumber, out byte PageType, out long NextPageNumber) {
            
			// Hands back the buffer obtained from the cache without copying it, so payload offsets
			// start at BUFFEROVERHEAD.
			byte[] PTR = Cache.Get(PageNumber);
			if (PTR == null) {
				NextPageNumber = NULLBUFFERPOINTER;
				PageType = INVALID;
				return null;
			}
			PageType = PTR[0];
			NextPageNumber = Utils.CastToInt(PTR, 1);
			return PTR;
		}

		private byte[] GetDirtyPage(long PageNumber, out byte PageType) {
            
			byte[] PTR = Cache.Get(PageNumber);
			if (PTR == null) {
				PageType = INVALID;
				return null;
			}
			PageType = PTR[0];
			return PTR;
		}

		/// <summary>
		/// Builds a fresh full buffer, so callers may reuse TrimmedPage for the next page; a null
		/// TrimmedPage leaves the payload zeroed. SYS pages are flagged in the third argument to
		/// Cache.Set.
		/// </summary>
		private void SetPage(long PageNumber, byte PageType, byte[] TrimmedPage, long NextPageNumber) {
			byte[] PTR = new byte[this.PageSize + BUFFEROVERHEAD];
			PTR[0] = PageType;
			Utils.CastToBytes(NextPageNumber, PTR, 1);

			if (TrimmedPage != null) {
				Utils.BlockCopy(TrimmedPage, 0, PTR, BUFFEROVERHEAD, TrimmedPage.Length);
			}
			Cache.Set(PageNumber, PTR, PageType == SYS);
		}

		/// <summary>
		/// Pushes the page onto the free list: its next pointer takes the old head, and the header
		/// is rewritten so the new head is stored. Because this overwrites the page's next pointer,
		/// callers walking a chain must read that pointer first.
		/// </summary>
		private void DeallocatePage(long PageNumber) {
			SetPage(PageNumber, FREE, null, FreeListHead);
			this.FreeListHead = PageNumber;
			SetHeader();
		}

		/// <summary>
		/// Pops the free-list head after checking that it is marked FREE; with an empty list, it
		/// grows the file through Storage.NextPageNumber.
		/// </summary>
		private long AllocatePage() {
			long CurrentPageNumber;
			if (FreeListHead != NULLBUFFERPOINTER) {
				CurrentPageNumber = FreeListHead;
				byte freetype;
				long nextPage;
				GetPageDetails(CurrentPageNumber, out freetype, out nextPage);
				/* check if that is really a free page */
				if (freetype != FREE) {
					throw new ZentarixException(LogicalTable.Text.FreePageFault);
				}
			
				FreeListHead = nextPage;
				SetHeader();
				return CurrentPageNumber;
			}
			return Storage.NextPageNumber();
		}

		/// <summary>
		/// Scans from page 0 for the first HEAD page, or the end of the file, and returns the page
		/// before it, because NextChunk advances before reading. If the first HEAD is page 3, it
		/// returns 2.
		/// </summary>
		public long ResetChunkCounter() {
			lock (LockObject) {
				long tmpPage = NULLBUFFERPOINTER;
				byte rType;
				long dummy;
				do {
					tmpPage++;
					GetPageDetails(tmpPage, out rType, out dummy);
				} while (rType != HEAD && rType != INVALID);
				tmpPage--;
				return tmpPage;
			}
		}

		/// <summary>
		/// A cursor over all chunks. Starting after CurrentPageNumber, it skips BODY, FREE and SYS
		/// pages and stops at the next HEAD page or the first missing page, leaving
		/// CurrentPageNumber there. At the end it returns null with the cursor on the missing page,
		/// and a negative cursor returns null at once. Only the head page's bytes are filled in the
		/// result.
		/// </summary>
		public byte[] NextChunk(out long HeadPageNumber, ref long CurrentPageNumber) {
			lock (LockObject) {
				if (CurrentPageNumber < 0) {
					HeadPageNumber = NULLBUFFERPOINTER;
					return null;
				}

				byte[] b = null;
				long tmpPage = CurrentPageNumber;
				byte rType;
                
				bool eof;
				while (true) {
					tmpPage++;
					b = GetOnePageChunk(tmpPage, out eof, out rType);
					if (b != null && rType == HEAD) {
						break;
					}
					if (eof) {
						break;
					}
				}

				CurrentPageNumber = tmpPage;
				HeadPageNumber = CurrentPageNumber;
				return b;
			}
		}

		/// <summary>
		/// Reads a chunk from its head page alone: the result has the stored length, but at most
		/// PageSize - 4 bytes are copied and the rest stay zero. For example, PageSize 104 and
		/// length 300 fill 100 bytes. eof is set only for a missing page; FREE, BODY and
		/// negative-length pages give null without eof.
		/// </summary>
		private byte[] GetOnePageChunk(long HeadPageNumber, out bool eof, out byte type) {
			type = INVALID;

			byte gt;
			byte[] b = GetDirtyPage(HeadPageNumber, out gt);
			type = gt;
			if (b == null) {
				eof = true;
				return null;
			}

			eof = false;

			int Len = Utils.CastToInt(b, BUFFEROVERHEAD);

			if (Len < 0) {
				return null;
			}

			if (gt == FREE) {
				return null;
			}

			switch (gt) {
				case HEAD: {
						byte[] ritorno = new byte[Len];
						int OnceCount = (PageSize) - 4;
						if (OnceCount > Len) {
							OnceCount = Len;
						}

						Utils.BlockCopy(b, 4 + BUFFEROVERHEAD, ritorno, 0, OnceCount);
						return ritorno;
					}
				case SYS: {
						byte[] ritorno = new byte[Len];
						int OnceCount = (PageSize) - 4;
						if (OnceCount > Len) {
							OnceCount = Len;
						}

						Utils.BlockCopy(b, 4 + BUFFEROVERHEAD, ritorno, 0, OnceCount);
						return ritorno;
					}
			}
			return null;
		}

		/// <summary>
		/// Throws on a missing page and otherwise returns what GetOnePageChunk gives, which is null
		/// for pages that are not HEAD or SYS.
		/// </summary>
		public byte[] GetFixedRecord(long HeadPageNumber) {
			lock (LockObject) {
				bool eof;
				byte gt;
				byte[] b = GetOnePageChunk(HeadPageNumber, out eof, out gt);
				if (eof) {
					throw new ZentarixException(LogicalTable.Text.EOF);
				}
				return b;
			}
		}
        
		/// <summary>
		/// The head page here holds a 4-byte length that includes the 8-byte ParentUUID, then the
		/// ParentUUID, then data, so the length minus 8 is the data size. The remaining bytes come
		/// from later pages, PageSize at a time, by following the next pointers.
		/// </summary>
		public byte[] GetVariableField(long HeadPageNumber, out long ParentUUID) {
			lock (LockObject) {
				byte gt;
				long NextPageNumber;
				byte[] b = GetDirtyPage(HeadPageNumber, out gt, out NextPageNumber);
				int Len = Utils.CastToInt(b, BUFFEROVERHEAD) - 8;
				ParentUUID = Utils.CastToLong(b, BUFFEROVERHEAD + 4);

				if (Len < 0) {
					return null;
				}


				if (gt == FREE) {
					return null;
				}

				switch (gt) {
					case HEAD: {
							byte[] ritorno = new byte[Len];
							// Example: PageSize 104 leaves 92 data bytes on the head page.
							int OnceCount = (PageSize) - 4 - 8;
							if (OnceCount > Len) {
								OnceCount = Len;
							}

							Utils.BlockCopy(b, 4 + BUFFEROVERHEAD + 8, ritorno, 0, OnceCount);
							int pos = OnceCount;
							while (pos < Len) {
								long page = NextPageNumber;
								b = GetDirtyPage(page, out gt, out NextPageNumber);

								int cc = (PageSize);
								if (Len - pos < cc) {
									cc = Len - pos;
								}

								Utils.BlockCopy(b, BUFFEROVERHEAD, ritorno, pos, cc);
								pos += cc;
							}
							return ritorno;
						}
					case SYS: {
							byte[] ritorno = new byte[Len];
							int OnceCount = (PageSize) - 4 - 8;
							if (OnceCount > Len) {
								OnceCount = Len;
							}

							Utils.BlockCopy(b, 4 + BUFFEROVERHEAD + 8, ritorno, 0, OnceCount);
							int pos = OnceCount;
							while (pos < Len) {
								long page = NextPageNumber;
								b = GetDirtyPage(page, out gt, out NextPageNumber);

								int cc = (PageSize);
								if (Len - pos < cc) {
									cc = Len - pos;
								}

								Utils.BlockCopy(b, BUFFEROVERHEAD, ritorno, pos, cc);
								pos += cc;
							}
							return ritorno;
						}
				}
				return null;
			}
		}

		/// <summary>
		/// Reassembles a chunk written by StoreChunk: up to PageSize - 4 bytes come from the head
		/// after the length, then whole pages from each following page until the stored length is
		/// reached. For example, PageSize 104 and length 300 read 100, 104 and 96 bytes from three
		/// pages. HEAD and SYS chains are read the same way, and other types give null.
		/// </summary>
		public byte[] GetChunk(long HeadPageNumber) {
			lock (LockObject) {
				byte gt;
				long NextPageNumber;
				byte[] b = GetDirtyPage(HeadPageNumber, out gt, out NextPageNumber);
				int Len = Utils.CastToInt(b, BUFFEROVERHEAD);

				if (Len < 0) {
					return null;
				}

				if (gt == FREE) {
					return null;
				}

				switch (gt) {
					case HEAD: {
							byte[] ritorno = new byte[Len];
							int OnceCount = (PageSize) - 4;
							if (OnceCount > Len) {
								OnceCount = Len;
							}

							Utils.BlockCopy(b, 4 + BUFFEROVERHEAD, ritorno, 0, OnceCount);
							int pos = OnceCount;
							while (pos < Len) {
								long page = NextPageNumber;
								b = GetDirtyPage(page, out gt, out NextPageNumber);

								int cc = (PageSize);
								if (Len - pos < cc) {
									cc = Len - pos;
								}

								Utils.BlockCopy(b, BUFFEROVERHEAD, ritorno, pos, cc);
								pos += cc;
							}
							return ritorno;
						}
					case SYS: {
							byte[] ritorno = new byte[Len];
							int OnceCount = (PageSize) - 4;
							if (OnceCount > Len) {
								OnceCount = Len;
							}

							Utils.BlockCopy(b, 4 + BUFFEROVERHEAD, ritorno, 0, OnceCount);
							int pos = OnceCount;
							while (pos < Len) {
								long page = NextPageNumber;
								b = GetDirtyPage(page, out gt, out NextPageNumber);

								int cc = (PageSize);
								if (Len - pos < cc) {
									cc = Len - pos;
								}

								Utils.BlockCopy(b, BUFFEROVERHEAD, ritorno, pos, cc);
								pos += cc;
							}
							return ritorno;
						}
				}
				return null;
			}
		}

		/// <summary>
		/// Takes a page from the free list or the end of the file and writes the chunk as a HEAD
		/// chain starting there; the returned page number is the handle for reading, replacing or
		/// releasing the chunk.
		/// </summary>
		public long StoreNewChunk(byte[] Chunk, int Offset, int Len) {
			lock (LockObject) {
				long CurrentPageNumber = AllocatePage();
				return StoreChunk(CurrentPageNumber, Chunk, Offset, Len, HEAD);
			}
		}
		public long StoreFixedRecord(byte[] Chunk, int Offset, int Len) {
			return StoreNewChunk(Chunk, Offset, Len);
		}

		public long StoreVariableField(byte[] Chunk, int Offset, int Len, long ParentUUID) {
			lock (LockObject) {

				// The stored length counts the 8-byte ParentUUID, matching the subtraction in
				// GetVariableField.
				Len += 8;
				long CurrentPageNumber = AllocatePage();
				long head = CurrentPageNumber;

				byte[] by = new byte[PageSize];

				Utils.CastToBytes(Len, by, 0);
				Utils.CastToBytes(ParentUUID, by, 4); // magic 4

				int TotalSourceOffset = Offset;
				int OnceCount = (PageSize) - 4 - 8;
				int TotalCopiedBytes = 0;
				if (OnceCount > Len - 8) {
					OnceCount = Len - 8;
				}


				Utils.BlockCopy(Chunk, TotalSourceOffset, by, 4 + 8, OnceCount);

				// Counts the ParentUUID bytes as copied, so the loop compares against the enlarged
				// Len.
				TotalCopiedBytes += (OnceCount + 8);
				TotalSourceOffset += OnceCount;

				byte headerType = HEAD;

				while (TotalCopiedBytes < Len) {
					long New = AllocatePage();
					SetPage(CurrentPageNumber, headerType, by, New);
					CurrentPageNumber = New;
					headerType = BODY;

					int count = (PageSize);
					if (TotalCopiedBytes + count > Len) {
						count = Len - TotalCopiedBytes;
					}
					Utils.BlockCopy(Chunk, TotalSourceOffset, by, 0, count);
					TotalCopiedBytes += count;
					TotalSourceOffset += count;
				}

				SetPage(CurrentPageNumber, headerType, by, NULLBUFFERPOINTER);

				return head;
			}
		}

		public long StoreNewSysChunk(byte[] Chunk, int Offset, int Len) {
			lock (LockObject) {
				long CurrentPageNumber = AllocatePage();

				return StoreChunk(CurrentPageNumber, Chunk, Offset, Len, SYS);
			}
		}

		/// <summary>
		/// Fills one page-sized buffer at a time and writes each page only after its successor is
		/// allocated, because the next pointer must be known first; the last page gets
		/// NULLBUFFERPOINTER. Reusing by is possible because SetPage copies it. For example,
		/// PageSize 104 and Len 300 put 100 bytes on the head, then 104 and 96 on two BODY pages.
		/// </summary>
		private long StoreChunk(long CurrentPageNumber, byte[] Chunk, int Offset, int Len, byte HeaderType) {
			long head = CurrentPageNumber;
            
			byte[] by = new byte[PageSize];

            
			Utils.CastToBytes(Len, by, 0);

			int TotalSourceOffset = Offset;
			int OnceCount = (PageSize) - 4;
			int TotalCopiedBytes = 0;
			if (OnceCount > Len) {
				OnceCount = Len;
			}

			Utils.BlockCopy(Chunk, TotalSourceOffset, by, 4, OnceCount);

			TotalCopiedBytes += OnceCount;
			TotalSourceOffset += OnceCount;

			byte headerType = HeaderType;

			while (TotalCopiedBytes < Len) {
				long New = AllocatePage();
				SetPage(CurrentPageNumber, headerType, by, New);
                
				CurrentPageNumber = New;
				headerType = BODY;

				int count = (PageSize);
				if (TotalCopiedBytes + count > Len) {
					count = Len - TotalCopiedBytes;
				}
				Utils.BlockCopy(Chunk, TotalSourceOffset, by, 0, count);
				TotalCopiedBytes += count;
				TotalSourceOffset += count;
			}
		    
			SetPage(CurrentPageNumber, headerType, by, NULLBUFFERPOINTER);

			return head;
		}

		/// <summary>
		/// Reserves a page without writing it and hands back its number.
		/// </summary>
		public long AllocatedRecord() {
			lock (LockObject) {
				return AllocatePage();
			}
		}

		/* Use the same PageNumber as the head of reallocated storage */
		public long ReplaceFixedRecord(long CurrentPageNumber, byte[] Chunk, int Offset, int Len) {
			lock (LockObject) {
				return ReplaceChunk(CurrentPageNumber, Chunk, Offset, Len, HEAD);
			}
		}
		public long ReplaceSysChunk(long CurrentPageNumber, byte[] Chunk, int Offset, int Len) {
			lock (LockObject) {
				return ReplaceChunk(CurrentPageNumber, Chunk, Offset, Len, SYS);
			}
		}

		/* Use the same PageNumber as the head of reallocated storage */
		private long ReplaceChunk(long CurrentPageNumber, byte[] Chunk, int Offset, int Len, byte HeaderType) {
			long head = CurrentPageNumber;
			byte[] by = new byte[PageSize];
            
			Utils.CastToBytes(Len, by, 0);

			int TotalSourceOffset = Offset;
			int OnceCount = (PageSize) - 4;
			int TotalCopiedBytes = 0;
			if (OnceCount > Len) {
				OnceCount = Len;
			}

			Utils.BlockCopy(Chunk, TotalSourceOffset, by, 4, OnceCount);

			TotalCopiedBytes += OnceCount;
			TotalSourceOffset += OnceCount;

			byte headerType = HeaderType;
			while (TotalCopiedBytes < Len) {
				/* retrieve next-page pointer */
				byte retType;
				long page;
				GetPageDetails(CurrentPageNumber, out retType, out page);

				if (page < 0) {
					throw new ZentarixException(LogicalTable.Text.CannotReplacePage);
				}

				SetPage(CurrentPageNumber, headerType, by, page);
                
				CurrentPageNumber = page;
				headerType = BODY;

				int count = (PageSize);
				if (TotalCopiedBytes + count > Len) {
					count = Len - TotalCopiedBytes;
				}
				Utils.BlockCopy(Chunk, TotalSourceOffset, by, 0, count);
				TotalCopiedBytes += count;
				TotalSourceOffset += count;
			}
		    
			SetPage(CurrentPageNumber, headerType, by, NULLBUFFERPOINTER);
			return head;
		}

		/// <summary>
		/// Frees a HEAD or SYS chain page by page, reading each next pointer before DeallocatePage
		/// overwrites it with the free-list link. A page inside the chain that is not BODY throws
		/// BodyPageFault after the pages before it were freed; any other head type throws at once.
		/// </summary>
		public void ReleaseChunk(long HeadPageNumber) {
			lock (LockObject) {
				long CurrentPageNumber = HeadPageNumber;
				byte ty;
				long next;
				GetPageDetails(HeadPageNumber, out ty, out next);
				switch (ty) {

					case HEAD:
					case SYS: {
							DeallocatePage(HeadPageNumber);

							while (next != NULLBUFFERPOINTER) {
								CurrentPageNumber = next;
								byte ty2;
								long next2;
								GetPageDetails(CurrentPageNumber, out ty2, out next2);
								next = next2;
								if (ty2 != BODY) {
									throw new ZentarixException(LogicalTable.Text.BodyPageFault);
								}

								DeallocatePage(CurrentPageNumber);
							}
						}
						break;
					default:
						throw new ZentarixException(
                            string.Format(LogicalTable.Text.HeadPageFaultType0PageNumber1, ty, HeadPageNumber)
						);
				}
			}
		}

		/// <summary>
		/// Frees only the given page, whatever its type, and leaves any following pages linked.
		/// </summary>
		public void ReleaseSingleChunk(long HeadPageNumber) {
			lock (LockObject) {
				DeallocatePage(HeadPageNumber);
			}
		}

		/// <summary>
		/// Rewrites the header so the current free-list head is stored before the storage closes.
		/// </summary>
		public void Close() {
			lock (LockObject) {
				SetHeader();
				Storage.Close();
			}
		}

		public void Flush() {
			lock (LockObject) {
				Storage.Flush();
			}
        }
    }

}
