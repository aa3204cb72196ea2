/*
 * Names the six server event kinds and the handler signature that receives ZentarixEventArgs.
 */
using System;

namespace Zentarix.Client
{
	[Serializable]
	internal enum ServerEventType { Store, Delete, Insert, Update, RegisterType, NewConnection }
	[Serializable]
	internal delegate void ZentarixEventHandler (object sender, ZentarixEventArgs e);	
}
