using System.Collections.Generic;

namespace Zentarix.Common.ClientInterface
{
    /// <summary>
    /// One stored record as the server sends it: the fixed part (uid in its first 8 bytes) and
    /// the variable parts.
    /// </summary>
    internal class SerializedObject
    {
        public SerializedObject(byte[] fixedData, byte[][] varData)
        {
            FixedData = fixedData;
            VarData = varData;
        }

        public byte[] FixedData { get; private set; }

        public byte[][] VarData { get; private set; }
    }

    /// <summary>
    /// The records of one GetRecords reply, keyed by the uid inside each record.
    /// </summary>
    internal class SerializedObjectDataSet : Dictionary<long, SerializedObject>
    {
        public void AddObjectData(byte[] fixedData, byte[][] varData)
        {
            this[Utils.CastToLong(fixedData, 0)] = new SerializedObject(fixedData, varData);
        }
    }
}
