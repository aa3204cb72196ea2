/*
 * Defines the library's own exception type, deriving from ApplicationException and handing each
 * constructor's arguments straight to the matching base constructor.
 */
using System;
using System.Runtime.Serialization;


namespace Zentarix.Client
{
    [Serializable]
    public class ZentarixException : ApplicationException
    {
        public ZentarixException()
            : base()
        {
        }

        public ZentarixException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Runtime serialization uses this constructor to rebuild the exception from stored data.
        /// </summary>
        public ZentarixException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public ZentarixException(String message, System.Exception innerException)
            : base(message, innerException)
        {
        }

    }
}
