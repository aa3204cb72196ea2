using System;

namespace Zentarix.Client
{
  /// <summary>
  /// Database related exception
  /// </summary>
  [Serializable]
  public class ZentarixDbException : ZentarixException
  {
    /// <summary>
    /// Instantiates a new instance of ZentarixDbException
    /// </summary>
    public ZentarixDbException(string message, Exception innerException) : base(message, innerException) {}

    /// <summary>
    /// Instantiates a new instance of ZentarixDbException
    /// </summary>
    public ZentarixDbException(string message) : base(message) {}

    #region Serialization

    /// <summary>
    /// Instantiates a new instance of ZentarixDbException
    /// </summary>
    protected ZentarixDbException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

    #endregion
  }
}
