/*
 * Implements order cancellation in two steps. ExecuteAsync only checks rights and returns a
 * confirmation island pre-filled with the order number and optional reason. ConfirmCancelAsync,
 * which the island's confirm action names as its endpoint, checks rights again, stamps the caller
 * as requester and asks IOrderService to cancel. Because the first step changes nothing, the order
 * can only be cancelled through the callback. Callback failures go through OrderCallbackResponses,
 * which applies the HTTP status to the current context and returns a message plus an optional
 * link.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model.Orders;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Orders;

/// <summary>
/// Response helpers shared by the confirm callbacks of the order tools. A <see cref="ToolCallbackResponse"/> is always returned,
/// with an explicit HTTP status applied (see <see cref="ToolResponseStatus"/>). <c>Message</c> holds the failure description and
/// <c>Link</c> the place to continue in the Commerce UI.
/// </summary>
internal static class OrderCallbackResponses
{
    /// <summary>
    /// The status is applied to the context before the body is built, because the returned object
    /// has no status field of its own. An empty link string is turned into null, so Failure(ctx,
    /// 404, "Order PO1 was not found.") yields that Message with a null Link.
    /// </summary>
    public static ToolCallbackResponse Failure(HttpContext? httpContext, int statusCode, string message, string? link = null)
    {
        ToolResponseStatus.Apply(httpContext, statusCode);
        return new ToolCallbackResponse
        {
            Message = message,
            Link = string.IsNullOrEmpty(link) ? null : link
        };
    }
}

/// <summary>
/// Cancels an order. The action is confirmed by the operator before anything is changed.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Orders)]
internal class OrderCancelTool
{
    private readonly CommerceToolGuard _guard;
    private readonly IOrderService _orderService;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public OrderCancelTool(CommerceToolGuard guard, IOrderService orderService, IHttpContextAccessor httpContextAccessor)
    {
        _guard = guard;
        _orderService = orderService;
        _httpContextAccessor = httpContextAccessor;
    }

    [OpalAuthorization("OptiID")]
    [OpalTool(Name = "order_cancel")]
    [Description("Starts cancelling an order by its order number. USE THIS TOOL for requests like 'cancel order PO12345' or 'cancel this order'. This tool does NOT cancel immediately: it returns a confirmation dialog (Island) with a 'Confirm cancel' button, and the order is only cancelled after the user clicks confirm. On confirmation it sets the order status to Cancelled and releases inventory. Validation (applied on confirm): an order that is already Completed or Cancelled cannot be cancelled, and an order with any already-Shipped shipment cannot be cancelled (suggest a return instead). An exchange order created from a return CAN be cancelled once it reaches InProgress; while it is still AwaitingExchange it cannot, and the return on the original order has to be cancelled instead. An optional cancellation reason can be entered in the dialog and is recorded in the order's audit trail.")]
    public async Task<object> ExecuteAsync(OrderCancelParameters parameters, OpalToolContext context)
    {
        // Only the permission check runs in this step, and the order number is not looked up. An
        // unknown order is therefore reported only after confirmation, as a 404 from the callback.
        var (_, denied) = await _guard.AuthorizeAsync<OrderCancelTool>(context);
        if (denied is not null) return denied;

        return BuildConfirmationIsland(parameters);
    }

    [OpalToolCallback]
    public async Task<object> ConfirmCancelAsync(OrderCancelModel parameters, OpalCallbackContext context)
    {
        // The context is read before authorization so that every failure path, including a
        // refusal, sets its status on the same context.
        var httpContext = _httpContextAccessor.HttpContext;

        // The caller's identity comes from the access token sent with this request; it is recorded as the author of
        // the cancellation.
        var (principal, refusal) = await _guard.AuthorizeAsync<OrderCancelTool>(context);
        // The guard's refusal is reshaped into the callback's response form, keeping its status
        // code and detail text.
        if (refusal is not null)
            return OrderCallbackResponses.Failure(httpContext, refusal.StatusCode, refusal.Detail);

        try
        {
            // RequestedBy is overwritten from the verified principal, so any value that arrived in
            // the callback payload is replaced.
            parameters.RequestedBy = principal.GetUser();

            // The service result has three outcomes used below: null for an unknown order (404),
            // Success false for a refused cancellation (400, with the service's message and link),
            // and success.
            var result = await _orderService.CancelOrderAsync(parameters);

            if (result is null)
                return OrderCallbackResponses.Failure(httpContext, 404, $"Order {parameters.OrderNumber} was not found.");

            // On refusal, the AddressUrl is passed as the link so the operator can continue in the
            // Commerce UI. An empty value ends up as null inside Failure.
            if (!result.Success)
                return OrderCallbackResponses.Failure(httpContext, 400, result.Message ?? "Order cannot be cancelled.", result.AddressUrl);

            var response = new ToolCallbackResponse
            {
                Message = $"Order {result.OrderNumber} cancelled successfully (status: {result.NewStatus}).",
            };

            // The link is set only when the service returned one, leaving Link null otherwise.
            if (!string.IsNullOrEmpty(result.AddressUrl))
                response.Link = result.AddressUrl;

            return response;
        }
        catch (Exception ex)
        {
            // Any exception becomes a 500 whose message prefixes the exception text, e.g. "Order
            // cancellation failed: timeout".
            return OrderCallbackResponses.Failure(httpContext, 500, $"Order cancellation failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The island carries the order number in two hidden fields: the title and the orderNumber
    /// field whose value comes back with the confirm action. Reason is the only visible, editable
    /// field, and a null reason is shown as an empty box.
    /// </summary>
    private static IslandResponse BuildConfirmationIsland(OrderCancelParameters parameters)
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
                            new IslandField { Name = "key",          Label = "Title",        Type = "string", Value = $"Confirm cancel order {parameters.OrderNumber}", Hidden = true },
                            new IslandField { Name = "orderNumber",  Label = "Order Number", Type = "string", Value = parameters.OrderNumber, Hidden = true },
                            new IslandField
                            {
                                Name = "reason",
                                Label = "Cancellation reason (optional)",
                                Type = "string",
                                Value = parameters.Reason ?? string.Empty
                            },
                        ],
                        Actions =
                        [
                            new IslandAction
                            {
                                // nameof keeps this action pointing at ConfirmCancelAsync if the
                                // method is renamed.
                                Name = "confirm",
                                Label = $"Confirm cancel order {parameters.OrderNumber}",
                                Operation = "create",
                                Endpoint = nameof(ConfirmCancelAsync)
                            }
                        ]
                    }
                ]
            }
        };
    }
}

/// <summary>
/// These arguments are used only in the first step. The callback receives OrderCancelModel instead,
/// supplied through the island's confirm action.
/// </summary>
[Description("Parameters for cancelling an order.")]
internal class OrderCancelParameters
{
    [Description("Optional. Cancellation reason recorded in the order audit trail.")]
    public string? Reason { get; set; }

    /// <summary>
    /// Here the value is only echoed into the island, so it is not checked against existing orders
    /// until the callback runs.
    /// </summary>
    [Description("Required. The order number of the order to cancel (e.g., 'PO-2024-001').")]
    [Required]
    public string OrderNumber { get; set; } = string.Empty;
}
