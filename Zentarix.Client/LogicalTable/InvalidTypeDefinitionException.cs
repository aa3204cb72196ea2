/*
 * An exception for an invalid type definition, made serializable with the (SerializationInfo,
 * StreamingContext) constructor that serialization uses to rebuild it.
 */
using System;
using System.Runtime.Serialization;

namespace Zentarix.LogicalTable
{
	[Serializable]
	public sealed class InvalidTypeDefinitionException : Exception
	{
		public InvalidTypeDefinitionException()
		{
		}

		public InvalidTypeDefinitionException(SerializationInfo si, StreamingContext sc) : base(si, sc)
		{
		}

		public InvalidTypeDefinitionException(string message) : base(message)
		{
		}
	}
}
