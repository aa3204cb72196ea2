using System;
using Zentarix.Common;

namespace Zentarix.LogicalTable.Backup
{
    /// <summary>
    /// The field type codes (DBTypes) by name, as the server that made a backup numbered them. A
    /// backup database keeps one, so a restore can read the field types of the backup by name.
    /// </summary>
    internal class TypeMapping
    {
        internal string[] typeNames;
        internal long[] typeCodes;

        private static TypeMapping instance;

        /// <summary>
        /// The mapping of this server.
        /// </summary>
        internal static TypeMapping Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new TypeMapping();
                }
                return instance;
            }
        }

        internal TypeMapping()
        {
            typeNames = Enum.GetNames(typeof(DBTypes));
            typeCodes = new long[typeNames.Length];
            for (int i = 0; i < typeNames.Length; i++)
            {
                typeCodes[i] = (long)(DBTypes)Enum.Parse(typeof(DBTypes), typeNames[i]);
            }
        }

        /// <summary>
        /// The code this server gives the field type that had the code in the backup described
        /// by backupMapping. Codes that name no field type (the masks of referenced types) stay.
        /// </summary>
        internal long ToCurrentCode(TypeMapping backupMapping, long code)
        {
            int index = Array.IndexOf(backupMapping.typeCodes, code);
            if (index < 0)
            {
                return code;
            }
            int current = Array.IndexOf(typeNames, backupMapping.typeNames[index]);
            return current < 0 ? code : typeCodes[current];
        }
    }
}
