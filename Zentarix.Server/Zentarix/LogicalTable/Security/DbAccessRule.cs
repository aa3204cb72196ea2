/*
 * Declares DbAccessRule, an internal class whose only member is an empty constructor.
 */
namespace Zentarix.LogicalTable.Security
{
    internal class DbAccessRule
    {
        public DbAccessRule() {   }
    }
}
