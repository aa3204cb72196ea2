/*
 * Keeps a sector-addressed store in memory, where each sector is a byte array of SectorSize held
 * in a slot of a fixed-size SAT block. SAT blocks are found by sector number and created on
 * demand. Write turns a byte range into whole-sector arrays through CreateSectors, keeping
 * existing bytes of partly covered first and last sectors, and then stores them in consecutive
 * slots. Read copies sector by sector from a starting position and stops at the first sector never
 * written.
 */
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Zentarix.FileSystem;
using Zentarix.Common;
// ReSharper disable All

namespace Zentarix.LogicalTable.FileSystem.SystemStorage
{
    public class InMemoryFileSystem
    {
        /// <summary>
        /// Sector slots per SAT: sector s lives in SAT s / 500 at slot s % 500, so sector 1234 is
        /// slot 234 of SAT 2. The marshalling size of SectorPointer matches this value.
        /// </summary>
        internal readonly int SATCapacity = 500 ;

       /// <summary>
       /// Keyed by SAT index; GetSAT keeps every index from 0 up to the highest one requested
       /// present.
       /// </summary>
       internal Dictionary<long, SAT> SATs = new Dictionary<long, SAT>();

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct SAT
        {
            internal long Number;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 500)]
            internal byte[][] SectorPointer;
        }

        internal int SectorSize { get; set; }

        public InMemoryFileSystem(int SectorSize)
        {
            this.SectorSize = SectorSize;
        }
       
        /// <summary>
        /// A missing SAT is created together with each lower missing index, down to the first that
        /// exists; with only SAT 0 present, sector 1234 creates SATs 2 and 1. SAT is a struct, but
        /// the copy returned shares its SectorPointer array, so slot writes reach the stored SAT.
        /// Reads create SATs too.
        /// </summary>
        private SAT GetSAT(long sector)
        {
            long index = sector / SATCapacity;
            if (!SATs.TryGetValue(index, out SAT sat))
            {
                for (long i = index; i >= 0; i--)
                {
                    if(SATs.ContainsKey(i))
                    {
                        break;
                    }

                    var temp = new SAT();
                    temp.Number = i;
                    temp.SectorPointer = new byte[SATCapacity][];
                    SATs.Add(i, temp);
                }
                sat = SATs[index];
            }
            return sat;
        }
        private byte[] Read(long sector)
        {
            return Read(sector, 0);
        }
        /// <summary>
        /// With pos 0 the stored array itself is returned (null if never written). Otherwise a copy
        /// of the bytes from pos to the sector end is returned, or null if never written.
        /// </summary>
        private byte[] Read(long sector, int pos)
        {
            var sat = GetSAT(sector);
            if (pos == 0)
            {
                // This is the stored array itself, so a caller that changes it changes the sector.
                return sat.SectorPointer[sector - (sat.Number * SATCapacity)];
            }
            byte[] array = sat.SectorPointer[sector - (sat.Number * SATCapacity)];
            if (array == null)
            {
                return null;
            }
            byte[] result = new byte[SectorSize - pos];
            Utils.BlockCopy(array, pos, result, 0L, result.Length);
            return result;
        }

        private byte[][] CreateSectors(long sector, int pos, byte[] data, int offset, int count)
        {

            // An aligned write of whole sectors needs no existing bytes; SectorSize 512 and count
            // 1024 give two fresh sectors.
            if (pos == 0 && count % SectorSize == 0)
            {
                byte[][] target = new byte[count / SectorSize][];
                int copyLen = 0;
                for (int i = 0; i < target.Length; i++)
                {
                    target[i] = new byte[SectorSize];
                    Utils.BlockCopy(data, offset + copyLen, target[i], 0L, count - copyLen > SectorSize ? SectorSize : count - copyLen); ;
                    copyLen += SectorSize;
                }
                return target;
            }

            // Span from the start of the first sector to the end of the data.
            int ins_len = count + pos;
            byte[] headBlock = null;

            // A partly covered first sector keeps its other bytes: the stored array is fetched and
            // written in place, or a zeroed one is made if the sector was never written.
            if (pos != 0 || count < SectorSize)
            {
                headBlock = Read(sector);
                if (headBlock == null)
                {
                    headBlock = new byte[SectorSize];
                }
            }

            var rem = ins_len % SectorSize;
            byte[] tailBlock = null;

            // A partly covered last sector past the first is read so its bytes after the data
            // survive. If it was never written, it stays null and the loop below makes a zeroed
            // one.
            if (ins_len > SectorSize && rem != 0) //do not add the tail if there is nothing to copy!!!
            {
                tailBlock = Read(sector + (ins_len / SectorSize));
            }

            if (headBlock != null)
            {
                Utils.BlockCopy(data, offset, headBlock, pos, count > SectorSize - pos ? SectorSize - pos : count);
            }
            if (tailBlock != null)
            {
                Utils.BlockCopy(data, offset + count - rem, tailBlock, 0, rem);
            }
            // With SectorSize 512, pos 100 and count 1000, ins_len is 1100 and rem is 76, giving
            // three blocks. The head takes 412 bytes at offset 100, the middle block the next 512,
            // and the tail the last 76 at its start.
            var blocks = new byte[ins_len / SectorSize + ((rem > 0) ? 1 : 0)][];
            int start = 0;
            int end = blocks.Length;
            int dataPos = offset;
            if (headBlock != null)
            {
                blocks[0] = headBlock;
                start = 1;
                // Middle blocks start where the head's share of the data ends.
                dataPos = offset + SectorSize - pos;
            }
            if (tailBlock != null)
            {
                blocks[blocks.Length - 1] = tailBlock;
                end--;
            }
            for (int i = start; i < end; i++)
            {
                blocks[i] = new byte[SectorSize];
                // The last fresh block can get fewer than SectorSize bytes; the rest stays zero.
                Utils.BlockCopy(data, dataPos, blocks[i], 0L, count - dataPos + offset > SectorSize ? SectorSize : count - dataPos + offset);
                dataPos += SectorSize;
            }
            return blocks;
        }

        public void Write(long sector, int pos, byte[] data, int offset, int count)
        {
            // A pos past the sector end moves forward whole sectors; pos 1300 with SectorSize 512
            // becomes sector + 2 at pos 276.
            if (pos >= SectorSize)
            {
                sector += (pos / SectorSize);
                pos = pos % SectorSize;
            }
            var values = CreateSectors(sector, pos, data, offset, count);
            foreach (var value in values)
            {
                // Each block looks up its own SAT, since a run of sectors can cross into the next
                // SAT.
                var sat = GetSAT(sector);
                sat.SectorPointer[sector - (sat.Number * SATCapacity)] = value;
                sector++;
            }
        }

        public int Read(long sector, int pos, byte[] data, int offset, int count)
        {
            // A pos beyond the sector advances the sector, as in Write.
            if (pos >= SectorSize)
            {
                sector += (pos / SectorSize);
                pos = pos % SectorSize;
            }
            int restCount = count;
            int sectorIndex = 0;

            while (restCount > 0)
            {
                // Only the first sector is read from pos; the others are read from their start. A
                // never-written sector ends the loop early.
                byte[] cur = Read(sector + sectorIndex, sectorIndex == 0 ? pos : 0);
                if (cur == null)
                {
                    break;
                }
                if (restCount > cur.Length)
                {
                    Utils.BlockCopy(cur, 0, data, offset + count - restCount, cur.Length);
                    restCount -= cur.Length;
                }
                else
                {
                    Utils.BlockCopy(cur, 0, data, offset + count - restCount, restCount);
                    restCount = 0;
                }
                sectorIndex++;
            }
            // Bytes actually copied; count 1000 from pos 100 with sector + 1 never written returns
            // 412.
            return count - restCount;
        }
    }
}
