/*
 * Holds a named group whose name can be set only by code inside this assembly.
 */
namespace Zentarix.Client
{
    internal class Group
    {
        public string Name { get; internal set; }

        public void AddUser(User user)
        {
        }
        
        public void RemoveUser(User user)
        {
        }

        public void SetPermission()
        {
        }
    }
}
