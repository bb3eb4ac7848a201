/*
 * Looks up one sales campaign for an Opal tool call and returns it with the signed-in user's
 * rights attached. The identifier is first parsed as a content reference and read from the content
 * repository; if that yields nothing, the promotion service is asked to find it by name. A
 * campaign the user cannot read is handled exactly like a missing one. The campaign is then mapped
 * into CampaignDetailInfo with an edit link. When extra details are requested, its child
 * promotions are narrowed to the readable ones and the hidden count is reported. Failures come
 * back as anonymous objects holding a message and a status code.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Net;
using EPiServer;
using EPiServer.Commerce.Marketing;
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Web.Routing;
using Mediachase.Commerce.Markets;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model.Security;
using Optimizely.Commerce.Mark.Core.Security;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Promotion;

/// <summary>
/// The permission attribute tags the tool with the Marketing scope. The constructor parameters are
/// captured into the readonly fields below, and ExecuteAsync passes its own type to the guard.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class GetCampaignTool(IPromotionService promotionService, CommerceToolGuard guard, IContentRepository contentRepository, ICommerceContentAccessEvaluator accessEvaluator)
{
    private readonly IPromotionService _promotionService = promotionService;
    private readonly CommerceToolGuard _guard = guard;
    private readonly IContentRepository _contentRepository = contentRepository;
    private readonly ICommerceContentAccessEvaluator _accessEvaluator = accessEvaluator;

    /// <summary>
    /// The steps run in a fixed order: authorization, input check, lookup, read-access check, then
    /// mapping. An exception thrown after authorization becomes a 500 response.
    /// </summary>
    [OpalTool(Name = "campaign_detail")]
    [Description("Retrieves detailed information about a commerce marketing campaign by name or ID. " +
        "The identifier can be either the campaign name (case-insensitive search) or the campaign ID (ContentReference format like '123' or '123_456'). " +
        "Returns campaign details including: ID, name, description, dates, active status, target markets, revenue goal, and visitor groups. " +
        "Set includeAdditionalDetails to true to also retrieve: ContentGuid, Created, Changed, CreatedBy, ChangedBy, and a list of promotions within the campaign. " +
        "The response carries an AccessRights object saying what the signed-in user may do with the campaign - check it before offering an edit or delete. " +
        "Promotions the user cannot read are omitted from the list and counted in PromotionsWithheldCount.")]
    [OpalAuthorization("OptiID")]
    public async Task<object> ExecuteAsync(GetCampaignParameters parameters, OpalToolContext context)
    {
        var authResult = await _guard.AuthorizeAsync<GetCampaignTool>(context);
        // A refusal ends the call before any lookup, and the refusal's title goes out in the Error
        // field.
        if (authResult.Refusal is { } refusal)
        {
            return CreateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);
        }

        try
        {
            // Empty or whitespace-only input is answered with 400 before anything is looked up, so
            // neither the repository nor the name search ever sees it.
            if (string.IsNullOrWhiteSpace(parameters.Identifier))
            {
                return CreateErrorResponse("Campaign name or ID is required", (int)HttpStatusCode.BadRequest);
            }

            // Try to parse as ContentReference first (handles both "123" and "123_456" formats)
            SalesCampaign campaign = null;
            // An identifier made only of digits parses as a reference, so a campaign named '2024'
            // is first tried as ID 2024. Because of the ??= below, the name search runs only when
            // this read leaves campaign null.
            if (ContentReference.TryParse(parameters.Identifier, out var campaignRef))
            {
                // Any exception from the repository read is swallowed and leaves campaign null, so
                // the name search below still gets its turn.
                try
                {
                    campaign = _contentRepository.Get<SalesCampaign>(campaignRef);
                }
                catch
                {
                    campaign = null;
                }
            }

            // If not found by reference, search by name
            campaign ??= await _promotionService.GetCampaignAsync(parameters.Identifier);

            // Clearing an unreadable campaign sends it into the same 404 as a missing one, with
            // one message for both. The caller therefore cannot tell whether the campaign exists.
            if (campaign is not null && !_accessEvaluator.HasAccess(campaign, AccessLevel.Read))
            {
                campaign = null;
            }

            if (campaign is null)
            {
                return CreateErrorResponse($"Campaign not available with identifier: {parameters.Identifier}. It does not exist, or you do not have access to it.", (int)HttpStatusCode.NotFound);
            }

            // Get the base URL for the edit link
            var baseUrl = await _promotionService.GetSiteBaseUrlAsync();

            // The site base URL, fetched only once a readable campaign is in hand, is used solely
            // to build the edit link.
            var campaignInfo = BuildCampaignInfo(campaign, parameters.IncludeAdditionalDetails, baseUrl);

            // Only the success path returns this typed response; every error path returns an
            // anonymous object without a Campaign field.
            return new GetCampaignResponse
            {
                StatusCode = (int)HttpStatusCode.OK,
                Message = "Campaign retrieved successfully.",
                Campaign = campaignInfo,
            };
        }
        catch (Exception ex)
        {
            // ex.ToString() puts the exception type, message and stack trace into the Error field,
            // next to the short message.
            return CreateErrorResponse($"Error retrieving campaign: {ex.Message}", (int)HttpStatusCode.InternalServerError, ex.ToString());
        }
    }

    private CampaignDetailInfo BuildCampaignInfo(SalesCampaign campaign, bool includeAdditionalDetails, string baseUrl)
    {
        var campaignInfo = new CampaignDetailInfo
        {
            Id = campaign.ContentLink.ToFormattedString(),
            Name = campaign.Name,
            Description = campaign.Description?.ToString() ?? "",
            ValidFrom = campaign.ValidFrom,
            ValidUntil = campaign.ValidUntil,
            IsActive = campaign.IsActive,
            TargetMarkets = campaign.TargetMarkets?.ToList() ?? [],
            RevenueGoal = campaign.RevenueGoal,
            VisitorGroups = campaign.VisitorGroups?.Select(g => g.ToString()).ToList() ?? [],
            EditLinkUrl = $"{baseUrl}/ui/Commerce/marketing#context=epi.cms.contentdata:///{campaign.ContentLink.ToFormattedString()}",
            AccessRights = _accessEvaluator.GetRights(campaign),
        };

        // Audit fields and promotions are filled only on request. Otherwise they stay null and
        // PromotionsWithheldCount stays zero.
        if (includeAdditionalDetails)
        {
            campaignInfo.ContentGuid = campaign.ContentGuid;
            campaignInfo.Created = campaign.Created;
            campaignInfo.Changed = campaign.Changed;
            campaignInfo.CreatedBy = campaign.CreatedBy;
            campaignInfo.ChangedBy = campaign.ChangedBy;

            // Get promotions in this campaign
            var promotions = _accessEvaluator.FilterReadable(_contentRepository.GetChildren<PromotionData>(campaign.ContentLink));
            // Each promotion gets its own rights check. Its type appears twice: as the display
            // name resolved by the promotion service and as the CLR class name.
            campaignInfo.Promotions = promotions.Items.Select(p => new CampaignPromotionInfo
            {
                Id = p.ContentLink.ToFormattedString(),
                Name = p.Name,
                IsActive = p.IsActive,
                PromotionType = _promotionService.ResolveDisplayName(p.GetType()),
                SystemTypeName = p.GetType().Name,
                AccessRights = _accessEvaluator.GetRights(p),
            }).ToList();
            campaignInfo.PromotionsWithheldCount = promotions.WithheldCount;
        }
        return campaignInfo;
    }

    /// <summary>
    /// Error is added only when a value is given. A refusal without a title, and the plain 400 and
    /// 404 answers, therefore omit that field entirely.
    /// </summary>
    private static object CreateErrorResponse(string message, int statusCode, string? error = null)
    {
        return error is not null
            ? new { Message = message, StatusCode = statusCode, Error = error }
            : new { Message = message, StatusCode = statusCode };
    }
}

/// <summary>
/// ExecuteAsync checks Identifier itself and answers a blank value with 400.
/// </summary>
[Description("Parameters for retrieving detailed information about a specific campaign.")]
internal class GetCampaignParameters
{
    [Required]
    [Description("Required. The campaign name or ID (ContentReference format). Examples: 'Summer Sale' (name) or '123' or '123_456' (ID).")]
    public required string Identifier { get; set; }

    [Description("Optional. Set to true to include additional audit details and list of promotions. Default is false.")]
    public bool IncludeAdditionalDetails { get; set; }
}

/// <summary>
/// ExecuteAsync builds this type only on success, and Campaign is always set when it does.
/// </summary>
[Description("Response containing the result of the campaign retrieval operation.")]
internal class GetCampaignResponse
{
    [Description("The HTTP status code. 200 = success, 400 = bad request, 404 = not found, 500 = server error.")]
    public int StatusCode { get; set; }

    [Description("A message describing the result of the operation.")]
    public string Message { get; set; } = string.Empty;

    [Description("The detailed campaign information. Null if the campaign was not found.")]
    public CampaignDetailInfo? Campaign { get; set; }
}

/// <summary>
/// Id is the formatted content reference, so sending it back as Identifier takes the reference path
/// rather than the name search.
/// </summary>
[Description("Comprehensive information about a campaign including configuration and metadata.")]
internal class CampaignDetailInfo
{
    [Description("The campaign ID in ContentReference format.")]
    public string Id { get; set; } = string.Empty;

    [Description("The campaign display name.")]
    public string Name { get; set; } = string.Empty;

    [Description("The campaign description text.")]
    public string Description { get; set; } = string.Empty;

    [Description("The date/time when the campaign becomes active.")]
    public DateTime? ValidFrom { get; set; }

    [Description("The date/time when the campaign expires.")]
    public DateTime? ValidUntil { get; set; }

    [Description("Whether the campaign is currently active.")]
    public bool IsActive { get; set; }

    [Description("The list of target market identifiers for this campaign.")]
    public List<string> TargetMarkets { get; set; } = [];

    [Description("The revenue goal for this campaign.")]
    public decimal RevenueGoal { get; set; }

    [Description("The list of visitor group identifiers for targeting.")]
    public List<string> VisitorGroups { get; set; } = [];

    [Description("URL to edit this campaign in the Commerce admin interface. Display as a clickable link.")]
    public string EditLinkUrl { get; set; } = string.Empty;

    [Description("The unique content GUID. Only included when IncludeAdditionalDetails is true.")]
    public Guid? ContentGuid { get; set; }

    [Description("When the campaign was created. Only included when IncludeAdditionalDetails is true.")]
    public DateTime? Created { get; set; }

    [Description("When the campaign was last modified. Only included when IncludeAdditionalDetails is true.")]
    public DateTime? Changed { get; set; }

    [Description("Username who created the campaign. Only included when IncludeAdditionalDetails is true.")]
    public string? CreatedBy { get; set; }

    [Description("Username who last modified the campaign. Only included when IncludeAdditionalDetails is true.")]
    public string? ChangedBy { get; set; }

    [Description("List of promotions in this campaign. Only included when IncludeAdditionalDetails is true.")]
    public List<CampaignPromotionInfo>? Promotions { get; set; }

    [Description("How many promotions in this campaign were withheld because the signed-in user does not have read access to them. Zero means nothing was hidden. Only meaningful when IncludeAdditionalDetails is true.")]
    public int PromotionsWithheldCount { get; set; }

    [Description("What the signed-in user may do with this campaign (view/create/edit/delete/publish). Changing a campaign requires BOTH edit and publish, because every campaign save publishes. Check this before offering an edit.")]
    public CommerceAccessRights AccessRights { get; set; }
}

/// <summary>
/// Holds one entry for each readable direct child promotion of the campaign, filled only when
/// additional details are requested.
/// </summary>
[Description("Basic information about a promotion within a campaign.")]
internal class CampaignPromotionInfo
{
    [Description("The promotion ID in ContentReference format.")]
    public string Id { get; set; } = string.Empty;

    [Description("The promotion display name.")]
    public string Name { get; set; } = string.Empty;

    [Description("Whether the promotion is currently active.")]
    public bool IsActive { get; set; }

    [Description("The promotion type display name matching the Commerce UI (e.g., 'Buy Quantity Get Free Items').")]
    public string PromotionType { get; set; } = string.Empty;

    [Description("The system type name (CLR class name, e.g., 'BuyQuantityGetFreeItems').")]
    public string SystemTypeName { get; set; } = string.Empty;

    [Description("What the signed-in user may do with this promotion (view/create/edit/delete/publish). Changing a promotion requires BOTH edit and publish, because every promotion save publishes.")]
    public CommerceAccessRights AccessRights { get; set; }
}
