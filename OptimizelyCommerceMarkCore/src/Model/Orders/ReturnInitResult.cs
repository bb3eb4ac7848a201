/*
 * Reports the outcome of opening a return: the new return order's id and status, its source order
 * and reason, and the lines returned.
 */
using System.Collections.Generic;

namespace Optimizely.Commerce.Mark.Core.Model.Orders;

public class ReturnInitResult
{
    public bool Success { get; set; }
    public int ReturnOrderId { get; set; }
    public string? Status { get; set; }
    public int SourceOrderId { get; set; }
    public string? Reason { get; set; }
    public List<ReturnLineItemModel> ReturnedItems { get; set; } = new();
    public string? Message { get; set; }
    public string? AddressUrl { get; set; }
}
