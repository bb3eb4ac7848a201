/*
 * Holds the input and output shapes of a catalog search that an assistant calls: one class carries
 * the caller's criteria, the other carries the matches together with counts and a report on how
 * each filter was treated. Neither class runs the search. The parameter class has one piece of
 * logic, IsNodeSearch, which turns the free-text ContentType into a yes-or-no choice between
 * categories and entries. The response class starts with non-null strings and lists, so a partly
 * filled response still has every field present.
 */
using System.Security.Claims;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Inventory;
using Mediachase.Commerce.Pricing;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Optimizely.Commerce.Mark.Core.Model;
using System.ComponentModel;
using EPiServer;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Core;
using EPiServer.Security;

namespace Optimizely.Commerce.Mark.Tools.Catalog;

/// <summary>
/// Every property can be left unset, because nothing in this class enforces the "at least one
/// criterion" rule or any of the stated ranges. Any of those checks has to happen wherever the
/// parameters are consumed.
/// </summary>
[Description("Search parameters. At least one criterion is required; every other parameter is an optional filter.")]
internal class CatalogContentSearchParameters
{
    /// <summary>
    /// Null and an empty string are both possible here, and the two are not treated as the same
    /// value by the model itself.
    /// </summary>
    [Description("OPTIONAL, but supply this or another criterion. Free-text keyword matched with CONTAINS (case-insensitive) against every text field of the item's own content type - code, name, display name, description, and any custom text field the site modelled. Use '*' to match everything under Parent. Examples: 'laptop', 'shirt', 'SKU-407', 'buyer@shop.example'.")]
    public string? Query { get; set; }

    /// <summary>
    /// IsNodeSearch trims this value and lower-cases it with the invariant culture, so the result
    /// does not depend on the server's locale. For example, " Category " becomes "category", which
    /// gives true. Null fails the pattern match, so an omitted value means an entry search, and so
    /// do unknown words such as "Nodes".
    /// </summary>
    [Description("OPTIONAL. What to search. 'Entry' (default) searches products, variants, bundles and packages. 'Node' (or 'Category') searches categories. When the user says 'find the category ...' or 'list subcategories', use 'Node'.")]
    public string? ContentType { get; set; }

    /// <summary>
    /// A nullable reference where null means "not supplied". ParentCode and ParentName only come
    /// into play when this is null.
    /// </summary>
    [Description("OPTIONAL. The CONTENT REFERENCE (content link) of the catalog or category to search within, e.g. '75' or '75__CatalogContent'. A PRODUCT, BUNDLE or PACKAGE content link is also accepted and searches what is RELATED to it - a product's variants, a bundle's or package's entries. If the user named the parent instead ('in category X', 'under section Y'), use ParentCode or ParentName instead of this - either is resolved automatically, though those two only match catalogs and categories. Omitted means every catalog you can read, from the catalog root. It is the cheapest way to narrow a search.")]
    public ContentReference? Parent { get; set; }

    /// <summary>
    /// Parent, ParentCode and ParentName are independent properties, and a caller may set all three
    /// at once. The model keeps all of them, so the order of precedence is decided elsewhere and
    /// not by anything in this class.
    /// </summary>
    [Description("OPTIONAL. Alternative to Parent: the catalog or category's unique CODE, used when the user gave a code rather than a ContentReference. Used only when Parent is not already set, and takes precedence over ParentName when both are set. If the code does not resolve, the call is refused (400).")]
    public string? ParentCode { get; set; }

    /// <summary>
    /// This property can hold a code, a reference written as text, or a name, all as one plain
    /// string. The model does not record which kind of value the caller meant.
    /// </summary>
    [Description("OPTIONAL. Alternative to Parent and ParentCode, for whichever identifier you have: the catalog or category's unique CODE, its ContentReference written as text, OR its display NAME. Tried in that order, used only when Parent and ParentCode are not already set. A name is matched against catalogs and categories only — a product or variant of the same name is not a match. If it matches more than one, or none, the call is refused (400) naming the problem, so you can retry with Parent set directly.")]
    public string? ParentName { get; set; }

    [Description("OPTIONAL, entries only. Types to include: 'product', 'variant', 'bundle', 'package'. Comma-separated for several. Ignored when ContentType is 'Node'.")]
    public string? ItemTypeFilter { get; set; }

    [Description("OPTIONAL. 'active' = published AND within its publish dates (live), 'inactive' = not live, 'published' = has Published status, 'unpublished' = draft or never published. When the user asks 'which are not live' or 'show drafts', use this.")]
    public string? StatusFilter { get; set; }

    /// <summary>
    /// A null value means there is no lower bound.
    /// </summary>
    [Description("OPTIONAL, entries only. Minimum unit price, inclusive, in the currency of the market being searched (see MarketId). Items with no price in that market never match a price filter. Ignored when ContentType is 'Node'.")]
    public decimal? MinPrice { get; set; }

    /// <summary>
    /// A null value means there is no upper bound. Nothing here stops MinPrice from being larger
    /// than MaxPrice, so a caller can still supply such a pair.
    /// </summary>
    [Description("OPTIONAL, entries only. Maximum unit price, inclusive, in the currency of the market being searched (see MarketId). Ignored when ContentType is 'Node'.")]
    public decimal? MaxPrice { get; set; }

    /// <summary>
    /// The identifier is kept exactly as it was supplied, with no trimming and no change of case.
    /// </summary>
    [Description("OPTIONAL, entries only. The market IDENTIFIER whose prices to filter on and return - a short code such as 'US', 'UK' or 'DEFAULT', NOT a market's display name and NOT a country. SET THIS WHENEVER THE USER NAMES A MARKET OR A COUNTRY ALONGSIDE A PRICE - 'products under $50 in the US market', 'cheapest items in the UK'. IF THE USER NAMES THE MARKET BY NAME OR BY COUNTRY (e.g. 'the United Kingdom market', 'our German store', 'in Canada') -> STOP. Do not guess the identifier and do not pass the name here. FIRST call the 'commerce_list_market' tool, find the market whose MarketName, MarketDescription or Countries match what the user said, THEN call this tool with that entry's MarketId. If more than one market matches, ask the user which they meant rather than picking one. An item's price differs per market, so MinPrice/MaxPrice are compared against THIS market's prices and the Price returned comes from the same market. Omitted means the site's current market, which is the existing behaviour. An identifier this site does not define is rejected. Ignored when ContentType is 'Node' - categories have no price.")]
    public string? MarketId { get; set; }

    /// <summary>
    /// The value is free text rather than an enum, so any spelling gets through model binding and
    /// has to be matched by whatever reads it.
    /// </summary>
    [Description("OPTIONAL, entries only. 'InStock' (purchase-available quantity above zero), 'OutOfStock' (tracked but none available), or 'NotTracked' (no inventory record at all — a different thing from zero stock). Ignored when ContentType is 'Node'.")]
    public string? InventoryStatus { get; set; }

    /// <summary>
    /// The dictionary is created with the default comparer, which is ordinal and case-sensitive for
    /// string keys. That means "Color" and "color" can both be present as separate entries.
    /// </summary>
    [Description("OPTIONAL. Filter on any property the content type declares, as name/value pairs — e.g. {'Color':'Red','Size':'M','Brand':'Nike'}. Text is matched with CONTAINS (case-insensitive); numbers, booleans and dates are matched exactly; collections match if any element matches. Each item is checked against the properties ITS OWN type declares, so a key one type does not have simply excludes that item. Keys no examined type declares are reported in UnrecognisedAttributes.")]
    public Dictionary<string, string>? AdditionalParameters { get; set; }

    [Description("OPTIONAL. Language code for localized results. Examples: 'en', 'sv', 'de'. Defaults to the site's current language.")]
    public string? Language { get; set; }

    /// <summary>
    /// The default applies only when the caller omits the value. An explicit 0 or a negative number
    /// reaches the search unchanged, because this class does no clamping.
    /// </summary>
    [Description("OPTIONAL. Number of results (1-10000). Default 10000. Use a larger value for 'show all' or comprehensive checks.")]
    public int PageSize { get; set; } = 10000;

    /// <summary>
    /// Whether this search is of categories rather than entries.
    /// </summary>
    internal bool IsNodeSearch
        => ContentType?.Trim().ToLowerInvariant() is "node" or "category";
}

/// <summary>
/// Catalog content search results, with a status summary and a report of what each filter did.
/// </summary>
[Description("Catalog content search results, with a status summary and a report of what each filter did.")]
internal class CatalogContentSearchResponse
{
    /// <summary>
    /// Stays 0 until set, so any response that reaches a caller should have this set explicitly.
    /// </summary>
    [Description("HTTP status code. 200 = success.")]
    public int StatusCode { get; set; }

    /// <summary>
    /// Holds the number of items placed in Items. For example, 10 returned out of 250 matched gives
    /// TotalCount 10 and MatchedCount 250.
    /// </summary>
    [Description("How many items were returned in this page.")]
    public int TotalCount { get; set; }

    /// <summary>
    /// Compared with TotalCount to detect a cut-short page. Equal values mean every match was
    /// returned.
    /// </summary>
    [Description("How many items matched in total. Greater than TotalCount means the page was cut short — raise PageSize to see the rest.")]
    public int MatchedCount { get; set; }

    /// <summary>
    /// This count and InactiveCount are two halves of the same split, so together they should equal
    /// TotalCount.
    /// </summary>
    [Description("Count of ACTIVE items in this page (published AND within their publish dates).")]
    public int ActiveCount { get; set; }

    [Description("Count of INACTIVE items in this page (not live on the website).")]
    public int InactiveCount { get; set; }

    /// <summary>
    /// This is a separate split from active and inactive. An item can count as published and also
    /// as inactive.
    /// </summary>
    [Description("Count of items with Published status (which may still be inactive if outside their dates).")]
    public int PublishedCount { get; set; }

    [Description("Count of draft or unpublished items in this page.")]
    public int UnpublishedCount { get; set; }

    /// <summary>
    /// Kept apart from every other count, so it cannot be worked out from MatchedCount.
    /// </summary>
    [Description("How many matching items were withheld because the signed-in user does not have read access to them. Zero means nothing was hidden. The withheld items are not identified, and they are not counted in TotalCount, MatchedCount or any of the status counts.")]
    public int WithheldCount { get; set; }

    /// <summary>
    /// Counts scanned items, not matches, so it is normally at least MatchedCount plus
    /// WithheldCount.
    /// </summary>
    [Description("How many catalog items were examined to produce this answer. Present so ScanTruncated can be interpreted.")]
    public int ItemsInspected { get; set; }

    /// <summary>
    /// Read this together with ItemsInspected: when this is true, all the counts above describe
    /// only the items inspected.
    /// </summary>
    [Description("True when the scan stopped at its ceiling before exhausting the subtree, which makes this answer a SAMPLE rather than the whole of it. Narrow the search with Parent or more filters. Do not report a truncated result as a complete count.")]
    public bool ScanTruncated { get; set; }

    /// <summary>
    /// Starts as an empty string rather than null, so callers can append sentences to it without a
    /// null check.
    /// </summary>
    [Description("Summary message with counts, plus a sentence for anything the items alone do not show: more matches than fit the page, withheld matches, a truncated scan, dropped filters, unrecognised attributes.")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Starts empty. On a category search, where price filters do not apply, it may remain empty.
    /// </summary>
    [Description("The market the Price and DiscountedPrice fields were read in, and that MinPrice/MaxPrice were compared against — the market requested, or the site's current one when none was requested. The same item is a different number in every market, so quote this whenever you quote a price.")]
    public string MarketId { get; set; } = string.Empty;

    [Description("The currency code of that market, e.g. 'USD'. Every price in this answer is in it.")]
    public string Currency { get; set; } = string.Empty;

    /// <summary>
    /// This list and the two after it start empty through collection expressions. A response
    /// therefore serialises with [] rather than null, and code can add entries directly.
    /// </summary>
    [Description("The filters that actually took effect.")]
    public List<string> AppliedFilters { get; set; } = [];

    /// <summary>
    /// A filter named here was skipped and the search still ran, unlike a failed parent lookup,
    /// which refuses the call.
    /// </summary>
    [Description("Filters that were supplied but do not apply to the kind of content searched — price or stock on a category search, for example. They were ignored, not rejected.")]
    public List<string> NotApplicableFilters { get; set; } = [];

    /// <summary>
    /// An empty result together with a non-empty list here suggests a misspelt attribute key rather
    /// than missing data.
    /// </summary>
    [Description("AdditionalParameters keys that no content type examined by this scan declares. Nothing could match them, so an empty result may be a misspelled property name rather than an absence of data.")]
    public List<string> UnrecognisedAttributes { get; set; } = [];

    /// <summary>
    /// Entries and categories share this one list and item type. Fields that have no meaning for a
    /// category are left null rather than left out.
    /// </summary>
    [Description("The matching catalog content, with full details. " +
                 "IDENTITY: Code, Name, DisplayName, ContentType, ContentLink, ParentLink, CatalogId, LanguageBranch. " +
                 "PROPERTIES: 'AdditionalProperties' carries the FULL property set of the item's own content type - the fields Commerce declares on it (Weight, TrackInventory, ShippingDimensions, VariantsReference, BundleReference, PackageReference, SeoInformation, SeoUri, ClassTypeId, MetaClassId) and the ones the site modelled (Color, Size, Material). Example: Items[0].AdditionalProperties['Color'], and Items[0].AdditionalProperties['SeoInformation']['Title'] for a block. A property the item does not set is absent from the map rather than present with a null. " +
                 "PRICING: Price and DiscountedPrice come from IPriceService for the market named in this response's MarketId field, in its Currency. Null means the item has no price there — not a price of zero. " +
                 "INVENTORY: InventoryStatus (InStock/OutOfStock/Backorderable/Preorderable/NotTracked), InStockQuantity, BackorderQuantity, PreorderQuantity from IInventoryService. " +
                 "PUBLICATION: IsPublished, IsActive, PublicationStatus, InactiveReason, StartPublish, StopPublish. " +
                 "AUDIT: Created, CreatedBy, Changed, ChangedBy. " +
                 "Plus ImageUrl and Url. Categories return null for Price, stock and availability because a category has none.")]
    public List<CatalogContentSearchResult> Items { get; set; } = [];
}
