/*
 * Stand-in for the platform's campaigns (EPiServer.Commerce.Marketing): sales campaigns below the
 * campaign root and promotions below their campaign, all content in the one store (versioned, with
 * access per role), and the parts every promotion has: coupon, schedule and redemption limits.
 * Their properties are virtual, as content properties are, and copies share no block or list.
 */
using System.ComponentModel.DataAnnotations;
using EPiServer.Core;
using EPiServer.DataAnnotations;

namespace EPiServer.Commerce.Marketing
{
    /// <summary>The folder that holds every sales campaign; made along with the content store.</summary>
    public static class SalesCampaignFolder
    {
        public static ContentReference CampaignRoot { get; internal set; } = ContentReference.EmptyReference;
    }

    [ContentType(DisplayName = "Sales Campaign", GUID = "6a2e1c50-0001-4d7b-8e01-000000000001")]
    public class SalesCampaign : ContentItemBase
    {
        public virtual string Code { get; set; } = string.Empty;

        public virtual string Description { get; set; } = string.Empty;

        public virtual bool IsActive { get; set; }

        public virtual DateTime ValidFrom { get; set; }

        public virtual DateTime ValidUntil { get; set; }

        /// <summary>Ids of the markets the campaign runs in.</summary>
        public virtual IList<string> TargetMarkets { get; set; } = new List<string>();

        public virtual decimal RevenueGoal { get; set; }

        public virtual IList<Guid> VisitorGroups { get; set; } = new List<Guid>();

        public SalesCampaign CreateWritableClone() => (SalesCampaign)CloneItem();
    }

    /// <summary>A promotion in a campaign; the concrete classes add a condition and a reward.</summary>
    public abstract class PromotionData : ContentItemBase
    {
        public virtual string Description { get; set; } = string.Empty;

        public virtual bool IsActive { get; set; }

        /// <summary>Lower numbers win when several promotions apply.</summary>
        public virtual int Priority { get; set; }

        public virtual CouponData Coupon { get; set; } = new();

        /// <summary>The promotion's own dates; null when it runs for its campaign's.</summary>
        public virtual ScheduleData? Schedule { get; set; }

        /// <summary>Catalog nodes and entries the promotion never applies to.</summary>
        public virtual IList<ContentReference> ExcludedCatalogItems { get; set; } = new List<ContentReference>();

        /// <summary>Other content (e.g. entries) the promotion never applies to.</summary>
        public virtual IList<ContentReference> ExcludedItems { get; set; } = new List<ContentReference>();

        /// <summary>How often the promotion may be used; null for no limit.</summary>
        public virtual RedemptionLimitsData? RedemptionLimits { get; set; }

        public virtual ContentReference Banner { get; set; } = ContentReference.EmptyReference;

        public abstract DiscountType DiscountType { get; }

        public PromotionData CreateWritableClone() => (PromotionData)CloneItem();
    }

    public class CouponData : BlockData
    {
        [Display(Name = "Coupon code", Description = "The code a customer enters; empty for no coupon.", Order = 10)]
        [StringLength(50)]
        public virtual string Code { get; set; } = string.Empty;
    }

    public class ScheduleData : BlockData
    {
        public virtual DateTime ValidFrom { get; set; }

        public virtual DateTime ValidUntil { get; set; }
    }

    public class RedemptionLimitsData : BlockData
    {
        public virtual int? PerCustomer { get; set; }

        public virtual int? PerPromotion { get; set; }
    }
}
