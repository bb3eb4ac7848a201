/*
 * A bulk price change: how the targets are chosen (a product's variants, listed codes or CSV rows)
 * and the values to apply, each null when not to be changed. ItemCodes is never null.
 * ValidationWarnings collects the inputs that target resolution skipped.
 */
namespace Optimizely.Commerce.Mark.Core.Model.Pricing;

public class BulkPriceUpdateModel
{
    public BulkSelectionMode SelectionMode { get; set; }
    public string? ProductCode { get; set; }
    public IEnumerable<string> ItemCodes { get; set; } = [];
    public string? CsvData { get; set; }
    public string? MarketId { get; set; }
    public string? Currency { get; set; }
    public decimal? Price { get; set; }
    public DateTime? ValidFrom { get; set; }
    public DateTime? ValidUntil { get; set; }
    public string? CustomerPricing { get; set; }
    public string? SaleCode { get; set; }
    public decimal? MinQuantity { get; set; }
    public string? ValidationWarnings { get; set; }
}
