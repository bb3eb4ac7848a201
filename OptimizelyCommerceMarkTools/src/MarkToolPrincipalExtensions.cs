/*
 * Reads the user identifier and the role claims from a claims principal, and decides whether the
 * principal holds any role in a given list. Role names on both sides go through the same
 * CommerceRoleName normalization and comparer, so matching follows those rules rather than exact
 * text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Optimizely.Commerce.Mark.Core.Security;

namespace Optimizely.Commerce.Mark.Tools
{
    /// <summary>
    /// Helper methods for working with ClaimsPrincipal in tool contexts.
    /// </summary>
    internal static class MarkToolPrincipalExtensions
    {
        /// <summary>
        /// Gets the user identifier from the principal.
        /// </summary>
        public static string? GetUser(this ClaimsPrincipal? principal)
        {
            if (principal == null)
            {
                return null;
            }

            // Takes the first NameIdentifier claim and returns null when the principal has none.
            return principal.Claims
                .FirstOrDefault(c => c.Type == ClaimTypes.NameIdentifier)?.Value;
        }

        /// <summary>
        /// Normalizes a role name for comparison.
        /// </summary>
        public static string? NormalizeRole(string? role)
        {
            return CommerceRoleName.Normalize(role);
        }

        /// <summary>
        /// Checks if the principal has any of the specified roles.
        /// </summary>
        public static bool CanManage(this ClaimsPrincipal? principal, IEnumerable<string>? roles)
        {
            if (principal == null)
            {
                return false;
            }

            if (roles is null)
            {
                return false;
            }

            // Built once per call, so each requested role is a set lookup instead of a scan of the
            // claims.
            var userRoles = principal.Claims
                .Where(c => c.Type == ClaimTypes.Role)
                .Select(c => NormalizeRole(c.Value))
                .ToHashSet(CommerceRoleName.Comparer);

            // Null entries in the requested list are skipped, and an empty list gives false.
            return roles.Any(role => role != null && userRoles.Contains(NormalizeRole(role)!));
        }
    }
}
