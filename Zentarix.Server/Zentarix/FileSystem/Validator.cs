using Zentarix.FileSystem.Cache;
using Zentarix.LogicalTable.FileSystem;

namespace Zentarix.FileSystem
{
    /// <summary>
    /// Checks a page's checksum stored at data[offset..].
    /// </summary>
    abstract class Validator
    {
        /// <param name="data"></param>
        /// <param name="offset">Data's offset, where checksum data begins.</param>
        /// <param name="len">Length of pagesize, including the checksum.</param>
        /// <returns>true if valid, false otherwise.</returns>
        public abstract bool IsValid(byte[] data, int offset, int len);
    }
}
