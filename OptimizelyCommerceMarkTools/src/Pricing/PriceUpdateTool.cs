/*
 * Prepares and then applies a change to one price record on one catalog item, in two phases.
 * ExecuteAsync authorizes the caller, loads the item's prices, checks update access and optionally
 * narrows the prices to one market. It then either lists the records as text, or picks one by
 * PriceValueId or by 1-based position and returns a confirmation island. The island's confirm
 * action points at ConfirmUpdateAsync, which authorizes again and hands the same UpdatePriceModel
 * to the pricing service to save. Both phases report failures as problem results or error islands
 * instead of throwing.
 */
using EPiServer.Core;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model;
using Optimizely.Commerce.Mark.Core.Model.Pricing;
using Optimizely.Commerce.Mark.Tools;
using Optimizely.Opal.Tools;
using Microsoft.AspNetCore.Http;
using System.ComponentModel;

namespace Optimizely.Commerce.Mark.Tools.Pricing;

/// <summary>
/// No selection is kept between calls, so ConfirmUpdateAsync works only from the UpdatePriceModel
/// it is given.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class PriceUpdateTool
{
    private readonly CommerceToolGuard _guard;
    private readonly IPricingService _pricingService;
    private readonly ICatalogContentService _catalogContentService;

    public PriceUpdateTool(CommerceToolGuard guard, IPricingService pricingService, ICatalogContentService catalogContentService)
    {
        _guard = guard;
        _pricingService = pricingService;
        _catalogContentService = catalogContentService;
    }

    [OpalTool(Name = "price_update")]
    [Description("Updates a specific price record on ONE catalog item (a single variant, package, or dynamic package). " +
                 "USE THIS TOOL for requests like 'update price for SKU-123', 'change price to $200', " +
                 "'update currency for doll-3'. " +
                 "Do NOT use price_bulk_update — that tool is for changing prices across multiple items at once. " +
                 "TWO-STEP WORKFLOW: " +
                 "Step 1: Set RecordNumber=0 to list price records. Each record shows a PriceValueId (stable identifier). " +
                 "Show this text to the user exactly as returned. " +
                 "Do NOT create a selection dialog or numbered-options UI. " +
                 "The user will type the record number or PriceValueId in their next message. " +
                 "Step 2 (preferred): Set PriceValueId to the stable identifier from the listing. " +
                 "This is immune to concurrent edits shifting ordinal positions. " +
                 "Step 2 (alternative): Set RecordNumber to the ordinal number (e.g., 2 for the second record). " +
                 "This is backward compatible but vulnerable to ordinal shifts under concurrent editing. " +
                 "When both PriceValueId and RecordNumber are provided, PriceValueId takes precedence. " +                 "SHORTCUT — when the user's prompt already contains all update values AND a MarketId is supplied, " +
                 "call this tool with RecordNumber=0. The tool auto-confirms when there is exactly one matching record, " +
                 "and lists choices when there are several. " +                 "Required: ItemCode (SKU). " +
                 "Optional filter: MarketId (omit to show all markets). " +
                 "At least one update field required: Price, Currency, ValidFrom, ValidUntil, CustomerPricing, SaleCode, MinQuantity. " +
                 "ALL 7 FIELDS ARE FULLY UPDATABLE including Currency — the Commerce system supports changing any field on a price record. "   +
                 "IMPORTANT: Extract ALL update values from the user's prompt. If user says 'update price to 200 USD', set Price=200 AND Currency=USD.")]
    [OpalAuthorization("OptiID", "default")]
    public async Task<object> ExecuteAsync(UpdatePriceModel parameters, OpalToolContext context)
    {
        // Everything runs inside this try, authorization included, so any exception becomes a 500
        // problem result with the exception message instead of escaping the tool call.
        try
        {
            var refusal = (await _guard.AuthorizeAsync<PriceUpdateTool>(context)).Refusal;
            if (refusal is not null)
                return refusal;

            // The null-conditional also sends a null parameters object here, giving a 400 before
            // any service is called.
            if (string.IsNullOrWhiteSpace(parameters?.ItemCode))
                return Results.Problem("ItemCode is required", statusCode: StatusCodes.Status400BadRequest, title: "Invalid Parameters");

            // A null result means the item is missing or not visible to the caller. An item that
            // exists but has no prices is reported separately below.
            var itemPrices = await _pricingService.GetItemPricesAsync(parameters.ItemCode);
            if (itemPrices is null)
                return Results.Problem($"Item '{parameters.ItemCode}' not found or not accessible",
                    statusCode: StatusCodes.Status404NotFound, title: "Item Not Found");

            // Materialized once so that the listing, the range check and the indexing all see the
            // same order. The positions shown in the listing are indexes into this list after
            // market filtering.
            var prices = itemPrices.Prices.ToList();
            if (prices.Count == 0)
                return Results.Problem($"No price records found for item '{parameters.ItemCode}'",
                    statusCode: StatusCodes.Status404NotFound, title: "No Prices");

            // Update access is checked only after the item is known to exist and to have prices,
            // so a missing item gives 404 rather than 403. A pure listing call still needs update
            // access.
            var validationResult = await _pricingService.ValidateUpdatePriceAccessAsync(parameters.ItemCode);
            if (validationResult.Success == false)
                return Results.Problem(validationResult.Message,
                    statusCode: StatusCodes.Status403Forbidden, title: "Price Validation Failed");

            var filteredPrices = prices;
            // MarketId matches without regard to case, so 'us' selects records whose MarketId is
            // 'US'. A market with no records gives a 404 rather than an empty listing.
            if (!string.IsNullOrWhiteSpace(parameters.MarketId))
            {
                filteredPrices = prices
                    .Where(p => p.MarketId.Equals(parameters.MarketId, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (filteredPrices.Count == 0)
                    return Results.Problem(
                        $"No price records found for item '{parameters.ItemCode}' in market '{parameters.MarketId}'",
                        statusCode: StatusCodes.Status404NotFound, title: "No Prices in Market");
            }

            // A positive PriceValueId takes precedence over RecordNumber, while zero or a negative
            // value falls through to the positional flow. The id is searched only among the
            // market-filtered records, so an id that belongs to another market is not found.
            if (parameters.PriceValueId > 0)
            {
                if (!parameters.HasUpdateValues)
                    return Results.Problem(
                        "At least one editable field must be provided: Price, Currency, ValidFrom, ValidUntil, CustomerPricing, SaleCode, MinQuantity",
                        statusCode: StatusCodes.Status400BadRequest, title: "No Update Values");

                return SelectByPriceValueId(parameters, filteredPrices);
            }

            // RecordNumber 0 means list mode, unless the shortcut below applies.
            if (parameters.RecordNumber == 0)
            {
                // Shortcut: when the user prompt already supplied market + all
                // update values, exactly one record matches, and the caller
                // intends an update — skip the two-step listing dance.
                // Multiple matches still fall through to the listing below
                // because RecordNumber identifies a position, and with
                // duplicates the user needs to see the list to disambiguate.
                if (filteredPrices.Count == 1 && parameters.HasUpdateValues)
                {
                    // Set to 1 so that the hidden recordNumber field in the island reads as the
                    // first record instead of 0.
                    parameters.RecordNumber = 1;
                    return BuildConfirmationIsland(parameters, filteredPrices[0]);
                }

                return ListPriceRecords(parameters, itemPrices, filteredPrices);
            }

            // Negative numbers also fail here. For example, with 2 filtered records, RecordNumber
            // 3 is rejected with 'Valid range: 1 to 2'.
            if (parameters.RecordNumber < 1 || parameters.RecordNumber > filteredPrices.Count)
                return Results.Problem(
                    $"Record number {parameters.RecordNumber} is out of range. Valid range: 1 to {filteredPrices.Count}",
                    statusCode: StatusCodes.Status400BadRequest, title: "Invalid Record Number");

            if (!parameters.HasUpdateValues)
                return Results.Problem(
                    "At least one editable field must be provided: Price, Currency, ValidFrom, ValidUntil, CustomerPricing, SaleCode, MinQuantity",
                    statusCode: StatusCodes.Status400BadRequest, title: "No Update Values");

            // RecordNumber is 1-based to match the [n] labels in the listing, so 2 selects
            // filteredPrices[1].
            return BuildConfirmationIsland(parameters, filteredPrices[parameters.RecordNumber - 1]);
        }
        catch (Exception ex)
        {
            return Results.Problem("Failed to prepare price update: " + ex.Message,
                statusCode: StatusCodes.Status500InternalServerError, title: "Price Update Error");
        }
    }

    [OpalToolCallback]
    public async Task<object> ConfirmUpdateAsync(UpdatePriceModel parameters, OpalCallbackContext context)
    {
        // The callback arrives as a separate request and is authorized again. A refusal is wrapped
        // as an island because every failure from this endpoint is returned as an island.
        var refusal = (await _guard.AuthorizeAsync<PriceUpdateTool>(context)).Refusal;
        if (refusal is not null)
            return CommerceAccessRefusal.ForIsland(refusal, "Price update failed");

        var failureTitle = $"Price update for item {parameters.ItemCode} failed";
        try
        {
            // The save is left entirely to the pricing service, which gets the submitted model. A
            // Success of false becomes an error island that carries the service's message.
            var result = await _pricingService.UpdatePriceAsync(parameters);
            if (result.Success == false)
                return BuildErrorIsland(failureTitle, result.Message);

            var message = result.Message;
            // The catalog link is optional: when none can be built, the success message goes out
            // alone and Link is null.
            var link = EditContentLink(parameters.ItemCode);
            if (string.IsNullOrEmpty(link) == false)
                message += $"\n\n[View price list in Catalog UI]({link})";

            return new ToolCallbackResponse { Message = message, Link = link };
        }
        catch (Exception ex)
        {
            return BuildErrorIsland(failureTitle, $"Price update failed: {ex.Message}");
        }
    }

    private object SelectByPriceValueId(UpdatePriceModel parameters, List<PriceEntryModel> filteredPrices)
    {
        // If several records shared the id, the first one in list order would be taken.
        var resolved = filteredPrices
            .FirstOrDefault(p => p.PriceValueId == parameters.PriceValueId);

        if (resolved is null)
            return Results.Problem(
                $"No price record with PriceValueId {parameters.PriceValueId} found for item '{parameters.ItemCode}'. " +
                $"The record may have been deleted or modified. Re-list prices (RecordNumber=0) to see the current records.",
                statusCode: StatusCodes.Status404NotFound, title: "Price Record Not Found");

        return BuildConfirmationIsland(parameters, resolved);
    }

    /// <summary>
    /// Produces the plain-text listing for list mode, built from the same filtered list that
    /// RecordNumber indexes into.
    /// </summary>
    private static object ListPriceRecords(
        UpdatePriceModel parameters,
        ItemPriceDetailModel itemPrices,
        List<PriceEntryModel> filteredPrices)
    {
        // The header names the market filter, or 'all markets' when none was given.
        var marketDesc = string.IsNullOrWhiteSpace(parameters.MarketId)
            ? "all markets"
            : $"market {parameters.MarketId}";

        var lines = new List<string>
        {
            $"Item: {itemPrices.ItemName} ({itemPrices.ItemCode})",
            $"Found {filteredPrices.Count} price record(s) in {marketDesc}:",
            string.Empty,
        };

        // Each line is labelled [i+1] and shows the market name, falling back to its id, and the
        // price with two decimals. A missing end date shows as 'No expiration', and the sale code
        // appears in parentheses only when it is non-empty.
        for (var i = 0; i < filteredPrices.Count; i++)
        {
            var p = filteredPrices[i];
            lines.Add(
                $"  [{i + 1}] Item Code: {p.ItemCode} | Market: {p.MarketName ?? p.MarketId} | Price: {p.Price:F2} {p.Currency} | " +
                $"Valid: {p.ValidFrom:yyyy-MM-dd} – {p.ValidUntil?.ToString("yyyy-MM-dd") ?? "No expiration"} | " +
                $"Sale Type: {p.CustomerPricing}{(string.IsNullOrEmpty(p.SaleCode) ? "" : $" ({p.SaleCode})")} | " +
                $"Min Qty: {p.MinQuantity} | " +
                $"PriceValueId: {p.PriceValueId}");
        }

        lines.Add(string.Empty);

        // Without update values, the text asks for both the fields and a record. With update
        // values, it echoes the intended changes so that the user only has to choose the record.
        if (!parameters.HasUpdateValues)
        {
            lines.Add("What would you like to update? Please specify at least one field (Price, Currency, ValidFrom, ValidUntil, Sale Type, Sale Code, or Min Quantity) and the record number to update.");
        }
        else
        {
            var updateParts = new List<string>();
            if (parameters.Price.HasValue) updateParts.Add($"Price → {parameters.Price}");
            if (parameters.Currency is not null) updateParts.Add($"Currency → {parameters.Currency}");
            if (parameters.ValidFrom is not null) updateParts.Add($"ValidFrom → {parameters.ValidFrom}");
            if (parameters.ValidUntil is not null) updateParts.Add($"ValidUntil → {parameters.ValidUntil}");
            if (parameters.CustomerPricing is not null) updateParts.Add($"Sale Type → {parameters.CustomerPricing}");
            if (parameters.SaleCode is not null) updateParts.Add($"Sale Code → {parameters.SaleCode}");
            if (parameters.MinQuantity.HasValue) updateParts.Add($"Min Quantity → {parameters.MinQuantity}");

            lines.Add($"Intended updates: {string.Join(", ", updateParts)}");
            lines.Add(string.Empty);
            lines.Add("Which record would you like to update? Provide its PriceValueId (preferred) or record number.");
        }

        // Returned as a single newline-joined string, not as a problem result or an island.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Each shown value is the requested new value when one is given, otherwise the record's
    /// current value, so the island shows the whole record as it will be after saving. For example,
    /// a null Price with a current price of 199.5 shows '199.50'.
    /// </summary>
    private static IslandResponse BuildConfirmationIsland(
        UpdatePriceModel parameters,
        PriceEntryModel selectedPrice)
    {
        var marketDesc = selectedPrice.MarketName ?? selectedPrice.MarketId;

        var newPrice = (parameters.Price ?? selectedPrice.Price).ToString("F2");
        var newCurrency = parameters.Currency ?? selectedPrice.Currency;
        var newValidFrom = parameters.ValidFrom ?? selectedPrice.ValidFrom.ToString("yyyy-MM-dd");
        // For ValidUntil, null keeps the current end date, or empty if there is none. 'none' in
        // any letter case clears it to empty. Any other text is shown exactly as given, without
        // parsing.
        var newValidUntil = parameters.ValidUntil is null
            ? selectedPrice.ValidUntil?.ToString("yyyy-MM-dd") ?? string.Empty
            : parameters.ValidUntil.Equals("none", StringComparison.OrdinalIgnoreCase) ? string.Empty : parameters.ValidUntil;
        var newCustomerPricing = parameters.CustomerPricing ?? selectedPrice.CustomerPricing;
        var newSaleCode = parameters.SaleCode ?? selectedPrice.SaleCode ?? string.Empty;
        var newMinQuantity = (parameters.MinQuantity ?? selectedPrice.MinQuantity).ToString();

        // The hidden title shows the current price and currency, while the visible fields show the
        // merged new values. priceValueId and recordNumber are hidden fields that identify the
        // chosen record.
        var fields = new List<IslandField>
        {
            new() { Name = "key", Label = "Title", Type = "string", Value = $"Confirm update price for {parameters.ItemCode}: {marketDesc} — {selectedPrice.Price:F2} {selectedPrice.Currency}. Pricing changes take effect immediately!", Hidden = true },
            new() { Name = "priceValueId", Label = "PriceValueId", Type = "string", Value = selectedPrice.PriceValueId.ToString(), Hidden = true },
            new() { Name = "itemCode", Label = "Item Code", Type = "string", Value = parameters.ItemCode },
            new() { Name = "recordNumber", Label = "Record Number", Type = "string", Value = parameters.RecordNumber.ToString(), Hidden = true },
            new() { Name = "market", Label = "Market", Type = "string", Value = marketDesc },
            new() { Name = "price", Label = "Price", Type = "string", Value = newPrice },
            new() { Name = "currency", Label = "Currency", Type = "string", Value = newCurrency },
            new() { Name = "validFrom", Label = "Valid From", Type = "string", Value = newValidFrom },
            new() { Name = "validUntil", Label = "Valid Until", Type = "string", Value = newValidUntil },
            new() { Name = "customerPricing", Label = "Sale Type", Type = "string", Value = newCustomerPricing },
            new() { Name = "saleCode", Label = "Sale Code", Type = "string", Value = newSaleCode },
            new() { Name = "minQuantity", Label = "Min Quantity", Type = "string", Value = newMinQuantity },
        };

        return new IslandResponse
        {
            Configuration =
            {
                Islands =
                [
                    new Island
                    {
                        // The single action names ConfirmUpdateAsync as its endpoint, and that is
                        // what connects confirming to the save.
                        Fields = fields,
                        Actions =
                        [
                            new IslandAction { Name = "confirm", Label = "Confirm update", Operation = "update", Endpoint = nameof(ConfirmUpdateAsync) },
                        ],
                    },
                ],
            },
        };
    }

    /// <summary>
    /// Returns null when the content is not a CatalogContentDetailsBase, when its ContentLink is
    /// empty, or when any exception occurs. Building the link therefore never turns a completed
    /// update into an error.
    /// </summary>
    private string? EditContentLink(string itemCode)
    {
        try
        {
            if (_catalogContentService.GetContentByCode(itemCode, null) is not CatalogContentDetailsBase content ||
                ContentReference.IsNullOrEmpty(content.ContentLink))
                return null;

            return _catalogContentService.GenerateContentEditLink(content.ContentLink);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Has the same island shape as the confirmation: a hidden title, a visible error field and no
    /// actions.
    /// </summary>
    private static IslandResponse BuildErrorIsland(string title, string message) => new()
    {
        Configuration =
        {
            Islands =
            [
                new Island
                {
                    Fields =
                    [
                        new IslandField { Name = "key", Label = "Title", Type = "string", Value = title, Hidden = true },
                        new IslandField { Name = "error", Label = "Error", Type = "string", Value = message },
                    ],
                },
            ],
        },
    };
}
