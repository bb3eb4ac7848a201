/*
 * Starts a product return in two calls that share no server state. The tool entry point authorizes
 * the caller and loads the order's returnable items from the order service. It selects the
 * requested items at their full remaining quantities, resolves and checks the return reason, and
 * answers with a confirmation dialog without changing anything. The dialog carries the order
 * number, reason and selected items (as a JSON string) in its fields, and its confirm action posts
 * them back to the callback. The callback authorizes again, rebuilds the return model from those
 * fields and asks the order service to create the return order, reporting every failure as a value
 * rather than throwing.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model.Orders;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Orders;

/// <summary>
/// Both the tool and its callback call the guard first, so each request is authorized on its own.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Orders)]
internal class OrderReturnInitTool(
    CommerceToolGuard guard,
    IOrderService orderService,
    IHttpContextAccessor httpContextAccessor)
{
    /// <summary>
    /// How many item codes the confirmation title spells out before collapsing the rest. The title is the one line of the dialog the customer always sees — the summary field below it can be scrolled past.
    /// </summary>
    private const int ListedCodes = 5;

    private readonly CommerceToolGuard _guard = guard;
    private readonly IOrderService _orderService = orderService;
    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;

    [OpalTool(Name = "order_return_init")]
    [Description("Starts initializing a product return for an order that has at least one shipped shipment. USE THIS TOOL for requests like 'return item SKU-001 from order PO-2024-001', 'start a return for these items', or 'return order PO-2024-001'. Identify the source order by its orderNumber (e.g. 'PO-2024-001') and optionally list the catalog entry codes to return in lineItemCodes (e.g. ['SKU-001', 'SKU-002']). EVERY named item is returned at its FULL remaining returnable quantity: this tool CANNOT return part of an item's quantity. If the user asks to return only SOME of an item (e.g. '2 of the 5 shirts'), do NOT call this tool — call 'order_return_link' and give the user that link to enter the quantities in Order Management. If lineItemCodes is omitted, ALL returnable items are returned; if no returnReason is supplied, the first configured return reason is used as the default. This tool does NOT create the return immediately: it returns a confirmation dialog (Island) with a 'Confirm return' button, and the return order is only created after the user clicks confirm. On confirmation it creates a return order with status 'AwaitingStockReturn' and returns the new return order id. Validation: the source order must have at least one shipped shipment (PartiallyShipped and Completed orders qualify; Cancelled orders are refused), and every code in lineItemCodes must name an item in a shipped shipment that has not already been fully returned. This tool only initializes the return (creates the return order); processing refunds or exchanges is a separate, human step.")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(
        OrderReturnInitParameters parameters,
        OpalToolContext context)
    {
        // The principal is discarded here because nothing is written until confirmation; only a
        // refusal matters, and it becomes the tool's answer unchanged.
        var (_, refusal) = await _guard.AuthorizeAsync<OrderReturnInitTool>(context);
        if (refusal != null)
        {
            return refusal;
        }

        // The lookup is by display order number, and the result carries the returnable items with
        // their remaining quantities plus the return reasons configured in Commerce, which are
        // used twice below.
        var returnable = await _orderService.GetReturnableItemsAsync(parameters.OrderNumber);
        if (!returnable.Success)
        {
            // No shipped shipment, fully returned already, or an unknown order number — an
            // operator-facing reason rather than an exception.
            return returnable.Message ?? "This order has no line items that can be returned.";
        }

        // Pure selection logic lives in SelectReturnItems so it is unit-testable.
        var (selectedItems, coversWholeOrder, selectionError) =
            SelectReturnItems(returnable.Items, parameters.LineItemCodes, parameters.OrderNumber);
        // The selection error already names the unmatched codes and the returnable ones, so it is
        // returned as is and no dialog is built.
        if (selectionError != null)
        {
            return selectionError;
        }

        // A blank reason falls back to the first configured reason; with none configured it
        // becomes an empty string, which the check below lets through because that check only runs
        // when reasons exist. Example: no reason given and configured reasons ['Damaged', 'Wrong
        // size'] gives 'Damaged'.
        var reason = !string.IsNullOrWhiteSpace(parameters.ReturnReason)
            ? parameters.ReturnReason!
            : returnable.ReturnReasons.FirstOrDefault() ?? string.Empty;
        // When Commerce reports valid return reasons, a reason that is not one of them is the one
        // thing the caller can fix on a second try, so name the valid ones rather than leaving it
        // to fail server-side on confirm.
        if (returnable.ReturnReasons.Count > 0
            && !returnable.ReturnReasons.Any(r => string.Equals(r, reason.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            // The message lists every configured reason so the caller can retry with a valid one;
            // nothing has been changed at this point.
            var validReasons = string.Join(", ", returnable.ReturnReasons);
            return $"'{parameters.ReturnReason}' is not a valid return reason. " +
                   $"Choose one of the configured return reasons and try again: {validReasons}.";
        }

        // The reason is kept as supplied, untrimmed and in the caller's casing, because the
        // comparison above only normalized it for matching.
        var preview = new ReturnInitModel
        {
            OrderNumber = parameters.OrderNumber,
            ReturnReason = reason,
            LineItems = selectedItems
        };

        // Nothing is created here; the return is only written when the dialog's confirm action
        // reaches ConfirmReturnAsync.
        return BuildConfirmationIsland(preview, returnable.ReturnReasons, coversWholeOrder);
    }

    /// <summary>
    /// Decides which of an order's returnable items a request names — and how much of each. When the request omitted the codes, every returnable item is selected, each at its full remaining quantity.
    /// </summary>
    /// <param name="returnable">The order's returnable items, each carrying the quantity still returnable.</param>
    /// <param name="requestedCodes">Catalog entry codes from the request, or null for the whole-order form. Codes are matched case-insensitively.</param>
    /// <param name="orderNumber">Order number, echoed into the refusal message.</param>
    /// <returns>
    /// <c>SelectedItems</c> is every named item at its exact returnable quantity, in request order and without duplicates, and <c>CoversWholeOrder</c> is true when the request omitted the codes. <c>Error</c> is an operator-facing refusal, in which case <c>SelectedItems</c> is empty.
    /// </returns>
    internal static (List<ReturnLineItemModel> SelectedItems, bool CoversWholeOrder, string? Error) SelectReturnItems(
        IReadOnlyList<ReturnableItemModel> returnable,
        IReadOnlyList<string>? requestedCodes,
        string? orderNumber)
    {
        // Codes are trimmed, and null or blank entries are dropped before matching, so a list such
        // as [' ', null] behaves like an omitted list and selects the whole order.
        var requestedCodeList = (requestedCodes ?? Array.Empty<string>())
            .Select(code => code?.Trim() ?? string.Empty)
            .Where(code => code.Length > 0)
            .ToList();

        // Whole-order selection keeps the service's item order and cannot fail; an empty
        // returnable list simply gives an empty selection.
        if (requestedCodeList.Count == 0)
        {
            // No codes named: return every returnable item, each at its full remaining quantity. This is the whole-order form.
            return (returnable.Select(FullReturnOf).ToList(), true, null);
        }

        var matched = new List<ReturnLineItemModel>();
        // Tracks item codes already selected, ignoring case, so naming 'SKU-001' and 'sku-001'
        // yields one line at full quantity rather than two lines for the same item.
        var seenLineItemCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Unknown codes are collected instead of stopping at the first, so the refusal names all
        // of them at once.
        var unmatchedCodes = new List<string>();

        foreach (var code in requestedCodeList)
        {
            // This is a linear search per requested code, where the first item matching ignoring
            // case wins and its stored code, not the caller's spelling, is what gets selected.
            var item = returnable.FirstOrDefault(item =>
                string.Equals(item.LineItemCode, code, StringComparison.OrdinalIgnoreCase));
            if (item is null)
            {
                // A repeated unknown code is listed once, compared ignoring case, keeping the
                // first spelling seen.
                if (!unmatchedCodes.Contains(code, StringComparer.OrdinalIgnoreCase))
                {
                    unmatchedCodes.Add(code);
                }

                continue;
            }

            // HashSet.Add returns false for a code already selected, which drops the duplicate
            // while keeping request order.
            if (seenLineItemCodes.Add(item.LineItemCode))
            {
                matched.Add(FullReturnOf(item));
            }
        }

        if (unmatchedCodes.Count > 0)
        {
            // A code that is unknown, or already fully returned, must stop the whole request — never a partial return of just the items that matched.
            var unmatchedList = string.Join(", ", unmatchedCodes.Select(code => $"'{code}'"));
            // Example: with returnable items SKU-001 and SKU-002, the request ['SKU-001',
            // 'SKU-009'] gives an error naming 'SKU-009' and listing SKU-001, SKU-002, and no
            // items are selected even though SKU-001 matched.
            var returnableList = string.Join(", ", returnable.Select(item => item.LineItemCode));

            return (
                new List<ReturnLineItemModel>(),
                false,
                $"{unmatchedList} cannot be returned from order {orderNumber} — not in the order, or already fully returned. " +
                $"Nothing was changed. The items that can still be returned are: {returnableList}.");
        }

        // This is reached only when every non-blank code matched, so matched holds at least one
        // item.
        return (matched, false, null);
    }

    /// <summary>
    /// A request naming an item by its catalog code returns the item's whole remaining quantity — this tool has no way to ask for part of an item, so it never guesses one. Partial returns of named items go through <c>order_return_link</c> instead.
    /// </summary>
    private static ReturnLineItemModel FullReturnOf(ReturnableItemModel item) => new()
    {
        LineItemCode = item.LineItemCode,
        Quantity = item.ReturnableQuantity
    };

    /// <summary>
    /// Confirmation callback invoked by the Optimizely web island when an operator confirms the return.
    /// It creates the return order through the Commerce return API and surfaces the
    /// uniform <see cref="ToolCallbackResponse"/> contract. A return initialization failure is
    /// returned as a structured error response rather than thrown.
    /// </summary>
    /// <param name="parameters">The Island-serialized confirmation payload.</param>
    /// <param name="context">The callback context, used to authorize the caller.</param>
    /// <returns>
    /// A <see cref="ToolCallbackResponse"/> when the return order is created, or an error
    /// response otherwise.
    /// </returns>
    [OpalToolCallback]
    public async Task<object> ConfirmReturnAsync(OrderReturnInitConfirmModel parameters, OpalCallbackContext context)
    {
        // The HTTP context is captured up front because every failure path passes it to
        // OrderCallbackResponses.Failure along with the status code.
        var httpContext = _httpContextAccessor.HttpContext;

        // Authorization repeats because the callback is a separate request, and this time the
        // principal is kept, since its user is recorded on the return as RequestedBy.
        var (principal, refusal) = await _guard.AuthorizeAsync<OrderReturnInitTool>(context);
        if (refusal != null)
        {
            // The refusal's status code and detail are carried over into the callback's failure
            // shape instead of returning the refusal object itself.
            return OrderCallbackResponses.Failure(httpContext, refusal.StatusCode, refusal.Detail);
        }

        try
        {
            // Every value comes from the posted dialog fields, not from the earlier lookup or
            // reason check.
            var model = new ReturnInitModel
            {
                OrderNumber = parameters.OrderNumber,
                ReturnReason = parameters.ReturnReason,
                LineItems = DeserializeLineItems(parameters.LineItemsJson),
                RequestedBy = principal!.GetUser()
            };

            // This is the only call in the file that creates anything, and its result supplies
            // success, message, return order id, status and an optional link.
            var result = await _orderService.InitializeReturnAsync(model);
            if (!result.Success)
            {
                // A failure reported by the service becomes a 400 that still passes AddressUrl
                // along with the message.
                return OrderCallbackResponses.Failure(httpContext, 400,
                    result.Message ?? "The return could not be initialized.", result.AddressUrl);
            }

            // Without a service message, the text is composed from the id and status, e.g. 'Return
            // 42 initialized with status AwaitingStockReturn.'
            var response = new ToolCallbackResponse
            {
                Message = result.Message ?? $"Return {result.ReturnOrderId} initialized with status {result.Status}."
            };
            // The link is set only when it is non-empty, so an absent URL leaves Link at its
            // default.
            if (!string.IsNullOrEmpty(result.AddressUrl))
            {
                response.Link = result.AddressUrl;
            }

            return response;
        }
        catch (Exception ex)
        {
            // Any exception, including one from the service, becomes a 500 failure carrying the
            // exception message instead of escaping the callback.
            return OrderCallbackResponses.Failure(httpContext, 500, $"Return initialization failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the confirmation Island (dialog) shown to the operator: summarizes the order and the full remaining returnable quantity of each item, and carries its own POST callback.
    /// </summary>
    /// <param name="parameters">The resolved return-initialization parameters.</param>
    /// <param name="availableReasons">Return reasons configured in Commerce, to help the operator pick.</param>
    /// <param name="coversWholeOrder">
    /// True when the caller asked for the whole returnable order.
    /// Drives the title wording so the operator always sees what was decided — an item-by-item return never reads as "return the whole order".
    /// </param>
    private static IslandResponse BuildConfirmationIsland(
        ReturnInitModel parameters,
        IReadOnlyList<string> availableReasons,
        bool coversWholeOrder)
    {
        // Null items are treated as none, so the summary shows '(none)' and the serialized JSON is
        // '[]'.
        var items = parameters.LineItems ?? new List<ReturnLineItemModel>();
        // Each item renders as code x quantity, with a null quantity shown as 'full'. Example:
        // SKU-001 with 3 and SKU-002 with null gives 'SKU-001 x 3, SKU-002 x full'.
        var itemsSummary = string.Join(", ",
            items.Select(li => li.LineItemCode + " x " + (li.Quantity.HasValue ? li.Quantity.Value.ToString() : "full")));

        // The configured reasons are spelled out in the field label so the valid choices sit next
        // to the reason.
        var reasonPrompt = availableReasons.Count > 0
            ? "Return reason (one of: " + string.Join(", ", availableReasons) + ")"
            : "Return reason";

        return new IslandResponse
        {
            Configuration = new IslandConfiguration
            {
                Islands =
                [
                    new Island
                    {
                        // The orderNumber, returnReason and lineItemsJson fields mirror the
                        // OrderNumber, ReturnReason and LineItemsJson properties of
                        // OrderReturnInitConfirmModel, the payload ConfirmReturnAsync receives.
                        Fields =
                        [
                            new IslandField
                            {
                                Name = "key",
                                Label = "Title",
                                Type = "string",
                                Value = ConfirmationTitleFor(parameters, coversWholeOrder),
                                Hidden = true
                            },
                            new IslandField
                            {
                                Name = "orderNumber",
                                Label = "Order Number",
                                Type = "string",
                                Value = parameters.OrderNumber,
                                Hidden = true
                            },
                            new IslandField
                            {
                                Name = "itemsSummary",
                                Label = "Items to return (full remaining quantity each)",
                                Type = "string",
                                Value = string.IsNullOrEmpty(itemsSummary) ? "(none)" : itemsSummary
                            },
                            new IslandField
                            {
                                Name = "returnReason",
                                Label = reasonPrompt,
                                Type = "string",
                                Value = parameters.ReturnReason ?? string.Empty
                            },
                            new IslandField
                            {
                                Name = "lineItemsJson",
                                Label = "Line items",
                                Type = "string",
                                Value = JsonSerializer.Serialize(items),
                                Hidden = true
                            }
                        ],
                        Actions =
                        [
                            new IslandAction
                            {
                                // The endpoint names the callback through nameof, so renaming
                                // ConfirmReturnAsync keeps the action pointing at it.
                                Name = "confirm",
                                Label = "Confirm return for order " + parameters.OrderNumber,
                                Operation = "create",
                                Endpoint = nameof(ConfirmReturnAsync)
                            }
                        ]
                    }
                ]
            }
        };
    }

    /// <summary>
    /// Builds the confirmation title. A request covering the whole order is named as such; otherwise the title names the requested items, truncating past <see cref="ListedCodes"/> so a large return stays readable.
    /// </summary>
    /// <param name="parameters">The resolved return-initialization parameters.</param>
    /// <param name="coversWholeOrder">True when the request omitted <c>lineItemCodes</c>.</param>
    internal static string ConfirmationTitleFor(ReturnInitModel parameters, bool coversWholeOrder)
    {
        // Whole-order wording wins even for a long or empty selection, so the whole-order form
        // never lists codes.
        if (coversWholeOrder)
        {
            return "Confirm return of all returnable items in order " + parameters.OrderNumber;
        }

        // Blank codes are left out of the title only; they remain in the line items.
        var codes = (parameters.LineItems ?? new List<ReturnLineItemModel>())
            .Select(li => li.LineItemCode)
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .ToList();

        // If no code is left, the title names only the order.
        if (codes.Count == 0)
        {
            return "Confirm return for order " + parameters.OrderNumber;
        }

        var shown = string.Join(", ", codes.Take(ListedCodes));
        // Example with seven codes and ListedCodes 5: the first five are joined, remaining is 7 -
        // 5 = 2, and the title reads 'Confirm return of A, B, C, D, E and 2 more in order …'; with
        // three codes, remaining is 0 and all three are listed.
        var remaining = codes.Count - Math.Min(codes.Count, ListedCodes);
        var items = remaining > 0 ? $"{shown} and {remaining} more" : shown;

        return "Confirm return of " + items + " in order " + parameters.OrderNumber;
    }

    /// <summary>
    /// Turns the posted lineItemsJson back into line items, matching property names ignoring case;
    /// blank input, malformed JSON or a JSON null all yield an empty list, so such a payload
    /// reaches InitializeReturnAsync with no items rather than raising an error.
    /// </summary>
    private static List<ReturnLineItemModel> DeserializeLineItems(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new List<ReturnLineItemModel>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<ReturnLineItemModel>>(json!,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<ReturnLineItemModel>();
        }
        catch (JsonException)
        {
            return new List<ReturnLineItemModel>();
        }
    }
}

[Description("Request model for initializing a return.")]
internal class OrderReturnInitParameters
{
    [Description("Required. The source order number (e.g., 'PO-2024-001'). The order must have at least one shipped shipment.")]
    [System.ComponentModel.DataAnnotations.Required]
    public string OrderNumber { get; set; } = string.Empty;

    /// <summary>
    /// A null, empty or all-blank list selects the whole order, because SelectReturnItems drops
    /// blank codes first.
    /// </summary>
    [Description("Optional. The catalog entry codes (SKUs) to return, e.g. ['SKU-001', 'SKU-002']. EACH named item is returned at its FULL remaining returnable quantity — a partial quantity CANNOT be requested here; for a partial return use 'order_return_link' instead. Omit this to return EVERY returnable item in the order.")]
    public List<string>? LineItemCodes { get; set; }

    /// <summary>
    /// It defaults to empty, which ExecuteAsync treats the same as omitted and replaces with the
    /// first configured reason.
    /// </summary>
    [Description("Optional. The reason for the return; must match one of the return reasons configured in Commerce. When omitted, the first configured return reason is used.")]
    public string ReturnReason { get; set; } = string.Empty;
}

/// <summary>
/// Carries the dialog's fields back to ConfirmReturnAsync, where LineItemsJson holds the selection
/// serialized by BuildConfirmationIsland, quantities included.
/// </summary>
[Description("Confirmation request model for initializing a return.")]
internal class OrderReturnInitConfirmModel
{
    [Description("The source order number.")]
    public string OrderNumber { get; set; } = string.Empty;

    [Description("The reason for the return.")]
    public string ReturnReason { get; set; } = string.Empty;

    [Description("The serialized line items to return (JSON).")]
    public string LineItemsJson { get; set; } = string.Empty;
}
