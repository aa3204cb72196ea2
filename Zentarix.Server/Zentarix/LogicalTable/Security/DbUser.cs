/*
 * Holds a database user's name, salted password hash and personal name fields as plain properties.
 */
namespace Zentarix.LogicalTable.Security
{
    class DbUser
    {
        public string UserName { get; set; }
        public byte[] PasswordHash { get; set; }
        public byte[] PasswordSalt { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}
