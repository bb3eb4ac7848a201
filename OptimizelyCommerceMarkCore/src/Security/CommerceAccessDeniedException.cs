/*
 * Signals that a tool action was denied, carrying either the tool area or the missing access level
 * so a caller can tell the two cases apart. Each static helper builds the user-facing message and
 * sets exactly one of the two properties.
 */
using System;

namespace Optimizely.Commerce.Mark.Core.Security
{
    /// <summary>
    /// Thrown by a tool when the acting user lacks the required access. <see cref="Area"/>
    /// names the tool area and <see cref="RequiredAccess"/> the missing access level.
    /// </summary>
    public sealed class CommerceAccessDeniedException : Exception
    {
        public CommerceAccessDeniedException(string message, string? area = null, string? requiredAccess = null)
            : base(message)
        {
            Area = area;
            RequiredAccess = requiredAccess;
        }

        public string? Area { get; }

        public string? RequiredAccess { get; }

        /// <summary>
        /// Example: ForItem("Edit") gives the message You do not have Edit access to this item.,
        /// with RequiredAccess set to Edit and Area null.
        /// </summary>
        public static CommerceAccessDeniedException ForItem(string requiredAccess)
            => new($"You do not have {requiredAccess} access to this item.", requiredAccess: requiredAccess);

        public static CommerceAccessDeniedException ForCatalog(string requiredAccess)
            => new($"You do not have {requiredAccess} access to this catalog.", requiredAccess: requiredAccess);

        public static CommerceAccessDeniedException ForArea(string area)
            => new($"You do not have permission to use the {area} tools.", area: area);
    }
}
