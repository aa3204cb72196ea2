namespace Zentarix.LogicalTable.SQLJoin
{
    // Describes SQL joined entry types
    internal enum JoinItemType
    {
        // Записи из одного источника.
        Single = 0,
        // Записи объединенные по завершении операции JOIN
        Joined = 1
    }
}
