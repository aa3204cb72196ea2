/*
 * Lists the SQL JOIN kinds: inner, right, left and full.
 */
namespace Zentarix.LogicalTable.SQLJoin
{
    // Describes SQL JOIN types
    public enum JoinType
    {
        Inner,
        Right,
        Left,
        Full
    }
}
