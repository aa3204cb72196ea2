using System.Diagnostics;

namespace Zentarix.Common
{
    /// <summary>
    /// Server log. Each line goes to the trace listeners with its mode as the category;
    /// LoggerMode.None writes nothing.
    /// </summary>
    internal static class Logger
    {
        public static void WriteLine(LoggerMode mode, string text)
        {
            if (mode == LoggerMode.None)
                return;
            Trace.WriteLine(text, mode.ToString());
        }
    }
}
