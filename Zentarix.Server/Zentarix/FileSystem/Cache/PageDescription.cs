/*
 * Cache entry for one page, pairing its bytes with its LRU list node so the entry can be moved or
 * unlinked without searching the list.
 */
using System.Collections.Generic;

namespace Zentarix.FileSystem.Cache
{
    internal struct PageDescription
    {
        /// <summary>
        /// Ссылка на элемент LRU-списка
        /// </summary>
        internal LinkedListNode<long> Node;

        /// <summary>
        /// Массив с информацией о странице
        /// </summary>
        internal byte[] Page;
    }
}
