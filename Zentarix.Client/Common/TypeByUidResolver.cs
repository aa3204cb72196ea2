using System;
using System.Collections.Generic;
namespace Zentarix.Common
{
    /// <summary>
    /// This class translates type UIDs to types (System.Type). A type UID is a number.
    /// A type map object (the dictionary) holds the type UIDs assigned for quick access.
    /// A type can be found using type UID.
    /// </summary>
    internal class TypeByUidResolver
    {
        // Num / mask substitution. Bits # 0 - 39 for object sequential numbers, higher bits for type UIDs
        private const int MASK_SHIFT = 40; // right shift
        /// <summary>
        /// Covers bits 40 to 62, the type part of a UID; the sign bit is left out.
        /// </summary>
        private const long MASK_APPLY = 0x7fffff0000000000; // apply mask
        // Higher - order bits that indicate that this UID, when combined with a type UID, represents a List<T> item
        private const long LdtMask = 0x0000010000000000;
        [NonSerializedAttribute]
        private Dictionary<int, Type> typeMap = null;
        private ResolveTypeNameViaUid resolver = null;
        /// <summary>
        /// Constructs a TypeByUidResolver object
        /// </summary>
        /// <param name="resolver">Method to resolve types from UIDs if they're not in the map already</param>
        internal TypeByUidResolver(ResolveTypeNameViaUid resolver)
        {
            // A resolver is required because every cache miss calls it.
            if (resolver == null)
            {
                throw new ZentarixInternalException(Text.NullException);
            }
            this.resolver = resolver;
            typeMap = new Dictionary<int, System.Type>();
        }
        /// <summary>
        /// Looks for a type, given a UID.
        /// </summary>
        /// <param name="uid">UID to find a type by</param>
        /// <returns>Type with the specified UID</returns>
        public Type this[long uid]
        {
            get
            {
                if (uid > 0)
                {
                    Type t;
                    // The type part is the UID shifted right by 40 bits; (5L << 40) | 123 gives
                    // key 5, so all objects of one type share a cache entry.
                    int typeKey = (int)(uid >> MASK_SHIFT);
                    if (this.typeMap.TryGetValue(typeKey, out t))
                    {
                        return t;
                    }
                    else
                    {
                        // A miss calls the resolver once per type key; a null or empty name caches
                        // null, so later lookups for that key return null without asking again.
                        string typeName = this.resolver(uid);
                        t = String.IsNullOrEmpty(typeName) ? null : Utils.GetType(typeName);
                        this.typeMap.Add(typeKey, t);
                        return t;
                    }
                }
                // Zero and negative UIDs never reach the cache or the resolver.
                return null;
            }
        }
        /// <summary>
        /// Determines whether [is LDT item] [the specified uid].
        /// </summary>
        /// <param name="uid">The uid.</param>
        /// <returns>
        /// 	<c>true</c> if [is LDT item] [the specified uid]; otherwise, <c>false</c>.
        /// </returns>
        internal bool IsLdtItem(long uid)
        {
            // True only when the type bits equal exactly 1, i.e. uid >> 40 == 1; bits 0 to 39 are
            // ignored.
            return (uid & MASK_APPLY) == LdtMask;
        }
        /// <summary>
        /// Resolves the type name via uid.
        /// </summary>
        /// <param name="uid">The uid.</param>
        internal delegate string ResolveTypeNameViaUid(long uid);
    }
}
