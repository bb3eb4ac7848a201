/*
 * Names one coupon code entered on an order form and whether a promotion applied through it.
 */
namespace Optimizely.Commerce.Mark.Core.Model.Orders;

public class OrderCouponModel
{
    public string Code { get; set; } = string.Empty;
    public bool Applied { get; set; }
}
