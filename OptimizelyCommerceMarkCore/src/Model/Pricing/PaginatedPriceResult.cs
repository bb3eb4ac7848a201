/*
 * One page of the price listing: the items on the page, the count of all items that matched, and
 * how many matching items were held back because the caller may not read them.
 */
namespace Optimizely.Commerce.Mark.Core.Model.Pricing;

public class PaginatedPriceResult
{
    public IEnumerable<ItemPriceDetailModel> Items { get; set; } = [];
    public int TotalItemCount { get; set; }
    public int WithheldCount { get; set; }
    public int CurrentPage { get; set; }
    public int PageSize { get; set; }
    public bool HasNextPage { get; set; }
}
