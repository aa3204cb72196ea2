/*
 * Declares an internal Session class that has only an empty constructor.
 */
using Zentarix.Common;

namespace Zentarix.LogicalTable.Security
{
    internal class Session
    {
        public Session()
        {
        }
    }
}
