/*
 * Answers the campaign_types_list tool. Once the Marketing-scope guard lets the caller through, it
 * asks the promotion service for the campaign types and copies each type's display name, short
 * name and full name into a DTO list. A null or empty result from the service becomes a 404
 * problem. Exceptions from the service are not caught here, so they propagate out of ExecuteAsync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using EPiServer.Commerce.Marketing;
using Microsoft.AspNetCore.Http;
using Optimizely.Opal.Tools;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model;

namespace Optimizely.Commerce.Mark.Tools.Promotion;

/// <summary>
/// The registry reads this attribute to declare the tool as gated by the Marketing scope.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class CampaignTypesTool
{
    private readonly IPromotionService _promotionService;
    private readonly CommerceToolGuard _guard;

    public CampaignTypesTool(IPromotionService promotionService, CommerceToolGuard guard)
    {
        _promotionService = promotionService;
        _guard = guard;
    }

    /// <summary>
    /// Lists all available campaign types in Commerce Connect.
    /// Each type shows its display name (matching the Commerce UI) and its system name.
    /// Both are accepted when creating campaigns.
    /// </summary>
    /// <param name="parameters">Parameters for listing campaign types</param>
    /// <returns>List of campaign types with display names and system names</returns>
    [OpalTool(Name = "campaign_types_list")]
    [Description("Lists all available campaign types in Commerce Connect. " +
                 "Each type shows its display name (matching the Commerce UI) and its system name. " +
                 "Both are accepted when creating campaigns.")]
    [OpalAuthorization]
    public async Task<object> ExecuteAsync(
        CampaignTypesParameters parameters,
        OpalToolContext context)
    {
        // The guard runs first. The parameters object has no members and is never read.
        var (_, denial) = await _guard.AuthorizeAsync<CampaignTypesTool>(context);
        if (denial is not null)
        {
            return denial;
        }

        var campaignTypes = await _promotionService.GetCampaignTypesAsync();

        // Null and empty are treated alike, and both give 404.
        if (campaignTypes is null || !campaignTypes.Any())
        {
            return Results.Problem("No campaign types found", statusCode: StatusCodes.Status404NotFound);
        }

        return new CampaignTypesResponse
        {
            StatusCode = StatusCodes.Status200OK,
            Message = "Campaign types retrieved successfully.",
            Types = campaignTypes.Select(ct => new CampaignTypeInfoDto
            {
                DisplayName = ct.DisplayName,
                Name = ct.Name,
                FullName = ct.FullName
            }).ToList()
        };
    }
}

/// <summary>
/// Parameters for listing campaign types.
/// </summary>
[Description("Parameters for listing campaign types. No parameters required.")]
internal class CampaignTypesParameters
{
}

/// <summary>
/// Response containing all available campaign types.
/// </summary>
[Description("Response containing all available campaign types in Commerce Connect.")]
internal class CampaignTypesResponse
{
    [Description("The HTTP status code. 200 = success, 404 = no types found.")]
    public int StatusCode { get; set; }

    [Description("A message describing the result of the operation.")]
    public string Message { get; set; } = string.Empty;

    [Description("The list of available campaign types.")]
    public List<CampaignTypeInfoDto> Types { get; set; } = new();
}

/// <summary>
/// Information about a campaign type including display name and type name identifiers.
/// </summary>
[Description("Information about a campaign type including its display name and type identifiers.")]
internal class CampaignTypeInfoDto
{
    [Description("The display name matching the Commerce UI. Use this or Name when creating a campaign.")]
    public string DisplayName { get; set; } = string.Empty;

    [Description("The system type name (CLR class name, e.g., 'SalesCampaign'). Also accepted when creating a campaign.")]
    public string Name { get; set; } = string.Empty;

    [Description("The full type name including namespace (e.g., 'EPiServer.Commerce.Marketing.SalesCampaign').")]
    public string FullName { get; set; } = string.Empty;
}
