/*
 * Declares one settable ZentarixEventHandler property for each change a client can be told about:
 * store, delete, insert, update, type registration and new connection, so the handler for each can
 * be read or replaced.
 */
using Zentarix.Client;

namespace Zentarix.Client
{
    internal interface INotification
    {
        /// <summary>
        /// An event triggered after a simple Store operation
        /// </summary>
        ZentarixEventHandler OnStoreEvent
        {
            get;
            set;
        }
        /// <summary>
        /// Each of these handlers has a ServerEventType member of the same name.
        /// </summary>
        ZentarixEventHandler OnDeleteEvent
        {
            get;
            set;
        }
        ZentarixEventHandler OnInsertEvent
        {
            get;
            set;
        }
        ZentarixEventHandler OnUpdateEvent
        {
            get;
            set;
        }
        ZentarixEventHandler OnRegisterTypeEvent
        {
            get;
            set;
        }
        ZentarixEventHandler OnNewConnectionEvent
        {
            get;
            set;
        }
    }
}
