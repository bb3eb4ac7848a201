/*
 * One price record as shown to the assistant. PriceValueId is the stored record's id and is 0 for
 * a value that has not been stored; CustomerPricing holds the sale type name ('AllCustomers',
 * 'Customer' or 'Customer Price Group') and SaleCode its code, null when blank.
 */
namespace Optimizely.Commerce.Mark.Core.Model.Pricing;

public class PriceEntryModel
{
    public long PriceValueId { get; set; }
    public string ItemCode { get; set; } = string.Empty;
    public string MarketId { get; set; } = string.Empty;
    public string? MarketName { get; set; }
    public string Currency { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public string CustomerPricing { get; set; } = string.Empty;
    public string? SaleCode { get; set; }
    public decimal MinQuantity { get; set; }
    public DateTime ValidFrom { get; set; }
    public DateTime? ValidUntil { get; set; }
}
