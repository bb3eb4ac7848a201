/*
 * Serves the back-office price screens on top of the Commerce pricing engine. It reads price
 * records per item, lists and pages priceable catalog entries, and writes single or bulk price
 * changes. Every write follows the same path: resolve the code to a catalog entry, check access,
 * read the item's full price list, edit that list in memory and hand the whole list back to
 * SetCatalogEntryPrices. After a save, the entry and its parent products are republished so search
 * sees the change. Bulk work is prepared first by resolving target codes, then run per item, with
 * failures collected rather than thrown.
 */
using System.Globalization;
using System.Security.Claims;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Commerce.Catalog.Linking;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.ServiceLocation;
using EPiServer.Logging;
using EPiServer.Security;
using Mediachase.Commerce;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Markets;
using Mediachase.Commerce.Pricing;
using Optimizely.Commerce.Mark.Core.Model.Pricing;
using Optimizely.Commerce.Mark.Core.Model.Security;
using Optimizely.Commerce.Mark.Core.Security;
using IContentRepository = EPiServer.IContentRepository;

namespace Optimizely.Commerce.Mark.Core.Internal;

/// <summary>
/// Default implementation of <see cref="IPricingService"/> backed by the Optimizely Commerce pricing engine.
/// </summary>
[ServiceConfiguration(typeof(IPricingService))]
internal class DefaultPricingService : IPricingService
{
    /// <summary>
    /// Shared by every instance. It is used only to log failures of the parent lookup and the
    /// republish step, which are swallowed so that a committed price change is never reported as
    /// failed.
    /// </summary>
    private static readonly EPiServer.Logging.ILogger _log = EPiServer.Logging.LogManager.GetLogger(typeof(DefaultPricingService));
    // Date formats accepted by ParsePriceDateTimeAsUtc. They are parsed with the invariant culture,
    // so the day/month ordering is never guessed from the current culture.
    internal static readonly string[] PriceDateFormats = ["yyyy-MM-dd", "yyyy-MM-dd HH:mm"];
    private readonly ReferenceConverter _referenceConverter;
    private readonly IRelationRepository _relationRepository;
    /// <summary>
    /// Read side for individual stored records. Its values carry the PriceValueId that update and
    /// delete use to pick out exactly one record.
    /// </summary>
    private readonly IPriceDetailService _priceDetailService;
    /// <summary>
    /// Used on both sides. SetCatalogEntryPrices receives an item's complete price list on every
    /// write, and GetPrices reads one market's prices for the listing.
    /// </summary>
    private readonly IPriceService _priceService;
    private readonly EPiServer.IContentLoader _contentLoader;
    private readonly IContentRepository _contentRepository;
    private readonly IMarketService _marketService;
    /// <summary>
    /// Two styles of check are used. HasAccess returns a bool and is used to filter lists.
    /// EnsureAccess throws when a right is missing, and callers catch that exception to turn its
    /// message into a failed result or a failed bulk item.
    /// </summary>
    private readonly ICommerceContentAccessEvaluator _accessEvaluator;
    /// <summary>
    /// Used only to evict a parent product's cached price details before it is republished.
    /// RemoveLocal clears the entry in this server's cache only.
    /// </summary>
    private readonly EPiServer.Framework.Cache.ISynchronizedObjectInstanceCache _synchronizedCache;

    /// <summary>
    /// Maps header text, ignoring case, to the internal column names that ParseCsvDataRow looks up.
    /// Headers not listed here are ignored. Several spellings fold into one name; for example,
    /// 'Sale Type' and 'SaleType' both become CustomerPricing. 'Valid To' maps to ValidUntil and
    /// 'Sale Code' maps to SaleCode, and both of those columns are optional.
    /// </summary>
    private static readonly Dictionary<string, string> CsvColumnAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        { "Code", "ItemCode" },
        { "Market", "Market" },
        { "Currency", "Currency" },
        { "Price", "Price" },
        { "Sale Type", "CustomerPricing" },
        { "SaleType", "CustomerPricing" },
        { "Sale Code", "SaleCode" },
        { "SaleCode", "SaleCode" },
        { "Valid From", "ValidFrom" },
        { "ValidFrom", "ValidFrom" },
        { "Valid To", "ValidUntil" },
        { "ValidTo", "ValidUntil" },
        { "Min Quantity", "MinQuantity" },
        { "MinQuantity", "MinQuantity" },
        { "Minimum Quantity", "MinQuantity" }
    };

    /// <summary>
    /// Internal names that must appear in the header after alias mapping. SaleCode and ValidUntil
    /// are not listed, so those columns may be left out of the file entirely.
    /// </summary>
    private static readonly string[] MandatoryCsvColumns =
    [
        "ItemCode",
        "Market",
        "Currency",
        "Price",
        "CustomerPricing",
        "ValidFrom",
        "MinQuantity"
    ];

    /// <summary>
    /// All collaborators come from the service container. The class keeps no state between calls
    /// apart from these references.
    /// </summary>
    public DefaultPricingService(
        IPriceService priceService,
        IPriceDetailService priceDetailService,
        EPiServer.IContentLoader contentLoader,
        IContentRepository contentRepository,
        IMarketService marketService,
        ICommerceContentAccessEvaluator accessEvaluator,
        ReferenceConverter referenceConverter,
        IRelationRepository relationRepository,
        EPiServer.Framework.Cache.ISynchronizedObjectInstanceCache synchronizedCache)
    {
        _priceService = priceService;
        _priceDetailService = priceDetailService;
        _contentLoader = contentLoader;
        _contentRepository = contentRepository;
        _marketService = marketService;
        _accessEvaluator = accessEvaluator;
        _referenceConverter = referenceConverter;
        _relationRepository = relationRepository;
        _synchronizedCache = synchronizedCache;
    }

    /// <summary>
    /// Builds one page of the price listing. Catalogs under the Commerce root are walked one by
    /// one. A catalog the user cannot read is skipped whole and adds nothing to WithheldCount,
    /// while unreadable entries inside a readable catalog are counted there. Item filters and
    /// market or currency filters run per catalog. Price range filters, sorting and paging then run
    /// over the combined list, so TotalItemCount is the count after all filters.
    /// </summary>
    public async Task<PaginatedPriceResult> GetPricesByFilterAsync(PriceFilterModel filter)
    {
        var priceableItems = new List<ItemPriceDetailModel>();
        var withheldCount = 0;

        // Get the Commerce root node
        var rootLink = _referenceConverter.GetRootLink();

        // Traverse catalogs to get all priceable items
        foreach (var catalog in _contentLoader.GetChildren<CatalogContent>(rootLink))
        {
            if (!_accessEvaluator.HasAccess(catalog, AccessLevel.Read))
            {
                continue;
            }

            // Each catalog returns its matching items plus how many matching items were hidden by
            // read rights. Both are summed across catalogs.
            var (items, withheld) = GetPriceableItemsFromCatalog(catalog.ContentLink, filter);
            priceableItems.AddRange(items);
            withheldCount += withheld;
        }

        // Apply price-level filters (MinPrice, MaxPrice)
        // These filters apply to the Prices list within each item, not the entire item
        var filteredItems = ApplyPriceFilters(priceableItems, filter);

        // Apply sorting
        var sortedItems = ApplySorting(filteredItems, filter.SortBy, filter.SortOrder);

        // Apply pagination
        var page = Math.Max(1, filter.Page);
        // The page size is chosen after sorting. When none is requested, it is derived from the
        // price counts of the first items in the sorted list.
        var pageSize = DeterminePageSize(sortedItems, filter.PageSize);
        // Example: page 3 with a page size of 20 skips 40 items. With 45 items in total, the page
        // holds 5 and HasNextPage is 40 + 20 < 45, which is false. A page past the end yields an
        // empty Items list, not an error.
        var skip = (page - 1) * pageSize;
        var pagedItems = sortedItems.Skip(skip).Take(pageSize).ToList();

        return new PaginatedPriceResult
        {
            Items = pagedItems,
            TotalItemCount = sortedItems.Count,
            WithheldCount = withheldCount,
            CurrentPage = page,
            PageSize = pageSize,
            HasNextPage = skip + pageSize < sortedItems.Count
        };
    }

    /// <summary>
    /// Returns every stored price record for one item across all markets, with no validity-date
    /// filter. An unknown code, a code that resolves to something other than a catalog entry, and
    /// missing read rights all return null, so callers cannot tell these cases apart. Unlike the
    /// create path, it does not require the entry to be a priceable type.
    /// </summary>
    public async Task<ItemPriceDetailModel> GetItemPricesAsync(string itemCode)
    {
        // Convert item code to content reference
        var contentLink = _referenceConverter.GetContentLink(itemCode);

        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            return null;
        }

        // Load the content entry
        if (!_contentLoader.TryGet<EntryContentBase>(contentLink, out var entry))
        {
            return null;
        }

        // Check access rights
        if (!_accessEvaluator.HasAccess(entry, AccessLevel.Read))
        {
            return null;
        }

        // Get all prices for this item across all markets
        var priceValues = _priceDetailService.List(contentLink);
        // Records come from the price detail service, so each entry keeps its PriceValueId. The
        // update and delete calls need that id to target one record.
        var priceEntries = priceValues
            .Select(p => MapToPriceEntry(p, entry.Code))
            .ToList();

        // Get item type and product code
        var itemType = GetItemType(entry);
        // ProductCode is filled only for variants that are variations of a product; see
        // GetProductCode.
        var productCode = GetProductCode(entry);

        // Get access rights
        var rights = _accessEvaluator.GetRights(entry);

        return new ItemPriceDetailModel
        {
            ItemCode = entry.Code,
            ItemName = entry.DisplayName,
            ItemType = itemType,
            ProductCode = productCode,
            Prices = priceEntries,
            AccessRights = rights
        };
    }

    /// <summary>
    /// Runs the full create validation without saving. Duplicates never make validation fail:
    /// Success reflects only the hard checks. Overlapping records are reported alongside the result
    /// through HasDuplicates and DuplicatePrices, and a later CreatePriceAsync call saves
    /// regardless of them.
    /// </summary>
    public async Task<PriceActionResult> ValidateCreatePriceAsync(CreatePriceModel model)
    {
        // Reuse the same validation logic as CreatePriceAsync, but don't save
        var (isValid, error, _, _, _, _, _, duplicatePrices) = await ValidatePriceCreationAsync(model);

        // Return the validation outcome with duplicate information
        return new PriceActionResult
        {
            Success = isValid,
            Message = isValid ? "Validation successful" : error,
            PriceEntry = null, // No price entry created in validation
            HasDuplicates = duplicatePrices.Any(),
            DuplicatePrices = duplicatePrices
        };
    }

    /// <summary>
    /// Pre-flight check for an update. It applies the same lookups and the same Edit plus Publish
    /// rights as UpdatePriceAsync, without loading any prices. It does not check that the item is a
    /// priceable type.
    /// </summary>
    public async Task<PriceActionResult> ValidateUpdatePriceAccessAsync(string itemCode)
    {
        var contentLink = _referenceConverter.GetContentLink(itemCode);
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            return new PriceActionResult { Success = false, Message = $"Item '{itemCode}' not found" };
        }

        if (!_contentLoader.TryGet<EntryContentBase>(contentLink, out var entry))
        {
            return new PriceActionResult { Success = false, Message = $"Item '{itemCode}' is not a catalog entry" };
        }

        try
        {
            // EnsureAccess throws when the right is missing, and the exception message is passed
            // back in the failed result. Edit is checked before Publish, so a user lacking both
            // sees the Edit failure.
            _accessEvaluator.EnsureAccess(entry, AccessLevel.Edit);
            _accessEvaluator.EnsureAccess(entry, AccessLevel.Publish);
        }
        catch (Exception ex)
        {
            return new PriceActionResult { Success = false, Message = $"Access denied — {ex.Message}" };
        }

        // Task.FromResult keeps the async signature even though all the work above is synchronous.
        return await Task.FromResult(new PriceActionResult { Success = true, Message = "Validation successful" });
    }

    /// <summary>
    /// Pre-flight check for a delete, mirroring the Delete plus Publish rights that
    /// DeletePriceAsync requires. DeletePriceAsync also rejects non-priceable entries, which this
    /// check does not.
    /// </summary>
    public async Task<PriceActionResult> ValidateDeletePriceAccessAsync(string itemCode)
    {
        var contentLink = _referenceConverter.GetContentLink(itemCode);
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            return new PriceActionResult { Success = false, Message = $"Item '{itemCode}' not found" };
        }

        if (!_contentLoader.TryGet<EntryContentBase>(contentLink, out var entry))
        {
            return new PriceActionResult { Success = false, Message = $"Item '{itemCode}' is not a catalog entry" };
        }

        try
        {
            // Delete and Publish are both required. The first missing right ends the check with
            // its exception message.
            _accessEvaluator.EnsureAccess(entry, AccessLevel.Delete);
            _accessEvaluator.EnsureAccess(entry, AccessLevel.Publish);
        }
        catch (Exception ex)
        {
            return new PriceActionResult { Success = false, Message = $"Access denied — {ex.Message}" };
        }

        return await Task.FromResult(new PriceActionResult { Success = true, Message = "Validation successful" });
    }

    /// <summary>
    /// Adds one price record to an item. Validation is shared with ValidateCreatePriceAsync. The
    /// duplicate list it returns is discarded here, so overlapping records never block the save.
    /// The new record is appended to the item's existing records, the whole list is written back,
    /// and the entry and its parents are then republished.
    /// </summary>
    public async Task<PriceActionResult> CreatePriceAsync(CreatePriceModel model)
    {
        // Validate and parse all inputs using shared validation logic
        var (isValid, error, entry, market, validFrom, validUntil, _, _) = await ValidatePriceCreationAsync(model);

        // On failure, the entry and market in the tuple can be null, so nothing below may run.
        if (!isValid)
        {
            return new PriceActionResult
            {
                Success = false,
                Message = error,
                PriceEntry = null
            };
        }

        // Get all existing prices for this item
        var catalogKey = new CatalogKey(entry.Code);
        var contentLink = _referenceConverter.GetContentLink(entry.Code);
        // All existing records across every market are reloaded and kept, because the whole list
        // is handed to SetCatalogEntryPrices. The delete path works by leaving a record out of
        // that same list.
        var existingPrices = _priceDetailService.List(contentLink)
            .Cast<IPriceValue>()
            .ToList();

        // Create new price
        var customerPricing = ParseCustomerPricing(model.CustomerPricing, model.SaleCode);

        // Build the new price record; it is saved together with the existing prices of the item.
        var newPrice = new PriceValue
        {
            CatalogKey = catalogKey,
            MarketId = market.MarketId,
            CustomerPricing = customerPricing,
            MinQuantity = model.MinQuantity,
            UnitPrice = new Money(model.Price, new Currency(model.Currency)),
            ValidFrom = validFrom,
            ValidUntil = validUntil
        };

        // Combine all existing prices with the new one
        var allPrices = existingPrices.ToList();
        // Appending after the existing records keeps their order. No existing record is changed,
        // even when it duplicates the new one.
        allPrices.Add(newPrice);

        // The save is committed before the republish below. A republish failure is only logged and
        // does not undo it.
        _priceService.SetCatalogEntryPrices(catalogKey, allPrices);

        // Refresh parent product to trigger search index update
        RefreshParentProductAfterPriceChange(entry);

        // Map the new price to a price entry
        var priceEntry = MapToPriceEntry(newPrice, entry.Code);

        // The returned entry is mapped from the in-memory value built above, not from a re-read
        // record.
        return new PriceActionResult
        {
            Success = true,
            Message = $"Price created successfully for item '{model.ItemCode}' in market '{model.MarketId}'",
            PriceEntry = priceEntry
        };
    }

    /// <summary>
    /// Shared validation and parsing logic for price creation (both create and validate operations).
    /// Returns parsed values and validation result.
    /// </summary>
    private async Task<(bool isValid, string error, EntryContentBase entry, IMarket market, DateTime validFrom, DateTime? validUntil, string marketId, IEnumerable<PriceEntryModel> duplicatePrices)> ValidatePriceCreationAsync(CreatePriceModel model)
    {
        // Validate and parse all inputs
        var marketId = model.MarketId;

        // Parse date strings as UTC
        DateTime validFrom;
        // Checks run in a fixed order and stop at the first failure: dates, item lookup, priceable
        // type, rights, market, currency, date order, sale code, then the duplicate search. Dates
        // are parsed first, so a bad date is reported even for an unknown item. Entry and market
        // stay null in the tuple on failures up to the market check and are filled in afterwards.
        try
        {
            // ValidFrom is mandatory. ParsePriceDateTimeAsUtc throws on null as well as on a bad
            // format, and both cases end here with the format message.
            validFrom = ParsePriceDateTimeAsUtc(model.ValidFrom);
        }
        catch
        {
            return (false, $"Invalid ValidFrom date format. Expected 'yyyy-MM-dd' or 'yyyy-MM-dd HH:mm', got '{model.ValidFrom}'", null, null, default, default, marketId, []);
        }

        DateTime? validUntil = null;
        // A null or empty ValidUntil means the price has no end date.
        if (!string.IsNullOrEmpty(model.ValidUntil))
        {
            try
            {
                validUntil = ParsePriceDateTimeAsUtc(model.ValidUntil);
            }
            catch
            {
                return (false, $"Invalid ValidUntil date format. Expected 'yyyy-MM-dd' or 'yyyy-MM-dd HH:mm', got '{model.ValidUntil}'", null, null, validFrom, default, marketId, []);
            }
        }

        // Convert item code to content reference
        var contentLink = _referenceConverter.GetContentLink(model.ItemCode);
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            return (false, $"Item '{model.ItemCode}' not found", null, null, validFrom, validUntil, marketId, []);
        }

        // Check if item is a catalog entry (not a node)
        if (!_contentLoader.TryGet<EntryContentBase>(contentLink, out var entry))
        {
            return (false, $"Item '{model.ItemCode}' is not a catalog entry", null, null, validFrom, validUntil, marketId, []);
        }

        // Check if item is priceable
        if (!IsPriceableItem(entry))
        {
            return (false, $"Item '{model.ItemCode}' is not priceable (must be Variant, Package, or Dynamic Package)", null, null, validFrom, validUntil, marketId, []);
        }

        // Evaluate create/publish access and surface the reason if it fails.
        try
        {
            // Create and Publish rights are both required. The thrown message is returned as
            // 'Access denied: ...'.
            _accessEvaluator.EnsureAccess(entry, AccessLevel.Create);
            _accessEvaluator.EnsureAccess(entry, AccessLevel.Publish);
        }
        catch (Exception accessEx)
        {
            return (false, $"Access denied: {accessEx.Message}", null, null, validFrom, validUntil, marketId, []);
        }

        // Check if market exists and is enabled
        var market = _marketService.GetMarket(new MarketId(model.MarketId));
        // A disabled market is rejected the same way as an unknown one.
        if (market == null || !market.IsEnabled)
        {
            return (false, $"Market '{model.MarketId}' does not exist or is disabled.", null, null, validFrom, validUntil, marketId, []);
        }

        // Check if currency exists in the selected market
        var marketCurrencies = market.Currencies.Select(c => c.CurrencyCode).ToList();
        // Currency codes are compared ignoring case, so 'usd' passes for a market that lists
        // 'USD'.
        if (!marketCurrencies.Contains(model.Currency, StringComparer.OrdinalIgnoreCase))
        {
            return (false, $"Currency '{model.Currency}' is not supported in market '{model.MarketId}'", entry, market, validFrom, validUntil, marketId, []);
        }

        // Check if ValidFrom < ValidUntil
        if (validUntil.HasValue && validFrom >= validUntil.Value)
        {
            // Equal dates are rejected too: ValidUntil must be strictly later than ValidFrom.
            return (false, "ValidFrom must be before ValidUntil", entry, market, validFrom, validUntil, marketId, []);
        }

        // Validate SaleCode: when Sale Type is "Customer Price Group", SaleCode must be one of Customer/Partner/Distributor
        if (model.CustomerPricing.Equals("Customer Price Group", StringComparison.OrdinalIgnoreCase) ||
            model.CustomerPricing.Equals("CustomerPriceGroup", StringComparison.OrdinalIgnoreCase) ||
            model.CustomerPricing.Equals("PriceGroup", StringComparison.OrdinalIgnoreCase))
        {
            // Only these three sale codes are allowed for a price group. An empty SaleCode passes,
            // and ParseCustomerPricing then fills in 'Customer'.
            var validSaleCodes = new[] { "Customer", "Partner", "Distributor" };
            if (!string.IsNullOrEmpty(model.SaleCode) && !validSaleCodes.Any(v => v.Equals(model.SaleCode, StringComparison.OrdinalIgnoreCase)))
            {
                return (false, $"When Sale Type is 'Customer Price Group', Sale Code must be one of: Customer, Partner, or Distributor. Got '{model.SaleCode}'", entry, market, validFrom, validUntil, marketId, []);
            }
        }

        // Check for duplicate prices unless AllowDuplicates is true
        var duplicatePrices = new List<PriceEntryModel>();
        // With AllowDuplicates set, the search is skipped and the duplicate list stays empty.
        if (!model.AllowDuplicates)
        {
            var entryLink = _referenceConverter.GetContentLink(entry.Code);
            // Only records in the target market are candidates. A record in another market never
            // counts as a duplicate.
            var existingPrices = _priceDetailService.List(entryLink)
                .Where(p => p.MarketId == market.MarketId);

            // The requested sale type is parsed the same way the save will parse it, so the
            // comparison works on CustomerPricing values rather than raw text.
            var newCustomerPricing = ParseCustomerPricing(model.CustomerPricing, model.SaleCode);

            // A record is a duplicate only if market, currency (ignoring case), customer pricing
            // and minimum quantity all match and the validity windows overlap. Example: an
            // existing record starting at D1 with no end overlaps any new record starting later,
            // because a missing end is treated as open-ended.
            var duplicatePriceValues = existingPrices.Where(p =>
                p.UnitPrice.Currency.CurrencyCode.Equals(model.Currency, StringComparison.OrdinalIgnoreCase) &&
                CustomerPricingMatches(p.CustomerPricing, newCustomerPricing) &&
                p.MinQuantity == model.MinQuantity &&
                DateRangesOverlap(p.ValidFrom, p.ValidUntil, validFrom, validUntil)
            ).ToList();

            // Convert duplicate price values to price entries
            duplicatePrices = duplicatePriceValues.Select(p => MapToPriceEntry(p, entry.Code)).ToList();
        }

        // Success carries an empty error string and may still carry duplicates.
        return (true, string.Empty, entry, market, validFrom, validUntil, marketId, duplicatePrices);
    }

    /// <summary>
    /// Changes one stored record, identified by PriceValueId, by merging in only the fields
    /// supplied in the model. Checks run in order: something to change, item lookup, Edit plus
    /// Publish rights, id present, record still present, then the merged values. The item's full
    /// list is written back with that one record swapped, and the entry and its parents are
    /// republished.
    /// </summary>
    public async Task<PriceActionResult> UpdatePriceAsync(UpdatePriceModel model)
    {
        // Validate that at least one editable field is provided
        if (!model.HasUpdateValues)
        {
            return new PriceActionResult
            {
                Success = false,
                Message = "At least one editable field must be provided (Price, Currency, ValidFrom, ValidUntil, CustomerPricing, SaleCode, MinQuantity)"
            };
        }

        var contentLink = _referenceConverter.GetContentLink(model.ItemCode);
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            return new PriceActionResult
            {
                Success = false,
                Message = $"Item '{model.ItemCode}' not found"
            };
        }

        if (!_contentLoader.TryGet<EntryContentBase>(contentLink, out var entry))
        {
            return new PriceActionResult
            {
                Success = false,
                Message = $"Item '{model.ItemCode}' is not a catalog entry"
            };
        }

        // Evaluate edit/publish access and surface the reason if it fails.
        try
        {
            _accessEvaluator.EnsureAccess(entry, AccessLevel.Edit);
            _accessEvaluator.EnsureAccess(entry, AccessLevel.Publish);
        }
        catch (Exception accessEx)
        {
            return new PriceActionResult { Success = false, Message = $"Access denied: {accessEx.Message}" };
        }

        // The list is read before the id check so the id can be looked up in it. The same list is
        // reused when writing back.
        var allPrices = _priceDetailService.List(contentLink).ToList();

        // PriceValueId is required — it's the only reliable way to identify a specific price record.
        // Without it there is no way to disambiguate when two records carry the same market+currency.
        if (model.PriceValueId <= 0)
        {
            // Ids of zero or below are refused before any lookup, because market and currency
            // alone cannot single out a record.
            return new PriceActionResult
            {
                Success = false,
                Message = "PriceValueId is required to identify the record to update"
            };
        }

        // The lookup is by id only; market and currency are not compared. A missing id is reported
        // as a stale record.
        var priceToUpdate = allPrices.FirstOrDefault(p => p is not null && p.PriceValueId == model.PriceValueId);

        if (priceToUpdate == null)
        {
            return new PriceActionResult
            {
                Success = false,
                Message = $"Price record no longer exists (PriceValueId {model.PriceValueId}). It was likely deleted or modified by another user. Re-list prices for '{model.ItemCode}' to see the current records."
            };
        }

        // The key is built from the entry's code, so the replacement record belongs to the same
        // item whatever key the original carried.
        var catalogKey = new CatalogKey(entry.Code);

        // Build the updated PriceValue from the existing record
        var updatedPrice = BuildUpdatedPrice(priceToUpdate, model, catalogKey);

        // Validate updated values
        var validationError = ValidateUpdatedPrice(updatedPrice, model);
        // Validation runs on the merged value, after building. BuildUpdatedPrice keeps the
        // original dates when parsing fails, and ValidateUpdatedPrice is what turns those cases
        // into errors.
        if (validationError != null)
        {
            return new PriceActionResult
            {
                Success = false,
                Message = validationError
            };
        }

        // Replace the target item in the list
        var pricesForUpdate = new System.Collections.Generic.List<IPriceValue>();
        // Walking the whole list keeps every other record in its position. Only the record with
        // the matching id is swapped for the rebuilt value.
        foreach (var priceValue in allPrices)
        {
            if (priceValue is not null && priceValue.PriceValueId == model.PriceValueId)
            {
                pricesForUpdate.Add(updatedPrice);
            }
            else
            {
                pricesForUpdate.Add(priceValue);
            }
        }

        // Nothing is saved if any earlier check failed. From here on, failures in the republish
        // are only logged.
        _priceService.SetCatalogEntryPrices(catalogKey, pricesForUpdate);

        // Refresh parent product to trigger search index update
        RefreshParentProductAfterPriceChange(entry);

        // Get updated item details
        var priceEntry = MapToPriceEntry(updatedPrice, entry.Code);

        // The returned entry is mapped from the merged in-memory value, not re-read from storage.
        return new PriceActionResult
        {
            Success = true,
            Message = $"Price record updated successfully for item '{model.ItemCode}'",
            PriceEntry = priceEntry
        };
    }

    /// <summary>
    /// Builds an updated PriceValue by merging model changes with the original.
    /// </summary>
    private PriceValue BuildUpdatedPrice(IPriceValue original, UpdatePriceModel model, CatalogKey catalogKey)
    {
        // Each field falls back to the original when the model leaves it null. Example: an
        // original of 10.00 EUR with MinQuantity 0, updated with only Price 12.50, becomes 12.50
        // EUR with MinQuantity 0 and the same dates.
        var newCurrency = model.Currency ?? original.UnitPrice.Currency.CurrencyCode;
        var newPriceAmount = model.Price ?? original.UnitPrice.Amount;
        var newMinQuantity = model.MinQuantity ?? original.MinQuantity;

        // Parse ValidFrom if provided
        var newValidFrom = original.ValidFrom;
        // A ValidFrom that does not parse is left at the original here. ValidateUpdatedPrice
        // reports it as an error afterwards, so the merged value is never saved.
        if (model.ValidFrom != null)
        {
            try
            {
                newValidFrom = ParsePriceDateTimeAsUtc(model.ValidFrom);
            }
            catch { /* keep original on parse failure */ }
        }

        // Parse ValidUntil if provided ("none" = remove validity period)
        var newValidUntil = original.ValidUntil;
        if (model.ValidUntil != null)
        {
            // 'none', ignoring case, clears the end date so the price has no end.
            if (model.ValidUntil.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                newValidUntil = null;
            }
            else
            {
                try
                {
                    newValidUntil = ParsePriceDateTimeAsUtc(model.ValidUntil);
                }
                catch { /* keep original on parse failure */ }
            }
        }

        // Rebuild CustomerPricing if type or code changed
        var newCustomerPricing = original.CustomerPricing;
        // Sale type and sale code are rebuilt together because ParseCustomerPricing needs both.
        // Example: an original price group with code 'Partner' and a model giving only SaleCode
        // 'Distributor' formats the type as 'Customer Price Group' and yields a price group
        // 'Distributor'. A type that FormatCustomerPricingType does not name comes back as
        // AllCustomers.
        if (model.CustomerPricing != null || model.SaleCode != null)
        {
            var type = model.CustomerPricing ?? FormatCustomerPricingType(original.CustomerPricing.PriceTypeId);
            var code = model.SaleCode ?? original.CustomerPricing.PriceCode;
            newCustomerPricing = ParseCustomerPricing(type, code);
        }

        // MarketId is always kept from the original, so an update can never move a record to
        // another market.
        return new PriceValue
        {
            CatalogKey = catalogKey,
            MarketId = original.MarketId,
            CustomerPricing = newCustomerPricing,
            MinQuantity = newMinQuantity,
            UnitPrice = new Money(newPriceAmount, new Currency(newCurrency)),
            ValidFrom = newValidFrom,
            ValidUntil = newValidUntil
        };
    }

    /// <summary>
    /// Validates updated price values. Returns null if valid, error message if not.
    /// </summary>
    private string ValidateUpdatedPrice(PriceValue updatedPrice, UpdatePriceModel model)
    {
        // Check if new currency is valid for the market
        if (model.Currency != null)
        {
            // Checked only when the currency is being changed. A market that can no longer be
            // found skips the check rather than failing.
            var market = _marketService.GetMarket(updatedPrice.MarketId);
            if (market != null)
            {
                var marketCurrencies = market.Currencies.Select(c => c.CurrencyCode).ToList();
                if (!marketCurrencies.Contains(model.Currency, StringComparer.OrdinalIgnoreCase))
                {
                    return $"Currency '{model.Currency}' is not supported in market '{updatedPrice.MarketId.Value}'";
                }
            }
        }

        // Check the date formats
        if (model.ValidFrom != null && !DateTime.TryParseExact(model.ValidFrom.Trim(), PriceDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var _))
        {
            // The format is checked again here because the merge silently kept the original value
            // on a parse failure. Without this check, the update would succeed with the old date.
            return $"Invalid ValidFrom date format: '{model.ValidFrom}'";
        }
        // An empty ValidUntil skips this check, and the merge keeps the original end date. 'none'
        // is accepted because it means no end date.
        if (!string.IsNullOrEmpty(model.ValidUntil) && !model.ValidUntil.Equals("none", StringComparison.OrdinalIgnoreCase) && !DateTime.TryParseExact(model.ValidUntil.Trim(), PriceDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var _))
        {
            return $"Invalid ValidUntil date format: '{model.ValidUntil}'";
        }

        // Check date range validity
        if (updatedPrice.ValidUntil.HasValue && updatedPrice.ValidFrom >= updatedPrice.ValidUntil.Value)
        {
            // Runs on merged values, so changing only one side is enough to fail. Example: moving
            // ValidFrom past an untouched ValidUntil is rejected.
            return "ValidFrom must be before ValidUntil";
        }

        return null; // Validation passed
    }

    /// <summary>
    /// Removes one stored record, identified by PriceValueId, by writing back the item's list
    /// without it. Unlike update, it also requires a priceable type. Rights are checked before the
    /// id, so a caller without Delete or Publish rights gets the access message even when the id is
    /// missing.
    /// </summary>
    public async Task<PriceActionResult> DeletePriceAsync(DeletePriceModel model)
    {
        var contentLink = _referenceConverter.GetContentLink(model.ItemCode);

        // Check if item exists
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            return new PriceActionResult
            {
                Success = false,
                Message = $"Item '{model.ItemCode}' not found"
            };
        }

        // Check if item is a catalog entry
        if (!_contentLoader.TryGet<EntryContentBase>(contentLink, out var entry))
        {
            return new PriceActionResult
            {
                Success = false,
                Message = $"Item '{model.ItemCode}' is not a catalog entry"
            };
        }

        // Check if item is priceable
        if (!IsPriceableItem(entry))
        {
            return new PriceActionResult
            {
                Success = false,
                Message = $"Item '{model.ItemCode}' is not priceable (must be Variant, Package, or Dynamic Package)"
            };
        }

        // Check Delete/Publish rights and surface the reason if it fails.
        try
        {
            _accessEvaluator.EnsureAccess(entry, AccessLevel.Delete);
            _accessEvaluator.EnsureAccess(entry, AccessLevel.Publish);
        }
        catch (Exception accessEx)
        {
            return new PriceActionResult { Success = false, Message = $"Access denied: {accessEx.Message}" };
        }

        // PriceValueId is required — it's the only reliable way to identify a specific price record.
        if (model.PriceValueId <= 0)
        {
            return new PriceActionResult
            {
                Success = false,
                Message = "PriceValueId is required to identify the record to delete"
            };
        }

        // Get all existing prices of the item across all markets
        var allPrices = _priceDetailService.List(contentLink).ToList();

        // Trust the supplied PriceValueId; no market/currency cross-check needed since PriceValueId
        // already unambiguously identifies the record.
        var priceToDelete = allPrices.FirstOrDefault(p => p is not null && p.PriceValueId == model.PriceValueId);
        // Reported as a stale record so the caller knows to re-list before retrying.
        if (priceToDelete == null)
        {
            return new PriceActionResult
            {
                Success = false,
                Message = $"Price record no longer exists (PriceValueId {model.PriceValueId}). It was likely deleted by another user. Re-list prices for '{model.ItemCode}' to see the current records."
            };
        }

        // Create new list without the specific price value
        var remainingPrices = allPrices.Where(p => p is null || p.PriceValueId != model.PriceValueId).ToList();

        var catalogKey = new CatalogKey(entry.Code);
        // Saving the shortened list is what deletes the record. The other records are passed
        // through unchanged.
        _priceService.SetCatalogEntryPrices(catalogKey, remainingPrices);

        // Refresh parent product to trigger search index update
        RefreshParentProductAfterPriceChange(entry);

        return await Task.FromResult(new PriceActionResult
        {
            Success = true,
            Message = $"Price record deleted successfully for item '{model.ItemCode}'"
        });
    }

    /// <summary>
    /// Refreshes the parent products after a price change to trigger a search index update.
    /// Parent products are resolved via the relation repository.
    /// </summary>
    private void RefreshParentProductAfterPriceChange(EntryContentBase entry)
    {
        // Single-item path: resolve the parents and republish immediately. Bulk updates instead
        // collect parent links from ExecutePartialUpdateForItemAsync and call
        // RefreshParentProducts once at the end.
        var parentLinks = ResolveParentProductLinks(entry);
        RefreshParentProducts(entry, parentLinks);
    }

    /// <summary>
    /// Parents are read from ProductVariation relations in which this entry is the child. A lookup
    /// failure is logged and treated as having no parents, so the price save that triggered it
    /// still reports success.
    /// </summary>
    private List<ContentReference> ResolveParentProductLinks(EntryContentBase entry)
    {
        try
        {
            return _relationRepository.GetParents<ProductVariation>(entry.ContentLink)
                .Select(relation => relation.Parent)
                .ToList();
        }
        catch (Exception ex)
        {
            _log.Warning("Failed to resolve parent products for price-change refresh.", ex);
            return [];
        }
    }

    /// <summary>
    /// Clears the cached price details of the parent products and republishes the entry and each
    /// parent product (Publish | ForceCurrentVersion) so the search index is updated.
    /// Failures are logged but do not fail the price save itself.
    /// </summary>
    private void RefreshParentProducts(EntryContentBase entry, IReadOnlyCollection<ContentReference> parentProductLinks)
    {
        // One try block covers every step. A failure at any point, such as a missing Publish right
        // on a parent, stops the remaining saves and is only logged. Price changes made before
        // this call stay committed.
        try
        {
            foreach (var parentLink in parentProductLinks)
            {
                // Cache keys are built from each parent's code. A link with no code is skipped for
                // eviction but is still loaded and saved below.
                var parentCode = _referenceConverter.GetCode(parentLink);
                if (!string.IsNullOrEmpty(parentCode))
                {
                    // Evicts only this server's copy of the parent's cached price details, keyed
                    // by the parent code.
                    _synchronizedCache.RemoveLocal($"EP:PriceDetails:{parentCode}");
                }
            }

            // Save the target entry once.
            var writableEntry = entry.CreateWritableClone();
            // Loaded content is read-only, so a writable clone is saved. Publish with
            // ForceCurrentVersion overwrites the current version instead of creating a new one,
            // and the save requires Publish rights.
            _contentRepository.Save(writableEntry,
                EPiServer.DataAccess.SaveAction.Publish | EPiServer.DataAccess.SaveAction.ForceCurrentVersion,
                EPiServer.Security.AccessLevel.Publish);

            // Fetch and save each parent product once (non-entry links silently skipped).
            var parents = _contentLoader.GetItems(parentProductLinks, new EPiServer.Core.LoaderOptions
                {
                    EPiServer.Core.LanguageLoaderOption.FallbackWithMaster()
                })
                .OfType<EntryContentBase>();

            // Only links that load as catalog entries are saved. GetItems falls back to the master
            // language when the current language version is missing.
            foreach (var parent in parents)
            {
                var writableParent = parent.CreateWritableClone();
                _contentRepository.Save(writableParent,
                    EPiServer.DataAccess.SaveAction.Publish | EPiServer.DataAccess.SaveAction.ForceCurrentVersion,
                    EPiServer.Security.AccessLevel.Publish);
            }
        }
        catch (Exception ex)
        {
            // Logged as a warning only; the caller's result is unaffected.
            _log.Warning("Failed to save content for indexing after price update.", ex);
        }
    }

    /// <summary>
    /// Turns a bulk request into the list of item codes it will touch, throwing ArgumentException
    /// when nothing usable is found. Skipped inputs are not thrown but written to
    /// model.ValidationWarnings, so the model is changed in place. Product mode returns the
    /// readable variants of one product. Manual mode returns the valid codes the caller listed.
    /// Import mode returns the distinct codes of the CSV's valid rows.
    /// </summary>
    public async Task<System.Collections.Generic.IEnumerable<string>> PrepareBulkUpdateAsync(BulkPriceUpdateModel model)
    {
        var itemCodes = new System.Collections.Generic.List<string>();

        switch (model.SelectionMode)
        {
            case BulkSelectionMode.Product:
                if (string.IsNullOrWhiteSpace(model.ProductCode))
                {
                    throw new ArgumentException("ProductCode is required for Product mode");
                }

                var productLink = _referenceConverter.GetContentLink(model.ProductCode);
                if (ContentReference.IsNullOrEmpty(productLink))
                {
                    throw new ArgumentException($"Product '{model.ProductCode}' not found");
                }

                if (!_contentLoader.TryGet<EntryContentBase>(productLink, out var productEntry))
                {
                    throw new ArgumentException($"'{model.ProductCode}' is not a catalog entry");
                }

                // Get all child variants using ProductVariation relations.
                // GetChildren<ProductVariation>(parent) returns relations with Parent=productLink,
                // Child=variantLink — keep readable VariationContent children only.
                foreach (var relation in _relationRepository.GetChildren<ProductVariation>(productLink))
                {
                    // Children that are not variants, or that the user cannot read, are left out
                    // silently rather than reported.
                    if (_contentLoader.TryGet<VariationContent>(relation.Child, out var child) &&
                        _accessEvaluator.HasAccess(child, AccessLevel.Read))
                    {
                        itemCodes.Add(child.Code);
                    }
                }

                // A product with no readable variant children fails here, before any price filter
                // applies.
                if (itemCodes.Count == 0)
                {
                    throw new ArgumentException($"Product '{model.ProductCode}' has no variants");
                }

                // When MarketId or Currency filters are provided, narrow the target set to only
                // variants that already have a matching price.
                if (!string.IsNullOrWhiteSpace(model.MarketId) || !string.IsNullOrWhiteSpace(model.Currency))
                {
                    // Each variant's stored records are checked, and a variant is kept if any
                    // record matches the given market and currency. Example: MarketId set and
                    // Currency empty keeps every variant that has any price in that market.
                    itemCodes = itemCodes.Where(code => HasMatchingPrice(_referenceConverter.GetContentLink(code), model)).ToList();
                    if (itemCodes.Count == 0)
                    {
                        throw new ArgumentException(
                            $"No variants of '{model.ProductCode}' have existing prices {DescribePriceFilter(model)}. " +
                            "Use price_bulk_update with SelectionMode=Manual and specific ItemCodes to target variants directly.");
                    }
                }
                break;

            case BulkSelectionMode.Manual:
                // Manual mode needs at least one code. Blank codes are dropped below, so a list of
                // only blanks ends in the 'No valid variants found' error.
                if (!model.ItemCodes.Any())
                {
                    throw new ArgumentException("ItemCodes is required for Manual mode");
                }

                var validatedItems = new System.Collections.Generic.List<string>();
                var validationErrors = new System.Collections.Generic.List<string>();
                var itemContentLinks = new System.Collections.Generic.List<ContentReference>();

                // Codes are trimmed before lookup, and blank entries are dropped without a
                // warning. Codes that are not found or are not variants are collected, and if
                // every code fails, the whole list goes into the exception message.
                foreach (var rawCode in model.ItemCodes!)
                {
                    if (string.IsNullOrWhiteSpace(rawCode))
                    {
                        continue;
                    }

                    var trimmedCode = rawCode.Trim();
                    var link = _referenceConverter.GetContentLink(trimmedCode);
                    if (ContentReference.IsNullOrEmpty(link))
                    {
                        validationErrors.Add($"'{trimmedCode}' (not found)");
                        continue;
                    }

                    // Only variants pass. Packages and other entries are refused here even though
                    // the single-price calls accept them.
                    if (!_contentLoader.TryGet<VariationContent>(link, out _))
                    {
                        validationErrors.Add($"'{trimmedCode}' (not a variant)");
                        continue;
                    }

                    validatedItems.Add(trimmedCode);
                    itemContentLinks.Add(link);
                }

                if (validatedItems.Count == 0)
                {
                    var errorList = string.Join(", ", validationErrors);
                    throw new ArgumentException($"No valid variants found. Invalid items: {errorList}");
                }

                // Some valid codes remain, so the skipped codes become a warning instead of an
                // error.
                if (validationErrors.Count > 0)
                {
                    model.ValidationWarnings = $"{validationErrors.Count} item(s) skipped: {string.Join(", ", validationErrors)}";
                }

                // All valid items MUST share the same product parent.
                // Compare by parent ContentReference (product).
                var parentLinks = new System.Collections.Generic.HashSet<ContentReference>(ContentReferenceComparer.IgnoreVersion);
                // Parent links are collected without regard to version. A variant with no product
                // parent adds nothing and never causes the check to fail; two variants under
                // different products do.
                foreach (var link in itemContentLinks)
                {
                    foreach (var relation in _relationRepository.GetParents<ProductVariation>(link))
                    {
                        parentLinks.Add(relation.Parent);
                    }
                }

                if (parentLinks.Count > 1)
                {
                    throw new ArgumentException(
                        "All item codes in Manual mode must belong to the same product. " +
                        "The provided codes span multiple products.");
                }

                // Read rights are not checked for Manual codes here.
                // ExecutePartialUpdateForItemAsync checks Edit and Publish per item.
                itemCodes.AddRange(validatedItems);
                break;

            case BulkSelectionMode.Import:
                if (string.IsNullOrWhiteSpace(model.CsvData))
                {
                    throw new ArgumentException("CsvData is required for Import mode");
                }

                // The CSV is parsed here only to find codes and warnings.
                // ExecuteImportBulkUpdateAsync parses it again before writing.
                var parseResult = await ParseCsvImportAsync(model.CsvData);

                if (!parseResult.ValidRows.Any())
                {
                    var errorDetails = string.Join("; ", parseResult.Errors.Select(e => $"Row {e.RowNumber}: {e.Error}"));
                    throw new ArgumentException($"No valid rows found. CSV parsing errors: {errorDetails}");
                }

                // Report parse errors but continue with valid rows — partial failures allowed
                if (parseResult.Errors.Any())
                {
                    var errorDetails = string.Join("; ", parseResult.Errors.Select(e => $"Row {e.RowNumber}: {e.Error}"));
                    model.ValidationWarnings = $"{parseResult.Errors.Count()} row(s) skipped: {errorDetails}";
                }

                // An item that appears on several rows is listed once, ignoring case.
                itemCodes.AddRange(parseResult.ValidRows.Select(r => r.ItemCode).Distinct(StringComparer.OrdinalIgnoreCase));
                break;

            default:
                // Any selection mode not handled above is refused rather than treated as empty.
                throw new ArgumentException($"Unknown selection mode: {model.SelectionMode}");
        }

        return itemCodes;
    }

    /// <summary>
    /// Applies the same partial field changes to every matching record of each target item. One
    /// item's failure is caught and recorded without stopping the rest, so a run can partly
    /// succeed. Parents are republished once at the end, after all saves.
    /// </summary>
    public async Task<BulkPriceUpdateResult> ExecuteBulkUpdateAsync(BulkPriceUpdateModel model)
    {
        var succeededItems = new System.Collections.Generic.List<string>();
        var failedItems = new System.Collections.Generic.List<BulkUpdateFailure>();

        // Partial update mode: only the provided fields are merged into the existing price records.

        if (model.SelectionMode == BulkSelectionMode.Import)
        {
            // Import mode has its own per-row path, which creates or replaces records instead of
            // merging fields.
            return await ExecuteImportBulkUpdateAsync(model);
        }

        System.Collections.Generic.IEnumerable<string> itemCodes;

        if (model.SelectionMode == BulkSelectionMode.Product)
        {
            // Confirmed product update — the variant codes resolved during preparation are passed in ItemCodes.
            itemCodes = model.ItemCodes.ToList();
        }
        else
        {
            // Manual mode is validated again here, including the same-product rule, so execution
            // does not depend on an earlier prepare call.
            itemCodes = await PrepareBulkUpdateAsync(model);
        }

        // Confirmed Product mode relies on the caller passing the variant list from
        // PrepareBulkUpdateAsync. An empty list fails the whole call before any item is touched.
        if (model.SelectionMode == BulkSelectionMode.Product && !itemCodes.Any())
        {
            throw new ArgumentException("ItemCodes is required for confirmed Product mode");
        }

        // Collect unique parent product links across all successful item updates
        // so we can refresh the parent(s) AFTER all price changes are committed.
        var parentLinksToRefresh = new System.Collections.Generic.HashSet<ContentReference>(ContentReferenceComparer.IgnoreVersion);

        // Items are processed one after another. Each call reads, merges and saves that item's
        // prices before the next one starts.
        foreach (var itemCode in itemCodes)
        {
            try
            {
                // Collect parent links but defer the refresh until the loop finishes.
                var parents = await ExecutePartialUpdateForItemAsync(itemCode, model);
                foreach (var parentLink in parents)
                {
                    parentLinksToRefresh.Add(parentLink);
                }

                succeededItems.Add(itemCode);
            }
            catch (Exception ex)
            {
                // The exception message becomes the failure text. This covers access, market, no
                // matching record and merged-value errors.
                failedItems.Add(new BulkUpdateFailure
                {
                    ItemCode = itemCode,
                    Error = ex.Message
                });
            }
        }

        // Refresh each unique parent product once, now that all variant price saves are done.
        if (parentLinksToRefresh.Count > 0 && succeededItems.Count > 0)
        {
            // RefreshParentProducts always republishes the entry it is given, so the first
            // succeeded item stands in as that entry. Other succeeded variants are not republished
            // individually; only the collected parents are. If nothing succeeded, no refresh runs.
            var firstSucceededLink = _referenceConverter.GetContentLink(succeededItems[0]);
            if (_contentLoader.TryGet<EntryContentBase>(firstSucceededLink, out var representativeEntry))
            {
                RefreshParentProducts(representativeEntry, parentLinksToRefresh.ToList());
            }
        }

        // The total counts attempted items: successes plus failures.
        var totalItems = succeededItems.Count + failedItems.Count;

        return new BulkPriceUpdateResult
        {
            TotalItems = totalItems,
            SucceededItems = succeededItems,
            FailedItems = failedItems,
            Message = $"Bulk update completed: {succeededItems.Count} succeeded, {failedItems.Count} failed out of {totalItems} items"
        };
    }

    /// <summary>
    /// Checks if a content link has at least one price matching the given market and/or currency.
    /// </summary>
    private bool HasMatchingPrice(ContentReference contentLink, BulkPriceUpdateModel model)
    {
        // An empty filter value matches anything. With both filters set, a record must match both
        // market and currency, each ignoring case.
        var prices = _priceDetailService.List(contentLink);

        return prices.Any(p =>
            (string.IsNullOrWhiteSpace(model.MarketId) || p.MarketId.Value.Equals(model.MarketId, StringComparison.OrdinalIgnoreCase)) &&
            (string.IsNullOrWhiteSpace(model.Currency) || p.UnitPrice.Currency.CurrencyCode.Equals(model.Currency, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Produces a human-readable summary of MarketId/Currency filters for error messages.
    /// </summary>
    private static string DescribePriceFilter(BulkPriceUpdateModel model)
    {
        // Called only when at least one filter is set, so the last branch assumes Currency.
        if (!string.IsNullOrWhiteSpace(model.MarketId) && !string.IsNullOrWhiteSpace(model.Currency))
        {
            return $"in market '{model.MarketId}' with currency '{model.Currency}'";
        }

        if (!string.IsNullOrWhiteSpace(model.MarketId))
        {
            return $"in market '{model.MarketId}'";
        }

        return $"with currency '{model.Currency}'";
    }

    /// <summary>
    /// Executes a partial update for a single item: finds all matching price records (by market/currency)
    /// and updates them. Returns the parent product ContentReferences so the caller can refresh
    /// parents AFTER all price changes are committed.
    /// </summary>
    private async Task<List<ContentReference>> ExecutePartialUpdateForItemAsync(string itemCode, BulkPriceUpdateModel model)
    {
        // Failures throw InvalidOperationException or the access exception, and the bulk loop
        // turns either into a failed item.
        var contentLink = _referenceConverter.GetContentLink(itemCode);
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            throw new InvalidOperationException($"Item '{itemCode}' not found");
        }

        // Only variants may be bulk updated, matching the rule in PrepareBulkUpdateAsync.
        if (!_contentLoader.TryGet<VariationContent>(contentLink, out var entry))
        {
            throw new InvalidOperationException($"Item '{itemCode}' is not a variant. Only variants can be bulk updated");
        }

        _accessEvaluator.EnsureAccess(entry, AccessLevel.Edit);
        _accessEvaluator.EnsureAccess(entry, AccessLevel.Publish);

        var catalogKey = new CatalogKey(entry.Code);
        var existingPrices = _priceDetailService.List(contentLink).ToList();

        // Find ALL matching price records by market/currency
        var market = _marketService.GetMarket(new MarketId(model.MarketId));
        // The market is looked up per item, so an unknown market makes every item fail with the
        // same message rather than failing the call.
        if (market == null || !market.IsEnabled)
        {
            throw new InvalidOperationException($"Market '{model.MarketId}' does not exist or is disabled");
        }

        // Matching looks at market and currency only, and an empty currency matches any, as in
        // HasMatchingPrice. Every record there receives the same overrides, whatever its sale
        // type, quantity or dates. Example: three EUR records in one market with MinQuantity 0,
        // 10 and 50, and a model Price of 9.99, all end up at 9.99.
        var matchingPrices = existingPrices
            .Where(p => p.MarketId == market.MarketId
                && (string.IsNullOrWhiteSpace(model.Currency) || p.UnitPrice.Currency.CurrencyCode.Equals(model.Currency, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // An item with no record in that market and currency fails instead of getting a new
        // record; bulk updates never create prices.
        if (matchingPrices.Count == 0)
        {
            throw new InvalidOperationException($"No existing prices found for item '{itemCode}' in market '{model.MarketId}' with currency '{model.Currency}'");
        }

        // Build updated prices: replace ALL matching entries with same target values
        var updatedPricesList = new System.Collections.Generic.List<IPriceValue>();

        // The rebuilt list keeps non-matching records in place and in order.
        foreach (var price in existingPrices)
        {
            if (matchingPrices.Contains(price))
            {
                // Replace this entry with the target values
                var updatedPrice = ApplyPartialUpdate(price, model, catalogKey);
                // A merge that fails validation throws before the save, so none of this item's
                // records change.
                ValidateMergedPrice(updatedPrice, itemCode);
                updatedPricesList.Add(updatedPrice);
            }
            else
            {
                // Keep as-is
                updatedPricesList.Add(price);
            }
        }

        // One save per item. Earlier items in the run are already committed if a later one fails.
        _priceService.SetCatalogEntryPrices(catalogKey, updatedPricesList);

        // Return parent links so the caller can refresh them AFTER all variant saves are complete.
        return ResolveParentProductLinks(entry);
    }

    /// <summary>
    /// Merges partial update fields with an existing price value.
    /// Only non-null fields from the model are applied; others default to original.
    /// </summary>
    private PriceValue ApplyPartialUpdate(IPriceValue original, BulkPriceUpdateModel model, CatalogKey catalogKey)
    {
        // Merge: model overrides → original fallback
        var price = model.Price ?? original.UnitPrice.Amount;
        // Currency is always kept. In bulk updates, the currency selects the records and cannot
        // itself be changed.
        var currency = original.UnitPrice.Currency.CurrencyCode;
        var validFrom = model.ValidFrom ?? original.ValidFrom;
        // A null ValidUntil keeps the original end date, so this path cannot clear an existing end
        // date.
        var validUntil = model.ValidUntil ?? original.ValidUntil;
        var minQuantity = model.MinQuantity ?? original.MinQuantity;
        var customerPricing = original.CustomerPricing;

        // CustomerPricing merge: override if either field is provided
        if (model.CustomerPricing != null || model.SaleCode != null)
        {
            // Same round trip as in BuildUpdatedPrice: the original type is formatted to text and
            // parsed back together with the new or original code.
            var pricingType = model.CustomerPricing ?? FormatCustomerPricingType(original.CustomerPricing.PriceTypeId);
            var saleCode = model.SaleCode ?? original.CustomerPricing.PriceCode;
            customerPricing = ParseCustomerPricing(pricingType, saleCode);
        }

        return new PriceValue
        {
            CatalogKey = catalogKey,
            MarketId = original.MarketId,
            CustomerPricing = customerPricing,
            MinQuantity = minQuantity,
            UnitPrice = new Money(price, new Currency(currency)),
            ValidFrom = validFrom,
            ValidUntil = validUntil
        };
    }

    /// <summary>
    /// Validates merged price values before persistence.
    /// </summary>
    private static void ValidateMergedPrice(PriceValue price, string itemCode)
    {
        // Checks the merged value, not the input, so a record that already breaks a rule fails
        // even when the model does not touch that field. A price of zero is refused as well as
        // negatives.
        if (price.UnitPrice.Amount <= 0)
        {
            throw new InvalidOperationException($"Price for '{itemCode}' must be positive, got {price.UnitPrice.Amount}");
        }

        // Zero is allowed for MinQuantity; only negative values fail.
        if (price.MinQuantity < 0)
        {
            throw new InvalidOperationException($"MinQuantity for '{itemCode}' must not be negative, got {price.MinQuantity}");
        }

        // Equal dates fail as well as reversed ones.
        if (price.ValidUntil.HasValue && price.ValidFrom >= price.ValidUntil.Value)
        {
            throw new InvalidOperationException($"ValidFrom must be before ValidUntil for '{itemCode}'");
        }
    }

    /// <summary>
    /// Executes a CSV import: iterates valid parsed rows and calls SetCatalogEntryPrices per row.
    /// </summary>
    private async Task<BulkPriceUpdateResult> ExecuteImportBulkUpdateAsync(BulkPriceUpdateModel model)
    {
        // Each valid row is applied on its own, in file order. Rows that failed parsing are
        // reported as failures labelled by row number.
        var parseResult = await ParseCsvImportAsync(model.CsvData);

        var succeededItems = new System.Collections.Generic.List<string>();
        var failedItems = new System.Collections.Generic.List<BulkUpdateFailure>();

        // Record parse errors as failed items
        if (!parseResult.IsValid)
        {
            // Parse errors include file-level ones with row 0, such as a missing header column. In
            // that case there are no valid rows, and every failure is a parse failure.
            foreach (var parseError in parseResult.Errors)
            {
                failedItems.Add(new BulkUpdateFailure
                {
                    ItemCode = $"Row {parseError.RowNumber}",
                    Error = parseError.Error
                });
            }
        }

        foreach (var row in parseResult.ValidRows)
        {
            try
            {
                // Rows for the same item run one after another, and each row reads the list the
                // previous row saved.
                await ExecuteImportRowAsync(row);
                succeededItems.Add(row.ItemCode);
            }
            catch (Exception ex)
            {
                failedItems.Add(new BulkUpdateFailure
                {
                    ItemCode = row.ItemCode,
                    Error = ex.Message
                });
            }
        }

        // The total includes parse failures, so it can exceed the number of valid rows.
        var totalItems = succeededItems.Count + failedItems.Count;

        return new BulkPriceUpdateResult
        {
            TotalItems = totalItems,
            SucceededItems = succeededItems,
            FailedItems = failedItems,
            Message = $"Bulk import completed: {succeededItems.Count} succeeded, {failedItems.Count} failed out of {totalItems} items"
        };
    }

    /// <summary>
    /// Creates or replaces one record from a CSV row. Unlike the single-price create, it requires a
    /// variant, checks Edit rather than Create rights, and does no overlap search; it matches
    /// instead on a key that ignores dates. The work is synchronous, and a completed task is
    /// returned.
    /// </summary>
    private Task ExecuteImportRowAsync(BulkPriceImportRow row)
    {
        var contentLink = _referenceConverter.GetContentLink(row.ItemCode);
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            throw new InvalidOperationException($"Item '{row.ItemCode}' not found");
        }

        if (!_contentLoader.TryGet<EntryContentBase>(contentLink, out var entry))
        {
            throw new InvalidOperationException($"Item '{row.ItemCode}' is not a catalog entry");
        }

        if (!(entry is VariationContent variation))
        {
            throw new InvalidOperationException($"Item '{row.ItemCode}' is not a variant. Only variants can be bulk updated");
        }

        // Both rights are checked per row, so a file can partly fail on access.
        _accessEvaluator.EnsureAccess(variation, AccessLevel.Edit);
        _accessEvaluator.EnsureAccess(variation, AccessLevel.Publish);

        // Market and currency are checked here, not during parsing, because parsing never touches
        // the market service.
        var market = _marketService.GetMarket(new MarketId(row.Market));
        if (market == null || !market.IsEnabled)
        {
            throw new InvalidOperationException($"Market '{row.Market}' does not exist or is disabled");
        }

        var marketCurrencies = market.Currencies.Select(c => c.CurrencyCode).ToList();
        // The currency check ignores case, as on the single-price create.
        if (!marketCurrencies.Contains(row.Currency, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Currency '{row.Currency}' is not supported in market '{row.Market}'");
        }

        var catalogKey = new CatalogKey(variation.Code);
        var existingPrices = _priceDetailService.List(contentLink)
            .Cast<IPriceValue>()
            .ToList();

        // The row's sale type goes through the same mapping as single-price creates, so
        // 'PriceGroup' with an empty Sale Code becomes a price group with code 'Customer'.
        var customerPricing = ParseCustomerPricing(row.CustomerPricing, row.SaleCode);

        var newPrice = new PriceValue
        {
            CatalogKey = catalogKey,
            MarketId = market.MarketId,
            CustomerPricing = customerPricing,
            MinQuantity = row.MinQuantity,
            UnitPrice = new Money(row.Price, new Currency(row.Currency)),
            ValidFrom = row.ValidFrom,
            ValidUntil = row.ValidUntil
        };

        // Replace only a single unambiguous existing record with the same composite key.
        // A composite key (market, currency, quantity, customer pricing) may legitimately map to
        // several distinct records (e.g. different validity periods). Keeping only the first match
        // would delete those sibling records, so an ambiguous key is rejected with a clear error.
        var matchingPrices = existingPrices.Where(p =>
            p.MarketId == market.MarketId &&
            p.UnitPrice.Currency.CurrencyCode.Equals(row.Currency, StringComparison.OrdinalIgnoreCase) &&
            p.MinQuantity == row.MinQuantity &&
            CustomerPricingMatches(p.CustomerPricing, customerPricing)).ToList();

        // Example: two EUR records with quantity 0 for all customers, each covering a different
        // period, make this row fail without changing anything.
        if (matchingPrices.Count > 1)
        {
            throw new InvalidOperationException(
                $"Item '{variation.Code}' has {matchingPrices.Count} ambiguous price records for market '{row.Market}', " +
                $"currency '{row.Currency}', min quantity {row.MinQuantity}. Resolve duplicates before importing.");
        }

        if (matchingPrices.Count == 1)
        {
            // Replacing at the same index keeps the other records' order. IndexOf finds the exact
            // object taken from existingPrices.
            var index = existingPrices.IndexOf(matchingPrices[0]);
            existingPrices[index] = newPrice;
        }
        else
        {
            // No match means a new record is added alongside the existing ones.
            existingPrices.Add(newPrice);
        }

        _priceService.SetCatalogEntryPrices(catalogKey, existingPrices);
        // Parents are republished after every row, so a file with many rows for one product
        // republishes it many times.
        RefreshParentProductAfterPriceChange(variation);
        return Task.CompletedTask;
    }

    public async Task<IEnumerable<MarketInfo>> GetMarketsAsync()
    {
        // Disabled markets are included and flagged by IsEnabled. The write paths reject them.
        var markets = _marketService.GetAllMarkets();
        var marketInfos = new List<MarketInfo>();

        foreach (var market in markets)
        {
            var currencyCodes = market.Currencies.Select(c => c.CurrencyCode).ToList();
            marketInfos.Add(new MarketInfo
            {
                MarketId = market.MarketId.Value,
                MarketName = market.MarketName,
                IsEnabled = market.IsEnabled,
                Currencies = currencyCodes
            });
        }

        return await Task.FromResult(marketInfos);
    }

    public async Task<IEnumerable<string>> GetMarketCurrenciesAsync(string marketId)
    {
        // An unknown market gives an empty list; a disabled market still returns its currencies.
        var market = _marketService.GetMarket(new MarketId(marketId));
        if (market == null)
        {
            return await Task.FromResult(Enumerable.Empty<string>());
        }

        return await Task.FromResult(market.Currencies.Select(c => c.CurrencyCode).ToList());
    }

    public async Task<IEnumerable<string>> GetCustomerPricingTypesAsync()
    {
        // Only 'AllCustomers' is offered, although ParseCustomerPricing also accepts customer and
        // price group names.
        return await Task.FromResult(new List<string>
        {
            "AllCustomers"
        });
    }

    /// <summary>
    /// Parses CSV text into typed rows without touching the catalog. Item, market and currency
    /// existence are checked later, when rows are applied. A file-level problem returns a single
    /// error with row 0 and no rows; otherwise each data line yields either a row or an error.
    /// </summary>
    public Task<BulkImportParseResult> ParseCsvImportAsync(string csvData)
    {
        var validRows = new System.Collections.Generic.List<BulkPriceImportRow>();
        var errors = new System.Collections.Generic.List<BulkImportError>();

        if (string.IsNullOrWhiteSpace(csvData))
        {
            errors.Add(new BulkImportError { RowNumber = 0, Error = "CSV data is empty" });
            return Task.FromResult(new BulkImportParseResult { ValidRows = validRows, Errors = errors });
        }

        // Splitting on both CR and LF and dropping empty entries handles CRLF, LF and blank lines
        // alike. It also means a quoted field cannot span lines. Row numbers therefore count
        // non-empty lines.
        var lines = csvData.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 2)
        {
            errors.Add(new BulkImportError { RowNumber = 0, Error = "CSV must contain a header row and at least one data row" });
            return Task.FromResult(new BulkImportParseResult { ValidRows = validRows, Errors = errors });
        }

        // Parse header to build column map
        var columnMap = ParseCsvHeader(lines[0]);

        // A header missing any mandatory column stops the whole parse before any row is checked.
        var missingColumns = ValidateMandatoryCsvColumns(columnMap);
        if (missingColumns.Count > 0)
        {
            errors.Add(new BulkImportError { RowNumber = 0, Error = $"Missing mandatory columns: {string.Join(", ", missingColumns)}" });
            return Task.FromResult(new BulkImportParseResult { ValidRows = validRows, Errors = errors });
        }

        for (var i = 1; i < lines.Length; i++)
        {
            // Row 1 is the first data line; the header is not counted.
            var rowNumber = i;
            var (row, error) = ParseCsvDataRow(lines[i], columnMap, rowNumber);
            if (error != null)
            {
                errors.Add(new BulkImportError { RowNumber = rowNumber, Error = error });
            }
            else if (row != null)
            {
                validRows.Add(row);
            }
        }

        return Task.FromResult(new BulkImportParseResult { ValidRows = validRows, Errors = errors });
    }

    /// <summary>
    /// Parses a price date. A date-only value ("yyyy-MM-dd") is taken as UTC midnight;
    /// a value with a time ("yyyy-MM-dd HH:mm") is taken as local time and converted to UTC.
    /// </summary>
    internal static DateTime ParsePriceDateTimeAsUtc(string value)
    {
        // Trimming first tolerates stray spaces around a form or CSV value. A null value throws
        // here, and callers catch that as a format error.
        var trimmed = value.Trim();
        if (!DateTime.TryParseExact(trimmed, PriceDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            throw new FormatException($"'{trimmed}' is not a recognised date format. Use 'yyyy-MM-dd' or 'yyyy-MM-dd HH:mm'.");
        }

        // Length tells the two accepted formats apart: 'yyyy-MM-dd' is exactly 10 characters and
        // 'yyyy-MM-dd HH:mm' is 16. The timed form is read as server local time, so the stored UTC
        // value depends on the server's time zone. The date-only form is fixed at UTC midnight.
        if (trimmed.Length != 10)
        {
            return DateTime.SpecifyKind(parsed, DateTimeKind.Local).ToUniversalTime();
        }

        return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
    }

    /// <summary>
    /// Splits one line on commas, honouring double quotes. Commas inside quotes are kept, and a
    /// doubled quote inside quotes becomes a single quote. Example: a,"b,c","d""e" gives the three
    /// fields a, then b,c, then d"e. Fields are not trimmed here; callers trim them.
    /// </summary>
    private static string[] SplitCsvLine(string line)
    {
        var fields = new List<string>();
        var current = new System.Text.StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];

            if (inQuotes)
            {
                if (c == '"')
                {
                    // Check for escaped quote (doubled)
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    current.Append(c);
                }
            }
            else
            {
                // A quote outside quoting opens quoting wherever it appears, and the quote
                // characters themselves are never copied.
                if (c == '"')
                {
                    inQuotes = true;
                }
                else if (c == ',')
                {
                    fields.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
        }

        // The last field is added after the loop, so a line with N commas always gives N + 1
        // fields, including an empty trailing field.
        fields.Add(current.ToString());
        return fields.ToArray();
    }

    private static Dictionary<string, int> ParseCsvHeader(string headerLine)
    {
        // Each recognised header maps to its column index, and unknown headers are skipped. TryAdd
        // keeps the first column when two headers map to the same name, such as 'SaleType' and
        // 'Sale Type'.
        var columnNames = SplitCsvLine(headerLine);
        var columnMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < columnNames.Length; i++)
        {
            var columnName = columnNames[i].Trim();
            if (CsvColumnAliases.TryGetValue(columnName, out var standardName))
            {
                columnMap.TryAdd(standardName, i);
            }
        }

        return columnMap;
    }

    private static List<string> ValidateMandatoryCsvColumns(Dictionary<string, int> columnMap)
    {
        var missing = new List<string>();
        foreach (var mandatoryColumn in MandatoryCsvColumns)
        {
            if (!columnMap.ContainsKey(mandatoryColumn))
            {
                // Internal names are turned back into the user-facing header names, so the error
                // lists what to add to the file.
                var displayName = mandatoryColumn switch
                {
                    "ItemCode" => "Code",
                    "CustomerPricing" => "Sale Type",
                    "ValidFrom" => "Valid From",
                    "MinQuantity" => "Min Quantity",
                    _ => mandatoryColumn
                };
                missing.Add(displayName);
            }
        }

        return missing;
    }

    private static (BulkPriceImportRow? row, string? error) ParseCsvDataRow(string line, Dictionary<string, int> columnMap, int rowNumber)
    {
        // Fields are checked in a fixed order, and the first failure is returned as the row's only
        // error.
        var values = SplitCsvLine(line);

        string GetValue(string columnName)
        {
            // A short row yields empty strings for missing columns. These then fail the required
            // checks instead of throwing.
            return columnMap.TryGetValue(columnName, out var index) && index < values.Length
                ? values[index].Trim()
                : string.Empty;
        }

        var itemCode = GetValue("ItemCode");
        if (string.IsNullOrWhiteSpace(itemCode))
        {
            return (null, "Code is required");
        }

        var market = GetValue("Market");
        if (string.IsNullOrWhiteSpace(market))
        {
            return (null, "Market is required");
        }

        var currency = GetValue("Currency");
        if (string.IsNullOrWhiteSpace(currency))
        {
            return (null, "Currency is required");
        }

        var priceStr = GetValue("Price");
        // Invariant culture with NumberStyles.Any accepts a dot decimal point, thousands
        // separators and a currency symbol. A quoted 1,234.50 parses as 1234.50, while an unquoted
        // one would already have been split into two fields.
        if (string.IsNullOrWhiteSpace(priceStr) || !decimal.TryParse(priceStr, NumberStyles.Any, CultureInfo.InvariantCulture, out var price))
        {
            return (null, $"Invalid or missing Price value: '{GetValue("Price")}'");
        }

        // Zero and negative prices are refused.
        if (price <= 0)
        {
            return (null, "Price must be greater than zero");
        }

        var customerPricing = GetValue("CustomerPricing");
        if (string.IsNullOrWhiteSpace(customerPricing))
        {
            return (null, "Sale Type is required");
        }

        var saleCode = GetValue("SaleCode");
        // An empty Sale Code becomes null so ParseCustomerPricing applies its defaults.
        if (string.IsNullOrWhiteSpace(saleCode)) saleCode = null;

        var validFromStr = GetValue("ValidFrom");
        if (string.IsNullOrWhiteSpace(validFromStr))
        {
            return (null, $"Invalid or missing Valid From date: '{GetValue("ValidFrom")}'");
        }

        DateTime validFrom;
        try
        {
            // Dates are converted to UTC here, so rows carry ready-to-save values.
            validFrom = ParsePriceDateTimeAsUtc(validFromStr!);
        }
        catch
        {
            return (null, $"Invalid or missing Valid From date: '{validFromStr}'");
        }

        DateTime? validUntil = null;
        var validUntilStr = GetValue("ValidUntil");
        if (!string.IsNullOrWhiteSpace(validUntilStr))
        {
            DateTime validUntilDate;
            try
            {
                validUntilDate = ParsePriceDateTimeAsUtc(validUntilStr!);
            }
            catch
            {
                return (null, $"Invalid Valid To date: '{validUntilStr}'");
            }

            // Equal dates fail, the same rule the single-price create uses.
            if (validFrom >= validUntilDate)
            {
                return (null, $"Valid From must be before Valid To");
            }

            validUntil = validUntilDate;
        }

        var minQuantityStr = GetValue("MinQuantity");
        if (string.IsNullOrWhiteSpace(minQuantityStr) || !decimal.TryParse(minQuantityStr, NumberStyles.Any, CultureInfo.InvariantCulture, out var minQuantity))
        {
            return (null, $"Invalid or missing Min Quantity value: '{GetValue("MinQuantity")}'");
        }

        // Zero is allowed; only negative quantities fail.
        if (minQuantity < 0)
        {
            return (null, "Min Quantity must be zero or greater");
        }

        // The ! operators only silence nullability warnings; every value was already checked to be
        // non-blank above.
        return (new BulkPriceImportRow
        {
            ItemCode = itemCode!,
            Market = market!,
            Currency = currency!,
            Price = price,
            CustomerPricing = customerPricing!,
            SaleCode = saleCode,
            ValidFrom = validFrom,
            ValidUntil = validUntil,
            MinQuantity = minQuantity,
            RowNumber = rowNumber
        }, null);
    }

    // ========== Helper Methods ==========

    /// <summary>
    /// Gets priceable items (variants, packages, and dynamic packages) from a catalog.
    /// Returns both the priceable items and the count of items withheld due to access rights.
    /// </summary>
    private (List<ItemPriceDetailModel> PriceableItems, int WithheldCount) GetPriceableItemsFromCatalog(
    ContentReference catalogRef,
    PriceFilterModel filter)
    {
        // Walks every descendant of one catalog and keeps priceable entries that pass the item
        // filters. Filters run before the access check, so WithheldCount counts only blocked items
        // that would otherwise have matched. Prices come from GetPrices for the current UTC time,
        // one market at a time, unlike GetItemPricesAsync, which returns every stored record.
        var priceableItems = new List<ItemPriceDetailModel>();
        var withheldCount = 0;

        // Get all entries in the catalog
        var descendents = _contentLoader.GetDescendents(catalogRef);

        // Markets are read once per catalog and reused for every item.
        var markets = _marketService.GetAllMarkets();

        var now = DateTime.UtcNow;

        IMarket? targetMarket = null;
        if (filter.MarketId != null)
        {
            targetMarket = _marketService.GetMarket(new MarketId(filter.MarketId));
        }

        foreach (var itemRef in descendents)
        {
            // Load entry
            if (!_contentLoader.TryGet<EntryContentBase>(itemRef, out var entry))
            {
                // Descendants that are not catalog entries, such as category nodes, are skipped.
                continue;
            }

            // Check if it's a priceable type
            if (!IsPriceableItem(entry))
            {
                continue;
            }

            // Apply basic filters (before getting prices for efficiency)
            if (!MatchesBasicFilter(entry, filter))
            {
                continue;
            }

            // Check access rights
            if (!_accessEvaluator.HasAccess(entry, AccessLevel.Read))
            {
                // Counted only after the type and basic filters have passed.
                withheldCount++;
                continue;
            }

            // Get prices for this item
            var priceValues = new List<IPriceValue>();

            var catalogKey = new CatalogKey(entry.Code);

            if (targetMarket != null)
            {
                var marketPrices = _priceService.GetPrices(
                    targetMarket.MarketId,
                    now,
                    catalogKey,
                    new PriceFilter());
                priceValues.AddRange(marketPrices);
            }
            else if (string.IsNullOrEmpty(filter.MarketId))
            {
                // Get prices for ALL markets, one market at a time; an unknown market gets none
                foreach (var market in markets)
                {
                    var marketPrices = _priceService.GetPrices(
                        market.MarketId,
                        now,
                        catalogKey,
                        new PriceFilter());
                    priceValues.AddRange(marketPrices);
                }
            }

            if (filter.Currency != null)
            {
                // The currency filter compares codes exactly, so its case must match the stored
                // code.
                priceValues = priceValues.Where(p => p.UnitPrice.Currency.CurrencyCode == filter.Currency).ToList();
            }

            // Convert to price entries
            var priceEntries = priceValues.Select(p => MapToPriceEntry(p, entry.Code)).ToList();

            // If no prices match, skip this item
            if (priceEntries.Count == 0 && (filter.MarketId != null || filter.Currency != null))
            {
                // With a market or currency filter, an item left with no prices is dropped.
                // Without one, unpriced items stay in the list.
                continue;
            }

            // Get item type and product code
            var itemType = GetItemType(entry);
            var productCode = GetProductCode(entry);

            // Get access rights
            var rights = _accessEvaluator.GetRights(entry);

            var itemDetail = new ItemPriceDetailModel
            {
                ItemCode = entry.Code,
                ItemName = entry.DisplayName,
                ItemType = itemType,
                ProductCode = productCode,
                Prices = priceEntries,
                AccessRights = rights
            };

            priceableItems.Add(itemDetail);
        }

        return (priceableItems, withheldCount);
    }

    /// <summary>
    /// Bundles and products are not priceable here. Every create, delete and listing path depends
    /// on this check.
    /// </summary>
    private bool IsPriceableItem(EntryContentBase entry)
    {
        // Check if entry is a variant, package, or dynamic package
        return entry is VariationContent ||
               entry is PackageContent ||
               entry is DynamicPackageContent;
    }

    /// <summary>
    /// Cheap checks on entry data, run before any price lookup. The code must match exactly,
    /// ignoring case; the name matches as a substring, ignoring case; and type 'Package' also
    /// matches dynamic packages. A product code filter excludes every item without a product
    /// parent, which includes all packages.
    /// </summary>
    private bool MatchesBasicFilter(EntryContentBase entry, PriceFilterModel filter)
    {
        // Item code filter
        if (filter.ItemCode != null && !entry.Code.Equals(filter.ItemCode, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Item name filter
        if (filter.ItemName != null && !entry.DisplayName.Contains(filter.ItemName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Item type filter
        if (filter.ItemType != null)
        {
            var actualItemType = GetItemType(entry);
            var matches = filter.ItemType.Equals("Package", StringComparison.OrdinalIgnoreCase)
                ? actualItemType.Equals("Package", StringComparison.OrdinalIgnoreCase)
                    || actualItemType.Equals("DynamicPackage", StringComparison.OrdinalIgnoreCase)
                : actualItemType.Equals(filter.ItemType, StringComparison.OrdinalIgnoreCase);

            if (!matches)
            {
                return false;
            }
        }

        // Product code filter
        if (filter.ProductCode != null)
        {
            var productCode = GetProductCode(entry);
            if (productCode == null || !productCode.Equals(filter.ProductCode, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// An item is kept when at least one of its prices lies within both bounds, and its Prices list
    /// is not narrowed. Example: prices 5 and 50 with MinPrice 10 and MaxPrice 20 drop the item,
    /// since neither price is inside the range. With only MinPrice 10, the item stays and still
    /// shows the 5.
    /// </summary>
    private List<ItemPriceDetailModel> ApplyPriceFilters(List<ItemPriceDetailModel> items, PriceFilterModel filter)
    {
        // If no price filters, return items unchanged
        if (!filter.MinPrice.HasValue && !filter.MaxPrice.HasValue)
        {
            return items;
        }

        // Filter items based on whether any of their prices match the criteria
        return items.Where(item =>
        {
            var prices = item.Prices.ToList();
            // If item has no prices, exclude it when price filters are applied
            if (prices.Count == 0)
            {
                return false;
            }

            // Check if any price meets the criteria
            return prices.Any(p =>
            {
                if (filter.MinPrice.HasValue && p.Price < filter.MinPrice.Value)
                {
                    return false;
                }
                if (filter.MaxPrice.HasValue && p.Price > filter.MaxPrice.Value)
                {
                    return false;
                }
                return true;
            });
        }).ToList();
    }

    /// <summary>
    /// Sort keys are matched ignoring case, and an unknown key returns the filtered order
    /// unchanged. Any SortOrder other than 'Descending' sorts ascending.
    /// </summary>
    private List<ItemPriceDetailModel> ApplySorting(List<ItemPriceDetailModel> items, string sortBy, string sortOrder)
    {
        if (string.IsNullOrEmpty(sortBy))
        {
            return items;
        }

        var isDescending = sortOrder?.Equals("Descending", StringComparison.OrdinalIgnoreCase) == true;

        return sortBy.ToLowerInvariant() switch
        {
            "price" => isDescending
                ? SortByPrice(items, true)
                : SortByPrice(items, false),
            "itemname" => isDescending
                ? items.OrderByDescending(i => i.ItemName).ToList()
                : items.OrderBy(i => i.ItemName).ToList(),
            "itemcode" => isDescending
                ? items.OrderByDescending(i => i.ItemCode).ToList()
                : items.OrderBy(i => i.ItemCode).ToList(),
            _ => items
        };
    }

    /// <summary>
    /// Both directions sort on each item's lowest price. Example: A with prices 10 and 40 and B
    /// with 20 sort as A, B ascending and B, A descending; A's 40 is never considered. Items
    /// without prices go last in both directions.
    /// </summary>
    private List<ItemPriceDetailModel> SortByPrice(List<ItemPriceDetailModel> items, bool isDescending)
    {
        // Filter items with prices
        var itemsWithPrices = items.Where(i => i.Prices.Any()).ToList();
        var itemsWithoutPrices = items.Where(i => !i.Prices.Any()).ToList();

        List<ItemPriceDetailModel> sortedItems;
        if (!isDescending)
        {
            // Sort by minimum price for ascending
            sortedItems = itemsWithPrices.OrderBy(i => i.Prices.Min(p => p.Price)).ToList();
        }
        else
        {
            // Sort by minimum price for descending
            sortedItems = itemsWithPrices.OrderByDescending(i => i.Prices.Min(p => p.Price)).ToList();
        }

        // Append items without prices at the end
        sortedItems.AddRange(itemsWithoutPrices);
        return sortedItems;
    }

    /// <summary>
    /// A requested size is clamped to 1..100, so 500 becomes 100 and 0 becomes 1. Otherwise the
    /// first items of the sorted list, up to ten, decide: an average of up to two prices per item
    /// gives 30 per page, up to five gives 20, and more gives 10. Example: counts of 3, 4 and 3
    /// average 3.33, giving 20.
    /// </summary>
    private int DeterminePageSize(List<ItemPriceDetailModel> items, int? requestedPageSize)
    {
        if (requestedPageSize.HasValue)
        {
            return Math.Clamp(requestedPageSize.Value, 1, 100);
        }

        // Auto-determine based on average prices per item
        if (items.Count == 0)
        {
            return 10;
        }

        var sampleSize = Math.Min(10, items.Count);
        var averagePrices = items.Take(sampleSize).Average(i => i.Prices.Count());

        return averagePrices switch
        {
            <= 2 => 30,
            <= 5 => 20,
            _ => 10
        };
    }

    /// <summary>
    /// The market name falls back to the market id when the market is not found. PriceValueId is
    /// known only for detail values and is 0 otherwise. ItemCode prefers the record's own catalog
    /// key and uses the passed code when that is empty. A blank sale code is reported as null.
    /// </summary>
    private PriceEntryModel MapToPriceEntry(IPriceValue priceValue, string itemCode)
    {
        // One market lookup per mapped price, so listings with many prices make many lookups.
        var market = _marketService.GetMarket(priceValue.MarketId);

        return new PriceEntryModel
        {
            PriceValueId = priceValue is IPriceDetailValue pdv ? pdv.PriceValueId : 0,
            ItemCode = (!string.IsNullOrEmpty(priceValue.CatalogKey?.CatalogEntryCode))
                    ? priceValue.CatalogKey.CatalogEntryCode
                    : itemCode,
            MarketId = priceValue.MarketId.Value,
            MarketName = market?.MarketName ?? priceValue.MarketId.Value,
            Currency = priceValue.UnitPrice.Currency.CurrencyCode,
            Price = priceValue.UnitPrice.Amount,
            CustomerPricing = FormatCustomerPricingType(priceValue.CustomerPricing.PriceTypeId),
            SaleCode = string.IsNullOrEmpty(priceValue.CustomerPricing.PriceCode) ? null : priceValue.CustomerPricing.PriceCode,
            MinQuantity = priceValue.MinQuantity,
            ValidFrom = priceValue.ValidFrom,
            ValidUntil = priceValue.ValidUntil
        };
    }

    /// <summary>
    /// DynamicPackage is tested before the switch, so a dynamic package is never reported through a
    /// later case. The names returned here are the ones MatchesBasicFilter compares with the
    /// ItemType filter.
    /// </summary>
    private string GetItemType(EntryContentBase entry)
    {
        // Check dynamic packages before any other type.
        if (entry is DynamicPackageContent)
        {
            return "DynamicPackage";
        }

        return entry switch
        {
            VariationContent => "Variant",
            BundleContent => "Bundle",
            PackageContent => "Package",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Unwraps proxy types (names containing "_DynamicProxy" or ending in "Proxy")
    /// to reach the underlying content type.
    /// </summary>
    private static Type UnwrapProxy(Type type)
    {
        while (type != null
            && type != typeof(object)
            && (type.Name.Contains("_DynamicProxy", StringComparison.Ordinal)
                || type.Name.EndsWith("Proxy", StringComparison.Ordinal)))
        {
            type = type.BaseType;
        }

        return type ?? typeof(object);
    }

    /// <summary>
    /// Returns true when the runtime type (after proxy unwrapping) is or inherits
    /// from <c>DynamicPackageContent</c>. Name-based to work across assemblies.
    /// </summary>
    private static bool IsDynamicPackageType(Type runtimeType)
    {
        var current = UnwrapProxy(runtimeType);
        while (current != null && current != typeof(object))
        {
            if (current.Name.Equals("DynamicPackageContent", StringComparison.Ordinal))
            {
                return true;
            }

            current = current.BaseType;
        }

        return false;
    }

    /// <summary>
    /// Only variants get a product code: that of the first product the variant is a variation of
    /// (its parent link is its category, not the product); otherwise the result is null.
    /// </summary>
    private string GetProductCode(EntryContentBase entry)
    {
        // For variants, get parent product code
        if (entry is VariationContent variation)
        {
            var parent = _relationRepository.GetParents<ProductVariation>(variation.ContentLink).Select(r => _contentLoader.Get<IContent>(r.Parent)).OfType<ProductContent>().FirstOrDefault();
            return parent?.Code;
        }

        return null;
    }

    /// <summary>
    /// Both ranges are half-open, so a range ending exactly when the other starts does not overlap.
    /// Example: an existing record from D1 to D2 and a new one from D2 with no end do not overlap,
    /// but a new one starting just before D2 does.
    /// </summary>
    private bool DateRangesOverlap(DateTime start1, DateTime? end1, DateTime start2, DateTime? end2)
    {
        // Treat null end dates as "forever" (DateTime.MaxValue) for overlap calculation
        var effectiveEnd1 = end1 ?? DateTime.MaxValue;
        var effectiveEnd2 = end2 ?? DateTime.MaxValue;

        // Check if ranges overlap: start1 < end2 AND start2 < end1
        return start1 < effectiveEnd2 && start2 < effectiveEnd1;
    }

    /// <summary>
    /// Produces text that ParseCustomerPricing accepts back, so the update paths can rebuild a
    /// record from its type. Any other type is shown as AllCustomers.
    /// </summary>
    private static string FormatCustomerPricingType(CustomerPricing.PriceType priceType)
        => priceType switch
        {
            CustomerPricing.PriceType.AllCustomers => "AllCustomers",
            CustomerPricing.PriceType.UserName => "Customer",
            CustomerPricing.PriceType.PriceGroup => "Customer Price Group",
            _ => "AllCustomers"
        };

    // Maps a Sale Type name and sale code to a CustomerPricing:
    //   "AllCustomers" (or blank)  → AllCustomers type, with the sale code when one is given
    //   "Customer" / "UserName"    → UserName type with the sale code (or "")
    //   "Customer Price Group" / "CustomerPriceGroup" / "PriceGroup"
    //                              → PriceGroup type with the sale code, or "Customer" when it is blank
    private Mediachase.Commerce.Pricing.CustomerPricing ParseCustomerPricing(string customerPricingType, string? saleCode)
    {
        // A blank type counts as AllCustomers, and an AllCustomers price keeps a supplied sale
        // code. Text that matches no known type, such as 'VIP', ends up as the sale code under
        // AllCustomers.
        if (customerPricingType.Equals("AllCustomers", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(customerPricingType))
        {
            // Use the built-in AllCustomers static when no SaleCode, otherwise use the explicit constructor.
            if (!string.IsNullOrEmpty(saleCode))
                return new Mediachase.Commerce.Pricing.CustomerPricing(
                    Mediachase.Commerce.Pricing.CustomerPricing.PriceType.AllCustomers, saleCode);
            return Mediachase.Commerce.Pricing.CustomerPricing.AllCustomers;
        }

        if (customerPricingType.Equals("Customer", StringComparison.OrdinalIgnoreCase) ||
            customerPricingType.Equals("UserName", StringComparison.OrdinalIgnoreCase))
        {
            // A customer type without a code gets an empty code rather than null.
            return new Mediachase.Commerce.Pricing.CustomerPricing(
                Mediachase.Commerce.Pricing.CustomerPricing.PriceType.UserName, saleCode ?? string.Empty);
        }

        if (customerPricingType.Equals("Customer Price Group", StringComparison.OrdinalIgnoreCase) ||
            customerPricingType.Equals("CustomerPriceGroup", StringComparison.OrdinalIgnoreCase) ||
            customerPricingType.Equals("PriceGroup", StringComparison.OrdinalIgnoreCase))
        {
            // A price group without a code defaults to the 'Customer' group.
            if (string.IsNullOrWhiteSpace(saleCode))
                return new Mediachase.Commerce.Pricing.CustomerPricing(
                    Mediachase.Commerce.Pricing.CustomerPricing.PriceType.PriceGroup, "Customer");
            return new Mediachase.Commerce.Pricing.CustomerPricing(
                Mediachase.Commerce.Pricing.CustomerPricing.PriceType.PriceGroup, saleCode);
        }

        // Unknown type — use it as the sale code under the AllCustomers type
        return new Mediachase.Commerce.Pricing.CustomerPricing(
            Mediachase.Commerce.Pricing.CustomerPricing.PriceType.AllCustomers, customerPricingType);
    }

    /// <summary>
    /// Compares two CustomerPricing objects: they must be equal and carry the same sale code
    /// (case-insensitive). Null sale codes are treated as empty.
    /// </summary>
    private bool CustomerPricingMatches(CustomerPricing existing, CustomerPricing newPricing)
    {
        // Two nulls match; a single null does not.
        if (existing == null && newPricing == null)
        {
            return true;
        }

        if (existing == null || newPricing == null)
        {
            return false;
        }

        // First check that they are equal
        if (!existing.Equals(newPricing))
        {
            return false;
        }

        // Then check sale code - null sale codes are treated as empty
        var existingSaleCode = existing.PriceCode ?? string.Empty;
        // Codes then match ignoring case, with null treated as empty, so a null code and an empty
        // code are equal.
        var newSaleCode = newPricing.PriceCode ?? string.Empty;

        return string.Equals(existingSaleCode, newSaleCode, StringComparison.OrdinalIgnoreCase);
    }
}
