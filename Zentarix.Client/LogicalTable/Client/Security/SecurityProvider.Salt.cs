using System.Security.Cryptography;

namespace Zentarix.LogicalTable.Client.Security
{
    internal partial class SecurityProvider
    {
        /// <summary>
        /// Creates a salt of the given length from a cryptographic random generator.
        /// </summary>
        public static byte[] CreateSalt(int size)
        {
            byte[] salt = new byte[size];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(salt);
            }
            return salt;
        }
    }
}
