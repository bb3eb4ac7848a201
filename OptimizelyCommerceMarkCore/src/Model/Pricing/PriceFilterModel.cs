/*
 * Search, paging and sort options for the price listing. Every filter is nullable and a null value
 * leaves that criterion out; Page and PageSize are passed through as given, and the pricing service
 * decides the defaults and limits.
 */
namespace Optimizely.Commerce.Mark.Core.Model.Pricing;

public class PriceFilterModel
{
    public string? MarketId { get; set; }
    public string? ItemCode { get; set; }
    public string? ItemName { get; set; }
    public string? ProductCode { get; set; }
    public string? ItemType { get; set; }
    public decimal? MinPrice { get; set; }
    public decimal? MaxPrice { get; set; }
    public string? Currency { get; set; }
    public int Page { get; set; } = 1;
    public int? PageSize { get; set; }
    public string? SortBy { get; set; }
    public string? SortOrder { get; set; }
}
