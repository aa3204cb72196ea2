/*
 * Runs the real server exe under mono in a temporary folder and talks to it over TCP. FreePort
 * finds an unused port, and StartServer copies the server's files into a fresh folder and rewrites
 * its ServerConfig.xml to that port and the loopback address. Each test waits for the server's
 * output, acts as one or two clients, and in a finally block kills the process if it is still
 * running and deletes the folder. The last test needs no server and checks the error for a port
 * nobody listens on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;
using Zentarix.Client;

namespace Zentarix.Tests
{
    public class ServerProcessTests
    {
        static int FreePort()
        {
            // Port 0 lets the operating system pick a free port, which is read back before the
            // listener stops.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The server reads ServerConfig.xml beside its exe, so it runs from a copy with settings of its own.
        /// </summary>
        static Process StartServer(int port, out string folder)
        {
            // The folder that holds the client assembly, where the server's files are copied to as
            // well.
            string bin = Path.GetDirectoryName(new Uri(typeof(DB).Assembly.CodeBase).LocalPath);
            // The "N" format gives 32 hex digits with no hyphens, so each run gets its own folder
            // name.
            folder = Path.Combine(Path.GetTempPath(), "zx" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Copies the exe with its own config files (the Zentarix.Server.exe* pattern) and any
            // native .so libraries.
            foreach (string file in Directory.GetFiles(bin, "Zentarix.Server.exe*").Concat(Directory.GetFiles(bin, "*.so")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            File.Copy(Path.Combine(bin, "Zentarix.Client.dll"), Path.Combine(folder, "Zentarix.Client.dll"));
            // The Replace calls only change something if the config text holds these exact
            // elements; otherwise the copy keeps the original settings.
            File.WriteAllText(Path.Combine(folder, "ServerConfig.xml"), File.ReadAllText(Path.Combine(bin, "ServerConfig.xml"))
                .Replace("<ServerPort>43962</ServerPort>", "<ServerPort>" + port + "</ServerPort>")
                .Replace("<IpAddress></IpAddress>", "<IpAddress>127.0.0.1</IpAddress>"));
            // Standard input and output are redirected so the test can read the server's lines and
            // stop it with an empty line.
            return Process.Start(new ProcessStartInfo("mono", "Zentarix.Server.exe")
            {
                WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
        }

        [Fact]
        public async Task ServerProcessServesTwoClientsOverTcpAndStopsOnEnter()
        {
            int port = FreePort();
            var server = StartServer(port, out string folder);
            try
            {
                // The read is raced against a 30-second delay, and Assert.Same fails if the delay
                // finishes first.
                var line = server.StandardOutput.ReadLineAsync();
                Assert.Same(line, await Task.WhenAny(line, Task.Delay(30000)));
                Assert.Equal("Server is running...", await line);

                var db = new DB("server=127.0.0.1:" + port);
                // The database is created, opened and given the City type before anything is
                // stored.
                db.CreateDatabase("remote");
                db.OpenDatabase("remote");
                db.RegisterType(typeof(City));
                db.Store(new City { Name = "Oslo" });
                // A server exception comes back with its message.
                Assert.Contains("remote.eq", Assert.Throws<ZentarixException>(() => db.CreateDatabase("remote")).Message);

                // A second client opens the database named in its connection string and must see
                // the City stored by the first.
                var other = new DB("server=127.0.0.1:" + port + ";database=remote");
                Assert.Equal("Oslo", other.ExecuteQuery("select City").Cast<City>().Single().Name);

                // An empty line on standard input makes the server stop.
                server.StandardInput.WriteLine();
                Assert.True(server.WaitForExit(30000));
                Assert.Contains("Server stopped", server.StandardOutput.ReadToEnd());
            }
            finally
            {
                // The kill is needed so the folder's files are no longer in use when it is
                // deleted.
                if (!server.HasExited)
                    server.Kill();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ServerProcessOnAPortInUseSaysWhyItStopped()
        {
            // The listener keeps the port bound, so the server cannot take it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var server = StartServer(((IPEndPoint)listener.LocalEndpoint).Port, out string folder);
            try
            {
                Assert.True(server.WaitForExit(30000));
                // Empty lines are dropped, so Last is the final line of text the server wrote.
                string[] lines = server.StandardOutput.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal("Server stopped", lines.Last());
                // The server writes the SocketException message for an address in use as one whole
                // line.
                Assert.Contains(new SocketException((int)SocketError.AddressAlreadyInUse).Message, lines);
            }
            finally
            {
                // The listener stops only after the server has exited, so the port stays taken for
                // the whole run.
                listener.Stop();
                if (!server.HasExited)
                    server.Kill();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void WrongPortCannotBeEstablished()
        {
            int port = FreePort();
            // Nothing listens on the free port, so the constructor itself throws.
            var e = Assert.Throws<ZentarixException>(() => new DB("server=127.0.0.1:" + port));
            // The empty third argument leaves only the fixed prefix with the host and port, so the
            // text after it is not checked.
            Assert.StartsWith(string.Format(Zentarix.Common.Text.TheConnectionToTheServer0OnThePort1CannotBeEstablished2, "127.0.0.1", port, ""), e.Message);
        }
    }
}
