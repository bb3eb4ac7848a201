/*
 * Result of parsing CSV price import text: the rows that parsed, with values ready to save, and one
 * error per rejected row (row 0 for a problem with the whole file). IsValid means no errors.
 */
namespace Optimizely.Commerce.Mark.Core.Model.Pricing;

public class BulkImportParseResult
{
    public IEnumerable<BulkPriceImportRow> ValidRows { get; set; } = [];
    public IEnumerable<BulkImportError> Errors { get; set; } = [];
    public bool IsValid => !Errors.Any();
}

public class BulkImportError
{
    public int RowNumber { get; set; }
    public string Error { get; set; } = string.Empty;
}

public class BulkPriceImportRow
{
    public int RowNumber { get; set; }
    public string ItemCode { get; set; } = string.Empty;
    public string Market { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public string CustomerPricing { get; set; } = string.Empty;
    public string? SaleCode { get; set; }
    public DateTime ValidFrom { get; set; }
    public DateTime? ValidUntil { get; set; }
    public decimal MinQuantity { get; set; }
}
