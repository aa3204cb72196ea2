/*
 * Logger whose constructor and both LogString overloads have empty bodies, so calls do nothing.
 */
using System.Text;
namespace Zentarix.Common
{
    internal class InfoLogger
    {
        public InfoLogger(System.Text.Encoding fileEncoding, string path, string filePrefix, int flushTime)
        {
        }
        public void LogString(string logString)
        {
        }
        public void LogString(string format, params object[] param)
        {
        }
    }
}
