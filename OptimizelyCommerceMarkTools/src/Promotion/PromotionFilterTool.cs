/*
 * Lists discount promotions for the marketing assistant, narrowed by optional name, active-status,
 * type, market and date criteria. ExecuteAsync runs the guard check first, then GetPromotions,
 * which calls GetAllPromotions. GetAllPromotions walks the sales campaigns under the campaign
 * root, filters them by market and dates, keeps only the readable ones and collects their direct
 * child promotions. GetPromotions then filters those promotions by status, name and type, drops
 * the unreadable ones and projects the rest into anonymous objects with per-item access rights.
 * The withheld count flows back into the response so the user learns how many matches were hidden.
 */
using System.ComponentModel;
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Commerce.Marketing;
using EPiServer.Core;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model.Security;
using Optimizely.Commerce.Mark.Core.Security;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Promotion;

/// <summary>
/// Tool for filtering promotions in Commerce Connect.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class PromotionFilterTool(
    CommerceToolGuard guard,
    IContentLoader contentLoader,
    ICommerceContentAccessEvaluator accessEvaluator,
    IPromotionService promotionService)
{
    /// <summary>
    /// Filters promotions from Commerce Connect.
    /// </summary>
    [OpalTool(Name = "promotion_filter")]
    [Description("Filters and searches promotion data in Commerce Connect using optional criteria. All filter parameters are optional and can be combined. Supports filtering by: name (contains search), active status, content type, target markets, valid from date, and valid until date. Returns a list of promotions with their details including ID, name, type, and dates. Promotions the signed-in user cannot read are omitted from the list and counted in WithheldCount; each returned promotion carries an AccessRights object saying what the user may do with it.")]
    [OpalAuthorization("OptiID", "default")]
    public async Task<object> ExecuteAsync(PromotionFilterParameters parameters, OpalToolContext context)
    {
        // The guard runs before any content is loaded, and a refusal is returned unchanged.
        if ((await guard.AuthorizeAsync<PromotionFilterTool>(context)).Refusal is { } refusal)
        {
            return refusal;
        }

        // All loading and filtering happen inside GetPromotions, so any failure while reading
        // content lands in the catch below as a 500.
        try
        {
            var result = GetPromotions(parameters);

            // A 404 is returned only when nothing matched at all. If every match was withheld (for
            // example 0 items and 3 withheld), the result is a 200 with an empty list and the
            // message "Found 0 promotion(s). 3 further match(es) were withheld…".
            if (result.Items.Count == 0 && result.WithheldCount == 0)
            {
                return Results.Problem(
                    "No promotions found matching the criteria",
                    statusCode: 404);
            }

            // TotalCount mirrors Items.Count, so withheld promotions are reported only through
            // WithheldCount.
            return new PromotionFilterResponse
            {
                StatusCode = 200,
                Message = result.WithheldCount > 0
                    ? $"Found {result.Items.Count} promotion(s). {result.WithheldCount} further match(es) were " +
                      "withheld because you do not have read access to them."
                    : $"Found {result.Items.Count} promotion(s).",
                Promotions = result.Items.ToList(),
                TotalCount = result.Items.Count,
                WithheldCount = result.WithheldCount
            };
        }
        catch (Exception ex)
        {
            // The exception message is passed into the problem details as the detail text.
            return Results.Problem(
                ex.Message,
                statusCode: 500,
                title: "Filters and searches promotion data from Commerce Connect failed");
        }
    }

    /// <summary>
    /// Get promotions based on the provided filter parameters.
    /// </summary>
    private FilteredResult<object> GetPromotions(PromotionFilterParameters parameters)
    {
        // Get all promotions first
        var promotions = GetAllPromotions(parameters);

        // Apply filters
        if (parameters.IsActive.HasValue)
        {
            // The filters are chained lazily onto the list from GetAllPromotions and run only when
            // FilterReadable or the final ToList enumerates them.
            promotions = promotions.Where(p => p.IsActive == parameters.IsActive.Value);
        }

        if (!string.IsNullOrEmpty(parameters.Name))
        {
            // string.Contains(string) compares ordinally, so the match is case-sensitive: "Summer"
            // matches "Summer Sale" but not "summer sale".
            promotions = promotions.Where(p => p.Name.Contains(parameters.Name));
        }

        if (!string.IsNullOrEmpty(parameters.ContentType))
        {
            // Accepts either the display name (e.g. "Buy Quantity Get Free Items") shown in the commerce UI or
            // the system name (e.g. "BuyQuantityGetFreeItems").
            promotions = promotions.Where(p =>
            {
                // The runtime type of the loaded promotion is used, so the comparison sees the
                // concrete promotion class and not PromotionData.
                Type clrType = p.GetType();
                // The first check compares the CLR short name and the second compares the display
                // name, both ignoring case. The display name is resolved again for every promotion
                // tested.
                return string.Equals(clrType.Name, parameters.ContentType, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(promotionService.ResolveDisplayName(clrType), parameters.ContentType, StringComparison.OrdinalIgnoreCase);
            });
        }

        // Keep only the promotions the user can read; the rest are counted as withheld.
        FilteredResult<PromotionData> readable = accessEvaluator.FilterReadable(promotions);

        // The ToList at the end forces every deferred filter to run here, still inside the
        // caller's try block. WithheldCount comes only from promotions of campaigns that were
        // readable, because promotions of unreadable campaigns were never fetched.
        return new FilteredResult<object>(
            readable.Items
                .Select(p => (object)new
                {
                    // ContentLink carries only the numeric ID, and the type is given both as its
                    // display name and as its CLR name.
                    p.Name,
                    ContentType = promotionService.ResolveDisplayName(p.GetType()),
                    SystemTypeName = p.GetType().Name,
                    ContentLink = p.ContentLink.ID,
                    p.Created,
                    Language = p.LanguageBranch(),
                    p.Description,
                    p.DiscountType,
                    PromotionGuid = p.ContentGuid,
                    AccessRights = accessEvaluator.GetRights(p)
                })
                .ToList(),
            readable.WithheldCount);
    }

    /// <summary>
    /// Get all promotions from ContentLoader.
    /// </summary>
    private IEnumerable<PromotionData> GetAllPromotions(PromotionFilterParameters parameters)
    {
        // Get all sales campaigns first
        IEnumerable<SalesCampaign> campaigns = contentLoader.GetChildren<SalesCampaign>(GetCampaignFolderRoot());

        // Apply campaign-level filters
        if (parameters.Markets != null && parameters.Markets.Count > 0)
        {
            // The market filter works at campaign level, with an intersection that ignores case.
            // When markets are requested, campaigns whose TargetMarkets is null are excluded, and
            // every promotion of a matching campaign is kept.
            campaigns = campaigns.Where(c =>
                c.TargetMarkets != null && c.TargetMarkets.Intersect(parameters.Markets, StringComparer.OrdinalIgnoreCase).Any());
        }

        // A null or unparsable ValidFrom makes TryParse return false, so the date filter is
        // skipped silently instead of failing. Parsing uses the current culture.
        if (DateTime.TryParse(parameters.ValidFrom, out DateTime validFrom))
        {
            campaigns = campaigns.Where(c => c.ValidFrom >= validFrom);
        }

        if (DateTime.TryParse(parameters.ValidUntil, out DateTime validUntil))
        {
            // A date-only value parses to midnight at the start of that day and stands for the
            // whole day. With ValidUntil "2024-12-31", a campaign ending at 2024-12-31 15:00 is
            // kept.
            campaigns = campaigns.Where(c => validUntil.TimeOfDay == TimeSpan.Zero ? c.ValidUntil < validUntil.AddDays(1) : c.ValidUntil <= validUntil);
        }

        // Apply the access-rights read check before fetching child promotions: promotions of campaigns the
        // user cannot read are never fetched.
        FilteredResult<SalesCampaign> readableCampaigns = accessEvaluator.FilterReadable(campaigns);

        // GetChildren reads one level only, so only promotions placed directly under a campaign
        // are collected.
        var allPromotions = new List<PromotionData>();

        foreach (var campaign in readableCampaigns.Items)
        {
            // Each readable campaign costs one child-content load.
            allPromotions.AddRange(contentLoader.GetChildren<PromotionData>(campaign.ContentLink));
        }

        return allPromotions;
    }

    /// <summary>
    /// Get the campaign folder root reference.
    /// </summary>
    private static ContentReference GetCampaignFolderRoot()
    {
        // Sales campaigns are stored in the "Sales Campaigns" folder
        // This is the standard location in Commerce
        return SalesCampaignFolder.CampaignRoot;
    }
}

/// <summary>
/// Response model for the promotion filter tool.
/// </summary>
[Description("Response containing the promotions that matched the filter, plus how many matches were withheld.")]
internal class PromotionFilterResponse
{
    [Description("The HTTP status code. 200 = success.")]
    public int StatusCode { get; set; }

    [Description("A message describing the result, including any withheld matches.")]
    public string Message { get; set; } = string.Empty;

    [Description("The matching promotions the signed-in user has read access to. Each carries an AccessRights object saying what the user may do with it.")]
    public List<object> Promotions { get; set; } = [];

    /// <summary>
    /// Always equal to the number of entries in Promotions.
    /// </summary>
    [Description("How many promotions are in the Promotions list. Withheld matches are not counted here.")]
    public int TotalCount { get; set; }

    /// <summary>
    /// Counts only promotions dropped by the promotion-level read check.
    /// </summary>
    [Description("How many matching promotions were withheld because the signed-in user does not have read access to them. Zero means nothing was hidden. The withheld promotions are not identified.")]
    public int WithheldCount { get; set; }
}

/// <summary>
/// Parameters for filtering promotions.
/// </summary>
[Description("Optional filter parameters for searching promotions. All filters are optional and can be combined.")]
internal class PromotionFilterParameters
{
    /// <summary>
    /// Matched with the case-sensitive string.Contains, and an empty string disables the filter.
    /// </summary>
    [Description("Optional. Filter by promotion name using contains search. Example: 'Summer' matches 'Summer Sale', 'Best Summer Deals', etc.")]
    public string? Name { get; set; }

    [Description("Optional. Filter by active status. True = active promotions only, False = inactive only, null/omit = all promotions.")]
    public bool? IsActive { get; set; }

    [Description("Optional. Filter by content type. Accepts the display name from the Commerce UI (e.g., 'Buy Quantity Get Free Items') or the system name (e.g., 'BuyQuantityGetFreeItems'). Case-insensitive.")]
    public string? ContentType { get; set; }

    /// <summary>
    /// Compared against each campaign's TargetMarkets, ignoring case. A null or empty list disables
    /// the filter.
    /// </summary>
    [Description("Optional. List of market identifiers to filter promotions by target markets. Use the get-markets tool to retrieve available market IDs.")]
    public List<string>? Markets { get; set; }

    /// <summary>
    /// Parsed with DateTime.TryParse, and a value that cannot be parsed is ignored without error.
    /// </summary>
    [Description("Optional. Filter promotions starting on or after this date. Format: yyyy-MM-dd or ISO 8601 (e.g., '2024-01-01').")]
    public string? ValidFrom { get; set; }

    [Description("Optional. Filter promotions ending on or before this date. Format: yyyy-MM-dd or ISO 8601 (e.g., '2024-12-31').")]
    public string? ValidUntil { get; set; }
}
