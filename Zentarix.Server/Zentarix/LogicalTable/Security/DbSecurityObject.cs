using Zentarix.Client;
namespace Zentarix.LogicalTable.Security
{
#if PORTABLE
    public
#else
    internal
#endif
        class DbSecurityObject
    {
        public string UniqueId { get; set; }
        public string Name { get; set; }
    }
}
