/*
 * Decides access by reading a content item's security descriptor and testing it against the
 * principal from the injected accessor, one AccessLevel at a time. GetRights builds the full set
 * of rights, while HasAccess checks a single level and is the check that EnsureAccess and both
 * filter methods rely on. Null content gets no rights, and so does securable content that lacks a
 * descriptor or a principal. FilterReadableBy walks the list once, keeping the readable items and
 * counting the denied ones.
 */
using System;
using System.Collections.Generic;
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Optimizely.Commerce.Mark.Core.Model.Security;
using Optimizely.Commerce.Mark.Core.Security;

namespace Optimizely.Commerce.Mark.Core.Internal;

/// <summary>
/// Default <see cref="ICommerceContentAccessEvaluator"/>. Honors <c>EPiServer.Security.ISecurable</c>
/// via the platform's <see cref="IPrincipalAccessor"/>, so it lines up with whatever principal the
/// rest of CMS uses.
/// <para>
/// Content that does NOT implement <c>ISecurable</c> is treated as having full access; treating it
/// as denied would lock the UI out of content that carries no access control.
/// </para>
/// </summary>
[ServiceConfiguration(typeof(ICommerceContentAccessEvaluator))]
internal class DefaultCommerceContentAccessEvaluator : ICommerceContentAccessEvaluator
{
    /// <summary>
    /// The principal is fetched from this accessor on every check and is never stored in this
    /// class.
    /// </summary>
    private readonly IPrincipalAccessor _principalAccessor;

    public DefaultCommerceContentAccessEvaluator(IPrincipalAccessor principalAccessor)
    {
        _principalAccessor = principalAccessor;
    }

    public CommerceAccessRights GetRights(IContent content)
    {
        if (content is null)
        {
            return CommerceAccessRights.None;
        }
        if (content is not ISecurable securable)
        {
            // Not access-controlled — treat as full.
            return CommerceAccessRights.All;
        }

        var descriptor = securable.GetSecurityDescriptor();
        var principal = _principalAccessor.Principal;
        // A missing descriptor or principal denies every right rather than falling back to the
        // full access given to content that is not securable.
        if (descriptor is null || principal is null)
        {
            return CommerceAccessRights.None;
        }

        // Each flag is asked for on its own, so a principal granted only Read and Edit gets
        // CanView and CanEdit true and the other three false.
        return new CommerceAccessRights
        {
            CanView = descriptor.HasAccess(principal, AccessLevel.Read),
            CanCreate = descriptor.HasAccess(principal, AccessLevel.Create),
            CanEdit = descriptor.HasAccess(principal, AccessLevel.Edit),
            CanDelete = descriptor.HasAccess(principal, AccessLevel.Delete),
            CanPublish = descriptor.HasAccess(principal, AccessLevel.Publish),
        };
    }

    /// <summary>
    /// Follows the same null, non-securable and descriptor rules as GetRights, applied to one
    /// level, so the two methods must be changed together.
    /// </summary>
    public bool HasAccess(IContent content, AccessLevel level)
    {
        if (content is null)
        {
            return false;
        }
        if (content is not ISecurable securable)
        {
            return true;
        }

        var descriptor = securable.GetSecurityDescriptor();
        var principal = _principalAccessor.Principal;
        // Because of the short-circuit order, descriptor.HasAccess is never reached with a null
        // descriptor or principal.
        return descriptor is not null && principal is not null && descriptor.HasAccess(principal, level);
    }

    public void EnsureAccess(IContent content, AccessLevel level)
    {
        if (!HasAccess(content, level))
        {
            // The message uses Describe's label, so a denied Edit is reported as "Change".
            throw CommerceAccessDeniedException.ForItem(Describe(level));
        }
    }

    /// <summary>
    /// Each item is its own content, so the selector simply returns the item.
    /// </summary>
    public FilteredResult<T> FilterReadable<T>(IEnumerable<T> items) where T : IContent =>
        FilterReadableBy(items, item => item);

    public FilteredResult<T> FilterReadableBy<T>(IEnumerable<T> items, Func<T, IContent> contentSelector)
    {
        // The selector is checked first, so a null selector throws even when the list is null.
        ArgumentNullException.ThrowIfNull(contentSelector);
        if (items is null)
        {
            return FilteredResult<T>.Empty;
        }

        var kept = new List<T>();
        var filtered = 0;
        foreach (var item in items)
        {
            // Null items are dropped without being counted as filtered.
            if (item is null)
            {
                continue;
            }
            var content = contentSelector(item);
            // An item whose selector yields null has nothing to check and is kept. For example,
            // with three items where one is denied and one maps to null, two are kept and one is
            // counted as filtered.
            if (content is null || HasAccess(content, AccessLevel.Read))
            {
                kept.Add(item);
            }
            else
            {
                filtered++;
            }
        }
        return new FilteredResult<T>(kept, filtered);
    }

    /// <summary>
    /// Short human-readable name for the AccessLevel flag, used in access-denied messages. The
    /// name (View/Create/Change/...) is surfaced rather than the enum value so the message reads
    /// naturally.
    /// </summary>
    private static string Describe(AccessLevel level) => level switch
    {
        AccessLevel.Read => "View",
        AccessLevel.Create => "Create",
        AccessLevel.Edit => "Change",
        AccessLevel.Delete => "Delete",
        AccessLevel.Publish => "Publish",
        _ => level.ToString(),
    };
}
