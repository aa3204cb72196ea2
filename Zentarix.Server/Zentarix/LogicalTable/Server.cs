/*
 * Publishes the server's ClientInterface as a remoting singleton on a TCP channel built from
 * ServerConfig settings, and can remove it again. The constructor copies the allowed user, group
 * and role lists from the configuration into static fields of WindowsUserValidator. That validator
 * is the channel's authorization module everywhere except on Mono. Publish registers the channel
 * and the service once; Unpublish unregisters the channel, and the finalizer calls Unpublish as
 * well.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Collections;
using System.Runtime.Serialization.Formatters;
using System.Net.Sockets;
using System.Security.Principal;
using Zentarix.Common;
using Zentarix.LogicalTable;
using Zentarix.LogicalTable.Security;

namespace Zentarix.LogicalTable
{
    /// <summary>
    /// The server remoting infrastructure. Zentarix clients connect to this class
    /// </summary>
    internal class Server 
    {
        IChannel channel;
        bool alreadyPublished;
        public void Publish()
        {
            // Repeated calls return at once, so the channel and service are registered only once.
            if (alreadyPublished)
                return;
            IDictionary props = new Dictionary<string, string>();

            // Without an IP address the channel listens on all addresses; bindTo restricts it to
            // the configured one.
            if( !string.IsNullOrEmpty(ConfigManager<ServerConfig>.Config.ServerSettings.IpAddress) )
                props.Add("bindTo", ConfigManager<ServerConfig>.Config.ServerSettings.IpAddress);
            props.Add("port", ConfigManager<ServerConfig>.Config.ServerSettings.ServerPort.ToString());

            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            serverProvider.TypeFilterLevel = TypeFilterLevel.Low;

            props.Add("authorizationModule", typeof(WindowsUserValidator).AssemblyQualifiedName);
            BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();
            // Mono has neither the authorizing constructor nor a secure TCP channel: there the channel is plain.
            bool mono = Type.GetType("Mono.Runtime") != null;
            channel = mono ? new TcpServerChannel(props, serverProvider) : AuthorizingChannel(props, serverProvider);
            bool secure = ConfigManager<ServerConfig>.Config.ServerSettings.Secure && !mono;
            ChannelServices.RegisterChannel(channel,secure);
            
            RemotingConfiguration.RegisterWellKnownServiceType(
                typeof(ClientInterface),
                "Fusion.Zentarix",
                WellKnownObjectMode.Singleton);
            // With custom errors off, remote callers receive full exception details rather than a
            // generic message.
            RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;
            alreadyPublished = true;
        }

        /// <summary>
        /// Kept out of Publish, so that Mono, which lacks this constructor, never compiles the call.
        /// </summary>
        IChannel AuthorizingChannel(IDictionary props, IServerChannelSinkProvider serverProvider)
        {
            return new TcpServerChannel(props, serverProvider, new WindowsUserValidator());
        }

        public void Unpublish()
        {
            // The flag is cleared in finally, so even after a failed unregister, which is only
            // logged, Publish can run again.
            if (alreadyPublished)
                try
                {
                    ChannelServices.UnregisterChannel(channel);
                }
                catch (Exception e)
                {
                    Logger.WriteLine(LoggerMode.Error, "Server.Unpublish: " + e.ToString());
                }
                finally
                {
                    alreadyPublished = false;
                }
        }

        public Server()
        {
            // These are static fields, so the lists from the most recently constructed Server
            // apply to every WindowsUserValidator.
            WindowsUserValidator.allowedUsers = ConfigManager<ServerConfig>.Config.ServerSettings.AllowedUserList;
            WindowsUserValidator.allowedGroups = ConfigManager<ServerConfig>.Config.ServerSettings.AllowedGroupList;
            WindowsUserValidator.allowedRoles = ConfigManager<ServerConfig>.Config.ServerSettings.AllowedRoleList;
            alreadyPublished = false;
        }

        ~Server()
        {
            // The finalizer runs on the finalizer thread, where Unpublish catches and logs any
            // failure to unregister.
            Unpublish();
        }

        public bool IsConnectingEndPointAuthorized(EndPoint endPoint)
        {
            return true;
        }
    }
}
