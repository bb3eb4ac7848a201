/*
 * Seeds the sample campaigns and promotions through the platform stand-ins' own APIs: an active
 * summer campaign in the US and Swedish markets, an active seasonal winter campaign in Sweden, an
 * inactive clearance campaign in the US, and a partner campaign that only administrators may read
 * (no sample user is one). Promotions of three types, one of them readable only by administrators,
 * and how many orders each promotion took part in.
 */
using EPiServer;
using EPiServer.Commerce.Marketing;
using EPiServer.Commerce.Marketing.Internal;
using EPiServer.Commerce.Marketing.Promotions;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using Mediachase.Commerce.Catalog;
using Site.Models;

internal static partial class SampleData
{
    private static void SeedMarketing(IServiceProvider services)
    {
        services.GetRequiredService<ContentTypeRepository>().Register(typeof(SeasonalCampaign).Assembly);
        var repository = services.GetRequiredService<IContentRepository>();
        var store = services.GetRequiredService<ContentStore>();
        var statistics = services.GetRequiredService<MarketingStatisticRepository>();
        var codes = services.GetRequiredService<ReferenceConverter>();
        var administratorsOnly = new AccessControlList(new Dictionary<string, AccessLevel> { ["Administrators"] = AccessLevel.FullAccess });
        store.SetAccess(SalesCampaignFolder.CampaignRoot, new AccessControlList(new Dictionary<string, AccessLevel>
        {
            ["MarketingManagers"] = AccessLevel.FullAccess,
            ["Administrators"] = AccessLevel.FullAccess,
        }));

        ContentReference Campaign<T>(string name, string code, bool active, string[] markets, DateTime from, DateTime until, Action<T>? fill = null) where T : SalesCampaign
        {
            var campaign = repository.GetDefault<T>(SalesCampaignFolder.CampaignRoot);
            campaign.Name = name;
            campaign.Code = code;
            campaign.Description = $"{name} campaign";
            campaign.IsActive = active;
            campaign.TargetMarkets = markets.ToList();
            campaign.ValidFrom = from;
            campaign.ValidUntil = until;
            fill?.Invoke(campaign);
            return repository.Save(campaign, SaveAction.Publish, AccessLevel.NoAccess).ToReferenceWithoutVersion();
        }

        ContentReference Promotion<T>(ContentReference campaign, string name, int priority, int orders, Action<T> fill, bool active = true) where T : PromotionData
        {
            var promotion = repository.GetDefault<T>(campaign);
            promotion.Name = name;
            promotion.Description = $"{name}.";
            promotion.Priority = priority;
            promotion.IsActive = active;
            fill(promotion);
            var link = repository.Save(promotion, SaveAction.Publish, AccessLevel.NoAccess).ToReferenceWithoutVersion();
            statistics.IncrementStatistic(link, orders);
            return link;
        }

        var summer = Campaign<SalesCampaign>("Summer Sale", "SUMMER", true, ["US", "SE"], new(2025, 6, 1), new(2025, 8, 31, 23, 59, 0), c => c.RevenueGoal = 50000m);
        Promotion<BuyQuantityGetFreeItems>(summer, "Buy 3 Shirts Get 1 Free", 1, 42, p =>
        {
            p.Condition.Items = [codes.GetContentLink("mens-shirts")];
            p.Condition.RequiredQuantity = 3;
            p.FreeItem.Items = [codes.GetContentLink("SKU-OXFORD-WHITE-M")];
        });
        Promotion<BuyQuantityGetItemDiscount>(summer, "10% Off Shoes", 2, 17, p =>
        {
            p.Condition.Items = [codes.GetContentLink("womens-shoes")];
            p.Discount.Percentage = 10m;
            p.ExcludedCatalogItems = [codes.GetContentLink("P-TRAIL")];
        });
        var vip = Promotion<BuyQuantityGetItemDiscount>(summer, "VIP Preview 25% Off", 0, 99, p =>
        {
            p.Condition.Items = [codes.GetContentLink("womens-shirts")];
            p.Discount.Percentage = 25m;
            p.Coupon.Code = "VIP25";
        });
        store.SetAccess(vip, administratorsOnly);

        var winter = Campaign<SeasonalCampaign>("Nordic Winter", "WINTER", true, ["SE"], new(2025, 11, 1), new(2026, 2, 28), c => c.Season = "Winter");
        Promotion<SpendAmountGetOrderDiscount>(winter, "Spend 1000 Get 15% Off", 1, 8, p =>
        {
            p.Condition.Amount = 1000m;
            p.Discount.Percentage = 15m;
            p.Coupon.Code = "WINTER15";
            p.Schedule = new ScheduleData { ValidFrom = new(2025, 12, 1), ValidUntil = new(2025, 12, 31) };
            p.RedemptionLimits = new RedemptionLimitsData { PerCustomer = 1 };
        });

        var clearance = Campaign<SalesCampaign>("Clearance", "CLEARANCE", false, ["US"], new(2025, 1, 1), new(2025, 3, 31));
        Promotion<BuyQuantityGetItemDiscount>(clearance, "Clearance 5 Off", 3, 3, p =>
        {
            p.Condition.Items = [codes.GetContentLink("clearance")];
            p.Discount.UseAmount = true;
            p.Discount.Amount = 5m;
        }, active: false);

        var partner = Campaign<SalesCampaign>("Partner Preview", "PARTNER", true, ["UK"], new(2025, 9, 1), new(2025, 9, 30));
        store.SetAccess(partner, administratorsOnly);
        Promotion<BuyQuantityGetFreeItems>(partner, "Partner Gift", 1, 120, p => p.Condition.Items = [codes.GetContentLink("PKG-GIFT")]);
    }
}
