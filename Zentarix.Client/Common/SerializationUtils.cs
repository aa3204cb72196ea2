/*
 * Packs a jagged byte array or a string array into one flat byte buffer and unpacks it again. Each
 * element is written as a 4-byte length from Utils.CastToBytes followed by its content, with -1 as
 * the length of a null element so nulls survive a round trip. Strings take two bytes per
 * character. Unpacking reads length and content pairs until the buffer ends; null input gives null
 * and an empty buffer gives a shared empty array, which is also what a packed empty array becomes.
 */
using System;
using System.Collections.Generic;
namespace Zentarix.Common
{
    internal static class SerializationUtils
    {
        public static byte[] PackArray(byte[][] wideArray)
        {
            if (wideArray == null)
            {
                return null;
            }
            int resultLength = 0;
            for (int i = 0; i < wideArray.Length; i++)
            {
                // Every element costs a 4-byte header plus its content, and a null costs only the
                // header, e.g. {[1,2,3], null} needs 7 + 4 = 11 bytes.
                resultLength += ((wideArray[i] == null) ? 0 : wideArray[i].Length) + 4;
            }
            byte[] result = new byte[resultLength];
            int counter = 0;
            for (int i = 0; i < wideArray.Length; i++)
            {
                // resultLength is reused as the per-element header value, -1 for null.
                resultLength = (wideArray[i] == null) ? -1 : wideArray[i].Length;
                Utils.CastToBytes(resultLength, result, counter);
                counter += 4;
                // Empty and null elements write only a header, but an empty one unpacks as an
                // empty array, not null, since its header is 0.
                if (resultLength > 0)
                {
                    Utils.MemCopy(wideArray[i], 0, result, counter, resultLength);
                    counter += resultLength;
                }
            }
            return result;
        }
        public static byte[][] UnpackArray(byte[] packedArray)
        {
            if (packedArray == null)
            {
                return null;
            }
            if (packedArray.Length == 0)
            {
                return Utils.EmptyByteArrayArray;
            }
            List<byte[]> wideArray = new List<byte[]>();
            int counter = 0;
            while (counter < packedArray.Length)
            {
                int length = Utils.CastToInt(packedArray, counter);
                if (length == -1)
                {
                    wideArray.Add(null);
                    counter += 4;
                }
                else
                {
                    counter += 4;
                    // The header is skipped before checking, so the remaining bytes must cover the
                    // length; e.g. a 10-byte buffer whose first header says 8 leaves 6 and throws,
                    // as does any negative length other than -1.
                    if ((length > (packedArray.Length - counter)) || (length < 0))
                    {
                        throw new ZentarixInternalException(Text.InvalidLength);
                    }
                    byte[] obj = new byte[length];
                    Utils.MemCopy(packedArray, counter, obj, 0, length);
                    wideArray.Add(obj);
                    counter += length;
                }
            }
            return wideArray.ToArray();
        }
        public static byte[] PackStrings(String[] strArray)
        {
            if (strArray == null)
            {
                return null;
            }
            int resultLength = 0;
            for (int i = 0; i < strArray.Length; i++)
            {
                // Length << 1 is two bytes per character, e.g. "abc" needs 6 + 4 = 10 bytes.
                resultLength += ((strArray[i] == null) ? 0 : strArray[i].Length << 1) + 4;
            }
            byte[] result = new byte[resultLength];
            int counter = 0;
            for (int i = 0; i < strArray.Length; i++)
            {
                resultLength = (strArray[i] == null) ? -1 : strArray[i].Length << 1;
                Utils.CastToBytes(resultLength, result, counter);
                counter += 4;
                if (resultLength > 0)
                {
                    Utils.MemCopy(strArray[i], 0, result, counter, resultLength);
                    counter += resultLength;
                }
            }
            return result;
        }
        public static String[] UnpackStrings(byte[] packedArray)
        {
            if (packedArray == null)
            {
                return null;
            }
            if (packedArray.Length == 0)
            {
                return Utils.EmptyStringArray;
            }
            List<string> stringArray = new List<string>();
            int counter = 0;
            while (counter < packedArray.Length)
            {
                int length = Utils.CastToInt(packedArray, counter);
                if (length == -1)
                {
                    stringArray.Add(null);
                    counter += 4;
                }
                else
                {
                    counter += 4;
                    if ((length > (packedArray.Length - counter)) || (length < 0))
                    {
                        throw new ZentarixInternalException(Text.InvalidLength);
                    }
                    stringArray.Add(Utils.CastToString(packedArray, counter, length));
                    counter += length;
                }
            }
            return stringArray.ToArray();
        }
    }
}
