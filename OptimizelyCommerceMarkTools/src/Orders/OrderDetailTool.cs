/*
 * Returns the full details of one order, looked up by its display order number. After the guard
 * check, IOrderService.GetOrderDetailAsync supplies the order model, which is returned as is. A
 * null result becomes a 404 problem naming the order number, and any exception becomes a 500 that
 * is also applied to the current HTTP context. Amounts and product names are returned exactly as
 * the service gives them; the formatting rules live only in the tool description.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model.Orders;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Orders;

/// <summary>
/// Tool to get full details of a single order by order number.
/// Reads the order via IOrderService.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Orders)]
internal class OrderDetailTool
{
    private readonly CommerceToolGuard _guard;
    /// <summary>
    /// Used only on the error path, to set the 500 status on the current request.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IOrderService _orderService;

    public OrderDetailTool(CommerceToolGuard guard, IOrderService orderService, IHttpContextAccessor httpContextAccessor)
    {
        _guard = guard;
        _httpContextAccessor = httpContextAccessor;
        _orderService = orderService;
    }

    [OpalAuthorization("OptiID")]
    [OpalTool(Name = "order_detail")]
    [Description("Gets the COMPLETE details of ONE specific order, identified by its order number (e.g. 'PO-2024-001'). USE THIS TOOL when you already know which order you want and need its contents — for questions like: 'what products are in order PO-2024-001?', 'show the shipment tracking for this order', 'what did the customer pay and how?', or 'how much tax and discount was on this order?'. Returns the full order: order forms, all line items (product, quantity, price, item total), all shipments (status, tracking, address), payments, total excluding shipping and tax, tax, shipping, handling total, order total, applied discounts, custom properties, and order notes. You need the order number first — if you only have a customer or email, use 'order_filter' to find the order (and its order number), then call this tool. CURRENCY FORMATTING: All amounts in the response are plain numbers in the order's currency — read the 'currency' field (e.g. 'EUR', 'USD', 'GBP') to know which currency. When presenting amounts to the user, ALWAYS format them as the number followed by the currency CODE (e.g. '49.50 EUR', '396.00 USD'). NEVER use currency symbols ($, €, £, ¥, kr, etc.) — symbols are ambiguous ($ is used by many currencies) and the code is always unambiguous. Apply this to EVERY amount field: prices, totals, tax, shipping, discounts, and payments. PRODUCT NAMES: When presenting line items to the user, ALWAYS show the complete 'displayName' exactly as returned in the response. NEVER abbreviate, summarize, shorten, paraphrase, or restructure product names — even if they are long. For example, 'Pierina Ballet Flats Womens Loafers Shoes Genuine Leather Lined by Alpine Swiss Blue Floral Size 7' must be shown in full, NOT shortened to 'Pierina Ballet Flats (Blue Floral, Size 7)' or any other abbreviated form.")]
    public async Task<object> ExecuteAsync(OrderDetailParameters parameters, OpalToolContext context)
    {
        var (_, denied) = await _guard.AuthorizeAsync<OrderDetailTool>(context);
        if (denied is not null) return denied;

        try
        {
            // The order number is passed on without trimming or case changes. An unset argument
            // reaches the service as the empty string from the property initializer.
            var order = await _orderService.GetOrderDetailAsync(parameters.OrderNumber);

            // The detail quotes the number so an empty or padded value stays visible, e.g. "No
            // order found with order number ''".
            if (order is null)
                return Results.Problem($"No order found with order number '{parameters.OrderNumber}'.", statusCode: 404, title: "Order not found");

            // The service model is returned directly, so its property names and shape are exactly
            // what the assistant receives.
            return order;
        }
        catch (Exception ex)
        {
            // The 500 is set on the HTTP context as well as in the problem result, with the
            // exception message as detail.
            ToolResponseStatus.Apply(_httpContextAccessor.HttpContext, 500);
            return Results.Problem(ex.Message, statusCode: 500, title: "Order detail retrieval failed");
        }
    }
}

[Description("Parameters for retrieving a single order's full details.")]
internal class OrderDetailParameters
{
    [Description("Required. The order number of the order to retrieve (e.g., 'PO-2024-001'). This is the 'orderNumber' value returned by the order_filter tool.")]
    [Required]
    public string OrderNumber { get; set; } = string.Empty;
}
