/*
 * Outcome of a price validation or write. PriceEntry is the record written, when there is one;
 * the duplicate members report records that overlap a price about to be created.
 */
namespace Optimizely.Commerce.Mark.Core.Model.Pricing;

public class PriceActionResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public PriceEntryModel? PriceEntry { get; set; }
    public bool HasDuplicates { get; set; }
    public IEnumerable<PriceEntryModel> DuplicatePrices { get; set; } = [];
}
