using Zentarix.Common;

namespace Zentarix.LogicalTable
{
    /// <summary>
    /// One row found by an ORDER BY scan: its uid and its ORDER BY values, one per ORDER BY
    /// condition and in their order. The weight calculator fills value, the physical table Uid.
    /// </summary>
    internal class OrderedRecord
    {
        public long Uid;
        public RpnValueItem[] value;
    }
}
