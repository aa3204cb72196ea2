/*
 * A Dictionary mapping Guid keys to UserSession values, adding no members.
 */
using System;
using System.Collections.Generic;
using Zentarix.Enterprise;

namespace Zentarix.LogicalTable
{
    class UserSessions : Dictionary<Guid, UserSession>
    {
    }
}
