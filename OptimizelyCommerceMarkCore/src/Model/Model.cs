/*
 * Holds the data shapes passed between the catalog tools: tree nodes, item and catalog details,
 * name-resolution outcomes, search criteria and results, and move and save results. They carry
 * values only. The one piece of rule-keeping is in CatalogContentResolution, whose private
 * constructor and factories keep the resolved, ambiguous and not-found outcomes distinct. The
 * node, move and save types are immutable once constructed, while the details and search types are
 * filled property by property.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using EPiServer.Commerce.Catalog.ContentTypes;

namespace Optimizely.Commerce.Mark.Core.Model
{
    /// <summary>
    /// An association from one catalog item to another; Code is the only member that starts
    /// non-null, and SortOrder defaults to zero.
    /// </summary>
    public sealed class AssociationModel
    {
        public string? Name { get; set; }

        public string Code { get; set; } = string.Empty;

        public string? ContentType { get; set; }

        public string? Group { get; set; }

        public string? Type { get; set; }

        public int SortOrder { get; set; }
    }

    /// <summary>
    /// Describes a promotion type by its short, full and display names; the init-only setters fix
    /// the values once the object is created.
    /// </summary>
    public class CampaignTypeInfo
    {
        /// <summary> Short technical name (e.g., "PackageDiscount") </summary>
        public string Name { get; init; } = string.Empty;

        /// <summary> Full type name with namespace </summary>
        public string FullName { get; init; } = string.Empty;

        /// <summary> Display name from DisplayName attribute or type name </summary>
        public string DisplayName { get; init; } = string.Empty;
    }

    /// <summary>
    /// One node of the catalog content tree below a parent node.
    /// </summary>
    public sealed class CatalogChild(
        EPiServer.Core.ContentReference contentLink,
        string code,
        string name,
        string contentType)
    {
        /// <summary>
        /// Reference to the child node.
        /// </summary>
        public EPiServer.Core.ContentReference ContentLink { get; } = contentLink;

        /// <summary>
        /// Code of the child node.
        /// </summary>
        public string Code { get; } = code;

        /// <summary>
        /// Display name of the child node.
        /// </summary>
        public string Name { get; } = name;

        /// <summary>
        /// Commerce content type name, such as Catalog, Category or Product.
        /// </summary>
        public string ContentType { get; } = contentType;
    }

    /// <summary>
    /// Holds the fields shared by every catalog item's details, with CatalogDetails adding
    /// catalog-level fields on top. Name, ContentLink and AccessRights are declared non-null but
    /// start as null, so whoever fills the object must set them before they are read.
    /// </summary>
    public abstract class CatalogContentDetailsBase
    {
        public string? Code { get; set; }
        public int CatalogId { get; set; }
        public DateTime? StartPublish { get; set; }
        public DateTime? StopPublish { get; set; }
        public string? Status { get; set; }
        public string? ExistingLanguages { get; set; }
        public string? MasterLanguage { get; set; }
        /// <summary>
        /// Created, Changed and Saved are not nullable, so they read as DateTime.MinValue when
        /// never set, unlike the nullable publish dates.
        /// </summary>
        public DateTime Created { get; set; }
        public string? CreatedBy { get; set; }
        public DateTime Changed { get; set; }
        public string? ChangedBy { get; set; }
        public DateTime Saved { get; set; }
        public string? SeoUri { get; set; }
        public string? RouteSegment { get; set; }
        public string? ContentTypeName { get; set; }
        /// <summary>
        /// AdditionalProperties stays null rather than empty unless something assigns it.
        /// </summary>
        public Dictionary<string, object>? AdditionalProperties { get; set; }

        /// <summary>
        /// Access rights the caller holds on this item.
        /// </summary>
        public Optimizely.Commerce.Mark.Core.Model.Security.CommerceAccessRights AccessRights { get; set; } = null!;

        /// <summary>
        /// Reference to catalog node.
        /// </summary>
        public EPiServer.Core.ContentReference ContentLink { get; set;} = null!;

        /// <summary>
        /// ContentGuid stays Guid.Empty until set, so an empty value means no identifier was filled
        /// in.
        /// </summary>
        public System.Guid ContentGuid { get; set; } = System.Guid.Empty;

        public string Name { get; set; } = null!;
    }

    /// <summary>
    /// One match for a content name across the catalog tree.
    /// </summary>
    public sealed class CatalogContentNameMatch(object content, int matchCount)
    {
        /// <summary>
        /// Catalog content item.
        /// </summary>
        public object Content { get; } = content;

        /// <summary>
        /// Number of catalog content items carrying the same name.
        /// </summary>
        public int MatchCount { get; } = matchCount;
    }

    /// <summary>
    /// Outcome of resolving a content name, so callers can tell
    /// ambiguous or missing matches apart from a single one.
    /// </summary>
    public sealed class CatalogContentResolution
    {
        /// <summary>
        /// The constructor is private, so every instance comes from NotFound, Resolved or
        /// Ambiguous, each of which fixes a consistent count and link.
        /// </summary>
        private CatalogContentResolution(
            EPiServer.Core.ContentReference contentLink, int matchCount, IReadOnlyList<CatalogChild> candidates)
        {
            ContentLink = contentLink;
            MatchCount = matchCount;
            Candidates = candidates;
        }

        /// <summary>
        /// Reference to the resolved node.
        /// </summary>
        public EPiServer.Core.ContentReference? ContentLink { get; }

        /// <summary>
        /// Number of parent candidates found with the specified name.
        /// </summary>
        public int MatchCount { get; }

        /// <summary>
        /// All parent candidates found with the specified name. This is to help with identifying the correct one for ambigous cases (e.g. duplicate names across catalogs).
        /// </summary>
        public IReadOnlyList<CatalogChild> Candidates { get; }

        /// <summary>
        /// One shared instance stands for no match: its count is zero with no link and no
        /// candidates, so both IsResolved and IsAmbiguous are false.
        /// </summary>
        public static readonly CatalogContentResolution NotFound
            = new(null, 0, []);

        /// <summary>
        /// Shows if we could identify the parent by name.
        /// </summary>
        public bool IsResolved => MatchCount == 1 && this.ContentLink is not null && !EPiServer.Core.ContentReference.IsNullOrEmpty(this.ContentLink);

        /// <summary>
        /// Shows if we have multiple parents with specified name. User should specify an ID instead.
        /// </summary>
        public bool IsAmbiguous => MatchCount > 1;

        /// <summary>
        /// The link is stored without its version, so a resolved reference points at the item
        /// rather than at one saved version of it; Candidates stays empty because nothing is left
        /// to choose.
        /// </summary>
        public static CatalogContentResolution Resolved(EPiServer.Core.ContentReference contentLink)
            => new(contentLink.ToReferenceWithoutVersion(), 1, []);

        /// <summary>
        /// Ambiguous holds no link, so IsResolved is false. With a matchCount of 3, IsAmbiguous is
        /// true and Candidates lists the nodes a user can choose between by ID.
        /// </summary>
        public static CatalogContentResolution Ambiguous(
            int matchCount, IReadOnlyList<CatalogChild> candidates)
            => new(null, matchCount, candidates);
    }

    /// <summary>
    /// Filters for one catalog search. Every filter is optional; Kind defaults to the enum's zero
    /// value and PageSize to 10. AdditionalParameters starts as an empty dictionary, so callers can
    /// add to it without a null check.
    /// </summary>
    public class CatalogContentSearchCriteria
    {
        /// <summary>
        /// Optional search text.
        /// </summary>
        public string? Query { get; set; }

        /// <summary>
        /// Commerce content kind to search.
        /// </summary>
        public CatalogContentKind Kind { get; set; }

        /// <summary>
        /// Optional parent filter for listings.
        /// </summary>
        public EPiServer.Core.ContentReference? Parent { get; set; }

        /// <summary>
        /// Optional Commerce entry content type filter.
        /// </summary>
        public string? ItemTypeFilter { get; set; }

        /// <summary>
        /// Optional content publication state filter.
        /// </summary>
        public string? StatusFilter { get; set; }

        /// <summary>
        /// Optional lower bound on the entry price.
        /// </summary>
        public decimal? MinPrice { get; set; }

        /// <summary>
        /// Optional upper bound on the entry price.
        /// </summary>
        public decimal? MaxPrice { get; set; }

        /// <summary>
        /// Optional availability filter.
        /// </summary>
        public InventoryStatusFilter? InventoryStatus { get; set; }

        /// <summary>
        /// Market used for market-aware pricing and inventory.
        /// </summary>
        public string? MarketId { get; set; }

        /// <summary>
        /// Requested content language.
        /// </summary>
        public System.Globalization.CultureInfo? Language { get; set; }

        /// <summary>
        /// Additional filters passed through to the search.
        /// </summary>
        public Dictionary<string, string> AdditionalParameters { get; set; } = [];

        /// <summary>
        /// Requested page size.
        /// </summary>
        public int PageSize { get; set; } = 10;
    }

    /// <summary>
    /// Result of a catalog content search together with the market and currency used for
    /// market-aware pricing and inventory.
    /// </summary>
    public class CatalogContentSearchOutcome
    {
        /// <summary>
        /// Page of results the caller may see.
        /// </summary>
        public Optimizely.Commerce.Mark.Core.Model.Security.FilteredResult<CatalogContentSearchResult> Results { get; set; } = Optimizely.Commerce.Mark.Core.Model.Security.FilteredResult<CatalogContentSearchResult>.Empty;

        /// <summary>
        /// Total number of entries matching all filters.
        /// </summary>
        public int MatchedCount { get; set; }

        /// <summary>
        /// Entries that matched the query before the per-item security check ran.
        /// </summary>
        public int ItemsInspected { get; set; }

        /// <summary>
        /// Report of the filters used for the search.
        /// </summary>
        public FilterReport Filters { get; set; } = new FilterReport();

        /// <summary>
        /// True when the search scan was truncated.
        /// </summary>
        public bool ScanTruncated { get; set; }

        /// <summary>
        /// Market used for pricing and inventory.
        /// </summary>
        public string MarketId { get; set; } = string.Empty;

        /// <summary>
        /// Currency of every price in Results.
        /// </summary>
        public string Currency { get; set; } = string.Empty;
    }

    /// <summary>
    /// One search hit. Pricing and inventory fields are nullable, so an entry with no price or
    /// stock record can be told apart from a zero value, and prices are in the Currency of the
    /// enclosing search outcome.
    /// </summary>
    public class CatalogContentSearchResult
    {
        /// <summary>
        /// Code, Name and DisplayName, like ContentLink and ContentType below, default to empty
        /// strings, so a result never carries null for them even when no value was found.
        /// </summary>
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string? ParentLink { get; set; }
        public int? CatalogId { get; set; }
        public string? LanguageBranch { get; set; }
        public string? Brand { get; set; }

        /// <summary>
        /// Current market-aware price, if any.
        /// </summary>
        public decimal? Price { get; set; }

        /// <summary>
        /// Current market-aware price after discounts.
        /// </summary>
        public decimal? DiscountedPrice { get; set; }

        /// <summary>
        /// Whether the entry is currently available in the market.
        /// </summary>
        public bool? IsAvailable { get; set; }

        /// <summary>
        /// Quantity currently in stock.
        /// </summary>
        public decimal? InStockQuantity { get; set; }

        /// <summary>
        /// Quantity that can be back-ordered.
        /// </summary>
        public decimal? BackorderQuantity { get; set; }

        /// <summary>
        /// Quantity that can be pre-ordered.
        /// </summary>
        public decimal? PreorderQuantity { get; set; }

        /// <summary>
        /// Inventory status, for example InStock, OutOfStock, Unavailable.
        /// </summary>
        public string? InventoryStatus { get; set; }

        /// <summary>
        /// Content publication state, for example Published or NotPublished.
        /// </summary>
        public string? PublicationStatus { get; set; }

        /// <summary>
        /// Whether the selected language version is published.
        /// </summary>
        public bool IsPublished { get; set; }

        /// <summary>
        /// Whether the entry is active.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// StartPublish from entry
        /// </summary>
        public DateTime? StartPublish { get; set; }

        /// <summary>
        /// StopPublish from entry
        /// </summary>
        public DateTime? StopPublish { get; set; }

        /// <summary>
        /// Explains why the entry is not active.
        /// </summary>
        public string? InactiveReason { get; set; }

        /// <summary>
        /// Created and Changed are nullable here, unlike in CatalogContentDetailsBase, so a result
        /// without them carries null rather than DateTime.MinValue.
        /// </summary>
        public DateTime? Created { get; set; }
        public string? CreatedBy { get; set; }
        public DateTime? Changed { get; set; }
        public string? ChangedBy { get; set; }
        public string? ImageUrl { get; set; }
        public string? Url { get; set; }
        public Dictionary<string, object>? AdditionalProperties { get; set; }

        /// <summary>
        /// Content link.
        /// </summary>
        public string ContentLink { get; set; } = string.Empty;

        /// <summary>
        /// Commerce content type name (e.g., "Package", "PackageVariation", "Category", "CatalogEntry").
        /// </summary>
        public string ContentType { get; set; } = string.Empty;

    }

    /// <summary>
    /// Details of a whole catalog on top of the shared item fields. The string members start empty
    /// and Sites starts as an empty list; only CatalogLanguages is null by default.
    /// </summary>
    public class CatalogDetails : CatalogContentDetailsBase
    {
        public string DefaultCurrency { get; set; } = string.Empty;
        public string DefaultLanguage { get; set; } = string.Empty;
        public bool IsPrimary { get; set; }
        public string Owner { get; set; } = string.Empty;
        public string WeightBase { get; set; } = string.Empty;
        public string LengthBase { get; set; } = string.Empty;
        public string? CatalogLanguages { get; set; }
        public List<string> Sites { get; set; } = [];
        public int ChildrenCount { get; set; }
    }

    /// <summary>
    /// Reports where an item ended up after a move: the item's own reference, code, name and type,
    /// plus its new parent's reference and name, all fixed at construction.
    /// </summary>
    public sealed class ContentMoveResult(
        EPiServer.Core.ContentReference contentLink,
        string code,
        string name,
        string contentType,
        EPiServer.Core.ContentReference newParentLink,
        string newParentName)
    {
        public EPiServer.Core.ContentReference ContentLink { get; } = contentLink;

        public string Code { get; } = code;

        public string Name { get; } = name;

        public string ContentType { get; } = contentType;

        public EPiServer.Core.ContentReference NewParentLink { get; } = newParentLink;

        public string NewParentName { get; } = newParentName;
    }

    /// <summary>
    /// Outcome of saving an item: the saved reference, whether it was also published, and one entry
    /// per property update.
    /// </summary>
    public sealed class ContentSaveResult(EPiServer.Core.ContentReference link, bool published, IReadOnlyList<PropertyUpdateResult>? propertyResults = null)
    {
        public EPiServer.Core.ContentReference Link { get; } = link;

        public bool Published { get; } = published;

        /// <summary>
        /// A null list becomes an empty one, so callers can enumerate PropertyResults without a
        /// null check.
        /// </summary>
        public IReadOnlyList<PropertyUpdateResult> PropertyResults { get; } = propertyResults ?? [];
    }
}
