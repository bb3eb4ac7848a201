/*
 * Outcome of a bulk price change: the items that succeeded, those that failed with their error, and
 * a summary message.
 */
namespace Optimizely.Commerce.Mark.Core.Model.Pricing;

public class BulkPriceUpdateResult
{
    public int TotalItems { get; set; }
    public IEnumerable<string> SucceededItems { get; set; } = [];
    public IEnumerable<BulkUpdateFailure> FailedItems { get; set; } = [];
    public string Message { get; set; } = string.Empty;
}

public class BulkUpdateFailure
{
    public string ItemCode { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}
