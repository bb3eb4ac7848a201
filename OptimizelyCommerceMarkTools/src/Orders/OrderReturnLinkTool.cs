/*
 * Gives the operator a link to an order's refund page without doing the refund. After the guard
 * authorizes the call, the order service builds a link model from the numeric order group id. A
 * missing model becomes a 404 problem, a model without a URL becomes a 400 carrying the service's
 * message, and any exception becomes a 500. On success, an anonymous object with the ids, the URL
 * and the message is returned.
 */
using System.ComponentModel;

using Microsoft.AspNetCore.Http;

using Optimizely.Commerce.Mark.Core;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Orders;

[CommerceToolPermission(CommerceToolScope.Orders)]
internal class OrderReturnLinkTool(
    CommerceToolGuard guard,
    IOrderService orderService,
    IHttpContextAccessor httpContextAccessor)
{
    private readonly CommerceToolGuard _guard = guard;
    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
    private readonly IOrderService _orderService = orderService;

    [OpalTool(Name = "order_return_link")]
    [Description("USE THIS TOOL ONLY when a customer requests a refund or money back. Generates a direct link to the order's refund page in Order Management UI. This tool does NOT process the refund — it returns a URL for the operator to open in Order Management and complete the refund manually, satisfying PCI compliance requirements. Returns a returnUrl the operator must open, plus a guidance message. You need the numeric order group ID — use order_filter first if you only have an order number.")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(
        OrderReturnLinkParameters parameters,
        OpalToolContext context)
    {
        var (_, refusal) = await _guard.AuthorizeAsync<OrderReturnLinkTool>(context);
        if (refusal != null)
        {
            return refusal;
        }
        try
        {
            var model = await _orderService.GenerateReturnLinkAsync(parameters.OrderGroupId);
            // A null model means the id matched no order, which is kept apart from a known order
            // for which no URL could be made.
            if (model == null)
            {
                return Results.Problem(
                    title: "Order not found",
                    detail: $"No order found with ID {parameters.OrderGroupId}.",
                    statusCode: StatusCodes.Status404NotFound);
            }
            if (model.ReturnUrl == null)
            {
                return Results.Problem(
                    title: "Return link unavailable",
                    detail: model.Message ?? "Cannot generate a return link for this order.",
                    statusCode: StatusCodes.Status400BadRequest);
            }
            return new
            {
                orderGroupId = model.OrderGroupId,
                orderNumber = model.OrderNumber,
                returnUrl = model.ReturnUrl,
                message = model.Message
            };
        }
        catch (Exception ex)
        {
            // Only the exception path sets the response status through ToolResponseStatus before
            // returning its problem; the 404 and 400 paths return their problem results without
            // it.
            ToolResponseStatus.Apply(_httpContextAccessor.HttpContext, 500);
            return Results.Problem(
                title: "Return link generation failed",
                detail: ex.Message,
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }
}

[Description("Parameters for generating an Order Management UI refund link.")]
internal class OrderReturnLinkParameters
{
    [Description("Required. The unique numeric order group ID of the order that needs a refund (e.g., 12345). This is the 'orderGroupId' value returned by the order_filter tool, not the display order number.")]
    [System.ComponentModel.DataAnnotations.Required]
    public int OrderGroupId { get; set; }
}
