using System;
using System.Runtime.Remoting;

namespace Zentarix.Client
{
    /// <summary>
    /// Represents the parameter passed to a server event (callback)
    /// </summary>
    [Serializable]
    class ZentarixEventArgs:EventArgs
    {
        /// <summary>
        /// If the listener is a client subscription, this collection provides the list of UID's 
        /// of objects that matched the subscription criteria.
        /// </summary>
        public long[] Uids { get; set; }
    }
}
