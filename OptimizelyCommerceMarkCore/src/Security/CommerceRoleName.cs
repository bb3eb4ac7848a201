/*
 * Produces the spellings under which role claims are issued for a role name, and the comparer used
 * to match them.
 */
using System;
using System.Collections.Generic;

namespace Optimizely.Commerce.Mark.Core.Security
{
    internal static class CommerceRoleName
    {
        /// <summary>
        /// Role names are compared ordinally and case-insensitively.
        /// </summary>
        public static StringComparer Comparer => StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Only space characters are removed, so tabs and other whitespace stay; null or empty
        /// input becomes an empty string.
        /// </summary>
        public static string Normalize(string? role) => string.IsNullOrEmpty(role) ? string.Empty : role.Replace(" ", string.Empty);

        /// <summary>
        /// The role's forms: the name as given plus its space-stripped form,
        /// or nothing for a blank name.
        /// </summary>
        public static IEnumerable<string> Forms(string? role)
        {
            if (string.IsNullOrWhiteSpace(role))
            {
                yield break;
            }

            yield return role;

            var normalized = Normalize(role);
            // Example: Catalog Manager yields Catalog Manager and CatalogManager, while Admin
            // yields only Admin because stripping spaces changes nothing.
            if (!Comparer.Equals(normalized, role))
            {
                yield return normalized;
            }
        }
    }
}
