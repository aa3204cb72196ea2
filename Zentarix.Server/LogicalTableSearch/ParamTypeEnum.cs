/*
 * Three-way tag on which search code branches: a field operand, an array, or a constant array.
 */
namespace LogicalTableSearch
{
    // Контроль типов параметров поиска
    internal enum ParamTypeEnum
    //поиск по разным типам даных:
    //массивы данных, константные массивы, значение в базе данных
    {
        Field,
        Array,
        ConstantArray
    }
}
