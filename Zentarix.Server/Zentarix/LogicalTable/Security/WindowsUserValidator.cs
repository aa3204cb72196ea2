using System;
using System.Runtime.Remoting.Channels;
using System.Security.Principal;
using System.Net;

namespace Zentarix.LogicalTable.Security
{
    // Implements the IAuthorizeRemotingConnection interface to provide
    // a Windows AD user validation and authorization mechanism.
    //
    // This authorization logic implementation allows you to define a
    // list of valid user names, and also allows you to define a list
    // of arbitrary named user groups.  
    //
    class WindowsUserValidator : IAuthorizeRemotingConnection
    {
        //
        // Define static area to provide properties to
        // define the list of allowed Windows users and groups and
        // to centralize the user validation logic.
        //

        // Uses the System.Security.Principal.WindowsPrincipal
        // IsInRole method.  Use either user names or group names.
        internal static string[] allowedUsers;
        internal static string[] allowedGroups;

        // Uses the System.Security.Principal.WindowsPrincipal
        // IsInRole method, which takes a well-known security
        // identifier (SID).
        internal static WindowsBuiltInRole[] allowedRoles;

        //
        // Implement the IAuthorizeRemotingConnection interface
        // member functions.
        //

        // Handle the endpoint authorization phase only to
        // re-create the behavior of versions of the .NET Framework
        // before the introduction of the
        // IAuthorizeRemotingConnection interface.
        bool IAuthorizeRemotingConnection.IsConnectingEndPointAuthorized(EndPoint endPoint)
        {
            // Note that by this point the endpoint has been
            // allowed to connect, so this implementation simply
            // reassures the rest of the .NET Framework that,
            // yes, of course, the endpoint is unconditionally
            // authorized.
            return true;
        }

        // Handle the authentication phase by extracting the user
        // authentication data and validating it.
        bool IAuthorizeRemotingConnection.IsConnectingIdentityAuthorized(IIdentity identity)
        {
            return AuthorizeIdentity(identity);
        }

        // Use WindowsPrincipal & WindowsIdentity to handle the
        // identity validation task.  Compare the lists of users, 
        // groups, and roles against the user's name and role membership.
        private bool AuthorizeIdentity(IIdentity identity)
        {
            // The user-name test runs first and matches any IIdentity; the role and group tests
            // need a WindowsIdentity.
            int length, index;
            string userName;

            // Compare valid user list using IIdentity.
            if (allowedUsers != null)
            {
                if ((length = allowedUsers.Length) > 0)
                {
                    for (index = 0; index < length; index++)
                    {
                        // The name is lowercased, so allowedUsers entries have to be lowercase to
                        // match.
                        userName = identity.Name.ToLowerInvariant();
                        if (userName.Equals(allowedUsers[index]))
                        {
                            // Found a matching name.
                            return true;
                        }
                    }
                }
            }

            // Check for Windows user.
            //
            WindowsIdentity windowsId = identity as WindowsIdentity;

            // Identities that are not Windows identities can pass only through the user-name list.
            if (windowsId != null)
            {
                // Re-use WindowsIdentity to create WindowsPrincipal
                WindowsPrincipal wp = new WindowsPrincipal(windowsId);

                // Check role or built-in group memberships
                if (allowedRoles != null)
                {
                    if ((length = allowedRoles.Length) > 0)
                    {
                        for (index = 0; index < length; index++)
                        {
                            if (wp.IsInRole(allowedRoles[index]))
                            {
                                // Found matching role.
                                return true;
                            }
                        }
                    }
                }

                // Proceed to individual group compare, if any.
                if (allowedGroups != null)
                {
                    if ((length = allowedGroups.Length) > 0)
                    {
                        for (index = 0; index < length; index++)
                        {
                            // The string overload of IsInRole matches group names, including
                            // domain-qualified ones.
                            if (wp.IsInRole(allowedGroups[index]))
                            {
                                // Found matching group.
                                return true;
                            }
                        }
                    }
                }
            }

            // No name, role, or group match found.
            return false;
        }
    }
}
