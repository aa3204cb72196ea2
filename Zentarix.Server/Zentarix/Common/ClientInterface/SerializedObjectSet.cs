using System.Collections.Generic;

namespace Zentarix.Common.ClientInterface
{
    /// <summary>
    /// The records collected for one GetRecords reply: maps each uid to the position of its
    /// record, so a record reached twice (a shared or a cyclic reference) is sent once. The
    /// client rebuilds it as a SerializedObjectDataSet.
    /// </summary>
    internal class SerializedObjectSet : Dictionary<long, int>
    {
        private readonly List<byte[]> fixedRecords = new List<byte[]>();
        private readonly List<byte[][]> varRecords = new List<byte[][]>();

        /// <summary>
        /// Adds a record unless one with the same uid (the first 8 bytes of fixedData) is
        /// already in. Returns false when it was there, which stops the walk through references.
        /// </summary>
        public bool AddIfNew(byte[] fixedData, byte[][] varData)
        {
            long uid = Utils.CastToLong(fixedData, 0);
            if (ContainsKey(uid))
            {
                return false;
            }
            Add(uid, fixedRecords.Count);
            fixedRecords.Add(fixedData);
            varRecords.Add(varData);
            return true;
        }

        /// <summary>
        /// Hands the records out in the order they were added and returns their count.
        /// </summary>
        public int ToArrays(out byte[][] fixedData, out byte[][][] varData)
        {
            fixedData = fixedRecords.ToArray();
            varData = varRecords.ToArray();
            return fixedData.Length;
        }
    }
}
