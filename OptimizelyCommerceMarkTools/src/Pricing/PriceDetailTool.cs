/*
 * Returns every price record of one catalog item, found by item code, as an assistant tool. It
 * authorizes through the guard, asks the pricing service for the item's prices, and returns the
 * service's model unchanged. When the service returns null, it returns a 404 problem instead.
 */
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model.Pricing;
using Optimizely.Opal.Tools;
using System.ComponentModel;

namespace Optimizely.Commerce.Mark.Tools.Pricing;

/// <summary>
/// OPAL tool for retrieving complete pricing information for a specific catalog item by item code
/// </summary>
[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class PriceDetailTool(IPricingService pricingService, CommerceToolGuard guard)
{
    private readonly IPricingService _pricingService = pricingService;
    private readonly CommerceToolGuard _guard = guard;

    /// <summary>
    /// OPAL tool that retrieves all prices for a specific catalog item by item code
    /// </summary>
    /// <remarks>
    /// This tool accepts an item code. If the item is unavailable or
    /// the SKU does not exist, an "Item not found" problem is returned.
    ///
    /// Examples:
    /// - Get prices: "Show me all the prices of [item code]"
    /// - Check variant: "What are the pricing details for variant 12345?"
    /// </remarks>
    [OpalTool(Name = "price_detail")]
    [OpalAuthorization("OptiID", "default", required: true)]
    [Description("Get ALL price records for a specific catalog item by its item code (SKU). " +
                 "USE THIS TOOL (not catalog_content_detail) when the user asks to see prices for a specific item — e.g., 'show all prices for SKU-36127195', 'what prices does this item have', 'get pricing details for variant X'. " +
                 "Returns every price record across all markets: price amount, currency, market, validity dates (ValidFrom/ValidUntil), sale type (AllCustomers/Customer/PriceGroup), sale code, and minimum quantity. " +
                 "Use price_filter instead if searching across multiple items or filtering by market/currency/price range.")]
    public async Task<object> ExecuteAsync(
        PriceDetailParameters parameters,
        OpalToolContext context)
    {
        // A refusal from the guard is returned as is, before the pricing service is called.
        var denied = await _guard.AuthorizeAsync<PriceDetailTool>(context);
        if (denied.Refusal is not null) return denied.Refusal;

        // ItemCode is passed on without checks here, so an empty code depends on the service's own
        // handling.
        var result = await _pricingService.GetItemPricesAsync(parameters.ItemCode);

        // Null stands for both a missing item and one the caller may not access, and the message
        // keeps both meanings.
        if (result is null)
        {
            return Results.Problem("No catalog item was found with the specified item code, or you do not have access to it.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Item not found"
            );
        }

        // The service model is returned directly, so its shape is the tool's response shape.
        return result;
    }
}
