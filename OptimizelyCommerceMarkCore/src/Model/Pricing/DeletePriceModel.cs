/*
 * Input of the price delete tool and of its confirm callback. RecordNumber 0 with no PriceValueId
 * asks for the listing; otherwise the record is chosen by PriceValueId, or by its 1-based number
 * in the (market-filtered) listing.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Optimizely.Commerce.Mark.Core.Model.Pricing;

public class DeletePriceModel
{
    [Required]
    [Description("Required. Item code (SKU).")]
    public string ItemCode { get; set; } = string.Empty;

    [Description("Optional. Market id to narrow the records (omit for all markets).")]
    public string? MarketId { get; set; }

    [Description("0 to list the records; otherwise the 1-based number of the record to delete.")]
    public int RecordNumber { get; set; }

    [Description("Stable id of the record to delete, from the listing (preferred over RecordNumber).")]
    public long PriceValueId { get; set; }
}
