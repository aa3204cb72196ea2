using System;
using System.IO;
using System.Xml.Serialization;

namespace Zentarix.Common
{
    /// <summary>
    /// Holds the settings of type T, read from the XML file named after T ("ServerConfig.xml" for
    /// ServerConfig) in the folder of the assembly that defines T, i.e. beside the server exe.
    /// </summary>
    internal static class ConfigManager<T> where T : class
    {
        private static readonly object sync = new object();
        private static volatile T config;

        /// <summary>
        /// The settings. The first use reads the file when ReadConfig has not run (static
        /// initialisers, and the server that the client loads into its own process).
        /// </summary>
        public static T Config
        {
            get
            {
                if (config == null)
                {
                    lock (sync)
                    {
                        if (config == null)
                            config = Load();
                    }
                }
                return config;
            }
        }

        /// <summary>
        /// Reads the settings file again
        /// </summary>
        public static void ReadConfig()
        {
            T read = Load();
            lock (sync)
                config = read;
        }

        private static T Load()
        {
            // CodeBase, not Location: a shadow-copied assembly (test runners, web hosts) is
            // located in the shadow folder, but its settings stay beside the original.
            string folder = Path.GetDirectoryName(new Uri(typeof(T).Assembly.CodeBase).LocalPath);
            string path = Path.Combine(folder, typeof(T).Name + ".xml");
            using (FileStream stream = File.OpenRead(path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }
    }
}
