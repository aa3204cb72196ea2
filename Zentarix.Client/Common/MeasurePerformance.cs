/*
 * Times one call of a parameterless delegate with a Stopwatch, returning whole milliseconds, so
 * calls under a millisecond report zero.
 */
using System.Diagnostics;
namespace Zentarix.Common
{
    internal delegate void MeasurableFunction();
    internal static class MeasurePerformance
    {
        public static long Measure(MeasurableFunction function)
        {
            Stopwatch measurer = new Stopwatch();
            measurer.Start();
            function();
            measurer.Stop();
            return measurer.ElapsedMilliseconds;
        }
    }
}
