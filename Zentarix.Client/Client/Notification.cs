using System;
using System.Runtime.Remoting;
using Zentarix.Common;

namespace Zentarix.Client
{
    /// <summary>
    /// This class is responsible for all event notifications within the server and the client
    /// </summary>
    [Serializable]
    class Notification : MarshalByRefObject, INotification
    {
        /// <summary>
        /// Client is notified in this variable if any object is stored
        /// </summary>
        [NonSerializedAttribute]
        public ZentarixEventHandler OnStore;

        /// <summary>
        /// Client is notified in this variable if any object is deleted
        /// </summary>
        [NonSerializedAttribute]
        public ZentarixEventHandler OnDelete;
        
        /// <summary>
        /// Client is notified in this variable if any new object is inserted
        /// </summary>
        [NonSerializedAttribute]
        public ZentarixEventHandler OnInsert;
        
        /// <summary>
        /// Client is notified in this variable if any object is updated
        /// </summary>
        [NonSerializedAttribute]
        public ZentarixEventHandler OnUpdate;
        
        /// <summary>
        /// Client is notified in this variable if a type is registered
        /// </summary>
        [NonSerializedAttribute]
        public ZentarixEventHandler OnRegisterType;
        
        /// <summary>
        /// Client is notified in this variable if a new connection is created
        /// </summary>
        [NonSerializedAttribute]
        public ZentarixEventHandler OnNewConnection;

        /// <summary>
        /// The parent is not serialized, so a copy deserialized elsewhere raises events with itself
        /// as sender.
        /// </summary>
        [NonSerializedAttribute]
        object parent;

        public Notification(object parent):this()
        {
            this.parent = parent;
        }

        /// <summary>
        /// Only store, delete and update have relay handlers; the insert, register-type and
        /// new-connection event properties start null.
        /// </summary>
        public Notification()
        {
            OnStoreEvent = new ZentarixEventHandler(CallOnStore);
            OnDeleteEvent = new ZentarixEventHandler(CallOnDelete);
            OnUpdateEvent = new ZentarixEventHandler(CallOnUpdate);            
        }

        /// <summary>
        /// Returns or sets the event handler associated with an event
        /// </summary>
        /// <param name="eventType">Event to get or set a handler for</param>
        /// <returns>Event handler associated with the specified event</returns>
        public ZentarixEventHandler this[ServerEventType eventType]
        {
            get
            {
                switch (eventType)
                {
                    case ServerEventType.Store:
                        return OnStore;
                    case ServerEventType.Delete:
                        return OnDelete;
                    case ServerEventType.Insert:
                        return OnInsert;
                    case ServerEventType.Update:
                        return OnUpdate;
                    case ServerEventType.RegisterType:
                        return OnRegisterType;
                    case ServerEventType.NewConnection:
                        return OnNewConnection;
                    // Unknown event types have no slot and yield null; the setter ignores them.
                    default:
                        return null;
                }
            }
            set
            {
                switch (eventType)
                {
                    case ServerEventType.Store:
                        OnStore = value;
                        break;
                    case ServerEventType.Delete:
                        OnDelete = value;
                        break;
                    case ServerEventType.Insert:
                        OnInsert = value;
                        break;
                    case ServerEventType.Update:
                        OnUpdate = value;
                        break;
                    case ServerEventType.RegisterType:
                        OnRegisterType = value;
                        break;
                    case ServerEventType.NewConnection:
                        OnNewConnection = value;
                        break;                    
                }
            }            
        }

        public ZentarixEventHandler OnStoreEvent { get; set; }

        public ZentarixEventHandler OnDeleteEvent { get; set; }

        public ZentarixEventHandler OnInsertEvent { get; set; }

        public ZentarixEventHandler OnUpdateEvent { get; set; }

        public ZentarixEventHandler OnRegisterTypeEvent { get; set; }

        public ZentarixEventHandler OnNewConnectionEvent { get; set; }
        
        /// <summary>
        /// Subscribers see the parent as sender rather than the remote caller, falling back to this
        /// notification when no parent was given.
        /// </summary>
        public void CallOnStore(object sender, ZentarixEventArgs e)
        {
            if (OnStore != null)
                OnStore(parent ?? this, e);
        }

        public void CallOnDelete(object sender, ZentarixEventArgs e)
        {
            if (OnDelete != null)
                OnDelete(parent ?? this, e);
        }

        public void CallOnUpdate(object sender, ZentarixEventArgs e)
        {
            if (OnUpdate != null)
                OnUpdate(parent ?? this, e);
        }

        /// <summary>
        /// The handler is captured when this is called, so subscribers assigned later for that
        /// event are not reached by the returned delegate.
        /// </summary>
        public ZentarixEventHandler GetEventHandler(ServerEventType serverEvent)
        {
            ZentarixEventHandler handler = this[serverEvent];
            // The wrapper tolerates a null handler, so it can be handed out before anyone
            // subscribes.
            return delegate(object sender, ZentarixEventArgs e)
            {
                if (handler != null)
                    handler(parent ?? this, e);
            };
        }
    }
}
