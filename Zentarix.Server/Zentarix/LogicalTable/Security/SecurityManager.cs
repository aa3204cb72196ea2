/*
 * Static user management for a database. AddUser rejects a null or empty user name or password
 * with ZentarixException. It then refuses a name for which GetUser returns a user, also with
 * ZentarixException.
 */
using System;
using Zentarix.Common;
using Zentarix.BPlusTree;
using Zentarix.FileSystem;
using Zentarix.Client;

namespace Zentarix.LogicalTable.Security
{
    internal class SecurityManager
    {
        /// <summary>
        /// Create a new user and add it to the list of all users belong to this database.
        /// </summary>
        /// <param name="userName">a name of a new user</param>
        /// <param name="userPassword">a new user's password</param>
        /// <param name="userComment">a comment for a new user / not implemented</param>
        internal static void AddUser(string userName, string userPassword, string userComment, bool isEnabled)
        {
            // перевірка входплних даних
            if (string.IsNullOrEmpty(userName))
                throw new ZentarixException(Text.UserNameIsNull);
            // The name is checked before the password, so when both are empty the error is
            // UserNameIsNull.
            if (string.IsNullOrEmpty(userPassword))
                throw new ZentarixException(Text.UserPasswordIsNull);

            // якщо користувач з таким ім'ям вже існує
            if (GetUser(userName) != null)
                throw new ZentarixException(Text.UserAlreadyExists);

            throw new NotImplementedException();
        }

        /// <summary>
        /// AddUser treats any non-null result from this lookup as meaning the name is already
        /// taken.
        /// </summary>
        internal static DbUser GetUser(string userName)
        {
            throw new NotImplementedException();
        }

        internal static void DeleteUser(string userName)
        {
            throw new NotImplementedException();
        }
    }
}
