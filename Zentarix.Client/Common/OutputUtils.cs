/*
 * Formats a byte array as a hex dump: each line shows up to columnCount bytes as two-digit hex
 * values followed by the same bytes as characters, with bytes up to 0x1f shown as '.'.
 */
using System;
using System.Text;
namespace Zentarix.Common
{
    internal static class OutputUtils
    {
        public static string PrintByteArray(byte[] arr)
        {
            // Each byte takes four screen columns, three hex and one character, so an 80-column
            // console gives 20 bytes per line.
            return PrintByteArray(arr, Console.WindowWidth / 4);
        }
        public static string PrintByteArray(byte[] arr, int columnCount)
        {
            StringBuilder output = new StringBuilder();
            StringBuilder hexText = new StringBuilder();
            StringBuilder charText = new StringBuilder();
            int i = 0;
            bool finished = false;
            int pos = 0;
            while (true)
            {
                if (pos >= arr.Length)
                {
                    finished = true;
                }
                // A line is flushed when it holds columnCount bytes or the data runs out; an empty
                // array still yields one line of spaces.
                if ((i == columnCount) || finished)
                {
                    if (finished)
                    {
                        // The short last line is padded by three spaces per missing hex cell and
                        // one per missing character, so its character part lines up with full
                        // lines.
                        charText.Append(string.Empty.PadLeft(columnCount - i, ' '));
                        hexText.Append(string.Empty.PadLeft(3 * (columnCount - i), ' '));
                    }
                    output.AppendLine(hexText.ToString() + charText.ToString());
                    hexText.Length = 0;
                    charText.Length = 0;
                    i = 0;
                    if (finished)
                    {
                        break;
                    }
                }
                hexText.Append(string.Format("{0:x2} ", arr[pos]));
                charText.Append(arr[pos] <= 0x1f ? '.' : (char)arr[pos]);
                i++;
                pos++;
            }
            return output.ToString();
        }
    }
}
