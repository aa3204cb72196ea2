/*
 * Tells search code how a condition applies to array data: not an array, any element, or all
 * elements.
 */
namespace LogicalTableSearch
{
    internal enum ArraySearcher
    {
        NoneArray = 0,//не массив
        Any = 1,//есть хоть одно вхождение
        All = 2,//все поля соответствуют заданным значениям
        Default = 3
    }
}
