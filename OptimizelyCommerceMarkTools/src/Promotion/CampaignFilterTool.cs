/*
 * Answers the campaign_filter tool. After the Marketing-scope guard passes, it loads the sales
 * campaigns directly under the campaign root and narrows them by the optional active flag, markets
 * and date bounds. It then hands the narrowed set to the access evaluator. Readable campaigns are
 * projected into anonymous objects that carry the user's rights, and unreadable matches only add
 * to a withheld count. ExecuteAsync turns this into a 200 response, a 404 problem when nothing
 * matched at all, or a 500 problem on any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using System.ComponentModel;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Http;
using EPiServer;
using EPiServer.Commerce.Marketing;
using EPiServer.Core;
using Optimizely.Opal.Tools;
using Optimizely.Commerce.Mark.Core.Model.Security;
using Optimizely.Commerce.Mark.Core.Security;
using Optimizely.Commerce.Mark.Tools.Catalog;

namespace Optimizely.Commerce.Mark.Tools.Promotion;

/// <summary>
/// Tool to filter and search campaign data from Commerce Connect using optional criteria.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class CampaignFilterTool
{
    private readonly CommerceToolGuard _guard;
    private readonly IContentLoader _contentLoader;
    /// <summary>
    /// Used twice: once to split the filtered set into readable items and a withheld count, and
    /// again for each returned campaign to get its rights.
    /// </summary>
    private readonly ICommerceContentAccessEvaluator _accessEvaluator;

    /// <summary>
    /// Constructor for CampaignFilterTool
    /// </summary>
    public CampaignFilterTool(
        CommerceToolGuard guard,
        IContentLoader contentLoader,
        ICommerceContentAccessEvaluator accessEvaluator)
    {
        _guard = guard;
        _contentLoader = contentLoader;
        _accessEvaluator = accessEvaluator;
    }

    /// <summary>
    /// Filters and searches campaign data from Commerce Connect using optional criteria.
    /// Supports filtering by active status and target markets.
    /// All filter parameters are optional and can be combined.
    /// </summary>
    /// <param name="parameters">Filter parameters including isActive and markets</param>
    /// <returns>List of campaigns with their details</returns>
    [OpalTool(Name = "campaign_filter")]
    [Description("Filters and searches campaign data in Commerce Connect using optional criteria. " +
                 "All filter parameters are optional and can be combined. " +
                 "Supports filtering by: active status, target markets, valid from date, and valid until date. " +
                 "Returns campaigns with their details including ID, name, description, dates, and market targeting. " +
                 "Campaigns the signed-in user cannot read are omitted from the list and counted in WithheldCount; " +
                 "each returned campaign carries an AccessRights object saying what the user may do with it.")]
    [OpalAuthorization]
    public async Task<object> ExecuteAsync(
        CampaignFilterParameters parameters,
        OpalToolContext context)
    {
        // Authorization runs before any content is loaded, and a non-null denial is returned as
        // the tool's result.
        var (_, denial) = await _guard.AuthorizeAsync<CampaignFilterTool>(context);
        if (denial is not null)
        {
            return denial;
        }

        try
        {
            var result = GetFilteredCampaigns(parameters);

            // Gives 404 only when nothing matched at all. If matches exist but all were withheld,
            // the answer is still 200 with an empty list, so the caller learns that something was
            // hidden.
            if (result.Items.Count == 0 && result.WithheldCount == 0)
            {
                return Results.Problem("No campaigns found matching the criteria", statusCode: StatusCodes.Status404NotFound);
            }

            // With 3 readable and 2 withheld matches, Message reads "Found 3 campaign(s). 2
            // further match(es) were withheld…", TotalCount is 3 and WithheldCount is 2.
            return new CampaignFilterResponse
            {
                StatusCode = StatusCodes.Status200OK,
                Message = result.WithheldCount > 0
                    ? $"Found {result.Items.Count} campaign(s). {result.WithheldCount} further match(es) " +
                      "were withheld because you do not have read access to them."
                    : $"Found {result.Items.Count} campaign(s).",
                Campaigns = result.Items.ToList(),
                TotalCount = result.Items.Count,
                WithheldCount = result.WithheldCount
            };
        }
        catch (Exception ex)
        {
            // Any failure, from loading, filtering or access evaluation, becomes a 500 problem
            // with the exception message as its detail.
            return Results.Problem(
                ex.Message,
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Filters and searches campaign data from Commerce Connect failed");
        }
    }

    private FilteredResult<object> GetFilteredCampaigns(CampaignFilterParameters parameters)
    {
        // Only direct children of type SalesCampaign are returned, so campaigns deeper in the tree
        // are not searched.
        var campaigns = _contentLoader.GetChildren<SalesCampaign>(GetCampaignFolderRoot());

        // Apply IsActive filter
        if (parameters.IsActive.HasValue)
        {
            // Each filter wraps the sequence lazily, and the filters that apply combine with AND.
            campaigns = campaigns.Where(c => c.IsActive == parameters.IsActive.Value);
        }

        // Apply Markets filter
        if (parameters.Markets != null && parameters.Markets.Count > 0)
        {
            // A campaign matches when any of its target markets equals any requested market,
            // ignoring case. For example, ["us"] matches a campaign that targets ["US", "SE"].
            // Campaigns with no market list never match.
            campaigns = campaigns.Where(c =>
                c.TargetMarkets != null &&
                c.TargetMarkets.Intersect(parameters.Markets, StringComparer.OrdinalIgnoreCase).Any());
        }

        // Apply date range filters
        if (DateTime.TryParse(parameters.ValidFrom, out var validFrom))
        {
            // Inclusive bound on the start date: with "2024-01-01", a campaign that starts at
            // midnight on that day is kept.
            campaigns = campaigns.Where(c => c.ValidFrom >= validFrom);
        }

        if (DateTime.TryParse(parameters.ValidUntil, out var validUntil))
        {
            // Inclusive bound on the end date. A date-only value parses to midnight and stands for
            // the whole day, so with "2024-12-31" a campaign ending at 18:00 that day is kept.
            campaigns = campaigns.Where(c => validUntil.TimeOfDay == TimeSpan.Zero ? c.ValidUntil < validUntil.AddDays(1) : c.ValidUntil <= validUntil);
        }

        // Access is decided over the whole filtered set.
        var accessible = _accessEvaluator.FilterReadable(campaigns);

        // Project to just the campaign information we need, and attach the user's rights.
        var data = accessible.Items.Select<SalesCampaign, object>(c => new
        {
            Name = c.Name,
            Id = c.ContentLink.ID,
            IsActive = c.IsActive,
            Code = c.Code,
            Created = c.Created,
            TargetMarkets = c.TargetMarkets,
            ValidFrom = c.ValidFrom,
            ValidUntil = c.ValidUntil,
            Description = c.Description,
            AccessRights = _accessEvaluator.GetRights(c)
        }).ToList();

        // The withheld count comes straight from the evaluator and does not identify any campaign.
        return new FilteredResult<object>(data, accessible.WithheldCount);
    }

    private static ContentReference GetCampaignFolderRoot()
    {
        return SalesCampaignFolder.CampaignRoot;
    }
}

/// <summary>
/// Response containing filtered campaign data.
/// </summary>
[Description("Response containing the campaigns that matched the filter, plus how many matches were withheld.")]
internal class CampaignFilterResponse
{
    [Description("The HTTP status code. 200 = success.")]
    public int StatusCode { get; set; }

    [Description("A message describing the result, including any withheld matches.")]
    public string Message { get; set; } = string.Empty;

    [Description("The matching campaigns the signed-in user has read access to. " +
                 "Each carries an AccessRights object saying what the user may do with it.")]
    public List<object> Campaigns { get; set; } = new();

    /// <summary>
    /// ExecuteAsync sets this to the length of Campaigns.
    /// </summary>
    [Description("How many campaigns are in the Campaigns list. Withheld matches are not counted here.")]
    public int TotalCount { get; set; }

    [Description("How many matching campaigns were withheld because the signed-in user does not have read " +
                 "access to them. Zero means nothing was hidden. The withheld campaigns are not identified.")]
    public int WithheldCount { get; set; }
}

/// <summary>
/// Parameters for filtering campaigns.
/// All filters are optional and can be combined.
/// </summary>
[Description("Optional filter parameters for searching campaigns. All filters are optional and can be combined.")]
internal class CampaignFilterParameters
{
    /// <summary>
    /// Optional filter for campaigns' active status.
    /// If true, only returns active campaigns. If false, only returns inactive campaigns.
    /// </summary>
    [Description("Optional. Filter by active status. True = active campaigns only, False = inactive only, null/omit = all campaigns.")]
    public bool? IsActive { get; set; }

    /// <summary>
    /// Optional list of market identifiers to filter campaigns by target markets.
    /// Campaigns that have at least one of these markets as a target will be returned.
    /// Use the 'get-markets' tool to retrieve available market IDs.
    /// </summary>
    [Description("Optional. List of market identifiers to filter campaigns by target markets. Use the get-markets tool to retrieve available market IDs.")]
    public List<string>? Markets { get; set; }

    /// <summary>
    /// Optional filter for campaigns that start on or after this date.
    /// Format: yyyy-MM-dd or ISO 8601 (e.g., "2024-01-01").
    /// </summary>
    [Description("Optional. Filter campaigns starting on or after this date. Format: yyyy-MM-dd or ISO 8601 (e.g., '2024-01-01').")]
    public string? ValidFrom { get; set; }

    /// <summary>
    /// Optional filter for campaigns that end on or before this date.
    /// Format: yyyy-MM-dd or ISO 8601 (e.g., "2024-12-31").
    /// </summary>
    [Description("Optional. Filter campaigns ending on or before this date. Format: yyyy-MM-dd or ISO 8601 (e.g., '2024-12-31').")]
    public string? ValidUntil { get; set; }
}
