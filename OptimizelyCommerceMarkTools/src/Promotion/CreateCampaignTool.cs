/*
 * Creates a sales campaign in two calls. ExecuteAsync only checks permission and returns a
 * confirmation island that echoes the proposed values, so nothing is created there. The island's
 * confirm action targets ConfirmCreateCampaign. That method checks permission again, validates the
 * submitted strings, creates the campaign under the campaign root through the promotion service,
 * and returns a model whose message carries a markdown edit link. Failures are returned as objects
 * holding a message, a status code and an optional Error text, not thrown. Between the two calls
 * the tool keeps no state besides its injected service and guard.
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
internal class CreateCampaignTool
{
    private const string ConfirmationTitle = "Confirm Campaign Creation";
    private const string SuccessMessage = "Campaign created successfully";
    private const string EditCampaignLinkText = "Click here to edit new campaign";

    private readonly IPromotionService _promotionService;
    private readonly CommerceToolGuard _guard;

    public CreateCampaignTool(IPromotionService promotionService, CommerceToolGuard guard)
    {
        _promotionService = promotionService;
        _guard = guard;
    }

    [OpalTool(Name = "campaign_create")]
    [Description("Creates a new commerce marketing campaign. Steps: " +
        "1. Provide the campaign name (required). " +
        "2. Provide the campaign description (optional). " +
        "3. Provide the start date (ValidFrom) in a valid date format (required). " +
        "4. Provide the end date (ValidUntil) in a valid date format (required). " +
        "5. Confirm to create the campaign. " +
        "6. Returns StatusCode, Message, and EditLinkUrl to the newly created campaign. " +
        "7. If StatusCode is 200, display the EditLinkUrl as a clickable link.")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(CreateCampaignParameters parameters, OpalToolContext context)
    {
        // The first element of the guard's result is discarded because only the refusal matters
        // here. A refusal's Detail, StatusCode and Title become the reply's Message, StatusCode
        // and Error, and nothing else runs.
        var (_, refusal) = await _guard.AuthorizeAsync<CreateCampaignTool>(context);
        if (refusal is not null)
            return CreateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);

        // The parameters are only shown here, not checked. All validation waits for the callback,
        // which receives the island's field values rather than these parameters.
        return CreateConfirmationIsland(parameters);
    }

    [OpalToolCallback]
    public async Task<object> ConfirmCreateCampaign(CreateCampaignCallbackRequest parameters, OpalCallbackContext context)
    {
        // The callback is a separate entry point, so it repeats the permission check instead of
        // relying on the one made in ExecuteAsync.
        var (_, refusal) = await _guard.AuthorizeAsync<CreateCampaignTool>(context);
        if (refusal is not null)
            return CreateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);

        try
        {
            // A non-null result is already a complete 400 reply, so it is returned as is.
            var validationError = ValidateParameters(parameters);
            if (validationError != null)
                return validationError;

            var result = await CreateCampaignAsync(parameters);
            if (result == null)
                return CreateErrorResponse("Failed to create campaign", 500);

            // Edits the result in place, so the returned object carries the markdown link in its
            // Message.
            FormatSuccessMessage(result);
            return result;
        }
        catch (CommerceAccessDeniedException ex)
        {
            return CreateErrorResponse(ex.Message, 403, "Access denied");
        }
        catch (Exception ex)
        {
            return CreateErrorResponse($"Error creating campaign: {ex.Message}", 500, ex.ToString());
        }
    }

    /// <summary>
    /// Builds one island with five fields whose names match the properties of
    /// CreateCampaignCallbackRequest, so the confirm action can send them back. The hidden key
    /// field carries the confirmation title, and a null description is shown as an empty string.
    /// </summary>
    private static IslandResponse CreateConfirmationIsland(CreateCampaignParameters parameters)
    {
        var response = new IslandResponse();
        response.Configuration.Islands = new List<Island>
        {
            new Island
            {
                Fields = new List<IslandField>
                {
                    new() { Name = "key", Label = "Title", Type = "string", Value = ConfirmationTitle, Hidden = true },
                    new() { Name = "name", Label = "Campaign Name", Type = "string", Value = parameters.Name },
                    new() { Name = "description", Label = "Description", Type = "string", Value = parameters.Description ?? "" },
                    new() { Name = "validFrom", Label = "Start Date", Type = "string", Value = parameters.ValidFrom },
                    new() { Name = "validUntil", Label = "End Date", Type = "string", Value = parameters.ValidUntil }
                },
                Actions = new List<IslandAction>
                {
                    new()
                    {
                        // Endpoint gets the callback method's name through nameof, so renaming
                        // ConfirmCreateCampaign keeps this value in step.
                        Name = "confirm",
                        Label = "Confirm Create Campaign",
                        Operation = "create",
                        Endpoint = nameof(ConfirmCreateCampaign)
                    }
                }
            }
        };
        return response;
    }

    /// <summary>
    /// Checks run in order and the first failure becomes the reply. A missing name is therefore
    /// reported even when both dates are also bad. Dates go through DateTime.TryParse, which uses
    /// the current culture's rules.
    /// </summary>
    private static object? ValidateParameters(CreateCampaignCallbackRequest parameters)
    {
        if (string.IsNullOrEmpty(parameters.Name))
            return CreateErrorResponse("Campaign name is required", 400);

        if (string.IsNullOrEmpty(parameters.ValidFrom) || !DateTime.TryParse(parameters.ValidFrom, out var validFrom))
            return CreateErrorResponse("Valid start date (ValidFrom) is required", 400);

        if (string.IsNullOrEmpty(parameters.ValidUntil) || !DateTime.TryParse(parameters.ValidUntil, out var validUntil))
            return CreateErrorResponse("Valid end date (ValidUntil) is required", 400);

        // Equal values fail too. A start and an end at the same day and time give validUntil <=
        // validFrom, which returns a 400.
        if (validUntil <= validFrom)
            return CreateErrorResponse("End date must be after start date", 400);

        return null;
    }

    /// <summary>
    /// Relies on ValidateParameters having passed, because the same strings are parsed again with
    /// DateTime.Parse. Without that check, a bad date would throw here and end as a 500 from the
    /// callback's catch.
    /// </summary>
    private async Task<CampaignResponseModel?> CreateCampaignAsync(CreateCampaignCallbackRequest parameters)
    {
        var validFrom = DateTime.Parse(parameters.ValidFrom!);
        var validUntil = DateTime.Parse(parameters.ValidUntil!);

        var payload = new CreateCampaignModel
        {
            Name = parameters.Name!,
            Description = parameters.Description ?? "",
            ValidFrom = validFrom,
            ValidUntil = validUntil
        };

        // New campaigns always go under SalesCampaignFolder.CampaignRoot, and the request has no
        // way to choose another folder.
        var response = await _promotionService.CreateCampaignAsync(SalesCampaignFolder.CampaignRoot, payload);

        // A null reference from the service becomes null here, and the callback turns that into a
        // 500.
        if (response == null)
            return null;

        // The edit link joins three parts: the site base URL, the Commerce marketing UI path, and
        // the new reference's formatted string.
        var siteUrl = await _promotionService.GetSiteBaseUrlAsync();

        return new CampaignResponseModel
        {
            StatusCode = 200,
            Message = "Campaign created successfully.",
            LinkUrl = siteUrl + "/ui/Commerce/marketing#context=epi.cms.contentdata:///" + response.ToFormattedString()
        };
    }

    /// <summary>
    /// Only a 200 with a non-empty link is changed. For it, the message gains a blank line and then
    /// a markdown link, giving 'Campaign created successfully.' followed by '[Click here to edit
    /// new campaign](link)'. SuccessMessage is used only when Message is null.
    /// </summary>
    private static void FormatSuccessMessage(CampaignResponseModel model)
    {
        if (model.StatusCode == 200 && !string.IsNullOrEmpty(model.LinkUrl))
        {
            var baseMessage = model.Message ?? SuccessMessage;
            model.Message = $"{baseMessage}\n\n[{EditCampaignLinkText}]({model.LinkUrl})";
        }
    }

    /// <summary>
    /// The returned object has an Error property only when error is given. A serializer therefore
    /// sees two or three properties, never a null Error.
    /// </summary>
    private static object CreateErrorResponse(string message, int statusCode, string? error = null)
    {
        if (error != null)
            return new { Message = message, StatusCode = statusCode, Error = error };

        return new { Message = message, StatusCode = statusCode };
    }
}

/// <summary>
/// Input for the first call. ExecuteAsync copies these values into the island and does not check
/// them itself, despite the Required marks.
/// </summary>
[Description("Parameters for creating a new marketing campaign.")]
internal class CreateCampaignParameters
{
    [Required]
    [Description("Required. The campaign name.")]
    public required string Name { get; set; }

    [Description("Optional. The campaign description.")]
    public string? Description { get; set; }

    [Required]
    [Description("Required. The start date (ValidFrom) in a valid date format (e.g., '2024-01-01' or '2024-01-01T00:00:00').")]
    public required string ValidFrom { get; set; }

    [Required]
    [Description("Required. The end date (ValidUntil) in a valid date format. Must be after ValidFrom.")]
    public required string ValidUntil { get; set; }
}

/// <summary>
/// Every property is nullable because the values come back from the island. ValidateParameters is
/// what enforces the name and the date format.
/// </summary>
[Description("Request model for confirming the campaign creation.")]
internal class CreateCampaignCallbackRequest
{
    /// <summary>
    /// Receives the hidden title field, which the callback never reads.
    /// </summary>
    [Description("The island title key (hidden field).")]
    public string? Key { get; set; }

    [Description("The campaign name.")]
    public string? Name { get; set; }

    [Description("The campaign description.")]
    public string? Description { get; set; }

    [Description("The campaign start date.")]
    public string? ValidFrom { get; set; }

    [Description("The campaign end date.")]
    public string? ValidUntil { get; set; }
}

/// <summary>
/// Message and LinkUrl start as empty strings, so FormatSuccessMessage's null fallback is reached
/// only if something sets Message to null.
/// </summary>
[Description("Response model for campaign creation/update operations.")]
internal class CampaignResponseModel
{
    [Description("The HTTP status code. 200 = success, 400 = bad request, 500 = server error.")]
    public int StatusCode { get; set; }

    [Description("A message describing the result of the operation.")]
    public string Message { get; set; } = string.Empty;

    [Description("URL to edit the campaign in the Commerce admin interface. Display as a clickable link.")]
    public string LinkUrl { get; set; } = string.Empty;
}
