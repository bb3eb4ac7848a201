/*
 * Describes one shipment of an order, giving its status both as text and as StatusId and its
 * address both as one string and as structured details, plus costs and the lines it carries.
 */
using System;
using System.Collections.Generic;

namespace Optimizely.Commerce.Mark.Core.Model.Orders;

public class ShipmentModel
{
    public int ShipmentId { get; set; }
    public string? Status { get; set; }
    public int StatusId { get; set; }
    public string? TrackingNumber { get; set; }
    public Guid ShippingMethodId { get; set; }
    public string? ShippingMethodName { get; set; }
    public string? ShippingAddress { get; set; }
    public string? ShippingAddressName { get; set; }
    public OrderAddressModel? ShippingAddressDetails { get; set; }
    public int? PickListId { get; set; }
    public string? WarehouseCode { get; set; }
    public decimal ItemsTotal { get; set; }
    public decimal ShippingCost { get; set; }
    public decimal ShippingTax { get; set; }
    public decimal ShipmentTotal { get; set; }
    /// <summary>
    /// Starts empty, so a shipment with no lines enumerates as empty rather than null.
    /// </summary>
    public List<OrderLineItemModel> LineItems { get; set; } = new();
}
