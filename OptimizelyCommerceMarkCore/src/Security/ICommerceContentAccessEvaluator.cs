/*
 * Contract for access checks on commerce content: reading the rights held, testing or enforcing a
 * level, and filtering lists down to readable items.
 */
using System.Collections.Generic;
using EPiServer.Core;
using EPiServer.Security;
using Optimizely.Commerce.Mark.Core.Model.Security;

namespace Optimizely.Commerce.Mark.Core.Security;

/// <summary>
/// Evaluates content access rights over commerce content.
/// </summary>
internal interface ICommerceContentAccessEvaluator
{
    CommerceAccessRights GetRights(IContent content);
    bool HasAccess(IContent content, AccessLevel level);
    void EnsureAccess(IContent content, AccessLevel level);
    FilteredResult<T> FilterReadable<T>(IEnumerable<T> items) where T : IContent;
    /// <summary>
    /// For items that are not content themselves; the selector gives the content to check for each
    /// item.
    /// </summary>
    FilteredResult<T> FilterReadableBy<T>(IEnumerable<T> items, System.Func<T, IContent> contentSelector);
}
