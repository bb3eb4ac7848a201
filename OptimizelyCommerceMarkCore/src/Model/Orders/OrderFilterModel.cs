/*
 * Holds the optional search criteria an assistant sends when looking up orders, and each
 * Description is written as an instruction to that assistant. Every property is nullable, so an
 * omitted field can be told apart from one given as empty or zero. The class only carries values:
 * it parses no dates, checks no status names and applies no page-size default or cap, whatever the
 * descriptions promise.
 */
using System.ComponentModel;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Core.Model.Orders;

[Description(
    "Filters for searching orders. Every field is optional; provide only the ones "
    + "the user asked about, and combine several to narrow results (they are AND-ed "
    + "together). Omit all fields to list the most recent orders.")]
public class OrderFilterModel
{
    [Description(
        "Optional. Keep only orders with this status. Valid values: "
        + "'InProgress' (being processed), 'OnHold' (paused), 'Completed' (fulfilled), 'Cancelled'. "
        + "Example: use 'OnHold' for 'which orders are on hold?'.")]
    public string? Status { get; set; }

    /// <summary>
    /// Dates travel as text. Read together with EndDate, 'last 7 days' runs from today minus 7 to
    /// yesterday, which is seven whole days with today left out. 'this week' on a Wednesday runs
    /// from the Sunday three days before to the Saturday three days after.
    /// </summary>
    [Description(
        "Optional. Keep only orders created ON OR AFTER this date (the 'from' / 'since' / 'after' date). "
        + "ALWAYS provide the value in ISO format 'yyyy-MM-dd'. Convert any spoken date first, e.g. "
        + "'from July 16, 2026' -> '2026-07-16', '16 Jul 2026' -> '2026-07-16'. Relative phrases: "
        + "'this week' -> the Sunday on or before today; "
        + "'last 7 days' -> today minus 7 days; 'this month' -> the 1st day of the current month; "
        + "'last 30 days' -> today minus 30 days. "
        + "Always pair with the matching 'endDate' described on that field.")]
    public string? StartDate { get; set; }

    /// <summary>
    /// Paired with the 1st from StartDate, 'this month' covers the whole current month including
    /// today, while the 'last N days' ranges stop at yesterday.
    /// </summary>
    [Description(
        "Optional. Keep only orders created ON OR BEFORE this date (the 'to' / 'until' / 'before' date). "
        + "ALWAYS provide the value in ISO format 'yyyy-MM-dd'. Convert any spoken date first, e.g. "
        + "'until December 31, 2026' -> '2026-12-31'. Combine with startDate to express a date range. "
        + "Relative phrases, matching the commerce site's Order Management UI: 'this week' -> the Saturday "
        + "on or after today (a week is Sunday to Saturday, today included); "
        + "'this month' -> the last day of the current month (today included); "
        + "'last 7 days' and 'last 30 days' -> yesterday (today excluded).")]
    public string? EndDate { get; set; }

    /// <summary>
    /// CustomerId is text, not Guid, so a malformed value reaches whatever reads this model
    /// unchanged.
    /// </summary>
    [Description(
        "Optional. Find orders for one customer by their customer contact ID (a GUID). "
        + "This also gives that customer's order history. To search by name or email instead, "
        + "use 'customerName' or 'email'.")]
    public string? CustomerId { get; set; }

    [Description(
        "Optional. Find orders by the customer's name (e.g., 'John Doe').")]
    public string? CustomerName { get; set; }

    [Description(
        "Optional. Find orders by the customer's email address (e.g., 'john@example.com').")]
    public string? Email { get; set; }

    [Description(
        "Optional. Keep only orders in this market/region, by market code (e.g., 'US', 'UK', 'DEFAULT'). "
        + "Call the 'commerce_list_market' tool if you need the list of valid market codes.")]
    public string? MarketId { get; set; }

    [Description(
        "Optional. Keep only orders belonging to a specific site (site ID) in a multi-site installation. "
        + "Only needed when the user asks about a particular site.")]
    public string? SiteId { get; set; }

    [Description(
        "Optional. Look up a specific order by its exact display order number (e.g., 'PO-2024-001'). "
        + "Also matches shipment tracking numbers.")]
    public string? OrderNumber { get; set; }

    /// <summary>
    /// MaxResults sizes one page and StartIndex picks where that page begins;
    /// OrderSearchResultModel.NextStartIndex supplies the next StartIndex to send.
    /// </summary>
    [Description(
        "Optional. Maximum number of orders to return in ONE page. Defaults to 50; the maximum "
        + "allowed is 100. This does NOT limit the search: the response's 'totalCount' always "
        + "reports every order that matched, and the rest are fetched a page at a time with 'startIndex'.")]
    public int? MaxResults { get; set; }

    [Description(
        "Optional. Zero-based position of the first order to return; defaults to 0 (the first page). "
        + "Use this ONLY to show the next batch of an earlier search: repeat the same filters and "
        + "pass the 'nextStartIndex' value from the previous response. Do not invent a value — "
        + "if 'nextStartIndex' is null there are no more orders to show.")]
    public int? StartIndex { get; set; }
}
