namespace Zentarix.Common
{
    /// <summary>
    /// Sizes shared by the storage layouts
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// Size of a long (and of a uid) in bytes
        /// </summary>
        public const int llSizeInBytes = 8;
    }
}
