namespace Zentarix.LogicalTable
{
    // Типы индексов элемента хранилища
    internal enum IndexType
    {
        // Нет индекса
        NoIndex,
        // Уникальный ключ
        UniqueKey,
        // Множественный ключ.
        MultipleKey,
    }
}
