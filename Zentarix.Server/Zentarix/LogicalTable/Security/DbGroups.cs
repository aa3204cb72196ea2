/*
 * Holds a named group with its member users and access rules.
 */
namespace Zentarix.LogicalTable.Security
{
    class DbGroups
    {
        public string GroupName { get; set; }
        public DbUser[] Members { get; set; }
        public DbAccessRule[] Rules { get; set; }
    }
}
