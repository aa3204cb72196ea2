using System;
using System.IO;
using System.Runtime.Remoting;

using Zentarix.LogicalTable.LogicalTableSearch;
using Zentarix.Common;

using LogicalTableSearch;

namespace Zentarix.FileSystem
{
    /// <summary>
    /// Represents 'loose' data, a collection of UUIDs and their corresponding scalar values.
    /// </summary>
    internal sealed class LoosePhysicalTable : PhysicalTable
    {
        public LoosePhysicalTable(Stream FixedStream, Stream VariableStream)
            : base(FixedStream, VariableStream)
        { }



        /// <summary>
        /// Fixed record layout is uid at offset 0, an inline 8-byte value at llSizeInBytes, and the
        /// int type tag at 2*llSizeInBytes. Twenty bytes fit this exactly when llSizeInBytes is 8.
        /// </summary>
        private byte[] MakeBuffer()
        {
            return new byte[Utils.LdtFixedRecordSize];
        }

        internal byte[] CreateFixedRec(long uid, LooseTypes dataType)
        {
            byte[] FixedBuffer = this.MakeBuffer();

            Utils.CastToBytes(uid, FixedBuffer, 0);
            Utils.CastToBytes((int)dataType, FixedBuffer, 2 * Constants.llSizeInBytes);

            return FixedBuffer;
        }

        /// <summary>
        /// Stores the bytes as one variable chunk with type tag 0 and leaves the inline value slot
        /// zero.
        /// </summary>
        public long Insert(byte[] value, long UUID)
        {
            byte[] FixedBuffer = this.MakeBuffer();

            Utils.CastToBytes(UUID, FixedBuffer, 0);
            Utils.CastToBytes(0, FixedBuffer, 2 * Constants.llSizeInBytes);

            return Insert(FixedBuffer,
                          new byte[][] { value });
        }

        /// <summary>
        /// Inserts a long as an inlined value
        /// </summary>
        /// <param name="value"></param>
        /// <param name="UUID"></param>
        /// <param name="Type"></param>
        /// <returns></returns>
        private long InsertLong(long value, long UUID, LooseTypes Type)
        {
            byte[] FixedBuffer = MakeBuffer();

            Utils.CastToBytes(UUID, FixedBuffer, 0);
            Utils.CastToBytes(value, FixedBuffer, Constants.llSizeInBytes);
            Utils.CastToBytes((int)Type, FixedBuffer, 2 * Constants.llSizeInBytes);

            // An inline value still passes a one-element chunk array, but its only entry is null,
            // so the base insert receives no variable data.
            return Insert(FixedBuffer, new byte[1][]);
        }

        /// <summary>
        /// Inserts a floatingpoint value as inlined value.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="UUID"></param>
        /// <param name="Type"></param>
        /// <returns></returns>
        private long InsertDouble(double value, long UUID, LooseTypes Type)
        {
            byte[] FixedBuffer = MakeBuffer();

            Utils.CastToBytes(UUID, FixedBuffer, 0);
            Utils.CastToBytes(value, FixedBuffer, Constants.llSizeInBytes);
            Utils.CastToBytes((int)Type, FixedBuffer, 2 * Constants.llSizeInBytes);
            return Insert(FixedBuffer, new byte[1][]);
        }

        /// <summary>
        /// Inserts a 32-bit signed integer.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="UUID"></param>
        /// <returns></returns>
        public long Insert(int value, long UUID)
        {
            return InsertLong(value, UUID, LooseTypes.IntType);
        }

        /// <summary>
        /// Insert a 32-bit unsigned integer.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="UUID"></param>
        /// <returns></returns>
        public long Insert(uint value, long UUID)
        {
            return InsertLong(value, UUID, LooseTypes.UIntType);
        }

        /// <summary>
        /// Insert a 64-bit signed integer.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="UUID"></param>
        /// <returns></returns>
        public long Insert(long value, long UUID)
        {
            return InsertLong(value, UUID, LooseTypes.LongType);
        }

        /// <summary>
        /// Insert a 64-bit unsigned integer.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="UUID"></param>
        /// <returns></returns>
        public long Insert(ulong value, long UUID)
        {
            // The ulong is reinterpreted bit for bit. Values above long.MaxValue are stored as
            // negative longs under the UInt64 tag.
            return InsertLong((long)value, UUID, LooseTypes.ULongType);
        }

        /// <summary>
        /// Insert a 16-bit signed integer.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="UUID"></param>
        /// <returns></returns>
        public long Insert(Int16 value, long UUID)
        {
            return InsertLong(value, UUID, LooseTypes.ShortType);
        }

        /// <summary>
        /// Insert a 16-bit unsigned integer.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="UUID"></param>
        /// <returns></returns>
        public long Insert(UInt16 value, long UUID)
        {
            return InsertLong(value, UUID, LooseTypes.UShortType);
        }

        /// <summary>
        /// Insert an 8-bit unsigned integer
        /// </summary>
        /// <param name="value"></param>
        /// <param name="UUID"></param>
        /// <returns></returns>
        public long Insert(byte value, long UUID)
        {
            return InsertLong(value, UUID, LooseTypes.ByteType);
        }

        /// <summary>
        /// Insert an 8-bit signed integer.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="UUID"></param>
        /// <returns></returns>
        public long Insert(SByte value, long UUID)
        {
            return InsertLong(value, UUID, LooseTypes.SByteType);
        }

        /// <summary>
        /// Insert a Boolean value.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="UUID"></param>
        /// <returns></returns>
        public long Insert(Boolean value, long UUID)
        {
            // Booleans are stored inline as 1 or 0. GetBool treats any non-zero value as true.
            return InsertLong(value ? 1L : 0L, UUID, LooseTypes.BoolType);
        }

        /// <summary>
        /// Insert a n double-precisioned floatingpoint number.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="UUID"></param>
        /// <returns></returns>
        public long Insert(Double value, long UUID)
        {
            return InsertDouble(value, UUID, LooseTypes.DoubleType);
        }

        /// <summary>
        /// Insert a single-precisioned floatingpoint number.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="UUID"></param>
        /// <returns></returns>
        public long Insert(Single value, long UUID)
        {
            // Singles are widened to double and tagged Double, so a read returns them as doubles
            // with no Single tag.
            return InsertDouble(value, UUID, LooseTypes.DoubleType);
        }

        public byte[] Get(long HeadSector, out long UUID, out LooseTypes Type)
        {
            byte[] FixedBuffer;
            byte[][] chunks;
            base.Get(HeadSector, out FixedBuffer, out chunks);

            UUID = Utils.CastToLong(FixedBuffer, 0);
            Type = (LooseTypes)Utils.CastToInt(FixedBuffer, 2 * Constants.llSizeInBytes);

            // For String records the value is returned from the first variable chunk. For every
            // other tag the 8 inline value bytes are copied from the fixed record.
            if (Type == LooseTypes.VariableType) return chunks[0];

            byte[] tmp = new byte[Constants.llSizeInBytes];
            Utils.BlockCopy(FixedBuffer, Constants.llSizeInBytes, tmp, 0, Constants.llSizeInBytes);
            return tmp;
        }

        /// <summary>
        /// Reads the inline bytes as a long whatever the stored tag is. The caller must check Type,
        /// because a Double record would come back as its raw bits.
        /// </summary>
        public long GetIntegral(long HeadSector, out long UUID, out LooseTypes Type)
        {
            byte[] FixedBuffer = (this.Get(HeadSector, out UUID, out Type));

            return Utils.CastToLong(FixedBuffer, 0);
        }

        /// <summary>
        /// Interprets the same inline bytes as a double, so it is only meaningful for records
        /// tagged Double.
        /// </summary>
        public double GetFloatingPoint(long HeadSector, out long UUID, out LooseTypes Type)
        {
            byte[] FixedBuffer = (this.Get(HeadSector, out UUID, out Type));

            return Utils.CastToDouble(FixedBuffer, 0);
        }

        public bool GetBool(long HeadSector, out long UUID, out LooseTypes Type)
        {
            byte[] FixedBuffer = (this.Get(HeadSector, out UUID, out Type));

            return Utils.CastToLong(FixedBuffer, 0) != 0;
        }
    }
}
