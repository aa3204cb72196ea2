/*
 * Describes a field by name, type, size and fixed flag, and gives delegate shapes for writing an
 * object into fixed and variable byte buffers, reading it back, and handing it its child objects.
 */
using System;
using Zentarix.LogicalTable;
using Zentarix.Client;

namespace Zentarix.Common.LogicalTable
{
    struct TypeInfo
    {
        public string Name;
        public System.Type Type;
        public int Size;
        public bool IsFixed;
    }

    delegate void SerializeDelegate(object obj, byte[] arr, byte[][] varr, object[] refs);

    delegate object DeserializeDelegate(byte[] arr, byte[][] varr);

    delegate void PostDeserializeDelegate(object obj, object[] childObj);
}
