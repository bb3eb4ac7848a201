/*
 * Describes one order line: its product code, amounts, return counts, inventory state and display
 * data.
 */
using System.Collections.Generic;

namespace Optimizely.Commerce.Mark.Core.Model.Orders;

/// <summary>Order line item information</summary>
public class OrderLineItemModel
{
    public int LineItemId { get; set; }
    /// <summary>
    /// null! leaves Code null until it is assigned, despite the non-nullable type.
    /// </summary>
    public string Code { get; set; } = null!;
    public string? DisplayName { get; set; }
    /// <summary>
    /// Quantities are decimal, so fractional amounts pass through, and ReturnQuantity and
    /// ReturnableQuantity use the same unit.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal PlacedPrice { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal ItemTotal { get; set; }
    public ManualDiscountModel? ManualDiscount { get; set; }
    public List<string> SelectedOptions { get; set; } = new();
    public decimal ReturnQuantity { get; set; }
    public decimal ReturnableQuantity { get; set; }
    public string? InventoryTrackingStatus { get; set; }
    public bool IsInventoryAllocated { get; set; }
    public bool IsGift { get; set; }
    public string? ThumbnailUrl { get; set; }
    public bool IsEntryAvailable { get; set; }
    public int ShipmentNo { get; set; }
}
