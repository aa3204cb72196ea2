using System;

namespace Zentarix.Client
{
    /// <summary>
    /// Represents information about the object type stored in the database
    /// </summary>
    [Serializable]
    public class UserTypeInfo
    {
        /// <summary>
        /// The type name
        /// </summary>
        public string TypeName { get; set; }

        /// <summary>
        /// Objects stored for this object type
        /// </summary>
        public long ObjectsCount { get; set; }

        /// <summary>
        /// Time when type was registered in the database
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Field Names
        /// </summary>
        public string[] FieldNames { get; set; }

        /// <summary>
        /// Field Types as .Net type names
        /// </summary>
        public string[] FieldTypes { get; set; }
    }
}
