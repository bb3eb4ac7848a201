/*
 * Lists orders matching optional filters by handing the bound OrderFilterModel straight to
 * IOrderService.FilterOrdersAsync and returning its result unchanged. This class does no
 * filtering, counting or paging itself; it adds only the guard check, a default model when none is
 * bound, and the error mapping. The code receives startDate and endDate already resolved. The long
 * tool description is the assistant's only guide for turning phrases such as "this week" or "last
 * 30 days" into those values.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model.Orders;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Orders;

/// <summary>
/// Tool to filter/search orders.
/// Reads the orders via IOrderService.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Orders)]
internal class OrderFilterTool
{
    private readonly CommerceToolGuard _guard;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IOrderService _orderService;

    public OrderFilterTool(CommerceToolGuard guard, IOrderService orderService, IHttpContextAccessor httpContextAccessor)
    {
        _guard = guard;
        _httpContextAccessor = httpContextAccessor;
        _orderService = orderService;
    }

    [OpalAuthorization("OptiID")]
    [OpalTool(Name = "order_filter")]
    [Description(@"Searches for and lists orders (customer purchase orders). USE THIS TOOL to find orders or answer questions such as: 'show me recent orders', 'look up order PO-2024-001', 'find orders for customer John Doe', 'find orders for john@example.com', 'which orders are on hold?', 'orders placed in the last 30 days', or 'what is this customer's order history?'. You can search by order number, customer name, or customer email, and narrow with status, date range, market, site, or customer ID. Returns ONE PAGE of lightweight order summaries (order number, status, total, currency, market, customer name, created date) in 'orders', alongside 'totalCount' (how many orders matched in TOTAL), 'returnedCount', 'startIndex', 'hasMore' and 'nextStartIndex'. COUNTING: to answer 'how many orders ...?', use 'totalCount' — it counts every match, not just the ones on this page. NEVER count the entries in 'orders' and report that as the total; one page holds at most 10. PAGING: report only the orders on this page, and when 'hasMore' is true say how many remain and offer to show the next batch. If the user then asks for more (e.g. 'next page', 'show the rest'), call this tool AGAIN with the SAME filters plus 'startIndex' set to the previous response's 'nextStartIndex'. Stop when 'hasMore' is false. All filters are OPTIONAL and are combined with AND; call with no filters to list recent orders. Filtering by customer also returns that customer's order history. DATE HANDLING: always convert any date the user mentions into the ISO format 'yyyy-MM-dd' before passing it as 'startDate' (created on/after) or 'endDate' (created on/before). Examples: 'orders created from/after July 16, 2026' -> startDate='2026-07-16'; 'orders before 31 December 2026' -> endDate='2026-12-31'; 'orders between June 1 and June 30, 2026' -> startDate='2026-06-01', endDate='2026-06-30'. RELATIVE DATE RANGES — these match the commerce site's Order Management UI; follow them exactly: (1) 'this week' / 'week': a week runs from SUNDAY to SATURDAY and INCLUDES TODAY -> startDate = the Sunday on or before today, endDate = the Saturday on or after today. (2) 'last 7 days': the 7 days BEFORE today, EXCLUDING TODAY -> startDate = today minus 7 days, endDate = yesterday. (3) 'this month' / 'month': the whole calendar month and INCLUDES TODAY -> startDate = the 1st day of the current month, endDate = the last day of the current month. (4) 'last 30 days': the 30 days BEFORE today, EXCLUDING TODAY -> startDate = today minus 30 days, endDate = yesterday. Worked example, if today is Thursday 2026-10-08: 'this week' -> startDate='2026-10-04', endDate='2026-10-10'; 'last 7 days' -> startDate='2026-10-01', endDate='2026-10-07'; 'this month' -> startDate='2026-10-01', endDate='2026-10-31'; 'last 30 days' -> startDate='2026-09-08', endDate='2026-10-07'. Do not mix these up: 'this week' is NOT the same as 'last 7 days', and 'this month' is NOT the same as 'last 30 days'. DO NOT use this to read the full contents of one order — once you have an order's ID, call 'order_detail' for its line items, shipments, payments, tax, and discounts. CURRENCY FORMATTING: The 'total' in each order summary is a plain number — use the 'currency' field to show amounts as '{number} {code}' (e.g. '150.00 EUR'). NEVER use currency symbols ($, €, £).")]
    public async Task<object> ExecuteAsync(OrderFilterModel parameters, OpalToolContext context)
    {
        // The guard runs before the null fallback, so a caller without rights is refused even when
        // no filters were sent.
        var (_, denied) = await _guard.AuthorizeAsync<OrderFilterTool>(context);
        if (denied is not null) return denied;

        try
        {
            // If binding yields null, an empty model is used so the service always receives an
            // instance. With every filter unset, this is the plain listing of recent orders.
            // The result is passed through without reshaping, so fields such as totalCount,
            // hasMore and nextStartIndex named in the description have to come from the service
            // result.
            return await _orderService.FilterOrdersAsync(parameters ?? new OrderFilterModel());
        }
        catch (Exception ex)
        {
            // The 500 is set on the HTTP context as well as in the problem result, with the
            // exception message as detail.
            ToolResponseStatus.Apply(_httpContextAccessor.HttpContext, 500);
            return Results.Problem(ex.Message, statusCode: 500, title: "Order search failed");
        }
    }
}
