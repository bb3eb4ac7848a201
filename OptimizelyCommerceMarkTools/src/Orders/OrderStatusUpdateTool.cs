/*
 * A two-step Opal tool that puts an order on hold or resumes it. ExecuteAsync checks the caller
 * with CommerceToolGuard and returns a confirmation dialog that repeats the requested order
 * number, status and note. It does not read or change the order. Clicking the dialog's confirm
 * action calls ConfirmUpdateAsync, which runs the guard check again, stamps the requesting user on
 * the model and passes it to IOrderService.UpdateOrderStatusAsync. Every status rule lives in that
 * service; this class only turns its result into a callback message or a failure response.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model.Orders;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Orders;

[Description("Parameters for updating an order's status.")]
internal class OrderStatusUpdateParameters
{
    [Description("Required. The order number of the order to update (e.g., 'PO-2024-001').")]
    [Required]
    public string OrderNumber { get; set; } = string.Empty;

    /// <summary>
    /// This value is not checked here. Whatever string the assistant passes goes into the dialog as
    /// given, and only the order service judges it on confirm.
    /// </summary>
    [Description("Required. The target order status. Use 'OnHold' to place an InProgress or PartiallyShipped order on hold; use the exact pre-hold status ('InProgress' or 'PartiallyShipped') to resume a held order.")]
    [Required]
    public string NewStatus { get; set; } = string.Empty;

    /// <summary>
    /// A null note becomes an empty string in the dialog's note field.
    /// </summary>
    [Description("Optional. A note recorded with the status change in the order audit trail.")]
    public string? Note { get; set; }
}

[CommerceToolPermission(CommerceToolScope.Orders)]
internal class OrderStatusUpdateTool
{
    private readonly CommerceToolGuard _guard;
    private readonly IOrderService _orderService;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public OrderStatusUpdateTool(
        CommerceToolGuard guard,
        IOrderService orderService,
        IHttpContextAccessor httpContextAccessor)
    {
        _guard = guard;
        _orderService = orderService;
        _httpContextAccessor = httpContextAccessor;
    }

    [OpalTool(Name = "order_status_update")]
    [OpalAuthorization("OptiID")]
    [Description("Updates an order's status by its order number. USE THIS TOOL for requests like 'put order PO12345 on hold' or 'resume order PO12345'. This tool supports two operations only: Hold — set newStatus to 'OnHold' to place an InProgress or PartiallyShipped order on hold; and Resume — set newStatus to the exact status the order should return to (its pre-hold status: 'InProgress' or 'PartiallyShipped') to resume a held order. This tool does NOT update immediately: it returns a confirmation dialog (Island) with a 'Confirm status change' button, and the status is only changed after the user clicks confirm. Validation (applied on confirm): an order that is already Completed or Cancelled is in a terminal state and cannot change status; an OnHold order cannot be moved to Completed (order completion happens automatically when all shipments ship); Hold is only valid from InProgress or PartiallyShipped, and Resume only from OnHold (resuming to the order's recorded pre-hold status). Cancelling an order is a separate tool (order_cancel). An optional note can be entered in the dialog and is recorded in the order's audit trail. On confirmation it returns the previous and new order status.")]
    public async Task<object> ExecuteAsync(OrderStatusUpdateParameters parameters, OpalToolContext context)
    {
        // ConfirmUpdateAsync authorizes the caller again, so showing the dialog grants nothing by
        // itself.
        var (principal, refusal) = await _guard.AuthorizeAsync<OrderStatusUpdateTool>(context);
        if (refusal is not null)
        {
            return refusal;
        }

        return BuildConfirmationIsland(parameters);
    }

    [OpalToolCallback]
    public async Task<object> ConfirmUpdateAsync(OrderStatusUpdateModel parameters, OpalCallbackContext context)
    {
        // It is read before the guard call so that every failure branch below can pass it on.
        // IHttpContextAccessor yields null when there is no current request.
        var httpContext = _httpContextAccessor.HttpContext;

        var (principal, refusal) = await _guard.AuthorizeAsync<OrderStatusUpdateTool>(context);
        if (refusal is not null)
        {
            // A refusal here becomes a callback failure with the same status code and detail.
            return OrderCallbackResponses.Failure(httpContext, refusal.StatusCode, refusal.Detail, null);
        }

        try
        {
            // The requesting user comes from the authorized principal, not from any dialog field.
            parameters.RequestedBy = principal.GetUser();
            var result = await _orderService.UpdateOrderStatusAsync(parameters);
            if (!result.Success)
            {
                // A transition the service rejects is reported as 400. The service's message is
                // kept when it gives one, and its AddressUrl is passed through.
                return OrderCallbackResponses.Failure(httpContext, 400, result.Message ?? "Order status could not be updated.", result.AddressUrl);
            }

            var callbackResponse = new ToolCallbackResponse
            {
                Message = $"Order {result.OrderNumber} status changed {result.PreviousStatus} → {result.NewStatus}."
            };
            // The link is set only when the service returned a non-empty AddressUrl.
            if (!string.IsNullOrEmpty(result.AddressUrl))
            {
                callbackResponse.Link = result.AddressUrl;
            }

            return callbackResponse;
        }
        catch (Exception ex)
        {
            // Any exception becomes a 500 failure carrying the exception message instead of
            // escaping to the caller.
            return OrderCallbackResponses.Failure(httpContext, 500, "Order status update failed: " + ex.Message, null);
        }
    }

    private static IslandResponse BuildConfirmationIsland(OrderStatusUpdateParameters parameters)
    {
        return new IslandResponse
        {
            Configuration = new IslandConfiguration
            {
                Islands =
                [
                    new Island
                    {
                        // key (the title) and orderNumber are hidden. newStatus and note are
                        // shown, pre-filled with the assistant's values.
                        Fields =
                        [
                            new IslandField { Name = "key", Label = "Title", Type = "string", Value = $"Confirm update order {parameters.OrderNumber} status", Hidden = true },
                            new IslandField { Name = "orderNumber", Label = "Order Number", Type = "string", Value = parameters.OrderNumber, Hidden = true },
                            new IslandField { Name = "newStatus", Label = "New status ('OnHold' to hold; 'InProgress' or 'PartiallyShipped' to resume)", Type = "string", Value = parameters.NewStatus },
                            new IslandField { Name = "note", Label = "Status change note (optional)", Type = "string", Value = parameters.Note ?? string.Empty }
                        ],
                        Actions =
                        [
                            new IslandAction
                            {
                                // Endpoint names ConfirmUpdateAsync, the callback that applies the
                                // change. The button label repeats the requested status.
                                Name = "confirm",
                                Label = $"Confirm status change to {parameters.NewStatus}",
                                Operation = "create",
                                Endpoint = "ConfirmUpdateAsync"
                            }
                        ]
                    }
                ]
            }
        };
    }
}
