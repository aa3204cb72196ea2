namespace Zentarix.Common
{
    /// <summary>
    /// Provides serialization and deserialization services for a type.
    /// </summary>
    /// <typeparam name="T">Type to serialize.</typeparam>
    /// <example>
    /// The following code demonstrates the boilerplate code to write a serializer. 
    /// This is a fake example for a structure with four string fields.
    /// <code>
    /// public SerializeAddress : ISerializer&lt;Address&gt;
    /// {
    ///     public byte[] Serialize(Address obj)
    ///     {
    ///         Int32 l1 = obj.Street == null ? 0 : obj.Street.Length;
    ///         Int32 l2 = obj.State == null ? 0 : obj.State.Length;
    ///         Int32 l3 = obj.City == null ? 0 : obj.City.Length;
    ///         Int32 l4 = obj.Country == null ? 0 : obj.Country.Length;
    ///         Int32 i = sizeof(Int32) * 5;
    /// 
    ///         byte[] bytes = new byte[i + ((l1 + l2 + l3 +l4) * sizeof(Int32))];
    /// 
    ///         i = 0;
    ///         Utils.CastToBytes(l1, bytes, ref i);
    ///         Utils.CastToBytes(obj.Street, bytes, ref i);
    ///         Utils.CastToBytes(l2, bytes, ref i);
    ///         Utils.CastToBytes(obj.State, bytes, ref i);
    ///         Utils.CastToBytes(l3, bytes, ref i);
    ///         Utils.CastToBytes(obj.City, bytes, ref i);
    ///         Utils.CastToBytes(l4, bytes, ref i);
    ///         Utils.CastToBytes(obj.Country, bytes, ref i);
    /// 
    ///         return bytes;
    ///     }
    /// 
    ///     public Address Deserialize(byte[] data)
    ///     {
    ///         Address obj = new Address();
    ///         Int32 l;
    ///         Int32 i = 0;
    ///         Utils.CastFromBytes(out l, data, ref i);
    ///         Utils.CastFromBytes(out obj.Street, data, l, ref i);
    ///         Utils.CastFromBytes(out l, data, ref i);
    ///         Utils.CastFromBytes(out obj.State, data, l, ref i);
    ///         Utils.CastFromBytes(out l, data, ref i);
    ///         Utils.CastFromBytes(out obj.City, data, l, ref i);
    ///         Utils.CastFromBytes(out l, data, ref i);
    ///         Utils.CastFromBytes(out obj.Country, data, l, ref i);
    /// 
    ///         return obj;
    ///     }    
    /// }
    /// </code>
    /// </example>
    public interface ISerializer<T>
    {
        /// <summary>
        /// Serializes an object into an array of bytes.
        /// </summary>
        /// <param name="obj">Object to serialize.</param>
        /// <returns>Serialized object in the form of an array of bytes.</returns>
        byte[] Serialize(T obj);
        /// <summary>
        /// Returns an array of bytes to the object that they serialize.
        /// </summary>
        /// <param name="byteStream">Byte stream which represents the object.</param>
        /// <returns>Object that an array of bytes represents.</returns>
        T Deserialize(byte[] byteStream);
    }
}
