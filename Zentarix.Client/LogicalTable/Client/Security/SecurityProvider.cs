/*
 * Provides password hashing and salt creation. The parameterless CreateSalt passes 32 to another
 * CreateSalt overload.
 */
using Zentarix.LogicalTable;
using System.Security.Cryptography;

namespace Zentarix.LogicalTable.Client.Security
{
    internal partial class SecurityProvider
    {
        public static byte[] GetPasswordHash(string userName, string password, byte[] salt)
        {
            return null;
        }

        public static byte[] CreateSalt()
        {
            return CreateSalt(32);
        }
    }
}
