/*
 * Runs a two-step bulk price change. ExecuteAsync authorizes the caller and checks the selection
 * mode, market, currency and pricing fields. It then resolves the target item codes through the
 * pricing service, drops codes the caller may not update, and returns a confirmation island
 * without changing any price. The island carries every value the later step needs in hidden
 * fields, including the resolved codes as a JSON array. On confirm, ConfirmBulkUpdateAsync
 * authorizes again, rebuilds the model with RehydrateModel, resolves and permission-filters the
 * codes a second time, and only then calls ExecuteBulkUpdateAsync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model.Pricing;
using Optimizely.Opal.Tools;

#nullable enable
namespace Optimizely.Commerce.Mark.Tools.Pricing;

/// <summary>
/// Bulk price update tool.
///
/// Product mode and Manual mode both require MarketId and Currency. The confirmation preview
/// reports which items would be updated and which are skipped.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class PriceBulkUpdateTool
{
    /// <summary>
    /// Both ExecuteAsync and the confirmation callback call this guard first, so a refusal comes
    /// back before any pricing service call is made.
    /// </summary>
    private readonly CommerceToolGuard _guard;
    /// <summary>
    /// Every price read and write in this class goes through this service: resolving codes,
    /// checking per-item access, parsing CSV and applying the update.
    /// </summary>
    private readonly IPricingService _pricingService;

    public PriceBulkUpdateTool(CommerceToolGuard guard, IPricingService pricingService)
    {
        _guard = guard;
        _pricingService = pricingService;
    }

    /// <summary>
    /// This is the preview step only: every path returns a refusal, a prompt, a Problem result or
    /// the confirmation island, and no price is written here. Checks run cheapest first (selection
    /// mode, required market and currency, pricing fields, then date parsing inside BuildModel), so
    /// the pricing service is called only once the input is well formed.
    /// </summary>
    [OpalTool(Name = "price_bulk_update")]
    [Description("Bulk update prices for MULTIPLE catalog items in a single operation. USE THIS TOOL when the user mentions a PRODUCT code and wants to update its price — products are not priceable, so 'update price for product Robot-A_1' or 'update price for variants of Robot-A_1' means SelectionMode='Product' with ProductCode='Robot-A_1'. Do NOT call price_update for these requests. Do NOT use this tool when the user asks to update a price on a single VARIANT/SKU — use price_update instead. Two input modes (Import mode is temporarily unavailable): (1) Product mode: set SelectionMode='Product' and provide ProductCode to update ALL variants of that product. (2) Manual mode: set SelectionMode='Manual' and provide ItemCodes (comma-separated variant codes, e.g., 'SKU-001,SKU-002'). All codes must belong to the same product. For Product/Manual modes: MarketId and Currency are REQUIRED. If missing, ask the user to provide them. At least one pricing field (Price, ValidFrom, ValidUntil, CustomerPricing, SaleCode, MinQuantity) must be provided — only specified fields are updated (partial update). If no pricing field is provided, inform the user there is nothing to update. WARNING: Pricing changes take effect immediately after confirmation.")]
    [OpalAuthorization("OptiID")]
    public async Task<object?> ExecuteAsync(
        PriceBulkUpdateParameters parameters,
        OpalToolContext context)
    {
        // An ArgumentException from BuildModel or the service maps to a 400. Any other exception
        // maps to a 500, with the exception message appended.
        try
        {
            // The authorized principal is discarded here. When a refusal is present, it is
            // returned unchanged as the tool result.
            var (_, guardRefusal) = await _guard.AuthorizeAsync<PriceBulkUpdateTool>(context);
            if (guardRefusal is not null)
                return guardRefusal;

            // Parsing ignores case, so 'product', 'Product' and 'PRODUCT' all select Product mode.
            if (!Enum.TryParse<BulkSelectionMode>(parameters.SelectionMode, ignoreCase: true, out var selectionMode))
            {
                // This check runs before any service call. The message lists only Product and
                // Manual because Import is refused just below.
                return Results.Problem(
                    $"Invalid SelectionMode '{parameters.SelectionMode}'. Valid values: Product, Manual",
                    statusCode: StatusCodes.Status400BadRequest, title: "Invalid Parameters");
            }

            // Import mode is temporarily unavailable.
            // Return user-friendly message without triggering confirmation flow.
            if (selectionMode == BulkSelectionMode.Import)
            {
                // Import is refused with a 400 and a message steering the user to Product or
                // Manual mode, and no island is built for it.
                return Results.Problem(
                    "Import mode is temporarily unavailable. Use Product mode (all variants of a product) or Manual mode (specific variant codes from the same product) instead.",
                    statusCode: StatusCodes.Status400BadRequest,
                    title: "Import Mode Unavailable");
            }

            // MarketId and Currency are required for Product and Manual modes only
            if (selectionMode is BulkSelectionMode.Product or BulkSelectionMode.Manual)
            {
                // Both missing fields are collected before returning, so the user is asked for
                // MarketId and Currency together rather than one per round trip.
                var missingFields = new List<string>();
                if (string.IsNullOrWhiteSpace(parameters.MarketId))
                {
                    missingFields.Add("MarketId");
                }

                if (string.IsNullOrWhiteSpace(parameters.Currency))
                {
                    missingFields.Add("Currency");
                }

                if (missingFields.Count > 0)
                {
                    // This is returned as 200 OK with a message rather than a Problem, so the
                    // assistant can relay it to the user. Example: MarketId 'US' with a blank
                    // Currency yields 'Please provide the following required fields: Currency.
                    // ...'.
                    return Results.Ok(new
                    {
                        message = $"Please provide the following required fields: {string.Join(", ", missingFields)}. MarketId identifies the target market (e.g., 'US', 'AUS') and Currency is the currency code (e.g., 'USD', 'AUD')."
                    });
                }

                // This check runs after the market and currency check, so a request missing both
                // Currency and every pricing field is first asked only for Currency.
                if (!HasAnyPricingField(parameters))
                {
                    // This is also a 200 with a message rather than an error: an empty update is
                    // treated as a prompt for more input.
                    return Results.Ok(new
                    {
                        message = "No pricing fields provided. At least one of these fields is required: Price, ValidFrom, ValidUntil, CustomerPricing (Sale Type), SaleCode, MinQuantity. Only the fields you specify will be updated; other fields will remain unchanged."
                    });
                }
            }

            // Import mode validation: CsvData is required
            if (selectionMode == BulkSelectionMode.Import && string.IsNullOrWhiteSpace(parameters.CsvData))
            {
                // A whitespace-only CsvData counts as missing, the same as null.
                return Results.Problem(
                    "CsvData is required for Import mode",
                    statusCode: StatusCodes.Status400BadRequest,
                    title: "Invalid Parameters");
            }

            // Build the bulk update model
            var model = BuildModel(parameters, selectionMode);

            // Resolve and validate items before showing confirmation
            var itemCodes = (await _pricingService.PrepareBulkUpdateAsync(model)).ToList();

            // Filter out items the user does not have UpdatePrice permission for. Without this,
            // a page-scoped admin token could read related items (components/variations) and
            // then mutate prices on products outside their scope.
            if (selectionMode != BulkSelectionMode.Import)
            {
                // The codes come from PrepareBulkUpdateAsync, so in Product mode this covers every
                // variant the service resolved, not only codes the user typed. Each code is
                // checked with its own awaited call, one after another.
                var accessDeniedCodes = new List<string>();
                foreach (var code in itemCodes)
                {
                    var accessResult = await _pricingService.ValidateUpdatePriceAccessAsync(code);
                    if (!accessResult.Success)
                    {
                        accessDeniedCodes.Add(code);
                    }
                }

                // Equal counts mean every resolved code was denied. This also holds when the
                // service resolved no codes at all: 0 equals 0, so that case returns the 403 with
                // an empty sample.
                if (accessDeniedCodes.Count == itemCodes.Count)
                {
                    // All items denied — stop before showing confirmation
                    var sample = string.Join(", ", accessDeniedCodes.Take(5));
                    // Only the first five denied codes are named. With 8 denied codes the text
                    // ends with 'A, B, C, D, E and 3 more'.
                    var more = accessDeniedCodes.Count > 5 ? $" and {accessDeniedCodes.Count - 5} more" : string.Empty;
                    return Results.Problem(
                        $"You do not have sufficient permissions (Edit + Publish required) to update prices for any of the requested items: {sample}{more}",
                        statusCode: StatusCodes.Status403Forbidden,
                        title: "Price Validation Failed");
                }

                // A partial denial still goes on to the confirmation. The denied codes are removed
                // from the list and explained in the warning shown on the island.
                if (accessDeniedCodes.Count > 0)
                {
                    // Partial — warn the admin and exclude denied items from the model
                    var sample = string.Join(", ", accessDeniedCodes.Take(5));
                    var more = accessDeniedCodes.Count > 5 ? $" and {accessDeniedCodes.Count - 5} more" : string.Empty;
                    // Example: with 2 of 10 codes denied this reads '2 item(s) will be skipped —
                    // no Edit/Publish permission: X, Y', and the island then counts 8 variants.
                    var warning = $"{accessDeniedCodes.Count} item(s) will be skipped — no Edit/Publish permission: {sample}{more}";
                    // The new warning is appended after any warning PrepareBulkUpdateAsync already
                    // set on the model, joined with '; ', so earlier warnings are kept.
                    model.ValidationWarnings = string.IsNullOrEmpty(model.ValidationWarnings)
                        ? warning
                        : model.ValidationWarnings + "; " + warning;

                    // Removal ignores case, so a denied 'sku-1' also removes 'SKU-1'. Except
                    // returns distinct elements, so a code repeated in the list is left only once.
                    itemCodes = itemCodes.Except(accessDeniedCodes, StringComparer.OrdinalIgnoreCase).ToList();
                }
            }

            // Parse CSV in Import mode for preview
            BulkImportParseResult? parseResult = null;
            // The CSV is parsed only to fill the island's import summary; nothing is written at
            // this stage.
            if (selectionMode == BulkSelectionMode.Import)
            {
                parseResult = await _pricingService.ParseCsvImportAsync(parameters.CsvData);
            }

            // Return confirmation island with change summary and serialized parameters
            return BuildConfirmationIsland(parameters, selectionMode, itemCodes, parseResult, model.ValidationWarnings);
        }
        catch (ArgumentException ex)
        {
            // This covers the date-format errors thrown by BuildModel, whose message already names
            // the bad field and value.
            return Results.Problem(ex.Message,
                statusCode: StatusCodes.Status400BadRequest, title: "Bulk Update Validation Error");
        }
        catch (Exception ex)
        {
            return Results.Problem("Failed to prepare bulk update: " + ex.Message,
                statusCode: StatusCodes.Status500InternalServerError, title: "Bulk Update Error");
        }
    }

    /// <summary>
    /// Callback invoked when user confirms the bulk update.
    /// </summary>
    [OpalToolCallback]
    public async Task<object?> ConfirmBulkUpdateAsync(
        PriceBulkUpdateCallbackRequest callbackParameters,
        OpalCallbackContext context)
    {
        // Authorization runs again on the callback, so confirming does not rest on the preview's
        // check. The refusal is wrapped as an island because this callback answers with islands,
        // not Problem results.
        var (_, guardRefusal) = await _guard.AuthorizeAsync<PriceBulkUpdateTool>(context);
        if (guardRefusal is not null)
            return CommerceAccessRefusal.ForIsland(guardRefusal, "Bulk price update failed");

        // This is the shared title for every error island the callback returns.
        const string failureTitle = "Bulk price update failed";

        // Unlike ExecuteAsync, every failure here, including ArgumentException, becomes an error
        // island rather than an HTTP problem result.
        try
        {
            // SelectionMode comes back from the hidden field the island wrote with
            // mode.ToString(), so the valid-mode case parses the same text it produced.
            if (!Enum.TryParse<BulkSelectionMode>(callbackParameters.SelectionMode, ignoreCase: true, out var selectionMode))
            {
                return BuildErrorIsland(failureTitle, $"Invalid SelectionMode: '{callbackParameters.SelectionMode}'");
            }

            var model = RehydrateModel(callbackParameters, selectionMode);

            // Item codes and product code come back from the confirmation island, so resolve them
            // again and keep only the items the user has UpdatePrice permission for.
            if (selectionMode != BulkSelectionMode.Import)
            {
                // At this point the model holds the codes from itemCodesJson. Passing it through
                // PrepareBulkUpdateAsync again means the applied list is whatever the service
                // resolves now, not the raw hidden value.
                var itemCodes = (await _pricingService.PrepareBulkUpdateAsync(model)).ToList();
                var permittedCodes = new List<string>();
                foreach (var code in itemCodes)
                {
                    // Access is checked again for every code at confirmation time, so permissions
                    // that changed between preview and confirm are taken into account.
                    var accessResult = await _pricingService.ValidateUpdatePriceAccessAsync(code);
                    if (accessResult.Success)
                    {
                        permittedCodes.Add(code);
                    }
                }

                // Unlike the preview, no partial warning is built here: denied codes are dropped
                // without a message, and only an all-denied result stops the update.
                if (permittedCodes.Count == 0)
                {
                    return BuildErrorIsland(failureTitle,
                        "You do not have sufficient permissions (Edit + Publish required) to update prices for any of the requested items.");
                }

                // This replaces the rehydrated list, so ExecuteBulkUpdateAsync receives only codes
                // that passed the check just above.
                model.ItemCodes = permittedCodes;
            }

            // This is the only write in the class. FormatResultMessage reads the per-item outcomes
            // from the result's SucceededItems and FailedItems.
            var result = await _pricingService.ExecuteBulkUpdateAsync(model);

            // A completed update answers with a plain message, not an island, and any failed items
            // are reported inside that message.
            return new ToolCallbackResponse
            {
                Message = FormatResultMessage(result)
            };
        }
        catch (Exception ex)
        {
            return BuildErrorIsland(failureTitle, $"Bulk update failed: {ex.Message}");
        }
    }

    // ── Helpers ──

    private static bool HasAnyPricingField(PriceBulkUpdateParameters p)
    {
        // Returns true when at least one field would change. Whitespace-only strings count as
        // absent, matching the checks BuildChangeSummary and BuildConfirmationIsland use to decide
        // which fields to show.
        return p.Price.HasValue
               || !string.IsNullOrWhiteSpace(p.ValidFrom)
               || !string.IsNullOrWhiteSpace(p.ValidUntil)
               || !string.IsNullOrWhiteSpace(p.CustomerPricing)
               || !string.IsNullOrWhiteSpace(p.SaleCode)
               || p.MinQuantity.HasValue;
    }

    /// <summary>
    /// Validates date strings eagerly and builds the model. Throws ArgumentException on bad date format.
    /// </summary>
    private static BulkPriceUpdateModel BuildModel(PriceBulkUpdateParameters parameters, BulkSelectionMode mode)
    {
        // Validate dates eagerly — catch bad format before async boundary
        if (!string.IsNullOrWhiteSpace(parameters.ValidFrom) && !DateTime.TryParse(parameters.ValidFrom, out _))
        {
            // The exception is thrown before the first await in ExecuteAsync's flow, so its
            // ArgumentException handler turns it into a 400. TryParse uses the current culture, so
            // any format that culture accepts passes, not only 'yyyy-MM-dd'.
            throw new ArgumentException($"Invalid ValidFrom date format: '{parameters.ValidFrom}'. Expected ISO 8601 format 'yyyy-MM-dd'.");
        }

        if (!string.IsNullOrWhiteSpace(parameters.ValidUntil) && !DateTime.TryParse(parameters.ValidUntil, out _))
        {
            throw new ArgumentException($"Invalid ValidUntil date format: '{parameters.ValidUntil}'. Expected ISO 8601 format 'yyyy-MM-dd'.");
        }

        // ValidUntil is parsed inline and ValidFrom is set just below. Both calls repeat a
        // DateTime.Parse of text that already passed TryParse above. Null pricing fields are
        // copied as null.
        var model = new BulkPriceUpdateModel
        {
            SelectionMode = mode,
            ProductCode = parameters.ProductCode,
            CsvData = parameters.CsvData,
            MarketId = parameters.MarketId,
            Currency = parameters.Currency,
            Price = parameters.Price,
            ValidUntil = string.IsNullOrWhiteSpace(parameters.ValidUntil) ? null : DateTime.Parse(parameters.ValidUntil),
            CustomerPricing = parameters.CustomerPricing,
            SaleCode = parameters.SaleCode,
            MinQuantity = parameters.MinQuantity
        };

        if (!string.IsNullOrWhiteSpace(parameters.ValidFrom))
        {
            model.ValidFrom = DateTime.Parse(parameters.ValidFrom);
        }

        if (!string.IsNullOrWhiteSpace(parameters.ItemCodes))
        {
            // The string is split on commas, with whitespace trimmed and empty entries dropped.
            // Example: ' SKU-001, ,SKU-002 ' becomes ['SKU-001', 'SKU-002'].
            model.ItemCodes = parameters.ItemCodes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        return model;
    }

    /// <summary>
    /// Rebuilds the model from the island's hidden fields. Unlike BuildModel, it does not throw on
    /// bad input: an unparsable date is left unset, and malformed itemCodesJson leaves ItemCodes
    /// unset. The model can therefore carry fewer values than the preview showed.
    /// </summary>
    private static BulkPriceUpdateModel RehydrateModel(
        PriceBulkUpdateCallbackRequest callback,
        BulkSelectionMode mode)
    {
        var model = new BulkPriceUpdateModel
        {
            SelectionMode = mode,
            ProductCode = callback.ProductCode,
            CsvData = callback.CsvData,
            MarketId = callback.MarketId,
            Currency = callback.Currency,
            Price = callback.Price,
            CustomerPricing = callback.CustomerPricing,
            SaleCode = callback.SaleCode,
            MinQuantity = callback.MinQuantity
        };

        if (!string.IsNullOrWhiteSpace(callback.ValidFrom) && DateTime.TryParse(callback.ValidFrom, out var validFrom))
        {
            model.ValidFrom = validFrom;
        }

        if (!string.IsNullOrWhiteSpace(callback.ValidUntil) && DateTime.TryParse(callback.ValidUntil, out var validUntil))
        {
            model.ValidUntil = validUntil;
        }

        // This holds the JSON array written by BuildConfirmationIsland, for example
        // '["SKU-001","SKU-002"]'.
        if (!string.IsNullOrWhiteSpace(callback.ItemCodesJson))
        {
            try
            {
                var resolvedCodes = JsonSerializer.Deserialize<List<string>>(callback.ItemCodesJson);
                // The JSON literal null deserializes to null, which is ignored the same way as a
                // missing field.
                if (resolvedCodes is not null)
                {
                    model.ItemCodes = resolvedCodes;
                }
            }
            catch
            {
                // Malformed JSON in callback — continue without item codes
            }
        }

        return model;
    }

    // ── Island Builders ──

    private static IslandResponse BuildConfirmationIsland(
        PriceBulkUpdateParameters parameters,
        BulkSelectionMode mode,
        List<string> itemCodes,
        BulkImportParseResult? parseResult,
        string? validationWarnings = null)
    {
        // Only Product mode names the product in the subtitle; Manual mode shows just the count.
        var modeDescription = mode == BulkSelectionMode.Product
            ? $"{itemCodes.Count} variant(s) of {parameters.ProductCode}"
            : $"{itemCodes.Count} variant(s)";

        // Field order is the order the island receives. Hidden fields carry the values
        // ConfirmBulkUpdateAsync reads back, and visible fields form the summary.
        var fields = new List<IslandField>
        {
            new()
            {
                // The title repeats the count after permission filtering, so it shows how many
                // variants will actually change.
                Name = "key",
                Label = "Title",
                Type = "string",
                Value = mode == BulkSelectionMode.Product
                    ? $"Confirm bulk update: {itemCodes.Count} variant(s) of '{parameters.ProductCode}'. Pricing changes take effect IMMEDIATELY."
                    : $"Confirm bulk update: {itemCodes.Count} variant(s). Pricing changes take effect IMMEDIATELY.",
                Hidden = true
            },
            new()
            {
                Name = "subtitle",
                Label = "Info",
                Type = "string",
                Value = $"{modeDescription} · {parameters.MarketId} / {parameters.Currency} · ⚠️ effective immediately"
            },
            // Hidden fields for callback rehydration
            new()
            {
                Name = "selectionMode",
                Label = "Selection Mode",
                Type = "string",
                Value = mode.ToString(),
                Hidden = true
            },
            new()
            {
                Name = "itemCodesJson",
                Label = "Item Codes",
                Type = "string",
                Value = JsonSerializer.Serialize(itemCodes),
                Hidden = true
            }
        };

        // productCode is written only in Product mode, so in Manual mode the callback receives no
        // product code.
        if (mode == BulkSelectionMode.Product)
        {
            fields.Add(new IslandField
            {
                Name = "productCode",
                Label = "Product Code",
                Type = "string",
                Value = parameters.ProductCode ?? string.Empty,
                Hidden = true
            });
        }

        if (mode == BulkSelectionMode.Import)
        {
            fields.Add(new IslandField
            {
                Name = "csvData",
                Label = "CSV Data",
                Type = "string",
                Value = parameters.CsvData ?? string.Empty,
                Hidden = true
            });
        }

        // MarketId, Currency and pricing fields are hidden fields for callback rehydration.
        // Product and Manual modes need MarketId + Currency; Import mode uses per-row values instead.
        if (mode != BulkSelectionMode.Import)
        {
            // Null values are written as empty strings so the hidden field always has a value.
            // ExecuteAsync has already rejected blank MarketId and Currency for Product and Manual
            // modes.
            fields.Add(new IslandField
            {
                Name = "marketId",
                Label = "Market",
                Type = "string",
                Value = parameters.MarketId ?? string.Empty,
                Hidden = true
            });
            fields.Add(new IslandField
            {
                Name = "currency",
                Label = "Currency",
                Type = "string",
                Value = parameters.Currency ?? string.Empty,
                Hidden = true
            });

            // Each pricing field is written only when present. An absent field therefore arrives
            // in the callback as missing and stays unset in the rehydrated model.
            if (parameters.Price.HasValue)
            {
                // F2 with the invariant culture always uses a dot decimal separator, so 12.5 is
                // carried as '12.50' whatever the server culture is.
                fields.Add(new IslandField
                {
                    Name = "price",
                    Label = "Price",
                    Type = "string",
                    Value = parameters.Price.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                    Hidden = true
                });
            }

            if (!string.IsNullOrWhiteSpace(parameters.ValidFrom))
            {
                // ValidFrom is written as the user typed it, not as the parsed DateTime, so the
                // callback parses the same text again.
                fields.Add(new IslandField
                {
                    Name = "validFrom",
                    Label = "Valid From",
                    Type = "string",
                    Value = parameters.ValidFrom,
                    Hidden = true
                });
            }

            if (!string.IsNullOrWhiteSpace(parameters.ValidUntil))
            {
                fields.Add(new IslandField
                {
                    Name = "validUntil",
                    Label = "Valid Until",
                    Type = "string",
                    Value = parameters.ValidUntil,
                    Hidden = true
                });
            }

            if (!string.IsNullOrWhiteSpace(parameters.CustomerPricing))
            {
                fields.Add(new IslandField
                {
                    Name = "customerPricing",
                    Label = "Sale Type",
                    Type = "string",
                    Value = parameters.CustomerPricing,
                    Hidden = true
                });
            }

            if (!string.IsNullOrWhiteSpace(parameters.SaleCode))
            {
                fields.Add(new IslandField
                {
                    Name = "saleCode",
                    Label = "Sale Code",
                    Type = "string",
                    Value = parameters.SaleCode,
                    Hidden = true
                });
            }

            if (parameters.MinQuantity.HasValue)
            {
                // MinQuantity uses the same two-decimal invariant format, so 3 is carried as
                // '3.00'.
                fields.Add(new IslandField
                {
                    Name = "minQuantity",
                    Label = "Min Quantity",
                    Type = "string",
                    Value = parameters.MinQuantity.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                    Hidden = true
                });
            }
        }

        // Show skipped items warning
        if (!string.IsNullOrEmpty(validationWarnings))
        {
            // This is a visible field. It shows any warning set by the service plus the
            // skipped-permission warning built in ExecuteAsync.
            fields.Add(new IslandField
            {
                Name = "skippedItems",
                Label = "Skipped",
                Type = "string",
                Value = validationWarnings
            });
        }

        // Show change summary in confirmation (non-Import modes)
        if (mode != BulkSelectionMode.Import)
        {
            // The summary is built from the request parameters, not the model, so it lists exactly
            // the pricing fields the user supplied.
            var changeSummary = BuildChangeSummary(parameters);
            fields.Add(new IslandField
            {
                Name = "changeSummary",
                Label = "Changes",
                Type = "string",
                Value = changeSummary
            });
        }

        if (mode == BulkSelectionMode.Import && parseResult is not null)
        {
            // Only the first five errors are listed, each as 'row N: message'. With 7 errors the
            // text reads '...; row 2: X; ...; row 9: Y and 2 more, across 2 market(s): US, AUS'.
            var validCount = parseResult.ValidRows.Count();
            var errorCount = parseResult.Errors.Count();
            // Distinct keeps first-seen order, so markets are listed in the order they first
            // appear in the valid rows.
            var uniqueMarkets = parseResult.ValidRows.Select(r => r.Market).Distinct().ToList();
            var errorSummary = string.Empty;
            if (errorCount > 0)
            {
                var firstFive = string.Join("; ", parseResult.Errors.Take(5).Select(e => $"row {e.RowNumber}: {e.Error}"));
                var more = errorCount > 5 ? $" and {errorCount - 5} more" : string.Empty;
                errorSummary = $"; {firstFive}{more}";
            }

            fields.Add(new IslandField
            {
                Name = "importSummary",
                Label = "Import Summary",
                Type = "string",
                Value = $"{validCount} valid rows, {errorCount} errors{errorSummary}, across {uniqueMarkets.Count} market(s): {string.Join(", ", uniqueMarkets)}"
            });
        }

        // Show sample item codes
        var sampleCodes = itemCodes.Take(20).ToList();
        var skuDisplay = string.Join(", ", sampleCodes);
        // At most 20 codes are listed. With 45 codes, the field ends with ' and 25 more'.
        if (itemCodes.Count > 20)
        {
            skuDisplay += $" and {itemCodes.Count - 20} more";
        }

        // The list shows codes after permission filtering, so skipped codes appear only in the
        // Skipped field.
        fields.Add(new IslandField
        {
            Name = "items",
            Label = "Item Codes",
            Type = "string",
            Value = skuDisplay
        });

        return new IslandResponse
        {
            Configuration =
            {
                Islands =
                [
                    new Island
                    {
                        Fields = fields,
                        Actions =
                        [
                            new IslandAction
                            {
                                // The single action posts to ConfirmBulkUpdateAsync. The endpoint
                                // is built with nameof, so renaming the callback keeps it in step.
                                Name = "confirm",
                                Label = mode == BulkSelectionMode.Product
                                    ? $"Confirm: {itemCodes.Count} variant(s) of '{parameters.ProductCode}'. Pricing changes take effect IMMEDIATELY."
                                    : $"Confirm: {itemCodes.Count} variant(s). Pricing changes take effect IMMEDIATELY.",
                                Operation = "update",
                                Endpoint = nameof(ConfirmBulkUpdateAsync)
                            }
                        ]
                    }
                ]
            }
        };
    }

    private static string FormatResultMessage(BulkPriceUpdateResult result)
    {
        // The text starts from the service's own message. Samples of up to ten successes and ten
        // failures are then appended, each group introduced with '. '.
        var sb = new StringBuilder(result.Message);

        if (result.SucceededItems.Any())
        {
            var sample = result.SucceededItems.Take(10);
            sb.Append(". Succeeded: ").Append(string.Join(", ", sample));
            var totalSucceeded = result.SucceededItems.Count();
            // Example: 14 successes list the first ten, then ' and 4 more'.
            if (totalSucceeded > 10) sb.Append($" and {totalSucceeded - 10} more");
        }

        if (result.FailedItems.Any())
        {
            // Each failure is shown as 'code: error', and the failures are joined with '; '.
            var sample = result.FailedItems.Take(10).Select(f => $"{f.ItemCode}: {f.Error}");
            sb.Append(". Failed: ").Append(string.Join("; ", sample));
            var totalFailed = result.FailedItems.Count();
            if (totalFailed > 10) sb.Append($" and {totalFailed - 10} more");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Mirrors the checks in HasAnyPricingField. ExecuteAsync has already stopped Product and
    /// Manual requests that have no pricing field before this is called.
    /// </summary>
    private static string BuildChangeSummary(PriceBulkUpdateParameters parameters)
    {
        var fields = new List<string>();

        // This F2 uses the current culture, unlike the invariant-culture hidden fields, so the
        // displayed decimal separator can differ from the carried one.
        if (parameters.Price.HasValue) fields.Add($"Price → {parameters.Price.Value:F2}");
        if (!string.IsNullOrWhiteSpace(parameters.ValidFrom)) fields.Add($"ValidFrom → {parameters.ValidFrom}");
        if (!string.IsNullOrWhiteSpace(parameters.ValidUntil)) fields.Add($"ValidUntil → {parameters.ValidUntil}");
        if (!string.IsNullOrWhiteSpace(parameters.CustomerPricing)) fields.Add($"Sale Type → {parameters.CustomerPricing}");
        if (!string.IsNullOrWhiteSpace(parameters.SaleCode)) fields.Add($"Sale Code → {parameters.SaleCode}");
        if (parameters.MinQuantity.HasValue) fields.Add($"Min Quantity → {parameters.MinQuantity.Value:F2}");

        if (fields.Count == 0)
        {
            return "No fields to update.";
        }

        // Example: Price 19.99 and SaleCode 'VIP' give '2 field(s) will be updated: Price → 19.99,
        // Sale Code → VIP. Other fields remain unchanged.'
        return $"{fields.Count} field(s) will be updated: {string.Join(", ", fields)}. Other fields remain unchanged.";
    }

    /// <summary>
    /// Builds a single island with a hidden title and a visible error message. It has no actions,
    /// so nothing can be confirmed from it.
    /// </summary>
    private static IslandResponse BuildErrorIsland(string title, string message)
    {
        return new IslandResponse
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
                            new IslandField { Name = "error", Label = "Error", Type = "string", Value = message }
                        ]
                    }
                ]
            }
        };
    }
}
