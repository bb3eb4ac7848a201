/*
 * Describes one applied promotion, filled either property by property through the empty
 * constructor or by copying from a PromotionInformation.
 */
using System;
using EPiServer.Commerce.Marketing;

namespace Optimizely.Commerce.Mark.Core.Model.Orders;

public class OrderDiscountModel
{
    public OrderDiscountModel() { }

    public OrderDiscountModel(PromotionInformation promotionInformation)
    {
        DiscountName = promotionInformation.Name;
        Description = promotionInformation.Description;
        CouponCode = promotionInformation.CouponCode;
        SavedAmount = promotionInformation.SavedAmount;
        // Both enum values are stored as their ToString names, so the model carries text rather
        // than the enum types.
        RewardType = promotionInformation.RewardType.ToString();
        DiscountType = promotionInformation.DiscountType.ToString();
        PromotionGuid = promotionInformation.PromotionGuid;
    }

    /// <summary>
    /// When the empty constructor is used, these null! fields stay null until they are assigned.
    /// </summary>
    public string DiscountName { get; set; } = null!;
    public string? Description { get; set; }
    public string CouponCode { get; set; } = null!;
    public decimal SavedAmount { get; set; }
    public string RewardType { get; set; } = null!;
    public string DiscountType { get; set; } = null!;
    public Guid PromotionGuid { get; set; }
}
