/*
 * Enumerates seven security entity kinds, cluster group through user, and five permission kinds.
 */
using Zentarix.LogicalTable; 



namespace Zentarix.LogicalTable.Client.Security
{   
    internal enum SecurityEntity
    {
        ClusterGroup,
        Cluster,
        Server,
        Database,
        Class,
        SecurityGroup,
        User
    }

    internal enum Permissions
    {
        Access, Read, Create, Modify, List
    }
}
