/*
 * Stand-in for the platform's promotion types (EPiServer.Commerce.Marketing,
 * EPiServer.Commerce.Marketing.Promotions, EPiServer.Validation): the condition and reward blocks a
 * promotion is made of, three promotion types built from them, and the validators the platform
 * finds for those blocks through IValidate.
 */
using System.ComponentModel.DataAnnotations;
using EPiServer.Core;
using EPiServer.DataAnnotations;
using EPiServer.Validation;

namespace EPiServer.Commerce.Marketing
{
    /// <summary>A condition: buy at least RequiredQuantity of the items (entries or nodes).</summary>
    public class PurchaseQuantity : BlockData
    {
        [Required]
        [Display(Name = "Items", Description = "Catalog entries or nodes that count towards the quantity.", Order = 10)]
        public virtual IList<ContentReference> Items { get; set; } = new List<ContentReference>();

        [Range(1, 1000)]
        [Display(Name = "Required quantity", Order = 20)]
        public virtual int RequiredQuantity { get; set; } = 1;
    }

    /// <summary>A condition: spend at least Amount on the order.</summary>
    public class PurchaseAmount : BlockData
    {
        [Range(typeof(decimal), "0", "1000000")]
        public virtual decimal Amount { get; set; }
    }

    /// <summary>A reward: a percentage, or an amount when UseAmount is set.</summary>
    public class MonetaryReward : BlockData
    {
        [Range(typeof(decimal), "0", "100")]
        public virtual decimal Percentage { get; set; }

        public virtual decimal Amount { get; set; }

        public virtual bool UseAmount { get; set; }
    }

    /// <summary>A reward: Quantity of the items for free.</summary>
    public class FreeItemReward : BlockData
    {
        public virtual IList<ContentReference> Items { get; set; } = new List<ContentReference>();

        [Range(1, 100)]
        public virtual int Quantity { get; set; } = 1;
    }

    /// <summary>A quantity condition needs items and a quantity of one or more.</summary>
    public class PurchaseQuantityValidator : IValidate<PurchaseQuantity>
    {
        public IEnumerable<ValidationError> Validate(PurchaseQuantity instance)
        {
            if (instance.Items is null || instance.Items.Count == 0)
            {
                yield return Error(nameof(PurchaseQuantity.Items), "Select at least one item.");
            }

            if (instance.RequiredQuantity < 1)
            {
                yield return Error(nameof(PurchaseQuantity.RequiredQuantity), "The required quantity must be at least 1.");
            }
        }

        internal static ValidationError Error(string property, string message) => new()
        {
            PropertyName = property,
            ErrorMessage = message,
            Severity = ValidationErrorSeverity.Error,
            ValidationType = ValidationErrorType.PropertyValidation,
        };
    }

    /// <summary>A reward gives a percentage from 0 to 100, or an amount that is not negative.</summary>
    public class MonetaryRewardValidator : IValidate<MonetaryReward>
    {
        public IEnumerable<ValidationError> Validate(MonetaryReward instance)
        {
            if (instance.UseAmount ? instance.Amount < 0 : instance.Percentage is < 0 or > 100)
            {
                yield return PurchaseQuantityValidator.Error(
                    instance.UseAmount ? nameof(MonetaryReward.Amount) : nameof(MonetaryReward.Percentage),
                    instance.UseAmount ? "The amount cannot be negative." : "The percentage must be from 0 to 100.");
            }
        }
    }
}

namespace EPiServer.Commerce.Marketing.Promotions
{
    [ContentType(DisplayName = "Buy Quantity Get Free Items", GUID = "6a2e1c50-0002-4d7b-8e01-000000000002")]
    public class BuyQuantityGetFreeItems : PromotionData
    {
        public virtual PurchaseQuantity Condition { get; set; } = new();

        public virtual FreeItemReward FreeItem { get; set; } = new();

        public override DiscountType DiscountType => DiscountType.FreeItem;
    }

    [ContentType(DisplayName = "Buy Quantity Get Item Discount", GUID = "6a2e1c50-0003-4d7b-8e01-000000000003")]
    public class BuyQuantityGetItemDiscount : PromotionData
    {
        public virtual PurchaseQuantity Condition { get; set; } = new();

        public virtual MonetaryReward Discount { get; set; } = new();

        public override DiscountType DiscountType => Discount.UseAmount ? DiscountType.AmountDiscount : DiscountType.PercentageDiscount;
    }

    [ContentType(DisplayName = "Spend Amount Get Order Discount", GUID = "6a2e1c50-0004-4d7b-8e01-000000000004")]
    public class SpendAmountGetOrderDiscount : PromotionData
    {
        public virtual PurchaseAmount Condition { get; set; } = new();

        public virtual MonetaryReward Discount { get; set; } = new();

        public override DiscountType DiscountType => Discount.UseAmount ? DiscountType.AmountDiscount : DiscountType.PercentageDiscount;
    }
}

namespace EPiServer.Validation
{
    /// <summary>A validator for values of T; the platform finds validators by this interface.</summary>
    public interface IValidate<T>
    {
        IEnumerable<ValidationError> Validate(T instance);
    }
}
