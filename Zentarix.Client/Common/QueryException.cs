using System;
using System.Runtime.Serialization;
using Zentarix.Client;

namespace Zentarix.Common
{
    /// <summary>
    /// Error in a query: its text, its types or its conversions. Raised by the server and sent
    /// to the client with its code.
    /// </summary>
    [Serializable]
    public class QueryException : ZentarixException
    {
        /// <summary>
        /// Instantiates a new instance of QueryException
        /// </summary>
        public QueryException(QueryExceptionCode code, string message)
            : base(message)
        {
            this.Code = code;
        }

        /// <summary>
        /// What went wrong in the query
        /// </summary>
        public QueryExceptionCode Code { get; private set; }

        #region Serialization

        /// <summary>
        /// Instantiates a new instance of QueryException
        /// </summary>
        protected QueryException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            this.Code = (QueryExceptionCode)info.GetInt32("Code");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Code", (int)this.Code);
        }

        #endregion
    }
}
