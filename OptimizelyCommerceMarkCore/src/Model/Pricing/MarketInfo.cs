/*
 * A market as the pricing lookups report it: id, name, whether it is enabled, and its currency
 * codes.
 */
namespace Optimizely.Commerce.Mark.Core.Model.Pricing;

public class MarketInfo
{
    public string MarketId { get; set; } = string.Empty;
    public string MarketName { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public IEnumerable<string> Currencies { get; set; } = [];
}
