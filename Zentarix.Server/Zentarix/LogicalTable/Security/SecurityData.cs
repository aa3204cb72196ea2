/*
 * Declares SecurityData, an internal class with only an empty constructor.
 */
namespace Zentarix.LogicalTable.Security
{
    using Zentarix.LogicalTable;
    using Zentarix.Common;
    using Zentarix.Client;

    internal class SecurityData
    {
        public SecurityData()
        {
        }
    }
}
