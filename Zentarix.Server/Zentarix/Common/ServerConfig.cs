using System;
using System.IO;
using System.Security.Principal;

namespace Zentarix.Common
{
    /// <summary>
    /// Server settings, read by ConfigManager&lt;ServerConfig&gt; from ServerConfig.xml beside
    /// the server exe
    /// </summary>
    public class ServerConfig
    {
        public ServerSettingsSection ServerSettings { get; set; }

        public CacheConfigSection CacheConfig { get; set; }

        public RuntimeSettingsSection RuntimeSettings { get; set; }

        public class ServerSettingsSection
        {
            private string databasePath;

            /// <summary>
            /// TCP port the server listens on
            /// </summary>
            public int ServerPort { get; set; }

            /// <summary>
            /// Address to bind to; empty binds to all addresses
            /// </summary>
            public string IpAddress { get; set; }

            /// <summary>
            /// Folder of the database files. A relative path is taken from the folder of the
            /// server exe; the folder is created when missing.
            /// </summary>
            public string DatabasePath
            {
                get { return databasePath; }
                set
                {
                    databasePath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(
                        new Uri(typeof(ServerConfig).Assembly.CodeBase).LocalPath), value));
                    Directory.CreateDirectory(databasePath);
                }
            }

            /// <summary>
            /// Secure (authenticated) channel; then only the allowed users, groups and roles
            /// below may connect
            /// </summary>
            public bool Secure { get; set; }

            /// <summary>
            /// User names (DOMAIN\user, lower case) allowed to connect
            /// </summary>
            public string[] AllowedUserList { get; set; }

            /// <summary>
            /// Windows groups allowed to connect
            /// </summary>
            public string[] AllowedGroupList { get; set; }

            /// <summary>
            /// Windows built-in roles allowed to connect
            /// </summary>
            public WindowsBuiltInRole[] AllowedRoleList { get; set; }

            /// <summary>
            /// Whether a database may be created in memory
            /// </summary>
            public bool InMemoryAllowed { get; set; }
        }

        public class CacheConfigSection
        {
            /// <summary>
            /// Pages the background cache cleaner flushes per cache and pass
            /// </summary>
            public int CleanerBatchSize { get; set; }

            /// <summary>
            /// Pause of the cache cleaner between passes, in milliseconds
            /// </summary>
            public int CleanerPeriod { get; set; }

            /// <summary>
            /// Memory of the index caches, in kilobytes
            /// </summary>
            public int IndexCacheSize { get; set; }

            /// <summary>
            /// Nodes the index cleaner frees per tree and pass
            /// </summary>
            public int IndexCleanerBatchSize { get; set; }

            /// <summary>
            /// Pause of the index cleaner between passes, in milliseconds
            /// </summary>
            public int IndexCleanerPeriod { get; set; }

            /// <summary>
            /// Buffer for sequential page writes, in kilobytes, shared by all caches
            /// </summary>
            public int CommitSequenceMaxLength { get; set; }

            /// <summary>
            /// Swing of page accesses up and down that tells random from sequential reading
            /// </summary>
            public long ShallowReadThreshold { get; set; }

            /// <summary>
            /// Pages read ahead while reading sequentially
            /// </summary>
            public int ReadAhead { get; set; }

            /// <summary>
            /// Pages read ahead while reading at random
            /// </summary>
            public int ShallowReadAhead { get; set; }

            /// <summary>
            /// Scattered page writes after which all dirty pages are flushed
            /// </summary>
            public int SaturationThreshold { get; set; }

            /// <summary>
            /// Memory of the page caches: up to 100 a percent of the physical memory, above 100
            /// an amount in kilobytes
            /// </summary>
            public double MemoryFootPrint { get; set; }
        }

        public class RuntimeSettingsSection
        {
            /// <summary>
            /// Value of IndexedTableSearch.SmartRuntime
            /// </summary>
            public bool Smart { get; set; }
        }
    }
}
