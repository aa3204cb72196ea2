using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters;

namespace Zentarix.LogicalTable.Client
{
    internal class Server : IDisposable
    {
        /// <summary>
        /// Gets or sets the name of the server.
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        /// Gets or sets the server port.
        /// </summary>
        /// <value>The server port.</value>
        public int ServerPort { get; set; }

        private const int DefaultPort = 43962;

        public IClientInterface EntryPoint { get; internal set; }

        public bool IsLocal { get; private set; }
        
        /// <summary>
        /// Always connects to a remote server; a local one is loaded in-process either way.
        /// </summary>
        public Server(string serverName, int portNo, string userName, string password, int timeout, string serverAssemblyPath)
            : this(serverName, portNo, true, userName, password, timeout, serverAssemblyPath)
        {
        }

        private bool isConnected;

        public Server(string serverName, int portNo, bool connect, string userName, string password, int timeout, string serverAssemblyPath)
        {
            this.ServerName = serverName;
            // A port of 0 selects the default, so new Server("host", 0, ...) uses port 43962.
            this.ServerPort = (portNo == 0) ? DefaultPort : portNo;
            this.IsLocal = serverName.Equals("(local)", StringComparison.InvariantCultureIgnoreCase);

            // For a local server the connect flag, user name, password and timeout go unused, and
            // no channel is registered.
            if(this.IsLocal)
            {
                Load(serverAssemblyPath);
                return;
            }

            if (connect)
            {
                Open(userName, password, timeout);
            }
        }

        private void Load(string serverAssemblyPath)
        {
            string AssemblyLocation;
            // The given folder is used only if it exists. Otherwise the ServerPath registry value
            // is tried, and if that is absent, the folder of the running client assembly.
            if (String.IsNullOrEmpty(serverAssemblyPath) || !Directory.Exists(serverAssemblyPath))
            {
                object o_AssemblyLocation = Registry.GetValue(
                    "HKEY_LOCAL_MACHINE\\Software\\Zentarix 2.0", "ServerPath", null);
                if (o_AssemblyLocation == null)
                    AssemblyLocation = Path.
                        GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                else
                    AssemblyLocation = o_AssemblyLocation.ToString();
            }
            else
            {
                AssemblyLocation = serverAssemblyPath;
            }
            string PathServerName = Path.Combine(AssemblyLocation, "Zentarix.Server.dll");
            string PathServerNameExe = Path.Combine(AssemblyLocation, "Zentarix.Server.exe");
            // The .dll is preferred. If it is absent, the .exe in the same folder is loaded, and
            // LoadFile throws if neither file exists.
            Assembly a = Assembly.LoadFile((File.Exists(PathServerName)) ? PathServerName : PathServerNameExe);
            Type t = a.GetType("Zentarix.LogicalTable.ClientInterface");
            // The server type needs a public parameterless constructor, because the call passes no
            // arguments.
            this.EntryPoint = (IClientInterface)t.GetConstructor(new Type[] { }).Invoke(new object[] { });
        }

        /// <summary>
        /// Opens using the specified user name.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        /// <param name="timeout">Timeout in second - 0 disable the timeout.</param>
        private void Open(string userName, string password, int timeout)
        {
            // A channel named "tcp" can be registered only once per application domain. A later
            // Server therefore reuses the existing channel with its settings and leaves its own
            // channel field null.
            if (ChannelServices.GetChannel("tcp") == null)
            {
                bool useSecurity = true;
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                // The upper bound keeps the millisecond value within int. For example, 2147482
                // seconds gives 2147482000, while 2147484 would give 2147484000 and overflow.
                if (timeout > 0 && timeout < 2147483)
                {
                    dictionary["timeout"] = (timeout * 1000).ToString();
                }
                // A user name of a single space means no credentials are put into the channel
                // properties.
                if (useSecurity && userName != " ")
                {
                    dictionary["username"] = userName;
                    dictionary["password"] = password;
                }

                BinaryClientFormatterSinkProvider clientFormatter = new BinaryClientFormatterSinkProvider();
                BinaryServerFormatterSinkProvider serverFormatter = new BinaryServerFormatterSinkProvider();
                // TypeFilterLevel.Low limits which types the binary formatter deserializes from
                // messages arriving on the channel's server side.
                serverFormatter.TypeFilterLevel = TypeFilterLevel.Low;

                channel = new TcpChannel(dictionary, clientFormatter, serverFormatter);
                // Mono has no secure TCP channel and refuses to register one asked to be secure.
                ChannelServices.RegisterChannel(channel, useSecurity && Type.GetType("Mono.Runtime") == null);
            }

            // GetObject only builds a proxy and sends nothing. An unreachable server shows up at
            // the first call on EntryPoint, not here.
            this.EntryPoint = (IClientInterface)Activator.GetObject(typeof(IClientInterface), 
                String.Format("tcp://{0}:{1}/Fusion.Zentarix", this.ServerName, this.ServerPort));
        }
        /// <summary>
        /// Closes this connection.
        /// </summary>
        public void Close()
        {
            this.EntryPoint = null;
            // channel is null when this instance found a tcp channel already registered, so Close
            // leaves that shared channel in place.
            if (channel != null)
            {
                ChannelServices.UnregisterChannel(channel);
            }
        }
        /// <summary>
        ///     The channel used to comunicate with the server.
        /// </summary>
        private IChannel channel;

        public void Dispose()
        {
            // Close runs only when isConnected is true.
            if (isConnected) Close();
        }
    }
}
