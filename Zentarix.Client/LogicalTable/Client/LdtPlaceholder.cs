using System.Linq;

namespace Zentarix.LogicalTable.Client
{
    /// <summary>
    /// This class is a placehoplder for all classes from Zentarix.LogicalTable namespace
    /// </summary>
    internal static class LdtPlaceholder
    {
        /// <summary>
        /// Bit mask of the placeholder
        /// </summary>
        internal const long LdtMask = 0x10000000000;

        /// <summary>
        /// Bit mask for the system types
        /// </summary>
        internal const long SystemTypeMask = 0x20000000000;

        /// <summary>
        /// Name of the class
        /// </summary>
        internal static readonly string LdtPlaceholderName = typeof(LdtPlaceholder).Name;
    }
}
