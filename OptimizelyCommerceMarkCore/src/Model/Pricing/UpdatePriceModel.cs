/*
 * Input of the price update tool and of its confirm callback. The record is chosen by PriceValueId
 * or by its 1-based RecordNumber in the (market-filtered) listing, RecordNumber 0 asking for the
 * listing. Every update value is nullable, null meaning "keep"; HasUpdateValues says whether any
 * was given.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Optimizely.Commerce.Mark.Core.Model.Pricing;

public class UpdatePriceModel
{
    [Required]
    [Description("Required. Item code (SKU).")]
    public string ItemCode { get; set; } = string.Empty;

    [Description("Optional. Market id to narrow the records (omit for all markets).")]
    public string? MarketId { get; set; }

    [Description("Stable id of the record to update, from the listing (preferred over RecordNumber).")]
    public long PriceValueId { get; set; }

    [Description("0 to list the records; otherwise the 1-based number of the record to update.")]
    public int RecordNumber { get; set; }

    [Description("New price amount.")]
    public decimal? Price { get; set; }

    [Description("New currency code.")]
    public string? Currency { get; set; }

    [Description("New start date, 'yyyy-MM-dd' or 'yyyy-MM-dd HH:mm'.")]
    public string? ValidFrom { get; set; }

    [Description("New end date, 'yyyy-MM-dd' or 'yyyy-MM-dd HH:mm'; 'none' removes it.")]
    public string? ValidUntil { get; set; }

    [Description("New sale type: 'AllCustomers', 'Customer' or 'Customer Price Group'.")]
    public string? CustomerPricing { get; set; }

    [Description("New sale code.")]
    public string? SaleCode { get; set; }

    [Description("New minimum quantity.")]
    public decimal? MinQuantity { get; set; }

    public bool HasUpdateValues =>
        Price.HasValue || Currency is not null || ValidFrom is not null || ValidUntil is not null
        || CustomerPricing is not null || SaleCode is not null || MinQuantity.HasValue;
}
