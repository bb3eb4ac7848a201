/*
 * Input model of the price detail tool, holding only the item code.
 */
using System.ComponentModel;

namespace Optimizely.Commerce.Mark.Tools.Pricing;

internal class PriceDetailParameters
{
    [Description("Item code (SKU)")]
    public string ItemCode { get; set; } = string.Empty;
}
