/*
 * Numbers the kinds of database object that security settings apply to, from server down to stored
 * query.
 */
namespace Zentarix.LogicalTable.Security
{
    /// <summary>
    /// Describes database object types.
    /// </summary>
    internal enum DbSecurityObjectTypes
    {
        Server = 0,
        Database = 1,
        Security = 2,
        User = 3,
        Table = 4,
        StoredQuery = 5
    }
}
