using System.Collections;
using System.Collections.Generic;

namespace Zentarix.BPlusTree
{
    internal class GetStartingWithIEnum : IEnumerable<long>
    {
        private readonly IEnumerator<long> Enumerator;

        internal GetStartingWithIEnum(string key, MultipleKeyTree<string> Tree)
        {
            Enumerator = new GetStartingWithIEnumerator(key, Tree);
        }

        public IEnumerator<long> GetEnumerator() { return Enumerator; }

        IEnumerator IEnumerable.GetEnumerator() { return Enumerator; }
    }
}
