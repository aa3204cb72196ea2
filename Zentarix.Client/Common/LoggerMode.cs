/*
 * Logging levels, from Verbose through Error, with None last.
 */
namespace Zentarix.Common
{
    internal enum LoggerMode { Verbose, Debug, Warning, Error, None }
}
