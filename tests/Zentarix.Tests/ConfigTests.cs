/*
 * Checks that server settings and server messages come from where they ship: the ServerConfig.xml
 * file beside the server assembly, and the two resource classes Zentarix.Common.Text and
 * Zentarix.LogicalTable.Text.
 */
using System;
using System.IO;
using Xunit;
using Zentarix.Common;

namespace Zentarix.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void ServerSettingsComeFromTheFileBesideTheServer()
        {
            // CodeBase gives the assembly's location as a URI, and LocalPath turns it into a file
            // path whose folder holds the configuration.
            string folder = Path.GetDirectoryName(new Uri(typeof(ServerConfig).Assembly.CodeBase).LocalPath);
            ServerConfig.ServerSettingsSection shipped = ConfigManager<ServerConfig>.Config.ServerSettings;
            Assert.Equal(43962, shipped.ServerPort);
            Assert.True(Directory.Exists(Path.Combine(folder, "Data")));
            Assert.Equal(Path.Combine(folder, "Data"), shipped.DatabasePath);

            string file = Path.Combine(folder, "ServerConfig.xml");
            string text = File.ReadAllText(file);
            try
            {
                // The edit depends on the shipped file holding an empty IpAddress element.
                // ReadConfig must run before Config shows the change.
                File.WriteAllText(file, text.Replace("<IpAddress></IpAddress>", "<IpAddress>127.0.0.1</IpAddress>"));
                ConfigManager<ServerConfig>.ReadConfig();
                Assert.Equal("127.0.0.1", ConfigManager<ServerConfig>.Config.ServerSettings.IpAddress);
            }
            finally
            {
                // The file and the cached settings are restored even if an assertion fails, so
                // later tests see the shipped values.
                File.WriteAllText(file, text);
                ConfigManager<ServerConfig>.ReadConfig();
            }
        }

        [Fact]
        public void ServerMessagesComeFromBothResourceClasses()
        {
            // Zentarix.Common.Text
            var conversion = Assert.Throws<QueryException>(() => Converter.ToInt(new RpnStringValue("abc")));
            Assert.Equal(string.Format(Zentarix.Common.Text.CannotConvert0ToInt, "abc"), conversion.Message);
            Assert.Contains("abc", conversion.Message);
            // Zentarix.LogicalTable.Text
            var index = Assert.Throws<Zentarix.Client.ZentarixException>(() => Zentarix.BPlusTree.TreeFactory<long>.OpenTree((Stream)null, (Stream)null));
            // The Stream casts select the two-stream OpenTree overload, which rejects a null index
            // stream with a message from the second resource class.
            Assert.Equal(Zentarix.LogicalTable.Text.IndexStreamIsNULL, index.Message);
            Assert.False(string.IsNullOrEmpty(index.Message));
        }
    }
}
