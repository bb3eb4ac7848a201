/*
 * Returns a link to an order's detail page in Order Management for a numeric order group ID,
 * without changing the order. After the guard check, it asks
 * IOrderService.GenerateOrderDetailLinkAsync for the link and maps the result. Null means no such
 * order (404). A null ReturnUrl means no link can be made (400, with the service's message).
 * Otherwise it returns an anonymous object exposing the link as addressUrl. Exceptions become a
 * 500 that is also applied to the current HTTP context.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Orders;

/// <summary>
/// Generates a deep link into the Order Management UI for a given order.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Orders)]
internal class OrderDetailLinkTool
{
    private readonly CommerceToolGuard _guard;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IOrderService _orderService;

    public OrderDetailLinkTool(CommerceToolGuard guard, IOrderService orderService, IHttpContextAccessor httpContextAccessor)
    {
        _guard = guard;
        _httpContextAccessor = httpContextAccessor;
        _orderService = orderService;
    }

    [OpalAuthorization("OptiID")]
    [OpalTool(Name = "order_detail_link")]
    [Description("USE THIS TOOL for any request to change, update, or modify a delivery address or shipping address on an order. Trigger phrases: 'Add line item', 'update line item', 'delete line item', 'add payment', 'add promotion', 'change address', 'update address', 'modify address', 'wrong address', 'new address', 'different address'. Generates a direct link to the order's detail page in Order Management UI, where the operator can open the address-change popup. This tool does NOT modify the address — it returns a URL for the operator to open in Order Management and complete the address change manually, because address changes affect delivery charges. NOTE: This is NOT the same as 'order_detail' (which retrieves order data) or 'order_return_link' (which is for refunds only). Returns an addressUrl the operator must open, plus a delivery-charge guidance message. This tool requires the numeric orderGroupId. If the user provides an order number like 'PO0499', first call order_filter with that order number to retrieve the numeric orderGroupId, then call this tool.")]
    public async Task<object> ExecuteAsync(OrderDetailLinkParameters parameters, OpalToolContext context)
    {
        var (_, denied) = await _guard.AuthorizeAsync<OrderDetailLinkTool>(context);
        if (denied is not null) return denied;

        try
        {
            // An OrderGroupId left unset arrives as 0, which [Required] does not reject for an
            // int, so 0 is passed to the service like any other ID.
            var result = await _orderService.GenerateOrderDetailLinkAsync(parameters.OrderGroupId);

            if (result is null)
                return Results.Problem($"No order found with ID {parameters.OrderGroupId}.", statusCode: 404, title: "Order not found");

            // A null ReturnUrl means the order cannot be deep-linked: surface as a 400.
            if (result.ReturnUrl is null)
                return Results.Problem(result.Message ?? "Cannot generate an order-detail link for this order.", statusCode: 400, title: "Order detail link unavailable");

            // ReturnUrl is exposed under the name addressUrl, the name the tool description tells
            // the assistant to read. The ID and order number are echoed so the reply identifies
            // which order the link belongs to.
            return new
            {
                orderGroupId = result.OrderGroupId,
                orderNumber = result.OrderNumber,
                addressUrl = result.ReturnUrl,
                message = result.Message
            };
        }
        catch (Exception ex)
        {
            // The 500 is set on the HTTP context explicitly as well as in the problem result.
            ToolResponseStatus.Apply(_httpContextAccessor.HttpContext, 500);
            return Results.Problem(ex.Message, statusCode: 500, title: "Order detail link generation failed");
        }
    }
}

[Description("Parameters for generating an Order Management UI order-detail link.")]
internal class OrderDetailLinkParameters
{
    [Description("Required. The unique numeric order group ID (e.g., 12345) — NOT the display order number (e.g., 'PO0499'). If you only have the display order number, call order_filter first with that number to get the numeric orderGroupId.")]
    [Required]
    public int OrderGroupId { get; set; }
}
