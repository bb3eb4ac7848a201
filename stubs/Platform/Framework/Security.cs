/*
 * Stand-in for the platform's content security (EPiServer.Security, EPiServer.Core): access
 * levels, securable content and access lists that grant levels to roles (or user names). An item
 * without its own list inherits its parent's.
 */
using System.Security.Claims;
using System.Security.Principal;

namespace EPiServer.Security
{
    [Flags]
    public enum AccessLevel
    {
        NoAccess = 0,
        Read = 1,
        Create = 2,
        Edit = 4,
        Delete = 8,
        Publish = 16,
        Administer = 32,
        FullAccess = Read | Create | Edit | Delete | Publish | Administer,
    }

    public interface ISecurable
    {
        ISecurityDescriptor GetSecurityDescriptor();
    }

    public interface ISecurityDescriptor
    {
        bool HasAccess(IPrincipal principal, AccessLevel access);
    }

    /// <summary>Levels granted to roles or user names; "Everyone" matches any caller.</summary>
    public class AccessControlList : ISecurityDescriptor
    {
        public const string Everyone = "Everyone";

        private readonly Dictionary<string, AccessLevel> _entries = new(StringComparer.OrdinalIgnoreCase);

        public AccessControlList()
        {
        }

        public AccessControlList(IEnumerable<KeyValuePair<string, AccessLevel>> entries)
        {
            foreach (var (name, level) in entries)
            {
                _entries[name] = level;
            }
        }

        public IReadOnlyDictionary<string, AccessLevel> Entries => _entries;

        public AccessLevel GetAccessLevel(IPrincipal principal)
        {
            var granted = AccessLevel.NoAccess;
            foreach (var (name, level) in _entries)
            {
                if (Matches(principal, name))
                {
                    granted |= level;
                }
            }

            return granted;
        }

        public bool HasAccess(IPrincipal principal, AccessLevel access) => (GetAccessLevel(principal) & access) == access;

        /// <summary>
        /// One name matches a role, a role claim or the signed-in user's name alike, whereas the
        /// platform's entries are typed as role, user or visitor group and match only as that type.
        /// </summary>
        private static bool Matches(IPrincipal principal, string name) =>
            name.Equals(Everyone, StringComparison.OrdinalIgnoreCase)
            || principal.IsInRole(name)
            || (principal is ClaimsPrincipal claims && claims.Claims.Any(c =>
                (c.Type == ClaimTypes.Role || c.Type == "role") && string.Equals(c.Value, name, StringComparison.OrdinalIgnoreCase)))
            || (principal.Identity?.IsAuthenticated == true && string.Equals(principal.Identity.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}

namespace EPiServer.Core
{
    public class AccessDeniedException : Exception
    {
        public AccessDeniedException(string message) : base(message)
        {
        }
    }
}
