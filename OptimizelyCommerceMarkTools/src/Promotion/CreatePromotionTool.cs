/*
 * Creates a promotion inside an existing campaign in two calls. ExecuteAsync checks permission and
 * returns a confirmation island with the name, description, type and campaign, so nothing is
 * created there. Its confirm action calls ConfirmCreatePromotion. That method checks permission
 * again and requires a campaign, a name and a type. It then resolves the campaign either as a
 * content reference or by name, and asks the promotion service to create the promotion. Success
 * yields a model with a markdown edit link in its message. Failures come back as objects with a
 * message, a status code and sometimes an Error text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model;
using Optimizely.Commerce.Mark.Core.Security;
using Optimizely.Opal.Tools;
using EPiServer.Commerce.Marketing;
using EPiServer.Core;

namespace Optimizely.Commerce.Mark.Tools.Promotion;

[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class CreatePromotionTool
{
    private const string ConfirmationTitle = "Confirm Promotion Creation";
    private const string SuccessMessage = "Promotion created successfully";
    private const string EditPromotionLinkText = "Click here to edit new promotion";

    private readonly IPromotionService _promotionService;
    private readonly CommerceToolGuard _guard;

    public CreatePromotionTool(IPromotionService promotionService, CommerceToolGuard guard)
    {
        _promotionService = promotionService;
        _guard = guard;
    }

    [OpalTool(Name = "promotion_create")]
    [Description("Creates a new commerce marketing promotion. Steps: " +
        "1. Provide the campaign (ID or name) where the promotion belongs (required). The campaign must exist. " +
        "2. Use the list-promotion-types tool to get available promotion types, then select one. " +
        "3. Provide the promotion name (required). " +
        "4. Optionally provide a description. " +
        "5. Confirm to create the promotion. " +
        "6. Returns StatusCode, Message, and EditLinkUrl to the newly created promotion. " +
        "7. If StatusCode is 200, display the EditLinkUrl as a clickable link.")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(CreatePromotionParameters parameters, OpalToolContext context)
    {
        // The refusal's Detail, StatusCode and Title map onto the reply's Message, StatusCode and
        // Error, and the call stops there.
        var (_, refusal) = await _guard.AuthorizeAsync<CreatePromotionTool>(context);
        if (refusal is not null)
            return CreateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);

        // No check or lookup happens yet. The campaign is resolved only after the user confirms.
        return CreateConfirmationIsland(parameters);
    }

    [OpalToolCallback]
    public async Task<object> ConfirmCreatePromotion(CreatePromotionCallbackRequest parameters, OpalCallbackContext context)
    {
        // The callback is its own entry point, so it repeats the permission check rather than
        // trusting the first call.
        var (_, refusal) = await _guard.AuthorizeAsync<CreatePromotionTool>(context);
        if (refusal is not null)
            return CreateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);

        try
        {
            var validationError = ValidateParameters(parameters);
            if (validationError != null)
                return validationError;

            // CreatePromotionAsync reports problems as models rather than null: an unknown
            // campaign gives a 400 model, and a failed creation gives a 500 model. These pass
            // through FormatSuccessMessage unchanged because their status is not 200.
            var result = await CreatePromotionAsync(parameters);
            if (result == null)
                return CreateErrorResponse("Failed to create promotion", 500);

            FormatSuccessMessage(result);
            return result;
        }
        catch (CommerceAccessDeniedException ex)
        {
            // Access denials become a 403 carrying the exception's message. Any other exception
            // falls to the 500 branch below.
            return CreateErrorResponse(ex.Message, 403, "Access denied");
        }
        catch (Exception ex)
        {
            return CreateErrorResponse($"Error creating promotion: {ex.Message}", 500, ex.ToString());
        }
    }

    /// <summary>
    /// The field names match the properties of CreatePromotionCallbackRequest, so the confirm
    /// action can return them. The hidden key field carries only the title, and a null description
    /// is shown as an empty string.
    /// </summary>
    private static IslandResponse CreateConfirmationIsland(CreatePromotionParameters parameters)
    {
        var response = new IslandResponse();
        response.Configuration.Islands = new List<Island>
        {
            new Island
            {
                Fields = new List<IslandField>
                {
                    new() { Name = "key", Label = "Title", Type = "string", Value = ConfirmationTitle, Hidden = true },
                    new() { Name = "name", Label = "Promotion Name", Type = "string", Value = parameters.Name },
                    new() { Name = "description", Label = "Description", Type = "string", Value = parameters.Description ?? "" },
                    new() { Name = "promotionType", Label = "Promotion Type", Type = "string", Value = parameters.PromotionType },
                    new() { Name = "campaign", Label = "Campaign", Type = "string", Value = parameters.Campaign }
                },
                Actions = new List<IslandAction>
                {
                    new()
                    {
                        // The endpoint is taken from nameof, so it always names this class's
                        // callback method.
                        Name = "confirm",
                        Label = "Confirm Create Promotion",
                        Operation = "create",
                        Endpoint = nameof(ConfirmCreatePromotion)
                    }
                }
            }
        };
        return response;
    }

    /// <summary>
    /// The order decides which message the user sees: campaign first, then name, then type. The
    /// type string is not checked against known types here, and the service receives it exactly as
    /// given.
    /// </summary>
    private static object? ValidateParameters(CreatePromotionCallbackRequest parameters)
    {
        if (string.IsNullOrEmpty(parameters.Campaign))
            return CreateErrorResponse("Campaign is required", 400);

        if (string.IsNullOrEmpty(parameters.Name))
            return CreateErrorResponse("Promotion name is required", 400);

        if (string.IsNullOrEmpty(parameters.PromotionType))
            return CreateErrorResponse("Promotion type is required", 400);

        return null;
    }

    private async Task<PromotionResponseModel?> CreatePromotionAsync(CreatePromotionCallbackRequest parameters)
    {
        // ValidateParameters has already ruled out null name and type, which is why the !
        // operators hold. A missing description becomes an empty string.
        var payload = new CreatePromotionModel
        {
            Name = parameters.Name!,
            Description = parameters.Description ?? "",
            PromotionType = parameters.PromotionType!
        };

        ContentReference campaignRef;
        // A campaign string that parses as a content reference is used directly, so '123' targets
        // content 123 without any lookup. 'Summer Sale' fails to parse and is searched by name
        // instead. A campaign whose name itself parses as a reference is therefore treated as an
        // ID.
        if (!ContentReference.TryParse(parameters.Campaign, out campaignRef))
        {
            var campaign = await _promotionService.GetCampaignAsync(parameters.Campaign!);
            // An unknown name ends the call with a 400 model instead of an exception.
            if (campaign == null)
                return new PromotionResponseModel { StatusCode = 400, Message = $"Campaign '{parameters.Campaign}' not found.", LinkUrl = "" };
            campaignRef = campaign.ContentLink;
        }

        // The promotion is created under the resolved campaign reference, whether it came from
        // parsing or from the name lookup.
        var response = await _promotionService.CreatePromotionAsync(campaignRef, payload);

        if (response == null)
            return new PromotionResponseModel { StatusCode = 500, Message = "Failed to create promotion.", LinkUrl = "" };

        // The edit link joins the site base URL, the Commerce marketing UI path and the new
        // promotion's formatted reference.
        var siteUrl = await _promotionService.GetSiteBaseUrlAsync();

        return new PromotionResponseModel
        {
            StatusCode = 200,
            Message = "Promotion created successfully.",
            LinkUrl = siteUrl + "/ui/Commerce/marketing#context=epi.cms.contentdata:///" + response.ToFormattedString()
        };
    }

    /// <summary>
    /// Models that are not 200, or that have no link, are left alone. Otherwise a blank line and a
    /// markdown edit link are appended to the message, and SuccessMessage is used only when Message
    /// is null.
    /// </summary>
    private static void FormatSuccessMessage(PromotionResponseModel model)
    {
        if (model.StatusCode == 200 && !string.IsNullOrEmpty(model.LinkUrl))
        {
            var baseMessage = model.Message ?? SuccessMessage;
            model.Message = $"{baseMessage}\n\n[{EditPromotionLinkText}]({model.LinkUrl})";
        }
    }

    /// <summary>
    /// Omits Error from the object when none is given, so such a reply has only Message and
    /// StatusCode.
    /// </summary>
    private static object CreateErrorResponse(string message, int statusCode, string? error = null)
    {
        if (error != null)
            return new { Message = message, StatusCode = statusCode, Error = error };

        return new { Message = message, StatusCode = statusCode };
    }
}

[Description("Parameters for creating a new marketing promotion.")]
internal class CreatePromotionParameters
{
    [Required]
    [Description("Required. The promotion name.")]
    public required string Name { get; set; }

    /// <summary>
    /// Accepts either an ID or a name. CreatePromotionAsync decides which by trying to parse the
    /// string as a content reference.
    /// </summary>
    [Required]
    [Description("Required. The campaign where the promotion will be created. Can be ID (e.g., '123') or name (e.g., 'Summer Sale').")]
    public required string Campaign { get; set; }

    [Description("Optional. The promotion description.")]
    public string? Description { get; set; }

    [Required]
    [Description("Required. The promotion type — accepts the display name from the Commerce UI (e.g., 'Buy Quantity Get Free Items'), the system name (e.g., 'BuyQuantityGetFreeItems'), or the full type name (e.g., 'EPiServer.Commerce.Marketing.Promotions.BuyQuantityGetFreeItems'). Use the promotion_types_list tool to see available types.")]
    public required string PromotionType { get; set; }
}

/// <summary>
/// Every property is nullable because the values return from the island. ValidateParameters
/// enforces the three required ones.
/// </summary>
[Description("Request model for confirming the promotion creation.")]
internal class CreatePromotionCallbackRequest
{
    [Description("The island title key (hidden field).")]
    public string? Key { get; set; }

    [Description("The promotion name.")]
    public string? Name { get; set; }

    [Description("The campaign ID or name.")]
    public string? Campaign { get; set; }

    [Description("The promotion description.")]
    public string? Description { get; set; }

    /// <summary>
    /// Holds whatever string the island showed, which is the user's PromotionType input and not
    /// necessarily a full type name.
    /// </summary>
    [Description("The full type name of the promotion.")]
    public string? PromotionType { get; set; }
}

/// <summary>
/// This model is used for success and also for the 400 and 500 cases that CreatePromotionAsync
/// builds itself. StatusCode must therefore be checked before LinkUrl is relied on.
/// </summary>
[Description("Response model for promotion creation/update operations.")]
internal class PromotionResponseModel
{
    [Description("The HTTP status code. 200 = success, 400 = bad request, 500 = server error.")]
    public int StatusCode { get; set; }

    [Description("A message describing the result of the operation.")]
    public string Message { get; set; } = string.Empty;

    [Description("URL to edit the promotion in the Commerce admin interface. Display as a clickable link.")]
    public string LinkUrl { get; set; } = string.Empty;
}
