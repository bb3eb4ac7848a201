/*
 * Drives the campaign and promotion tools against the seeded campaigns and against campaigns the
 * tests create themselves. The confirm step is reached by passing its callback name straight to
 * CallAsync instead of replaying an island, and the new item's id is taken from the end of the
 * returned edit link. Most results carry their own statusCode in the body, read by Code, while the
 * guard's refusals and some not-found cases use the HTTP status. Lists also report withheld
 * counts: matches the caller may not read are counted but not shown.
 */
using System.Text.Json;

namespace OptimizelyCommerceMark.Tests;

/// <summary>The campaign and promotion tools on the seeded campaigns; content a test makes carries a unique name.</summary>
[Collection("site")]
public class MarketingTests(SiteFixture site)
{
    /// <summary>
    /// Reads the status that the tool puts in the body, which can differ from the HTTP status.
    /// </summary>
    private static int Code(JsonElement body) => body.GetProperty("statusCode").GetInt32();

    /// <summary>
    /// Returns the given property of each element in list order, so tests can compare order as well
    /// as content.
    /// </summary>
    private static string[] Names(JsonElement list, string property = "name") =>
        list.EnumerateArray().Select(e => e.GetProperty(property).GetString()!).ToArray();

    /// <summary>
    /// Appends a space and a 32-hex-digit Guid, then cuts the result to the name plus nine
    /// characters. For "Spring" (6 letters) that keeps 15 characters: "Spring " followed by 8 hex
    /// digits.
    /// </summary>
    private static string Unique(string name) => $"{name} {Guid.NewGuid():N}"[..(name.Length + 9)];

    /// <summary>Runs a tool's confirm step and returns the id at the end of its edit link.</summary>
    private async Task<string> ConfirmAsync(string tool, string callback, object fields)
    {
        // Passing the callback goes straight to the confirm step, with no island round trip.
        var (_, body) = await site.CallAsync(tool, fields, callback: callback);
        Assert.Equal(200, Code(body));
        // The id is the text after the first "///" in linkUrl.
        return body.GetProperty("linkUrl").GetString()!.Split("///")[1];
    }

    /// <summary>
    /// The fixed description is what CampaignUpdateRenamesAndKeepsTheDescription expects to survive
    /// a rename.
    /// </summary>
    private Task<string> NewCampaignAsync(string name) =>
        ConfirmAsync("campaign_create", "ConfirmCreateCampaign", new { name, description = "Made by a test", validFrom = "2027-03-01", validUntil = "2027-04-30" });

    private Task<string> NewPromotionAsync(string campaign, string name, string type) =>
        ConfirmAsync("promotion_create", "ConfirmCreatePromotion", new { name, campaign, promotionType = type });

    private async Task<JsonElement> PromotionAsync(string identifier, bool details = false)
    {
        var (_, body) = await site.CallAsync("promotion_detail", new { identifier, includeAdditionalDetails = details });
        Assert.Equal(200, Code(body));
        return body.GetProperty("promotion");
    }

    [Fact]
    public async Task TypeListsNameCampaignAndPromotionTypes()
    {
        var (_, campaigns) = await site.CallAsync("campaign_types_list", new { });
        Assert.Contains("SeasonalCampaign", Names(campaigns.GetProperty("types")));

        var (_, promotions) = await site.CallAsync("promotion_types_list", new { });
        var freeItems = promotions.GetProperty("suggestions").EnumerateArray().Single(s => s.GetProperty("systemName").GetString() == "BuyQuantityGetFreeItems");
        Assert.Equal("Buy Quantity Get Free Items", freeItems.GetProperty("title").GetString());
        Assert.Equal("EPiServer.Commerce.Marketing.Promotions.BuyQuantityGetFreeItems", freeItems.GetProperty("value").GetString());
    }

    [Fact]
    public async Task CampaignFilterNarrowsByActiveStateMarketAndDatesAndCountsUnreadableCampaigns()
    {
        // Only Clearance is inactive and ends by the end of 2026.
        var (_, inactive) = await site.CallAsync("campaign_filter", new { isActive = false, validUntil = "2026-12-31" });
        Assert.Equal(["Clearance"], Names(inactive.GetProperty("campaigns")));

        // The lowercase market code "se" still matches, and results keep the tool's own order.
        var (_, swedish) = await site.CallAsync("campaign_filter", new { markets = new[] { "se" } });
        Assert.Equal(["Summer Sale", "Nordic Winter"], Names(swedish.GetProperty("campaigns")));

        var (_, summer) = await site.CallAsync("campaign_filter", new { validFrom = "2025-06-01", validUntil = "2025-10-01" });
        Assert.Equal(["Summer Sale"], Names(summer.GetProperty("campaigns")));
        // One matching campaign the caller may not read is counted in withheldCount but left out
        // of the list.
        Assert.Equal(1, summer.GetProperty("withheldCount").GetInt32());
        // A validUntil equal to Summer Sale's end date still includes it, so the end bound is
        // inclusive.
        var (_, endingThatDay) = await site.CallAsync("campaign_filter", new { validUntil = "2025-08-31" });
        Assert.Contains("Summer Sale", Names(endingThatDay.GetProperty("campaigns")));

        // An unknown market is refused with HTTP 404.
        var (status, _) = await site.CallAsync("campaign_filter", new { markets = new[] { "nowhere" } });
        Assert.Equal(404, status);
    }

    [Fact]
    public async Task CampaignDetailReadsByNameOrIdAndHidesUnreadableCampaignsAndPromotions()
    {
        // The name lookup ignores case. With additional details, the promotions the caller may not
        // read are counted rather than listed.
        var (_, byName) = await site.CallAsync("campaign_detail", new { identifier = "summer sale", includeAdditionalDetails = true });
        var campaign = byName.GetProperty("campaign");
        Assert.Equal(["US", "SE"], campaign.GetProperty("targetMarkets").EnumerateArray().Select(m => m.GetString()!).ToArray());
        Assert.Equal(["Buy 3 Shirts Get 1 Free", "10% Off Shoes"], Names(campaign.GetProperty("promotions")));
        Assert.Equal(1, campaign.GetProperty("promotionsWithheldCount").GetInt32());

        var (_, byId) = await site.CallAsync("campaign_detail", new { identifier = campaign.GetProperty("id").GetString() });
        Assert.Equal("Summer Sale", byId.GetProperty("campaign").GetProperty("name").GetString());

        // An unreadable campaign and a missing one give the same 404, so the two cannot be told
        // apart.
        foreach (var hidden in new[] { "Partner Preview", "No Such Campaign" })
        {
            var (_, body) = await site.CallAsync("campaign_detail", new { identifier = hidden });
            Assert.Equal(404, Code(body));
        }
    }

    [Fact]
    public async Task PromotionFilterMatchesTypeByDisplayOrSystemNameWithinMarketsAndCountsUnreadablePromotions()
    {
        var (_, byDisplayName) = await site.CallAsync("promotion_filter", new { contentType = "Buy Quantity Get Item Discount", validUntil = "2026-01-01" });
        // The lowercase system name must return the same promotions as the display name.
        var (_, bySystemName) = await site.CallAsync("promotion_filter", new { contentType = "buyquantitygetitemdiscount", validUntil = "2026-01-01" });
        Assert.Equal(["10% Off Shoes", "Clearance 5 Off"], Names(byDisplayName.GetProperty("promotions")));
        Assert.Equal(Names(byDisplayName.GetProperty("promotions")), Names(bySystemName.GetProperty("promotions")));
        Assert.Equal(1, byDisplayName.GetProperty("withheldCount").GetInt32());

        // The market, active-state and name filters combine to leave a single promotion.
        var (_, swedishActive) = await site.CallAsync("promotion_filter", new { markets = new[] { "SE" }, isActive = true, name = "Spend" });
        Assert.Equal(["Spend 1000 Get 15% Off"], Names(swedishActive.GetProperty("promotions")));
        // As with campaigns, a promotion ending on the validUntil date is still included.
        var (_, endingThatDay) = await site.CallAsync("promotion_filter", new { validUntil = "2025-08-31" });
        Assert.Contains("Buy 3 Shirts Get 1 Free", Names(endingThatDay.GetProperty("promotions")));
    }

    [Fact]
    public async Task PromotionDetailReadsScheduleCouponAndTypePropertiesWithUnderscorePaths()
    {
        var promotion = await PromotionAsync("Spend 1000 Get 15% Off", details: true);
        Assert.Equal("WINTER15", promotion.GetProperty("couponCode").GetString());
        Assert.Equal("PercentageDiscount", promotion.GetProperty("discountType").GetString());
        Assert.True(promotion.GetProperty("isScheduled").GetBoolean());
        Assert.True(promotion.GetProperty("hasRedemptionLimits").GetBoolean());
        // Nested type properties are exposed under underscore-joined paths, such as
        // Condition_Amount.
        Assert.Contains("Condition_Amount", Names(promotion.GetProperty("properties"), "path"));

        // An unreadable promotion, an unknown name and an id that matches nothing all give 404.
        foreach (var hidden in new[] { "VIP Preview 25% Off", "No Such Promotion", "99999" })
        {
            var (_, body) = await site.CallAsync("promotion_detail", new { identifier = hidden });
            Assert.Equal(404, Code(body));
        }
    }

    [Fact]
    public async Task PromotionsAreRankedByOrdersWithinTheCallersReach()
    {
        var (_, all) = await site.CallAsync("promotion_list_by_sales", new { });
        var counts = all.GetProperty("promotions").EnumerateArray().Select(p => p.GetProperty("orderPlaced").GetInt32()).ToArray();
        // The counts must already be in descending order.
        Assert.Equal(counts.OrderByDescending(c => c), counts);
        Assert.Equal("Buy 3 Shirts Get 1 Free", all.GetProperty("promotions")[0].GetProperty("promotionName").GetString());
        Assert.Equal(42, counts[0]);
        Assert.Equal(1, all.GetProperty("withheldCount").GetInt32());

        // Narrowed to the SE market, a promotion from outside it drops out of the ranking.
        var (_, swedish) = await site.CallAsync("promotion_list_by_sales", new { marketId = "se" });
        Assert.DoesNotContain("Clearance 5 Off", Names(swedish.GetProperty("promotions"), "promotionName"));
    }

    [Fact]
    public async Task PropertyListsFindTypesByFullShortOrDisplayName()
    {
        // Looked up by full type name, the list exposes nested properties by underscore path.
        var (_, properties) = await site.CallAsync("promotion_properties", new { promotionType = "EPiServer.Commerce.Marketing.Promotions.BuyQuantityGetFreeItems" });
        var paths = Names(properties.GetProperty("properties"), "propertyPath");
        Assert.Contains("Condition_RequiredQuantity", paths);
        Assert.Contains("FreeItem_Quantity", paths);

        var (_, validated) = await site.CallAsync("get_validator_properties", new { promotionType = "Buy Quantity Get Item Discount" });
        // Found by display name, the validator lists only the top-level properties it checks.
        Assert.Equal(["Condition", "Discount"], validated.GetProperty("properties").EnumerateArray().Select(p => p.GetString()!).ToArray());

        var (_, unknown) = await site.CallAsync("promotion_properties", new { promotionType = "NoSuchPromotion" });
        Assert.Equal(404, Code(unknown));
    }

    [Fact]
    public async Task CampaignCreateShowsAnIslandThenCreatesOnConfirm()
    {
        var name = Unique("Spring");
        var (_, island) = await site.CallAsync("campaign_create", new { name, validFrom = "2027-03-01", validUntil = "2027-04-30" });
        // Until the island's action names the confirm endpoint, nothing is created, as the 404
        // below shows.
        Assert.Equal("ConfirmCreateCampaign", island.GetProperty("configuration").GetProperty("islands")[0].GetProperty("actions")[0].GetProperty("endpoint").GetString());
        var (_, before) = await site.CallAsync("campaign_detail", new { identifier = name });
        Assert.Equal(404, Code(before));

        var id = await NewCampaignAsync(name);
        var (_, created) = await site.CallAsync("campaign_detail", new { identifier = name });
        Assert.Equal(id, created.GetProperty("campaign").GetProperty("id").GetString());
        // The end date comes back as midnight with no offset.
        Assert.Equal("2027-04-30T00:00:00", created.GetProperty("campaign").GetProperty("validUntil").GetString());

        // Reversed dates are refused with 400 at the confirm step.
        var (_, backwards) = await site.CallAsync("campaign_create", new { name, validFrom = "2027-05-01", validUntil = "2027-04-01" }, callback: "ConfirmCreateCampaign");
        Assert.Equal(400, Code(backwards));
    }

    [Fact]
    public async Task CampaignUpdateRenamesAndKeepsTheDescription()
    {
        var id = await NewCampaignAsync(Unique("Rename"));
        var renamed = Unique("Renamed");
        // Only the name is sent. The description set at creation must remain.
        var (_, updated) = await site.CallAsync("campaign_update", new { id, name = renamed });
        Assert.Equal(200, Code(updated));

        var (_, campaign) = await site.CallAsync("campaign_detail", new { identifier = renamed });
        Assert.Equal(id, campaign.GetProperty("campaign").GetProperty("id").GetString());
        Assert.Equal("Made by a test", campaign.GetProperty("campaign").GetProperty("description").GetString());
    }

    [Fact]
    public async Task PromotionCreateResolvesTheCampaignByNameOrIdAndTheTypeByAnyName()
    {
        var campaignName = Unique("Promo");
        var campaign = await NewCampaignAsync(campaignName);
        // Only the island is requested here, with the campaign given by name.
        var (_, island) = await site.CallAsync("promotion_create", new { name = "x", campaign = campaignName, promotionType = "BuyQuantityGetFreeItems" });
        Assert.Equal("ConfirmCreatePromotion", island.GetProperty("configuration").GetProperty("islands")[0].GetProperty("actions")[0].GetProperty("endpoint").GetString());

        // The first promotion names its campaign by name and its type by display name. The second
        // uses the campaign's id and the full type name.
        var byDisplayName = await NewPromotionAsync(campaignName, "Display", "Buy Quantity Get Free Items");
        var byFullName = await NewPromotionAsync(campaign, "Full", "EPiServer.Commerce.Marketing.Promotions.SpendAmountGetOrderDiscount");
        Assert.Equal("BuyQuantityGetFreeItems", (await PromotionAsync(byDisplayName)).GetProperty("systemTypeName").GetString());
        Assert.Equal(campaign, (await PromotionAsync(byFullName)).GetProperty("campaignId").GetString());

        var (_, unknownType) = await site.CallAsync("promotion_create", new { name = "x", campaign, promotionType = "NoSuchPromotion" }, callback: "ConfirmCreatePromotion");
        // An unknown type gives 500, while an unknown campaign gives 400.
        Assert.Equal(500, Code(unknownType));
        var (_, unknownCampaign) = await site.CallAsync("promotion_create", new { name = "x", campaign = "No Such Campaign", promotionType = "BuyQuantityGetFreeItems" }, callback: "ConfirmCreatePromotion");
        Assert.Equal(400, Code(unknownCampaign));
    }

    [Fact]
    public async Task PromotionCloneCopiesIntoTheSameOrAnotherCampaign()
    {
        var source = await NewCampaignAsync(Unique("Source"));
        var target = await NewCampaignAsync(Unique("Target"));
        var promotion = await NewPromotionAsync(source, "Original", "BuyQuantityGetItemDiscount");
        var (_, island) = await site.CallAsync("promotion_clone", new { promotionId = promotion, campaignId = target });
        Assert.Equal("ConfirmClonePromotion", island.GetProperty("configuration").GetProperty("islands")[0].GetProperty("actions")[0].GetProperty("endpoint").GetString());

        // Given a campaignId, the copy lands in the target campaign. Without one, it stays in the
        // source campaign.
        var copy = await ConfirmAsync("promotion_clone", "ConfirmClonePromotion", new { promotionId = promotion, campaignId = target });
        var sameCampaign = await ConfirmAsync("promotion_clone", "ConfirmClonePromotion", new { promotionId = promotion });
        Assert.NotEqual(promotion, copy);
        Assert.Equal(target, (await PromotionAsync(copy)).GetProperty("campaignId").GetString());
        Assert.Equal(source, (await PromotionAsync(sameCampaign)).GetProperty("campaignId").GetString());
        // The copy keeps the original's name while getting a new id.
        Assert.Equal("Original", (await PromotionAsync(copy)).GetProperty("name").GetString());
    }

    [Fact]
    public async Task PromotionUpdateChangesNameAndPriority()
    {
        var promotion = await NewPromotionAsync(await NewCampaignAsync(Unique("Update")), "Before", "BuyQuantityGetItemDiscount");
        // Name, priority and active state are changed in one call and then read back.
        var (_, updated) = await site.CallAsync("promotion_update", new { id = promotion, name = "After", priority = 7, isActive = true });
        Assert.Equal(200, Code(updated));

        var read = await PromotionAsync(promotion);
        Assert.Equal("After", read.GetProperty("name").GetString());
        Assert.Equal(7, read.GetProperty("priority").GetInt32());
        Assert.True(read.GetProperty("isActive").GetBoolean());
    }

    [Fact]
    public async Task DynamicUpdateTakesBackThePathsItShows()
    {
        var promotion = await NewPromotionAsync(await NewCampaignAsync(Unique("Dynamic")), "Nested", "BuyQuantityGetItemDiscount");
        // Without properties, the tool shows the promotion's current properties, each with the
        // path it accepts back.
        var (_, shown) = await site.CallAsync("promotion_dynamic_update", new { id = promotion });
        var condition = shown.GetProperty("promotion").GetProperty("properties").EnumerateArray().Single(p => p.GetProperty("name").GetString() == "Condition");
        var path = condition.GetProperty("nestedProperties").EnumerateArray().Single(p => p.GetProperty("name").GetString() == "RequiredQuantity").GetProperty("path").GetString()!;

        var (_, updated) = await site.CallAsync("promotion_dynamic_update", new { id = promotion, properties = new Dictionary<string, object> { [path] = 4 } }, callback: "ConfirmDynamicUpdate");
        Assert.Equal(200, Code(updated));
        (_, updated) = await site.CallAsync("promotion_dynamic_update", new { id = promotion, properties = new Dictionary<string, object> { ["Discount_Percentage"] = 12.5, ["Condition_Items"] = new[] { "5" } } });
        Assert.Equal(200, Code(updated));

        var (_, read) = await site.CallAsync("promotion_dynamic_update", new { id = promotion });
        var nested = read.GetProperty("promotion").GetProperty("properties").EnumerateArray()
            .SelectMany(p => p.TryGetProperty("nestedProperties", out var n) && n.ValueKind == JsonValueKind.Array ? n.EnumerateArray() : Enumerable.Empty<JsonElement>())
            .ToDictionary(p => p.GetProperty("path").GetString()!, p => p.GetProperty("currentValue").ToString());
        Assert.Equal("4", nested["Condition_RequiredQuantity"]);
        Assert.Equal("12.5", nested["Discount_Percentage"]);
        // The list property reads back as raw JSON, a one-element string array.
        Assert.Equal("[\"5\"]", nested["Condition_Items"]);

        var (_, badPath) = await site.CallAsync("promotion_dynamic_update", new { id = promotion, properties = new Dictionary<string, object> { ["Condition_Nothing"] = 1 } });
        // A path that matches no property is refused with 400.
        Assert.Equal(400, Code(badPath));
    }

    [Fact]
    public async Task MarketingToolsRefuseCallersWithoutTheMarketingRole()
    {
        var (status, _) = await site.CallAsync("campaign_filter", new { }, user: "cataloger");
        // The cataloger is refused with HTTP 403 by the guard. For visitor, the confirm step
        // itself reports 403 in the body.
        Assert.Equal(403, status);

        var (_, body) = await site.CallAsync("campaign_create", new { name = "x", validFrom = "2027-01-01", validUntil = "2027-02-01" }, user: "visitor", callback: "ConfirmCreateCampaign");
        Assert.Equal(403, Code(body));
    }
}
