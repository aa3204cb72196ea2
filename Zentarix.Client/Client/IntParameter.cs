/*
 * An internal class with no fields, only an empty public constructor.
 */
namespace Zentarix
{
namespace Client
{
    internal class IntParameter
    {
        public IntParameter()
        {
        }
    }
}
}
