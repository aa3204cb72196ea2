/*
 * Orders Guid keys by delegating to Guid.CompareTo, giving the tree a total order for Guid values.
 */
namespace Zentarix.BPlusTree.Comparers
{
    using Client;
    using System;
    using System.Collections;
    using System.Collections.Generic;

    internal sealed class ComparerGuid : IComparer<Guid>
    {
        public int Compare(Guid x, Guid y)
        {
            return x.CompareTo(y);
        }
    }
}
