/*
 * Stand-in for the platform's record of a promotion applied to an order (EPiServer.Commerce.Marketing):
 * what it was, which coupon brought it and how much it saved, with the kinds of discount and reward
 * named as the callers name them.
 */
using System.Text.Json.Serialization;

namespace EPiServer.Commerce.Marketing;

/// <summary>What a promotion takes off: a percentage, an amount, or whole items for free.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DiscountType
{
    PercentageDiscount,
    AmountDiscount,
    FreeItem,
}

/// <summary>How the saving of an applied promotion was given.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RewardType
{
    Percentage,
    Money,
    Free,
}

/// <summary>One promotion applied to an order form or line item.</summary>
public class PromotionInformation
{
    public Guid PromotionGuid { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public string? CouponCode { get; set; }

    public decimal SavedAmount { get; set; }

    public DiscountType DiscountType { get; set; }

    public RewardType RewardType { get; set; }
}
