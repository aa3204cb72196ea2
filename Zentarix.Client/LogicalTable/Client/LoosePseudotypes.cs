/*
 * Gives each data kind a distinct negative code, from Null at -1 to ComplexArray at -6.
 */
namespace Zentarix.LogicalTable.Client
{
    internal enum DataType
    {
        Null = -1,
        SimpleArray = -2,
        SimpleType = -3,
        TypeType = -4, //object 
        IgnoredType = -5,
        ComplexArray = -6,
    }
}
