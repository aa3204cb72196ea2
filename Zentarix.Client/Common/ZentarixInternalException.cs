using System;
using System.Runtime.Serialization;

namespace Zentarix.Common
{
	/// <summary>
	/// Thrown when an internal invariant of the database is broken (buffer index out of range,
	/// unexpected IL, missing resolver...).
	/// </summary>
	[Serializable]
	public class ZentarixInternalException : Exception
	{
		public ZentarixInternalException()
		{
		}

		public ZentarixInternalException(string message) : base(message)
		{
		}

		public ZentarixInternalException(string message, Exception innerException) : base(message, innerException)
		{
		}

		/// <summary>
		/// Deserialization constructor, needed so the exception can cross the remote boundary
		/// intact.
		/// </summary>
		protected ZentarixInternalException(SerializationInfo si, StreamingContext sc) : base(si, sc)
		{
		}
	}
}
