/*
 * Carries one order's full detail as plain settable properties: header identity and dates, who
 * placed it, the money totals, and the nested forms, line items, shipments, payments and
 * discounts. Every collection except Properties and Notes starts as an empty list, so readers can
 * enumerate them without a null check unless something assigns null.
 */
using System;
using System.Collections.Generic;

namespace Optimizely.Commerce.Mark.Core.Model.Orders;

public class OrderDetailModel
{
    public int OrderGroupId { get; set; }
    /// <summary>
    /// null! only silences the nullable warning; OrderNumber and Status really hold null until they
    /// are assigned.
    /// </summary>
    public string OrderNumber { get; set; } = null!;
    public string Status { get; set; } = null!;
    public DateTime Created { get; set; }
    public DateTime Modified { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public string? Currency { get; set; }
    public string? Market { get; set; }

    // Who placed the order
    public Guid CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerEmail { get; set; }
    public string? SiteId { get; set; }
    public string? AddressUrl { get; set; }

    // Order totals
    public decimal TotalExcludingShippingAndTax { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal ShippingTotal { get; set; }
    public decimal HandlingTotal { get; set; }
    public decimal OrderTotal { get; set; }

    // Composition
    public List<OrderFormModel> OrderForms { get; set; } = new();
    public List<OrderLineItemModel> LineItems { get; set; } = new();
    public List<ShipmentModel> Shipments { get; set; } = new();
    public List<PaymentModel> Payments { get; set; } = new();

    public Dictionary<string, object?>? Properties { get; set; }
    public List<OrderDiscountModel> Discounts { get; set; } = new();
    public List<OrderNoteModel>? Notes { get; set; }
}
