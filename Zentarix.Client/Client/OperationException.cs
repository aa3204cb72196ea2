using System;
using System.Runtime.Serialization;
using Zentarix.Common;

namespace Zentarix.Client
{
    /// <summary>
    /// An operation of a query condition could not be completed
    /// </summary>
    [Serializable]
    public class OperationException : ZentarixException
    {
        /// <summary>
        /// Instantiates a new instance of OperationException
        /// </summary>
        public OperationException(RpnOperationType operation, string message, Exception innerException)
            : base(message, innerException)
        {
            this.Operation = operation;
        }

        /// <summary>
        /// The operation that failed
        /// </summary>
        public RpnOperationType Operation { get; private set; }

        #region Serialization

        /// <summary>
        /// Instantiates a new instance of OperationException
        /// </summary>
        protected OperationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            this.Operation = (RpnOperationType)info.GetInt32("Operation");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Operation", (int)this.Operation);
        }

        #endregion
    }
}
