using System;
using System.Collections.Generic;
using System.Linq;
using Zentarix.Common;
using Zentarix.Client;

namespace Zentarix.LogicalTable.Backup
{
    /// <summary>
    /// Класс реализует функции бэкапа
    /// </summary>
    class Backup
    {
        /// <summary>
        /// Делает бэкап базы
        /// </summary>
        /// <param name="dbOut">Клиент для бэкапа</param>
        /// <param name="databaseIn">База данных</param>
        internal static void BackupDb(DB dbOut, Database databaseIn)
        {
            //backup info for inserting new metadata to db (in client after connection)
            TypeMapping tM = TypeMapping.Instance;
            // The type and meta mappings are stored first, so that a restore can read them back
            // before any table data.
            MetaMapping mM = MetaMapping.Instance;
            dbOut.Store(tM);
            dbOut.Store(mM);

            BackupLogTable backupLogTable;
            BackUpData backupData;
            foreach (LogicalTable logTable in databaseIn.LTables.Values)
            {
                backupLogTable = new BackupLogTable();
                // Tables without table info are skipped entirely, including their records.
                if (logTable.tableInfo != null)
                {
                    mM.BackupMeta(logTable.tableInfo, out backupLogTable.metaType, out backupLogTable.metaFields);
                    dbOut.Store(backupLogTable);
                    foreach (long index in logTable.pTable.GetAll())
                    {
                        backupData = new BackUpData();
                        // Each record is tagged with its table's mask. The restore uses this mask
                        // to route the record back to its table.
                        backupData.parent = logTable.tableInfo.Mask;
                        logTable.pTable.Get(index, out backupData.fixedRecord, out backupData.varRecord);

                        dbOut.Store(backupData);
                    }
                }
            }
            // The $LDT table has no table info, but holds the arrays and values the objects
            // refer to, so its records are tagged with its own mask.
            foreach (long index in databaseIn.ldt.pTable.GetAll())
            {
                backupData = new BackUpData();
                backupData.parent = databaseIn.ldt.UidMask;
                databaseIn.ldt.pTable.Get(index, out backupData.fixedRecord, out backupData.varRecord);
                dbOut.Store(backupData);
            }
        }

        /// <summary>
        /// Восстанавливает базу из бэкапа
        /// </summary>
        /// <param name="dbIn">Клиент, содержащий в памяти информацию о бэкапе</param>
        /// <param name="databaseOut">База данных, куда следует произвести восстановление из бэкапа</param>
        /// <param name="client">Интерфейс базы данных</param>
        internal static void RestoreDb(DB dbIn, Database databaseOut, IClientInterface client)
        {
            TypeMapping typeMapping = (TypeMapping)dbIn.ExecuteScalar("select TypeMapping");
            MetaMapping metaMapping = (MetaMapping)dbIn.ExecuteScalar("select MetaMapping");

            //Проецируем каждую метатаблицу в ртаблицу, только флаги у обоих 0
            MetaMapping newMetaMapping = new MetaMapping();

            // Restored metadata is keyed by mask, so that references between schemas can be
            // resolved once all of them are loaded.
            Dictionary<long, TypeMetatable> restoredMetaTables = new Dictionary<long, TypeMetatable>();
            Dictionary<TypeMetatable, long[]> metaReferences = new Dictionary<TypeMetatable, long[]>();

            System.Collections.IEnumerable cursor = dbIn.ExecuteQuery("select BackupLogTable");

            new DB(client, DbPool.currentDbPoolId, databaseOut.DbCode);
            foreach (BackupLogTable tRec in cursor)
            {
                long[] references;
                TypeMetatable meta = newMetaMapping.RecoveryMeta(typeMapping, metaMapping, tRec.metaType, tRec.metaFields, out references);

                restoredMetaTables[meta.Mask] = meta;
                metaReferences[meta] = references;
            }

            //Заполняем вложенные схемы (массив ссылок у MetaMapping)
            TypeMetatable Metaobject = null;

            foreach (TypeMetatable meta in restoredMetaTables.Values)
            {
                List<TypeMetatable> childMetas = new List<TypeMetatable>();
                // References to masks that were not in the backup are dropped silently.
                foreach (long xRef in metaReferences[meta])
                {
                    if (restoredMetaTables.ContainsKey(xRef))
                    {
                        childMetas.Add(restoredMetaTables[xRef]);
                    }
                }
                meta.Children = childMetas.ToArray();
                // The schema named Object is the root from which tables are created. If no such
                // schema was restored, Metaobject stays null and no table is created.
                if (meta.ShortName.Equals("Object"))
                {
                    Metaobject = meta;
                }
            }

            //Добавляем новые логические таблицы
            if (Metaobject != null)
                InsertLTable(databaseOut, client, Metaobject, new List<TypeMetatable>());
            //загружаем новые метатаблицы -- Она уже создана - нужно обновить.
            //Таблицы в database будут добавлены при Query -> typeOf -> exp ("select ")
            databaseOut.LoadMeta(client);

            foreach (TypeMetatable meta in restoredMetaTables.Values)
            {
                LogicalTable table = databaseOut[meta.TypeName];
                foreach (BackUpData backupData in dbIn.ExecuteQuery(string.Concat("select BackUpData where parent = ", meta.Mask)))
                {
                    table.Insert(backupData.fixedRecord, backupData.varRecord);
                }
            }
            Parameters ldtParameters = dbIn.CreateParameters();
            ldtParameters["parent"] = databaseOut.ldt.UidMask;
            foreach (BackUpData backupData in dbIn.ExecuteQuery("select BackUpData where parent = @parent", ldtParameters))
            {
                databaseOut.ldt.Insert(backupData.fixedRecord, backupData.varRecord);
            }


        }

        /// <summary>
        /// Creates tables depth-first from meta. The inserted list keeps a schema reachable through
        /// several parents from being created twice.
        /// </summary>
        private static void InsertLTable(Database databaseOut, IClientInterface client, TypeMetatable meta, List<TypeMetatable> inserted)
        {
            if (!inserted.Contains(meta))
            {
                inserted.Add(meta);
                databaseOut.CreateLogicalTable(meta, client);
            }

            foreach (TypeMetatable child in meta.Children)
            {
                InsertLTable(databaseOut, client, child, inserted);
            }
        }
    }
}
