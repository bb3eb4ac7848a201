/*
 * Mirrors one order form, the level inside an order at which payment, item and shipping totals are
 * grouped along with the form's own line items, shipments, payments, discounts and coupons. All
 * lists start empty; only Properties may be null.
 */
using System.Collections.Generic;

namespace Optimizely.Commerce.Mark.Core.Model.Orders;

public class OrderFormModel
{
    public int OrderFormId { get; set; }
    public string? Name { get; set; }

    // Payment totals captured at order form level
    public decimal AuthorizedPaymentTotal { get; set; }
    public decimal CapturedPaymentTotal { get; set; }

    // Form specific totals
    public decimal ItemsTotal { get; set; }
    public decimal ShippingTotal { get; set; }
    public decimal HandlingTotal { get; set; }
    public decimal Total { get; set; }

    public List<OrderLineItemModel> LineItems { get; set; } = new();
    public List<ShipmentModel> Shipments { get; set; } = new();
    public List<PaymentModel> Payments { get; set; } = new();
    public List<OrderDiscountModel> Discounts { get; set; } = new();
    public List<OrderCouponModel> Coupons { get; set; } = new();
    public Dictionary<string, object?>? Properties { get; set; }
}
