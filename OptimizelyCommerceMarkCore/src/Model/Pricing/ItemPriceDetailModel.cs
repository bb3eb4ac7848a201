/*
 * One catalog item with its price records and the caller's rights on it. ProductCode is set only
 * for a variant whose parent is a product.
 */
using Optimizely.Commerce.Mark.Core.Model.Security;

namespace Optimizely.Commerce.Mark.Core.Model.Pricing;

public class ItemPriceDetailModel
{
    public string ItemCode { get; set; } = string.Empty;
    public string? ItemName { get; set; }
    public string ItemType { get; set; } = string.Empty;
    public string? ProductCode { get; set; }
    public IEnumerable<PriceEntryModel> Prices { get; set; } = [];
    public CommerceAccessRights AccessRights { get; set; } = null!;
}
