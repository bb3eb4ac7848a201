/*
 * Serves the catalog_content_search tool, which finds catalog content and reports on the search.
 * ExecuteAsync first authorizes the caller through CommerceToolGuard. It then turns a ParentCode
 * or ParentName into a ContentReference written back onto parameters.Parent, translates the string
 * parameters into typed CatalogContentSearchCriteria, and hands those to ICatalogContentService.
 * The outcome is mapped into a CatalogContentSearchResponse with counts, filter reports and a
 * prose message built by BuildResponseMessage. The steps must run in this order, and each of the
 * first three can end the call early by returning a response object instead of results. Bad input
 * is answered with 400, access denials with a refusal from CommerceAccessRefusal, and unexpected
 * failures with 500.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.Logging;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model;
using Optimizely.Commerce.Mark.Core.Security;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Catalog;

[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class CatalogContentSearchTool
{
    /// <summary>
    /// One static logger serves every instance and is passed to every CatalogToolLog call made by
    /// this tool.
    /// </summary>
    private static readonly ILogger _logger = LogManager.GetLogger(typeof(CatalogContentSearchTool));

    private readonly ICatalogContentService _catalogContentService;
    private readonly CommerceToolGuard _guard;
    /// <summary>
    /// Used only on the 500 path, to set the HTTP status of the current request.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;

    public CatalogContentSearchTool(ICatalogContentService catalogContentService, CommerceToolGuard guard, IHttpContextAccessor httpContextAccessor)
    {
        _catalogContentService = catalogContentService;
        _guard = guard;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// The tool name is how callers invoke this method, and other descriptions refer to it by that
    /// name (RemoveContentParameters does), so renaming it leaves those references stale. Promises
    /// in the description, such as the 400 for an ambiguous ParentName, are kept by ResolutionError
    /// below.
    /// </summary>
    [OpalTool(Name = "catalog_content_search")]
    [Description("Search catalog content - entries (products, variants, bundles, packages) or categories - with ACCURATE PRICING and REAL-TIME INVENTORY. Reads the catalog directly, so DRAFT and UNPUBLISHED content is found just as reliably as live content. USE THIS TOOL WHEN USER WANTS TO: (1) Find content by keyword - e.g. 'find blue shirts', 'show laptops', 'find the variant with email wine@shop.example'. Matching is CONTAINS and case-insensitive over EVERY TEXT FIELD the item's own content type carries: code, name, display name, description, and any custom text field the site modelled. (2) Find unpublished or inactive items - e.g. 'show me unpublished products'. Use StatusFilter. (3) Find categories rather than products - e.g. 'list the categories under mens-clothing'. Use ContentType='Node'. (4) Filter by PRICE RANGE - MinPrice and/or MaxPrice. Entries only. If the user names a MARKET or a country with the price ('under $50 in the US market'), pass MarketId as well: prices differ per market, and without it both the filter and the prices returned are the site's current market's. MarketId is the market's IDENTIFIER ('UK'), not its name ('United Kingdom') - if the user gives a name or a country, call 'commerce_list_market' first and take the MarketId from the matching entry. (5) Filter by STOCK - InventoryStatus='InStock', 'OutOfStock' or 'NotTracked'. Entries only. (6) Filter on ANY custom property - AdditionalParameters={'Color':'Red','Size':'M'}. Each content type is matched against the properties it actually declares. PARAMETERS THAT NARROW THE SEARCH: - ContentType: 'Entry' (default; products, variants, bundles, packages) or 'Node'/'Category'. - Parent: the CONTENT REFERENCE (content link) of the catalog or category to search beneath. A PRODUCT, BUNDLE or PACKAGE content link is also accepted and searches what is RELATED to it - a product's variants, a bundle's or package's entries - which is how to answer 'the variants of this product'. Only ParentCode and ParentName are limited to catalogs and categories; for a product use Parent with its ContentReference (e.g. from a prior tool response). IF THE USER NAMES A PARENT BY CODE, put it in ParentCode; IF BY NAME (e.g. 'in mens-clothing', 'under the Shoes category'), put it in ParentName - either is resolved automatically, matched against catalogs and categories only, with no need to call 'catalog_content_detail' first. If it matches more than one, or none, the call is refused (400) naming the problem. Use Parent directly only when you already have the ContentReference (e.g. from a prior tool response). Omitted means search every catalog you can read, from the catalog root. - StatusFilter: 'active' (published AND within its publish dates), 'inactive', 'published', 'unpublished'. - ItemTypeFilter: 'product', 'variant', 'bundle', 'package', comma-separated. Entries only. - MarketId: the IDENTIFIER of the market to price against, e.g. 'US'. Entries only. IF THE USER NAMES THE MARKET BY NAME OR COUNTRY (e.g. 'the United Kingdom market', 'in Germany') -> STOP. FIRST call the 'commerce_list_market' tool and match what they said against each entry's MarketName, MarketDescription or Countries, THEN pass that entry's MarketId here. Omitted means the site's current market. COMBINE AS MANY AS APPLY - every criterion is evaluated in one pass, so filtering is cheaper than searching broadly and sifting afterwards. Example: 'unpublished red shirts under $50 in mens-clothing' -> Query='shirt', StatusFilter='unpublished', MaxPrice=50, ParentName='mens-clothing', AdditionalParameters={'Color':'Red'}. AT LEAST ONE criterion is required; Query='*' matches everything under Parent. RETURNS: code, name, display name, content type, content link, parent link, catalog, language, brand, PRICING from IPriceService for the market named by the answer's MarketId/Currency fields - quote the market whenever you quote a price - INVENTORY from IInventoryService (status and quantities), publication state (IsPublished, IsActive, PublicationStatus, InactiveReason, StartPublish, StopPublish), audit fields, URL, and AdditionalProperties carrying THE FULL PROPERTY SET OF THE ITEM'S OWN CONTENT TYPE - the fields Commerce declares on it (a variant's Weight, TrackInventory and ShippingDimensions, a product's VariantsReference, a bundle's BundleReference, a package's PackageReference, a category's SeoInformation and SeoUri, ClassTypeId, MetaClassId) alongside the ones the site modelled (Color, Size, Material). Block-shaped values (SeoInformation, ShippingDimensions, CommerceMediaCollection entries) come back as nested maps of their own fields; a property the item does not set is LEFT OUT rather than reported as null, so read it as 'absent' and not as 'empty'. Categories return null for the commercial fields because they have none. ALSO RETURNS A REPORT OF WHAT THE SEARCH ACTUALLY DID - repeat it to the user rather than presenting the hits as the whole answer: MatchedCount (matches found) vs TotalCount (returned, capped by PageSize), ItemsInspected and ScanTruncated (true = the scan hit its limit, so there may be more - tell the user and suggest narrowing by Parent or Query), AppliedFilters, NotApplicableFilters (dropped, e.g. a price filter on a category search), UnrecognisedAttributes (no type declares them, so they matched nothing) and WithheldCount (matches the user may not read).")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(CatalogContentSearchParameters parameters, OpalToolContext context)
    {
        // Authorization comes before logging and before any catalog work. A non-null Response is
        // the guard's refusal and is returned unchanged, so a refused caller never reaches the
        // service.
        var refusal = (await _guard.AuthorizeAsync<CatalogContentSearchTool>(context)).Refusal;
        if (refusal != null)
            return refusal;

        CatalogToolLog.Invoked(_logger, "catalog_content_search", parameters);

        // Must run before BuildCriteria: on success it may overwrite parameters.Parent with the
        // resolved link, and on failure it returns a ready 400 response.
        var resolutionFailure = ResolveParentIdentifier(parameters);
        if (resolutionFailure != null)
            return resolutionFailure;

        // Parse problems come back as text rather than exceptions and are answered with 400 here.
        // Criteria is non-null whenever the error is null, which is why the service call below
        // uses the null-forgiving operator.
        var (criteria, criteriaError) = BuildCriteria(parameters);
        if (criteriaError != null)
        {
            CatalogToolLog.Rejected(_logger, "catalog_content_search", 400, criteriaError);
            return new CatalogContentSearchResponse { StatusCode = 400, Message = criteriaError };
        }

        // Only the service call and the mapping sit inside this try. Catch order matters:
        // ArgumentException and its subclasses give 400, CommerceAccessDeniedException gives a
        // refusal, and everything else falls through to 500.
        try
        {
            var outcome = _catalogContentService.SearchCatalogContent(criteria!);
            var items = outcome.Results.Items;
            // The message is built before logging so that the success log records the same text
            // the caller receives.
            var message = BuildResponseMessage(parameters, outcome);
            CatalogToolLog.Succeeded(_logger, "catalog_content_search", message);
            // Each returned item is logged on its own, so log volume grows with PageSize.
            foreach (var item in items)
                CatalogToolLog.ContentProperties(_logger, "catalog_content_search", "matched", item);

            // The Active, Inactive, Published and Unpublished counts are taken over the returned
            // page, not over all matches. For example, with 120 matches and PageSize 50,
            // TotalCount is 50, MatchedCount is 120, and ActiveCount plus InactiveCount is 50.
            return new CatalogContentSearchResponse
            {
                StatusCode = 200,
                Message = message,

                // How many came back. MatchedCount can be larger.
                TotalCount = items.Count,

                // Everything the criteria matched, which PageSize may have cut short.
                MatchedCount = outcome.MatchedCount,

                ActiveCount = items.Count(item => item.IsActive),
                InactiveCount = items.Count(item => !item.IsActive),

                PublishedCount = items.Count(item => item.IsPublished),
                UnpublishedCount = items.Count(item => !item.IsPublished),

                WithheldCount = outcome.Results.WithheldCount,
                ItemsInspected = outcome.ItemsInspected,
                ScanTruncated = outcome.ScanTruncated,

                MarketId = outcome.MarketId,
                Currency = outcome.Currency,

                AppliedFilters = outcome.Filters.Applied,
                NotApplicableFilters = outcome.Filters.NotApplicable,
                UnrecognisedAttributes = outcome.Filters.UnrecognisedAttributes,

                Items = items.ToList()
            };
        }
        catch (ArgumentException ex)
        {
            CatalogToolLog.Rejected(_logger, "catalog_content_search", 400, ex.Message);
            return new CatalogContentSearchResponse { StatusCode = 400, Message = "Invalid parameters: " + ex.Message };
        }
        catch (CommerceAccessDeniedException ex)
        {
            // Unlike the other two catches, this path writes no log, and it returns whatever
            // ForProblem builds rather than a CatalogContentSearchResponse, which is one reason
            // ExecuteAsync returns object.
            return CommerceAccessRefusal.ForProblem(ex);
        }
        catch (Exception ex)
        {
            // Only this path sets the HTTP response status as well; the 400 answers report their
            // status solely through StatusCode in the body.
            ToolResponseStatus.Apply(_httpContextAccessor.HttpContext, 500);
            CatalogToolLog.Failed(_logger, "catalog_content_search", ex);
            return new CatalogContentSearchResponse { StatusCode = 500, Message = "Failed to search catalog content: " + ex.Message };
        }
    }

    /// <summary>
    /// Turns a caller-friendly ParentCode or ParentName into the ContentReference the service expects on Parent.
    /// </summary>
    private CatalogContentSearchResponse? ResolveParentIdentifier(CatalogContentSearchParameters parameters)
    {
        // The flag tells the resolver whether Parent is already set. "catalog,node" limits matches
        // to catalogs and categories, and the lambda writes the resolved link into
        // parameters.Parent. ResolutionError builds the refusal, and ParentCode and ParentName are
        // passed in that order, each paired with the name used in messages. A null return means
        // there is nothing to refuse.
        return CatalogIdentifierResolution.ResolveInto(_catalogContentService,
            !ContentReference.IsNullOrEmpty(parameters.Parent),
            "catalog,node",
            parent => parameters.Parent = parent,
            ResolutionError,
            (parameters.ParentCode, "ParentCode"),
            (parameters.ParentName, "ParentName"));
    }

    /// <summary>
    /// Ambiguous and unknown parents both answer 400; only the message and the advice it gives
    /// differ.
    /// </summary>
    private CatalogContentSearchResponse ResolutionError(IdentifierRefusal refusal)
    {
        if (refusal.Resolution.IsAmbiguous)
        {
            var message = CatalogIdentifierResolution.AmbiguousMessage(refusal,
                "Call this tool again with Parent set to the ContentReference of the one you mean.", "catalogs/categories");
            CatalogToolLog.Rejected(_logger, "catalog_content_search", 400, message);
            return new CatalogContentSearchResponse { StatusCode = 400, Message = message };
        }

        var notFound = CatalogIdentifierResolution.NotFoundMessage(refusal,
            "Check the spelling, or pass its ContentReference as Parent if you have one.", "catalog or category");
        CatalogToolLog.Rejected(_logger, "catalog_content_search", 400, notFound);
        return new CatalogContentSearchResponse { StatusCode = 400, Message = notFound };
    }

    /// <summary>
    /// Translates the caller's strings into the typed criteria, refusing anything it cannot tell was right.
    /// </summary>
    private static (CatalogContentSearchCriteria? criteria, string? error) BuildCriteria(CatalogContentSearchParameters parameters)
    {
        // ContentType is checked before InventoryStatus, so when both are invalid only the
        // ContentType error is reported.
        var (kind, contentTypeError) = ParseContentType(parameters.ContentType);
        if (contentTypeError != null)
            return (null, contentTypeError);

        var (inventoryStatus, inventoryStatusError) = ParseInventoryStatus(parameters.InventoryStatus);
        if (inventoryStatusError != null)
            return (null, inventoryStatusError);

        // Both null and an empty reference become null, so the criteria carry a single "no parent"
        // value.
        var parent = ContentReference.IsNullOrEmpty(parameters.Parent) ? null : parameters.Parent;

        // Refuse an unknown language code here rather than letting GetCultureInfo throw
        // CultureNotFoundException into the caller's catch-all, which would answer 500.
        CultureInfo? language = null;
        // A missing or blank Language leaves language null, meaning no language is set on the
        // criteria.
        if (!string.IsNullOrWhiteSpace(parameters.Language))
        {
            try
            {
                language = CultureInfo.GetCultureInfo(parameters.Language);
            }
            catch (CultureNotFoundException)
            {
                return (null, $"Unknown language code '{parameters.Language}'.");
            }
        }

        // Query, ItemTypeFilter, StatusFilter, MarketId, the price bounds and PageSize are passed
        // through unchecked; only ContentType, InventoryStatus and Language are parsed here.
        var criteria = new CatalogContentSearchCriteria
        {
            Query = parameters.Query,
            Kind = kind,
            Parent = parent,
            ItemTypeFilter = parameters.ItemTypeFilter,
            StatusFilter = parameters.StatusFilter,
            MinPrice = parameters.MinPrice,
            MaxPrice = parameters.MaxPrice,
            MarketId = parameters.MarketId,
            InventoryStatus = inventoryStatus,
            Language = language,
            PageSize = parameters.PageSize
        };

        // A null dictionary adds no attribute filters. Entries are copied through the indexer into
        // the criteria's own dictionary, so that dictionary's key comparer decides which keys
        // collide, and the later entry wins.
        if (parameters.AdditionalParameters != null)
        {
            foreach (var pair in parameters.AdditionalParameters)
                criteria.AdditionalParameters[pair.Key] = pair.Value;
        }

        return (criteria, null);
    }

    /// <summary>
    /// Missing or blank input defaults to Entry. The value is trimmed and lower-cased, so "
    /// Category " and "NODE" both give Node. For an unknown value the returned kind is Entry, but
    /// the error is set, and BuildCriteria stops on the error.
    /// </summary>
    private static (CatalogContentKind kind, string? error) ParseContentType(string? contentType)
    {
        if (string.IsNullOrWhiteSpace(contentType))
            return (CatalogContentKind.Entry, null);

        return contentType.Trim().ToLowerInvariant() switch
        {
            "entry" => (CatalogContentKind.Entry, null),
            "node" or "category" => (CatalogContentKind.Node, null),
            _ => (CatalogContentKind.Entry, $"Unknown ContentType '{contentType}'. Use 'Entry', 'Node' or 'Category'.")
        };
    }

    /// <summary>
    /// A null status with no error means no stock filter. Values match case-insensitively, with or
    /// without a hyphen, so "Out-Of-Stock" gives OutOfStock. An unknown value also returns a null
    /// status, so callers must test the error, not the status.
    /// </summary>
    private static (InventoryStatusFilter? status, string? error) ParseInventoryStatus(string? inventoryStatus)
    {
        if (string.IsNullOrWhiteSpace(inventoryStatus))
            return (null, null);

        return inventoryStatus.Trim().ToLowerInvariant() switch
        {
            "instock" or "in-stock" => (InventoryStatusFilter.InStock, null),
            "outofstock" or "out-of-stock" => (InventoryStatusFilter.OutOfStock, null),
            "nottracked" or "not-tracked" => (InventoryStatusFilter.NotTracked, null),
            _ => (null, $"Unknown InventoryStatus '{inventoryStatus}'. Use 'InStock', 'OutOfStock' or 'NotTracked'.")
        };
    }

    /// <summary>
    /// The opening figure is MatchedCount, while the Active, Inactive, Published and Unpublished
    /// figures count only the returned items, matching the counts on the response.
    /// </summary>
    private static string BuildResponseMessage(CatalogContentSearchParameters parameters, CatalogContentSearchOutcome outcome)
    {
        var items = outcome.Results.Items;
        // The wording follows parameters.IsNodeSearch, not the Kind parsed in BuildCriteria.
        var kind = parameters.IsNodeSearch ? "categor(y/ies)" : "item(s)";
        // Only a blank Query reads as "your criteria"; "*" is quoted as written, giving "matching
        // '*'".
        var what = string.IsNullOrWhiteSpace(parameters.Query) ? "your criteria" : $"'{parameters.Query}'";

        // A search that returned fewer items than it matched has to say so.
        var message = $"Found {outcome.MatchedCount} {kind} matching {what}. " +
                      (outcome.MatchedCount > items.Count ? $"Returned {items.Count}. " : string.Empty) +
                      $"Active: {items.Count(item => item.IsActive)}, " +
                      $"Inactive: {items.Count(item => !item.IsActive)}, " +
                      $"Published: {items.Count(item => item.IsPublished)}, " +
                      $"Unpublished: {items.Count(item => !item.IsPublished)}.";

        // This is the same test as the "Returned" clause above. For example, with 120 matched and
        // 50 returned the message reads "Found 120 item(s) matching 'shirt'. Returned 50. …"
        // followed by " 120 matched in total; increase PageSize to see more."
        if (outcome.MatchedCount > items.Count)
            message += $" {outcome.MatchedCount} matched in total; increase PageSize to see more.";

        // The market sentence appears only when the caller named a MarketId on an entry search; a
        // default-market search still fills MarketId and Currency on the response but does not
        // mention them here.
        if (!string.IsNullOrWhiteSpace(parameters.MarketId) && !parameters.IsNodeSearch)
            message += $" Prices are from the '{outcome.MarketId}' market, in {outcome.Currency}.";

        // Withheld matches are reported only as a number, and none of their details reach the
        // message or the items.
        if (outcome.Results.WithheldCount > 0)
            message += $" {outcome.Results.WithheldCount} further match(es) were withheld because you " +
                       "do not have read access to them.";

        // ItemsInspected appears in the message only when the scan was cut short.
        if (outcome.ScanTruncated)
            message += $" The scan stopped after examining {outcome.ItemsInspected} items, so this is a " +
                       "partial answer — narrow the search with Parent or more filters for a complete one.";

        // This and the next clause appear only when their lists are non-empty; each list is joined
        // with ", " and appended after the count sentences, in this fixed order.
        if (outcome.Filters.NotApplicable.Count > 0)
            message += $" Ignored for a {(parameters.IsNodeSearch ? "category" : "entry")} search: " +
                       string.Join(", ", outcome.Filters.NotApplicable) + ".";

        if (outcome.Filters.UnrecognisedAttributes.Count > 0)
            message += " No content type examined defines these attributes, so nothing could match them: " +
                       string.Join(", ", outcome.Filters.UnrecognisedAttributes) + ".";

        return message;
    }
}
