/*
 * Answers whether the current caller may read each catalog directly under the catalog root, and
 * turns a denial into a CommerceAccessDeniedException. The first use of any query member loads the
 * root's children once and asks the access evaluator for Read access on each one, keyed by
 * CatalogId. Every later call reads that stored map, so a gate reflects the rights as they stood
 * at that moment. Content other than catalogs is checked through the catalog that owns it.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;
using Optimizely.Commerce.Mark.Core.Security;

namespace Optimizely.Commerce.Mark.Core.Internal;

/// <summary>
/// Decides catalog read access from the commerce plugin's access evaluator and
/// remembers the verdict for each catalog below the catalog root.
/// </summary>
/// <remarks>
/// The catalog-root traversal happens once per gate and per-catalog verdicts are memoised, so each
/// catalog is decided at most once.
/// </remarks>
internal sealed class CatalogAccessGate
{
    private readonly IContentLoader _contentLoader;
    private readonly ContentReference _catalogRoot;
    private readonly ICommerceContentAccessEvaluator _accessEvaluator;
    /// <summary>
    /// Null until the first query; filled lazily by the Decisions property and never reset.
    /// </summary>
    private IReadOnlyDictionary<int, bool>? _decisions;

    /// <param name="catalogRoot">Reference to the catalog root; null or empty yields a gate that
    /// knows no catalogs.</param>
    public CatalogAccessGate(
        IContentLoader contentLoader,
        ContentReference catalogRoot,
        ICommerceContentAccessEvaluator accessEvaluator)
    {
        _contentLoader = contentLoader;
        _catalogRoot = catalogRoot;
        _accessEvaluator = accessEvaluator;
    }

    /// <summary>True when the caller may read every catalog; false when any is hidden.</summary>
    public bool AllCatalogsReadable => Decisions.Values.All(readable => readable);

    /// <summary>True when the caller may read at least one catalog; false when the repository offered no evidence either way.</summary>
    public bool AnyCatalogReadable => Decisions.Values.Any(readable => readable);

    /// <summary>
    /// Per-catalog verdict, resolved on first use.
    /// </summary>
    private IReadOnlyDictionary<int, bool> Decisions => _decisions ??= ResolveCatalogs();

    /// <summary>True when the caller may read the identified catalog. Unknown ids are treated as unreadable.</summary>
    public bool CanRead(int catalogId) => Decisions.TryGetValue(catalogId, out var readable) && readable;

    /// <summary>Throws <see cref="CommerceAccessDeniedException"/> when no catalog is readable.</summary>
    public void EnsureAnyCatalogReadable()
    {
        // An empty map skips the throw: when no catalogs are known this method passes, while
        // EnsureCanRead still denies every id.
        if (Decisions.Count > 0 && !AnyCatalogReadable)
        {
            throw CommerceAccessDeniedException.ForCatalog("View");
        }
    }

    /// <summary>
    /// Throws <see cref="CommerceAccessDeniedException"/> when the catalog behind
    /// <paramref name="contentLink"/> is denied. Reference-owned content - entries, nodes - only
    /// carries the id of its owning catalog, which is checked here.
    /// </summary>
    public void EnsureCanReadOwnerOf(ContentReference? contentLink)
    {
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            return;
        }

        // Missing content has no owner.
        if (!_contentLoader.TryGet(contentLink!, CatalogLoaderOptions.For(null), out CatalogContentBase? content))
        {
            return;
        }

        EnsureCanRead(content!.CatalogId);
    }

    /// <summary>Throws <see cref="CommerceAccessDeniedException"/> when the identified catalog is denied.</summary>
    public void EnsureCanRead(int catalogId)
    {
        // CanRead returns false for ids missing from the map, so a catalog outside the root's
        // direct children is denied.
        if (!CanRead(catalogId))
        {
            throw CommerceAccessDeniedException.ForCatalog("View");
        }
    }

    private IReadOnlyDictionary<int, bool> ResolveCatalogs()
    {
        var decisions = new Dictionary<int, bool>();

        if (ContentReference.IsNullOrEmpty(_catalogRoot))
        {
            return decisions;
        }

        // Only direct children typed as CatalogContent are read; deeper content is never traversed
        // here.
        var children = _contentLoader.GetChildren<CatalogContent>(_catalogRoot, CatalogLoaderOptions.For(null));
        if (children is null)
        {
            return decisions;
        }

        foreach (var catalog in children)
        {
            // A repeated CatalogId overwrites the earlier verdict, so the last one is kept.
            decisions[catalog.CatalogId] = _accessEvaluator.HasAccess(catalog, AccessLevel.Read);
        }

        return decisions;
    }
}
