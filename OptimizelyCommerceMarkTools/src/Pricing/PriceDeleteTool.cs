/*
 * Prepares and carries out the deletion of one price record of a catalog item, as an assistant
 * tool. ExecuteAsync first authorizes the call, loads the item's prices and applies the optional
 * market filter. With no record chosen, it returns a numbered plain-text listing. With a record
 * chosen, it checks delete access and returns a confirmation island. That island's confirm action
 * names ConfirmDeleteAsync, which authorizes again, asks the pricing service to delete, and adds a
 * Catalog UI edit link when one can be built. Record numbers always refer to positions in the
 * market-filtered list, so listing and selection must use the same MarketId.
 */
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model;
using Optimizely.Commerce.Mark.Core.Model.Pricing;
using Optimizely.Opal.Tools;
using System.ComponentModel;

namespace Optimizely.Commerce.Mark.Tools.Pricing;

/// <summary>
/// OPAL tool for managing price deletion with user confirmation
/// </summary>
[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class PriceDeleteTool(
    CommerceToolGuard guard,
    IPricingService pricingService,
    ICatalogContentService catalogContentService)
{
    /// <summary>
    /// Guard shared by both entry points, which each call it independently, because the callback is
    /// a separate request.
    /// </summary>
    private readonly CommerceToolGuard _guard = guard;
    private readonly IPricingService _pricingService = pricingService;
    /// <summary>
    /// Used only to build the edit link after a successful delete.
    /// </summary>
    private readonly ICatalogContentService _catalogContentService = catalogContentService;

    // ==================== Main Tool ====================

    /// <summary>
    /// OPAL tool that deletes price records for an item by item code
    /// </summary>
    /// <remarks>
    /// Supports a two-step workflow:
    /// 1. List all price records with their record numbers (ordinal index or PriceValueId)
    /// 2. User specifies a record number or PriceValueId to confirm deletion
    ///
    /// PriceValueId is the stable identifier and is immune to concurrent edits.
    /// RecordNumber is still supported for backward compatibility.
    /// </remarks>
    [OpalTool(Name = "price_delete")]
    [Description("Deletes an existing price record for a catalog item (a single variant, package, or dynamic package). " +
                 "USE THIS TOOL for requests like 'delete price for SKU-123', 'remove price record'. " +
                 "TWO-STEP WORKFLOW: " +
                 "Step 1: Set RecordNumber=0 to list all price records. Each record shows a PriceValueId (stable identifier). " +
                 "Show this text to the user exactly as returned. Do NOT create a selection dialog, question component, or numbered options UI. " +
                 "The user will type the record number or PriceValueId in their next message. " +
                 "Step 2 (preferred): Set PriceValueId to the stable identifier from the listing. This is immune to concurrent edits shifting ordinal positions. " +
                 "Step 2 (alternative): Set RecordNumber to the ordinal number (e.g., 2 for the second record). This is backward compatible but vulnerable to ordinal shifts under concurrent editing. " +
                 "When both PriceValueId and RecordNumber are provided, PriceValueId takes precedence. " +
                 "Required: ItemCode (SKU). Optional filter: MarketId (omit to show all markets).")]
    [OpalAuthorization("OptiID", "default", required: true)]
    public async Task<object> ExecuteAsync(
        DeletePriceModel parameters,
        OpalToolContext context)
    {
        // Any exception while the deletion is being prepared ends in the catch below as a 500
        // problem that carries the exception message.
        try
        {
            // Authorization runs before any parameter is read, and a non-null Refusal is returned
            // unchanged as the tool's result.
            var denied = await _guard.AuthorizeAsync<PriceDeleteTool>(context);
            if (denied.Refusal is not null) return denied.Refusal;

            // Validate item code
            if (string.IsNullOrWhiteSpace(parameters?.ItemCode))
            {
                return Results.Problem("ItemCode is required", statusCode: StatusCodes.Status400BadRequest, title: "Invalid Parameters");
            }

            // Fetch current price data via the service
            var itemPrices = await _pricingService.GetItemPricesAsync(parameters.ItemCode);
            // A null result from the pricing service covers both an unknown item code and one the
            // caller may not access, so both give the same 404.
            if (itemPrices is null)
            {
                return Results.Problem($"Item '{parameters.ItemCode}' not found or not accessible", statusCode: StatusCodes.Status404NotFound, title: "Item Not Found");
            }

            // The prices are materialized once, so that Count and index access work and the list
            // and the selection steps see the same sequence.
            var allPrices = itemPrices.Prices.ToList();
            if (allPrices.Count == 0)
            {
                return Results.Problem($"No price records found for item '{parameters.ItemCode}'", statusCode: StatusCodes.Status404NotFound, title: "No Prices");
            }

            // Apply market filter if specified
            var filteredPrices = allPrices;
            // The market match ignores case, so "us" selects records with MarketId "US". With no
            // MarketId, filteredPrices is the full list.
            if (!string.IsNullOrWhiteSpace(parameters.MarketId))
            {
                filteredPrices = allPrices
                    .Where(p => p.MarketId.Equals(parameters.MarketId, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (filteredPrices.Count == 0)
                {
                    return Results.Problem($"No price records found for item '{parameters.ItemCode}' in market '{parameters.MarketId}'",
                        statusCode: StatusCodes.Status404NotFound, title: "No Prices in Market");
                }
            }

            // Step 1: List mode — RecordNumber=0 and no PriceValueId, return all prices with numbers
            if (parameters.RecordNumber == 0 && parameters.PriceValueId <= 0)
            {
                // List mode needs RecordNumber exactly 0 and a PriceValueId of zero or less. It
                // returns plain text and skips the delete-access check, so anyone who passes the
                // guard can list.
                return ListPriceRecords(parameters, itemPrices, filteredPrices);
            }

            // Step 2: Selection mode — validate access once,
            // then either resolve by stable PriceValueId (preferred) or validate and look up by ordinal record number
            var accessValidationResult = await _pricingService.ValidateDeletePriceAccessAsync(parameters.ItemCode);
            // Delete access is checked once, for both ways of selecting, before any record is
            // resolved, and a failure returns the service's message as a 403.
            if (!accessValidationResult.Success)
            {
                return Results.Problem(accessValidationResult.Message, statusCode: StatusCodes.Status403Forbidden, title: "Price Validation Failed");
            }

            // PriceValueId wins whenever it is positive. With RecordNumber 3 and PriceValueId 17,
            // the record with id 17 is chosen and 3 is ignored.
            if (parameters.PriceValueId > 0)
            {
                // Stable identifier — takes precedence over ordinal record number
                return SelectByPriceValueId(parameters, filteredPrices);
            }

            // Backward compatible: RecordNumber path
            if (parameters.RecordNumber < 1 || parameters.RecordNumber > filteredPrices.Count)
            {
                // A negative RecordNumber also ends here, because only 0 means list mode. With 4
                // filtered records, RecordNumber 5 gives "Valid range: 1 to 4".
                return Results.Problem($"Record number {parameters.RecordNumber} is out of range. Valid range: 1 to {filteredPrices.Count}",
                    statusCode: StatusCodes.Status400BadRequest, title: "Invalid Record Number");
            }

            // The listing numbers records from 1, so subtracting 1 gives the index. For example,
            // prices in markets US, UK, US with MarketId "us" give a filtered list of two, and
            // RecordNumber 2 picks the third record overall.
            var selectedPrice = filteredPrices[parameters.RecordNumber - 1];
            return BuildConfirmationIsland(parameters, selectedPrice);
        }
        catch (Exception ex)
        {
            return Results.Problem($"Failed to prepare price deletion: {ex.Message}",
                statusCode: StatusCodes.Status500InternalServerError, title: "Price Delete Error");
        }
    }

    /// <summary>
    /// Called by OPAL when the user confirms the price deletion dialog
    /// </summary>
    [OpalToolCallback]
    public async Task<object> ConfirmDeleteAsync(DeletePriceModel parameters, OpalCallbackContext context)
    {
        var denied = await _guard.AuthorizeAsync<PriceDeleteTool>(context);
        if (denied.Refusal is not null) return CommerceAccessRefusal.ForIsland(denied.Refusal, "Price deletion failed");

        // The title is built before the try, so the service-failure branch and the exception
        // branch report under the same heading.
        var failureTitle = $"Price deletion for item {parameters.ItemCode} failed";

        try
        {
            // The outcome depends only on the service result's Success and Message. An
            // unsuccessful result becomes an error island, not an exception.
            var result = await _pricingService.DeletePriceAsync(parameters);
            if (!result.Success)
            {
                return BuildErrorIsland(failureTitle, result.Message);
            }

            // Append the Edit (Commerce UI) link to the success message
            var message = result.Message;
            // The link is looked up only after a successful delete, and EditContentLink never
            // throws, so a link problem cannot turn a completed deletion into a failure.
            var editLink = EditContentLink(parameters.ItemCode);
            if (!string.IsNullOrEmpty(editLink))
            {
                message += $"\n\n[View price list in Catalog UI]({editLink})";
            }

            // When no link could be built, the message stays as the service returned it and Link
            // is null.
            return new ToolCallbackResponse
            {
                Message = message,
                Link = editLink
            };
        }
        catch (Exception ex)
        {
            return BuildErrorIsland(failureTitle, $"Price deletion failed: {ex.Message}");
        }
    }

    // ==================== Private Methods ====================

    private object SelectByPriceValueId(DeletePriceModel parameters, List<PriceEntryModel> filteredPrices)
    {
        // The search covers only the market-filtered list, so a PriceValueId that belongs to
        // another market than the given MarketId is reported as not found.
        var selectedPrice = filteredPrices.FirstOrDefault(p => p.PriceValueId == parameters.PriceValueId);

        if (selectedPrice is null)
        {
            return Results.Problem(
                $"No price record with PriceValueId {parameters.PriceValueId} found for item '{parameters.ItemCode}'. " +
                "The record may have been deleted. Re-list prices (RecordNumber=0) to see the current records.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Price Record Not Found");
        }

        return BuildConfirmationIsland(parameters, selectedPrice);
    }

    /// <summary>
    /// Builds the step-one text: a header with the item name, code and market scope, then one line
    /// per filtered record. The bracketed 1-based number is exactly the position that the
    /// RecordNumber path indexes.
    /// </summary>
    private static object ListPriceRecords(DeletePriceModel parameters, ItemPriceDetailModel itemPrices, List<PriceEntryModel> filteredPrices)
    {
        string marketInfo = string.IsNullOrWhiteSpace(parameters.MarketId) ? "all markets" : $"market {parameters.MarketId}";

        var lines = new List<string>
        {
            $"Item: {itemPrices.ItemName} ({itemPrices.ItemCode})",
            $"Found {filteredPrices.Count} price record(s) in {marketInfo}:",
            string.Empty
        };

        for (var i = 0; i < filteredPrices.Count; i++)
        {
            var p = filteredPrices[i];
            // The market name falls back to MarketId, the price is shown with two decimals, a
            // missing ValidUntil shows as "No expiration", and the sale code is appended in
            // parentheses only when it is non-empty.
            lines.Add($"  [{i + 1}] Item Code: {p.ItemCode} | Market: {p.MarketName ?? p.MarketId} | " +
                      $"Price: {p.Price:F2} {p.Currency} | " +
                      $"Valid: {p.ValidFrom:yyyy-MM-dd} – {p.ValidUntil?.ToString("yyyy-MM-dd") ?? "No expiration"} | " +
                      $"Sale Type: {p.CustomerPricing}{(string.IsNullOrEmpty(p.SaleCode) ? "" : $" ({p.SaleCode})")} | " +
                      $"Min Qty: {p.MinQuantity} | " +
                      $"PriceValueId: {p.PriceValueId}");
        }

        lines.Add(string.Empty);
        lines.Add("To delete a record, provide its PriceValueId (preferred) or record number.");

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Builds one island that shows the chosen record and offers a single confirm action. The
    /// hidden fields keep its PriceValueId and the ordinal RecordNumber next to the visible
    /// details.
    /// </summary>
    private static IslandResponse BuildConfirmationIsland(DeletePriceModel parameters, PriceEntryModel selectedPrice)
    {
        var marketDisplay = selectedPrice.MarketName ?? selectedPrice.MarketId;
        var itemCode = selectedPrice.ItemCode;

        var fields = new List<IslandField>
        {
            new()
            {
                // The hidden "key" field holds the dialog title, which repeats the item, market
                // and price and warns that the change is immediate.
                Name = "key",
                Label = "Title",
                Type = "string",
                Value = $"Confirm delete price for {itemCode}: {marketDisplay} — {selectedPrice.Price:F2} {selectedPrice.Currency}. Pricing changes take effect immediately!",
                Hidden = true
            },
            new()
            {
                Name = "priceValueId",
                Label = "PriceValueId",
                Type = "string",
                Value = selectedPrice.PriceValueId.ToString(),
                Hidden = true
            },
            new()
            {
                Name = "itemCode",
                Label = "Item Code",
                Type = "string",
                Value = itemCode
            },
            new()
            {
                Name = "recordNumber",
                Label = "Record Number",
                Type = "string",
                Value = parameters.RecordNumber.ToString(),
                Hidden = true
            },
            new()
            {
                Name = "market",
                Label = "Market",
                Type = "string",
                Value = selectedPrice.MarketName ?? selectedPrice.MarketId
            },
            new()
            {
                Name = "price",
                Label = "Price",
                Type = "string",
                Value = selectedPrice.Price.ToString("F2")
            },
            new()
            {
                Name = "currency",
                Label = "Currency",
                Type = "string",
                Value = selectedPrice.Currency
            },
            new()
            {
                Name = "validFrom",
                Label = "Valid From",
                Type = "string",
                Value = selectedPrice.ValidFrom.ToString("yyyy-MM-dd")
            },
            new()
            {
                Name = "validUntil",
                Label = "Valid Until",
                Type = "string",
                Value = selectedPrice.ValidUntil?.ToString("yyyy-MM-dd") ?? string.Empty
            },
            new()
            {
                Name = "customerPricing",
                Label = "Sale Type",
                Type = "string",
                Value = selectedPrice.CustomerPricing
            },
            new()
            {
                Name = "saleCode",
                Label = "Sale Code",
                Type = "string",
                Value = selectedPrice.SaleCode ?? string.Empty
            },
            new()
            {
                Name = "minQuantity",
                Label = "Min Quantity",
                Type = "string",
                Value = selectedPrice.MinQuantity.ToString()
            }
        };

        // The action endpoint uses nameof, so renaming ConfirmDeleteAsync keeps the island
        // pointing at the callback.
        return new IslandResponse
        {
            Configuration =
            {
                Islands =
                [
                    new()
                    {
                        Fields = fields,
                        Actions =
                        [
                            new()
                            {
                                Name = "confirm",
                                Label = "Confirm delete",
                                Operation = "delete",
                                Endpoint = nameof(ConfirmDeleteAsync)
                            }
                        ]
                    }
                ]
            }
        };
    }

    /// <summary>
    /// Generates an explicit Episerver Edit View link for the catalog item by item code
    /// </summary>
    private string? EditContentLink(string itemCode)
    {
        try
        {
            // A code that resolves to content which is not a CatalogContentDetailsBase gives null
            // here, and therefore no link, the same as an unknown code.
            var content = _catalogContentService.GetContentByCode(itemCode, null) as CatalogContentDetailsBase;
            if (content is null || EPiServer.Core.ContentReference.IsNullOrEmpty(content.ContentLink))
                return null;

            return _catalogContentService.GenerateContentEditLink(content.ContentLink);
        }
        catch
        {
            // Every failure during the lookup is reduced to a missing link.
            return null;
        }
    }

    /// <summary>
    /// Error islands share the confirmation island's shape, with a hidden "key" title and a visible
    /// error field, but have no actions.
    /// </summary>
    private static IslandResponse BuildErrorIsland(string title, string message)
    {
        return new()
        {
            Configuration =
            {
                Islands =
                [
                    new()
                    {
                        Fields =
                        [
                            new()
                            {
                                Name = "key",
                                Label = "Title",
                                Type = "string",
                                Value = title,
                                Hidden = true
                            },
                            new()
                            {
                                Name = "error",
                                Label = "Error",
                                Type = "string",
                                Value = message
                            }
                        ]
                    }
                ]
            }
        };
    }
}
