/*
 * Prepares a catalog price entry in two steps. ExecuteAsync authorizes the caller, checks that
 * ItemCode and ValidFrom are present, and asks the pricing service to validate the request. It
 * then returns a confirmation island that lists the values and any overlapping existing prices,
 * and nothing is written at this stage. When the user presses the island's confirm action,
 * ConfirmCreateAsync receives the same model, authorizes again, turns AllowDuplicates on and asks
 * the service to create the price. Failures before confirmation come back as HTTP problem results,
 * while failures after it come back as error islands so they appear inside the dialog.
 */
using System.ComponentModel;
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model.Pricing;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Pricing;

/// <summary>
/// Tool for creating new price entries with confirm-before-act pattern
/// </summary>
[CommerceToolPermission(CommerceToolScope.Catalog)]
class PriceCreateTool
{
    /// <summary>
    /// Shared by both entry points; when access is denied it hands back a refusal object rather
    /// than throwing.
    /// </summary>
    private readonly CommerceToolGuard _guard;
    /// <summary>
    /// Validates the request in the first step and performs the write in the confirm step.
    /// </summary>
    private readonly IPricingService _pricingService;

    public PriceCreateTool(CommerceToolGuard guard, IPricingService pricingService)
    {
        _guard = guard;
        _pricingService = pricingService;
    }

    /// <summary>
    /// This method itself only checks ItemCode and ValidFrom, so the field rules in the description
    /// must stay in line with what ValidateCreatePriceAsync accepts.
    /// </summary>
    [OpalTool(Name = "price_create")]
    [Description(@"Creates a new price entry for a catalog item (variant, package, or dynamic package only). Bundle, product, node, and catalog are not priceable. USE THIS TOOL for requests like 'add price for item SKU-123', 'create price', 'set price for variant', or 'add price with sale code'. This tool does NOT create the price immediately: it returns a confirmation dialog (Island) with a 'Confirm create' button, and the price is only created after the user clicks confirm. Required fields: ItemCode (SKU), MarketId (market code as configured in the site, e.g. 'US', 'UK', 'AUS' — use 'commerce_list_market' to see the exact IDs available), Currency (e.g., 'AUD', 'USD', 'GBP'), Price (amount), ValidFrom (start date in 'yyyy-MM-dd' or 'yyyy-MM-dd HH:mm' format, time is 24-hour e.g. '2026-09-29 15:00'), CustomerPricing (Sale Type - valid values: 'AllCustomers' (default), 'Customer', or 'Customer Price Group'), MinQuantity (default: 0). Optional fields: ValidUntil (end date in 'yyyy-MM-dd' or 'yyyy-MM-dd HH:mm' format, time is 24-hour e.g. '2026-10-20 15:00'), SaleCode (free-text string for 'AllCustomers'/'Customer' types like 'ABC', 'PROMO2026'; dropdown value for 'Customer Price Group' type: 'Customer', 'Partner', or 'Distributor' only). CRITICAL SALE TYPE RULES: There are 3 valid sale types: (1) 'AllCustomers' - default sale type, accepts free-text sale code. (2) 'Customer' - specific customer pricing, accepts free-text sale code. (3) 'Customer Price Group' - price group pricing, accepts dropdown sale code only ('Customer', 'Partner', 'Distributor'). DEFAULT BEHAVIOR: If user does NOT explicitly specify a sale type, ALWAYS use 'AllCustomers' even if a sale code is provided. Free-text sale codes like 'ABC' work perfectly with 'AllCustomers' - providing a sale code does NOT mean the type should be 'Customer' or 'Customer Price Group'. Only use 'Customer' if user explicitly says it's for a specific customer. Only use 'Customer Price Group' if user explicitly says it's for a price group. Validation: market/currency must exist, no overlapping price entries, item must be priceable. All validation happens BEFORE confirmation dialog.")]
    [OpalAuthorization("OptiID", "default")]
    public async Task<object> ExecuteAsync(CreatePriceModel parameters, OpalToolContext context)
    {
        try
        {
            // Authorization runs first, so a refused caller gets no validation result or item
            // details; the first tuple element is not needed here.
            var (_, refusal) = await _guard.AuthorizeAsync<PriceCreateTool>(context);
            if (refusal != null)
                return refusal;

            // The null-conditional also catches a null parameters object, which lets the later
            // lines dereference parameters without checks.
            if (string.IsNullOrWhiteSpace(parameters?.ItemCode))
            {
                return TypedResults.Problem(
                    detail: "ItemCode is required",
                    statusCode: 400,
                    title: "Invalid Parameters"
                );
            }

            // Only presence is checked here; parsing the date format is left to the pricing
            // service.
            if (string.IsNullOrWhiteSpace(parameters.ValidFrom))
            {
                return TypedResults.Problem(
                    detail: "ValidFrom date is required in format 'yyyy-MM-dd'",
                    statusCode: 400,
                    title: "Invalid Parameters"
                );
            }

            // Validation happens before the dialog is built, so the user is only ever asked to
            // confirm a request that passed the service's checks at that moment.
            var result = await _pricingService.ValidateCreatePriceAsync(parameters);
            if (!result.Success)
            {
                // A rejected validation returns 403 with the service's own message, which keeps it
                // distinct from the 400 returned for missing fields.
                return TypedResults.Problem(
                    detail: result.Message,
                    statusCode: 403,
                    title: "Price Validation Failed"
                );
            }

            // Overlapping prices are not an error here; they only add a warning field to the
            // dialog, and the user decides whether to go ahead.
            return BuildConfirmationIsland(parameters, result.HasDuplicates, result.DuplicatePrices);
        }
        catch (Exception ex)
        {
            // Any unexpected exception becomes a 500 problem result whose detail includes the
            // exception message.
            return TypedResults.Problem(
                detail: $"Failed to prepare price creation: {ex.Message}",
                statusCode: 500,
                title: "Price Creation Error"
            );
        }
    }

    /// <summary>
    /// Reached through the island's confirm action with the values the user reviewed; authorization
    /// is repeated because the callback arrives as a separate request.
    /// </summary>
    [OpalToolCallback]
    public async Task<object> ConfirmCreateAsync(CreatePriceModel parameters, OpalCallbackContext context)
    {
        var (_, refusal) = await _guard.AuthorizeAsync<PriceCreateTool>(context);
        // The refusal is wrapped for island display because the caller here is the dialog rather
        // than the tool invocation.
        if (refusal != null)
            return CommerceAccessRefusal.ForIsland(refusal, "Price creation failed");

        // Built before the try block so that the failed-result path and the exception path share
        // the same title.
        var failureTitle = $"Price creation for item {parameters.ItemCode} failed";
        try
        {
            // User already reviewed and confirmed in the dialog — create the price regardless of duplicates
            parameters.AllowDuplicates = true;

            // Creation runs with duplicates allowed, so overlaps already shown in the dialog do
            // not block it; any other unsuccessful result is shown as an error island.
            var result = await _pricingService.CreatePriceAsync(parameters);

            if (!result.Success)
            {
                return BuildErrorIsland(failureTitle, result.Message);
            }

            // On success only the service's message is returned, with no island.
            return new ToolCallbackResponse
            {
                Message = result.Message
            };
        }
        catch (Exception ex)
        {
            // Exceptions are shown with the same title as a failed result, so the user sees a
            // single kind of failure dialog.
            return BuildErrorIsland(failureTitle, $"Price creation failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds a single island in a fixed order: a hidden title, an optional duplicate warning, one
    /// field per request value, and one confirm action.
    /// </summary>
    private static IslandResponse BuildConfirmationIsland(
        CreatePriceModel parameters,
        bool hasDuplicates,
        IEnumerable<PriceEntryModel> duplicatePrices)
    {
        // Build island fields
        var fields = new List<IslandField>
        {
            new IslandField {
                // The hidden key field carries the dialog title, and its wording changes when
                // overlapping prices were found.
                Name = "key",
                Label = "Title",
                Type = "string",
                Value = hasDuplicates
                    ? $"⚠️ Confirm create price for {parameters.ItemCode ?? "unknown"} (Duplicate detected)"
                    : $"Confirm create price for {parameters.ItemCode ?? "unknown"}. Pricing changes take effect immediately!",
                Hidden = true
            }
        };

        // Add duplicate warning if found
        if (hasDuplicates)
        {
            // Each overlapping price becomes one segment, and the segments are joined with "; ".
            // For example, a price starting at midnight on 2026-09-29 with no end date reads
            // "Valid: 2026-09-29 to no expiration".
            var duplicateDescriptions = string.Join("; ", duplicatePrices.Select(p =>
            {
                // The time is shown only when it is not midnight: 15:00 gives "2026-09-29 15:00",
                // while 00:00 gives "2026-09-29".
                var validFrom = p.ValidFrom.TimeOfDay != TimeSpan.Zero
                    ? p.ValidFrom.ToString("yyyy-MM-dd HH:mm")
                    : p.ValidFrom.ToString("yyyy-MM-dd");
                // A missing ValidUntil means the existing price has no end date.
                var validUntil = !p.ValidUntil.HasValue
                    ? "no expiration"
                    : p.ValidUntil.Value.TimeOfDay != TimeSpan.Zero
                        ? p.ValidUntil.Value.ToString("yyyy-MM-dd HH:mm")
                        : p.ValidUntil.Value.ToString("yyyy-MM-dd");
                // The sale code is appended in parentheses only when it is non-empty, for example
                // "AllCustomers (ABC)".
                return $"{p.MarketName} ({p.Currency}): {p.Price:F2}, Valid: {validFrom} to {validUntil}, " +
                       $"{p.CustomerPricing}{(!string.IsNullOrEmpty(p.SaleCode) ? $" ({p.SaleCode})" : "")}, MinQty: {p.MinQuantity}";
            }));

            // Added only when overlaps exist, and placed after the title and before the value
            // fields.
            fields.Add(new IslandField
            {
                Name = "duplicateWarning",
                Label = "⚠️ Duplicate Price Warning",
                Type = "string",
                Value = $"An existing pricing record was found with overlapping criteria: {duplicateDescriptions}. Do you want to add another price anyway? If you confirm, both prices will coexist."
            });
        }

        // These fields echo the request. Null strings become empty and a missing sale type shows
        // as "AllCustomers". Numbers use two decimals in the invariant culture, so a MinQuantity
        // of 5 displays as "5.00".
        fields.AddRange([
            new IslandField {
                Name = "itemCode",
                Label = "Item Code (SKU)",
                Type = "string",
                Value = parameters.ItemCode ?? string.Empty
            },
            new IslandField {
                Name = "marketId",
                Label = "Market",
                Type = "string",
                Value = parameters.MarketId ?? string.Empty
            },
            new IslandField {
                Name = "currency",
                Label = "Currency",
                Type = "string",
                Value = parameters.Currency ?? string.Empty
            },
            new IslandField {
                Name = "price",
                Label = "Price Amount",
                Type = "string",
                Value = parameters.Price.ToString("F2", CultureInfo.InvariantCulture)
            },
            new IslandField {
                Name = "validFrom",
                Label = "Valid From",
                Type = "string",
                Value = parameters.ValidFrom ?? string.Empty
            },
            new IslandField {
                Name = "validUntil",
                Label = "Valid Until (optional)",
                Type = "string",
                Value = parameters.ValidUntil ?? string.Empty
            },
            new IslandField {
                Name = "customerPricing",
                Label = "Sale Type (AllCustomers/Customer/Customer Price Group)",
                Type = "string",
                Value = parameters.CustomerPricing ?? "AllCustomers"
            },
            new IslandField {
                Name = "saleCode",
                Label = "Sale Code",
                Type = "string",
                Value = parameters.SaleCode ?? string.Empty
            },
            new IslandField {
                Name = "minQuantity",
                Label = "Minimum Quantity",
                Type = "string",
                Value = parameters.MinQuantity.ToString("F2", CultureInfo.InvariantCulture)
            }
        ]);

        return new IslandResponse
        {
            Configuration =
            {
                Islands =
                [
                    new Island
                    {
                        // The dialog shows the field list assembled above, in the order it was
                        // built.
                        Fields = fields,
                        Actions =
                        [
                            new IslandAction
                            {
                                // Endpoint names the callback method that receives the confirm, so
                                // renaming ConfirmCreateAsync also requires changing this string.
                                Name = "confirm",
                                Label = "Confirm create price",
                                Operation = "create",
                                Endpoint = "ConfirmCreateAsync"
                            }
                        ]
                    }
                ]
            }
        };
    }

    /// <summary>
    /// A hidden title and one visible message field with no actions, so the dialog ends at the
    /// error.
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
