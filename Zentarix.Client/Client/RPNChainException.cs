using System;
using System.Runtime.Serialization;

namespace Zentarix.Client
{
    /// <summary>
    /// A condition of a query is not a valid chain, e.g. it does not give a boolean value
    /// </summary>
    [Serializable]
    public class RPNChainException : ZentarixException
    {
        /// <summary>
        /// Instantiates a new instance of RPNChainException
        /// </summary>
        /// <param name="message">The message</param>
        /// <param name="conditionNumber">One-based number of the faulty condition</param>
        public RPNChainException(string message, int conditionNumber)
            : base(message)
        {
            this.ConditionNumber = conditionNumber;
        }

        /// <summary>
        /// One-based number of the faulty condition
        /// </summary>
        public int ConditionNumber { get; private set; }

        #region Serialization

        /// <summary>
        /// Instantiates a new instance of RPNChainException
        /// </summary>
        protected RPNChainException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            this.ConditionNumber = info.GetInt32("ConditionNumber");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ConditionNumber", this.ConditionNumber);
        }

        #endregion
    }
}
