/*
 * Plain containers for backup data: records with a parent key marked for indexing, fixed and
 * variable parts, and table metadata.
 */
using Zentarix.Client;

namespace Zentarix.LogicalTable.Backup
{
    internal class BackUpData
    {
        [IndexAttribute]
        internal long parent;
        internal byte[] fixedRecord;
        internal byte[][] varRecord;
    }

    internal class BackupLogTable
    {
        internal byte[][] metaType;
        internal byte[][][] metaFields;
    }
}
