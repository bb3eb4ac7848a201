/*
 * Shares a comma-separated list of navigational kinds and the status-code contract that catalog
 * tool responses such as ToolErrorResponse implement.
 */
using EPiServer.Core;

namespace Optimizely.Commerce.Mark.Tools.Catalog;

/// <summary>
/// The kinds of catalog content the catalog tools work with.
/// </summary>
internal static class CatalogKinds
{
    /// <summary>
    /// Navigational content - catalogs and nodes.
    /// </summary>
    public const string Destinations = "catalog,node";
}

/// <summary>
/// Shared base for the catalog tools' response payloads. Each tool defines its
/// own response class implementing this interface.
/// </summary>
public interface ICatalogToolResponse
{
    int StatusCode { get; }
}
