/*
 * Describes a discount given on one order line by hand: its name, whether it is a percentage or a
 * fixed value per item, that value, and the amount it saved on the line.
 */
namespace Optimizely.Commerce.Mark.Core.Model.Orders;

public class ManualDiscountModel
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string DiscountType { get; set; } = string.Empty;
    public decimal DiscountValue { get; set; }
    public decimal SavedAmount { get; set; }
}
