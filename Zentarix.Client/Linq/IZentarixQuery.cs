using System.Collections.Generic;

namespace Zentarix.Linq
{
    /// <summary>
    /// A query over stored objects of type T; the query runs when it is enumerated.
    /// </summary>
    public interface IZentarixQuery<T> : IEnumerable<T>
    {
    }
}
