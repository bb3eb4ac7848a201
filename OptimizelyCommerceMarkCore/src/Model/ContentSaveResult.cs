/*
 * Result of creating or updating catalog content: the RequestResult outcome plus the saved item's
 * link, type name, node flag and display name. It also carries the CatalogContentBase itself.
 */
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Core;

namespace Optimizely.Commerce.Mark.Core.Model;

public class ContentSaveResult : RequestResult
{
    public ContentReference ContentLink { get; init; }
    public string ContentType { get; init; }
    public bool IsNode { get; init; }
    public string DisplayName { get; init; }

    /// <summary>
    /// The concrete <c>EPiServer.Commerce.Catalog.ContentTypes.CatalogContentBase</c> descendant, for callers
    /// that need the full content without re-reading it.
    /// </summary>
    public CatalogContentBase Content { get; init; }
}
