/*
 * Holds the short form of an order used for one row of a search page, with a single Total in place
 * of the detailed breakdown.
 */
using System;

namespace Optimizely.Commerce.Mark.Core.Model.Orders;

public class OrderSummaryModel
{
    public int OrderGroupId { get; set; }
    public string OrderNumber { get; set; } = null!;
    public string Status { get; set; } = null!;
    public DateTime Created { get; set; }
    public string? Currency { get; set; }
    public decimal Total { get; set; }
    public string? MarketId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerEmail { get; set; }
    public string? AddressUrl { get; set; }
}
