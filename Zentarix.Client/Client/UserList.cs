/*
 * Enumerable collection of User with a by-name indexer. In the code as it stands, enumeration
 * yields no items, the getter always returns null, and the setter discards its value.
 */
using System.Collections.Generic;
using System.Collections;

namespace Zentarix.Client
{
    internal class UserList : IEnumerable<Zentarix.Client.User>
    {
        internal UserList() { }

        #region Indexer

        public Zentarix.Client.User this[string name] { get { return null; } 
                                                        set { } }

        #endregion

        #region IEnumerable<User> Members

        public IEnumerator<User> GetEnumerator()
        {
            yield break;
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// The non-generic enumerator forwards to the generic one, so both return the same
        /// sequence.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        #endregion
    }
}
