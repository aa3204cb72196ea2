/*
 * Base for loaders: a settable cache size, a Closed flag, and an abstract ClearCollection that
 * takes a node number and returns an int.
 */
namespace Zentarix.BPlusTree.Loaders
{
    internal abstract class Loader
    {
        public abstract int ClearCollection(int nodeToClean);

        internal int CacheSize
        {
            get;
            set;
        }

        internal bool Closed;
    }
}
