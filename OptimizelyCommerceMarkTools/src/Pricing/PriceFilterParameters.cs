/*
 * Input model of the price filter tool. Every filter is optional, and a null value leaves that
 * criterion out of the PriceFilterModel it is copied into. Paging and sorting options travel the
 * same way. Only Page has a built-in default, while the remaining defaults named in the
 * descriptions are up to the pricing service.
 */
using System.ComponentModel;

namespace Optimizely.Commerce.Mark.Tools.Pricing;

internal class PriceFilterParameters
{
    [Description("Filter by specific market ID (e.g., 'US', 'UK')")]
    public string? MarketId { get; set; }

    [Description("Filter by item code (SKU)")]
    public string? ItemCode { get; set; }

    [Description("Search for items by name")]
    public string? ItemName { get; set; }

    [Description("Filter by parent product code to show all variants")]
    public string? ProductCode { get; set; }

    [Description("Filter by item type: Variant, Package (includes Dynamic Package), DynamicPackage (Dynamic Package only)")]
    public string? ItemType { get; set; }

    [Description("Filter by minimum price")]
    public decimal? MinPrice { get; set; }

    [Description("Filter by maximum price")]
    public decimal? MaxPrice { get; set; }

    [Description("Filter by currency code (e.g., 'USD', 'GBP')")]
    public string? Currency { get; set; }

    /// <summary>
    /// The initializer makes the page 1 when the caller omits it.
    /// </summary>
    [Description("Page number (1-based, default: 1)")]
    public int Page { get; set; } = 1;

    /// <summary>
    /// The value is nullable, so leaving it out passes null through to the service.
    /// </summary>
    [Description("Page size hint (actual size may be adaptive 10-30, default: auto)")]
    public int? PageSize { get; set; }

    [Description("Sort by: Price, ItemName, ItemCode (default: none)")]
    public string? SortBy { get; set; }

    [Description("Sort order: Ascending or Descending (default: Ascending)")]
    public string? SortOrder { get; set; }
}
