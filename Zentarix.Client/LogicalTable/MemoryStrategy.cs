using Zentarix.LogicalTable.Client.Security;
using Zentarix.LogicalTable;
using Zentarix.Client;

namespace Zentarix.LogicalTable
{
    /// <summary>
    /// Defines the strategy used by the logical layer to manage active objects. 
    /// </summary>
    internal enum MemoryStrategy
    {
        /// <summary>
        /// Web-context management.
        /// Active objects are preserved until the maximum size is reached.
        /// Then most of them are thrown away. 
        /// New objects are always active - e.g. it takes less memory to keep them
        /// </summary>
        WebOrientedStrategy,
        /// <summary>
        /// Something in the midway. 
        /// The idea is that client-side processing may create more active objects, 
        /// in order to avoid deserialization operations. Old objects are frozen first when
        /// the memory claims. After that all objects are thrown away similarly to WebOrientedStrategy
        /// </summary>
        DesktopOrientedStrategy
    }
}
