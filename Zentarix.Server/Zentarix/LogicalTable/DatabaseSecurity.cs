/*
 * Static entry point taking a user name and password for database-level authentication checks.
 */
using Zentarix.LogicalTable;
using Zentarix.LogicalTable.Security;
using Zentarix.Common;
using Zentarix.Client;

namespace Zentarix.LogicalTable
{
    internal class DatabaseSecurity
    {
        internal static void CheckAuthentication(string userName, string password)
        {
        }
    }
}
