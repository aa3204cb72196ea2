/*
 * Adapts a non-generic enumerator of boxed longs to IEnumerator<long>, passing MoveNext, Reset and
 * the untyped Current straight to the wrapped enumerator.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Zentarix.Client;
using Zentarix.LogicalTable;
using Text = Zentarix.LogicalTable.Text;

namespace Zentarix.BPlusTree
{
    internal class LongEnumerator : IEnumerator<long>
    {
        private readonly IEnumerator Enum;

        public LongEnumerator(IEnumerator Enum)
        {
            this.Enum = Enum;
        }

        public long Current
        {
            // Unboxing cast: an item that is not a boxed long fails with InvalidCastException.
            get { return (long)Enum.Current; }
        }

        public void Dispose()
        {
            throw new ZentarixException(Text.TheMethodOrOperationIsNotImplemented);
        }

        object IEnumerator.Current
        {
            get { return Enum.Current; }
        }

        public bool MoveNext()
        {
            return Enum.MoveNext();
        }

        public void Reset()
        {
            Enum.Reset();
        }
    }
}
