/*
 * Searches prices across catalog items, as an assistant tool. After the guard allows the call, it
 * copies every search, paging and sort option from its parameters into a PriceFilterModel. It
 * returns whatever the pricing service produces for that model. The actual filtering, paging and
 * sorting are all done by the service.
 */
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model.Pricing;
using Optimizely.Opal.Tools;
using System.ComponentModel;

namespace Optimizely.Commerce.Mark.Tools.Pricing;

/// <summary>
/// OPAL tool to search and filter prices across catalog items in the system
/// </summary>
[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class PriceFilterTool(IPricingService pricingService, CommerceToolGuard guard)
{
    private readonly IPricingService _pricingService = pricingService;
    private readonly CommerceToolGuard _guard = guard;

    /// <summary>
    /// OPAL tool that searches and filters prices with comprehensive filtering options
    /// </summary>
    /// <remarks>
    /// Supports filtering by: Market, ItemCode, ItemName, ProductCode, ItemType, MinPrice, MaxPrice, Currency.
    /// Includes pagination and sorting support.
    /// Returns detailed pricing information including market, currency, price amount, and all related metadata.
    ///
    /// Examples:
    /// - Price for specific market: "What are the prices for market Sweden?"
    /// - Filter by item: "Show me prices for SKU-365974170000"
    /// - Search by name: "Find prices for items containing 'Shirt'"
    /// - Filter by variant parent: "Show prices for product variants with code PROD-123"
    /// - Filter by currency: "Show me all USD prices"
    /// - Filter by price range: "Get prices above $50 and below $100"
    /// </remarks>
    [OpalTool(Name = "price_filter")]
    [OpalAuthorization("OptiID", "default", required: true)]
    [Description(
        "Search and filter PRICING information across catalog items. " +
        "USE THIS TOOL (not catalog_product_search) when the user asks about prices, pricing, costs, or amounts — e.g., 'show prices for market Sweden', 'what are the prices for SKU-123', 'list all USD prices', 'find prices above $50', 'show pricing for product variants'. " +
        "Returns detailed price records including market, currency, price amount, validity dates, sale type, sale code, and minimum quantity. " +
        "Supports filtering by: MarketId, ItemCode (SKU), ItemName, ProductCode (parent product), ItemType (Variant/Package/DynamicPackage), MinPrice, MaxPrice, Currency. " +
        "Supports pagination and sorting."
    )]
    public async Task<object> ExecuteAsync(
        PriceFilterParameters parameters,
        OpalToolContext context)
    {
        // A refusal from the guard is returned as is, before any filter is built.
        var denied = await _guard.AuthorizeAsync<PriceFilterTool>(context);
        if (denied.Refusal is not null) return denied.Refusal;

        // The copy is field for field with no checks or defaults added, so Page arrives as 1
        // unless set and a null PageSize is passed through for the service to choose.
        var filterModel = new PriceFilterModel
        {
            MarketId = parameters.MarketId,
            ItemCode = parameters.ItemCode,
            ItemName = parameters.ItemName,
            ProductCode = parameters.ProductCode,
            ItemType = parameters.ItemType,
            MinPrice = parameters.MinPrice,
            MaxPrice = parameters.MaxPrice,
            Currency = parameters.Currency,
            Page = parameters.Page,
            PageSize = parameters.PageSize,
            SortBy = parameters.SortBy,
            SortOrder = parameters.SortOrder
        };

        // The service result is returned without a null check or reshaping.
        return await _pricingService.GetPricesByFilterAsync(filterModel);
    }
}
