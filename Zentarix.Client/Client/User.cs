/*
 * Holds a name and comment, each settable only within this assembly.
 */
namespace Zentarix.Client
{
    internal class User
    {
        public string Name
        {
            get;
            internal set;
        }

        public string Comment
        {
            get;
            internal set;
        }
    }
}
