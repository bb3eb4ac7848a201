/*
 * Renames a marketing campaign and/or changes its description, then returns an edit link.
 * ExecuteAsync checks the guard, validates that an Id is present and calls UpdateCampaignAsync.
 * UpdateCampaignAsync builds the update model, asks the promotion service to apply it and turns
 * the returned reference into a UI link. FormatSuccessMessage then appends that link to the
 * message as markdown. Every failure, including a guard refusal, is returned as an anonymous
 * object with Message and StatusCode, plus Error when extra detail exists.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using EPiServer.Core;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model;
using Optimizely.Commerce.Mark.Core.Security;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Promotion;

/// <summary>
/// Tool for updating an existing marketing campaign.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class UpdateCampaignTool(IPromotionService promotionService, CommerceToolGuard guard)
{
    /// <summary>
    /// Used as the message prefix only when a successful result carries a null Message.
    /// </summary>
    private const string SuccessMessage = "Campaign updated successfully";
    /// <summary>
    /// Shown as the text of the markdown link appended by FormatSuccessMessage.
    /// </summary>
    private const string EditCampaignLinkText = "Click here to edit campaign";

    /// <summary>
    /// Updates an existing marketing campaign.
    /// </summary>
    [OpalTool(Name = "campaign_update")]
    [Description("Updates an existing commerce marketing campaign. 1. Provide the campaign ID or campaign name (required). 2. Provide the properties to update (name and/or description). 3. Returns StatusCode, Message, and EditLinkUrl to the updated campaign. 4. If StatusCode is 200, display the EditLinkUrl as a clickable link.")]
    [OpalAuthorization("OptiID", "default")]
    public async Task<object> ExecuteAsync(UpdateCampaignParameters parameters, OpalToolContext context)
    {
        // The refusal is rewrapped into this tool's error shape, with the refusal title placed in
        // Error, so callers see one response shape for every failure.
        if ((await guard.AuthorizeAsync<UpdateCampaignTool>(context)).Refusal is { } refusal)
        {
            return CreateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);
        }

        try
        {
            // Validate parameters
            object? validationError = ValidateParameters(parameters);
            // ValidateParameters returns either a ready error response or null, and null means the
            // update may proceed.
            if (validationError != null)
                return validationError;

            // Update the campaign
            CampaignResponseModel? result = await UpdateCampaignAsync(parameters);
            // A null result means the service returned no reference, which is reported as a 500
            // without exception detail.
            if (result == null)
                return CreateErrorResponse("Failed to update campaign", statusCode: 500);

            // Format success message
            FormatSuccessMessage(result);

            return result;
        }
        catch (CommerceAccessDeniedException ex)
        {
            // Access-denied failures are mapped to 403 with a fixed Error text and do not fall
            // through to the generic handler.
            return CreateErrorResponse(ex.Message, statusCode: 403, error: "Access denied");
        }
        catch (Exception e)
        {
            // Error carries the full exception text from ToString, including its stack trace.
            return CreateErrorResponse("Error updating campaign: " + e.Message, statusCode: 500, error: e.ToString());
        }
    }

    /// <summary>
    /// Validates obligated parameters
    /// </summary>
    private static object? ValidateParameters(UpdateCampaignParameters parameters)
    {
        // Only Id is checked. The required modifier does not stop an empty string, and Name and
        // Description may both be absent.
        if (string.IsNullOrEmpty(parameters.Id))
            return CreateErrorResponse("Campaign Id is required", statusCode: 400);

        return null;
    }

    /// <summary>
    /// Updates the campaign with new properties
    /// </summary>
    private async Task<CampaignResponseModel?> UpdateCampaignAsync(UpdateCampaignParameters parameters)
    {
        // Name and Description are passed through even when null, and the service keeps the
        // existing value of a field that is null.
        var updateModel = new UpdateCampaignModel
        {
            Name = parameters.Name,
            Description = parameters.Description
        };

        // Convert ID string to ContentReference
        var campaignReference = new ContentReference(parameters.Id);
        // The reference is built from the Id string, and a null return from the service makes this
        // method return null.
        ContentReference? updatedReference = await promotionService.UpdateCampaignAsync(campaignReference, updateModel);

        if (updatedReference == null)
            return null;

        // The link combines the site base URL, the commerce marketing UI path and the formatted
        // reference of the updated campaign.
        string siteBaseUrl = await promotionService.GetSiteBaseUrlAsync();

        // Return response model
        return new CampaignResponseModel
        {
            StatusCode = 200,
            Message = "Campaign updated successfully.",
            LinkUrl = $"{siteBaseUrl}/ui/Commerce/marketing#context=epi.cms.contentdata:///{updatedReference.ToFormattedString()}"
        };
    }

    /// <summary>
    /// Formats the success message with a link to the campaign
    /// </summary>
    private static void FormatSuccessMessage(CampaignResponseModel model)
    {
        // The message is rewritten only for a 200 result that has a link. For example, "Campaign
        // updated successfully." becomes that text, a blank line, then "[Click here to edit
        // campaign](LinkUrl)".
        if (model.StatusCode == 200 && !string.IsNullOrEmpty(model.LinkUrl))
        {
            string originalMessage = model.Message ?? SuccessMessage;
            model.Message = $"{originalMessage}\n\n[{EditCampaignLinkText}]({model.LinkUrl})";
        }
    }

    /// <summary>
    /// Creates a standardized error response.
    /// </summary>
    private static object CreateErrorResponse(string message, int statusCode, string? error = null)
    {
        // The Error property exists only when detail is supplied, so the two returned shapes
        // differ.
        if (error != null)
        {
            return new
            {
                Message = message,
                StatusCode = statusCode,
                Error = error
            };
        }

        return new
        {
            Message = message,
            StatusCode = statusCode
        };
    }
}

/// <summary>
/// Parameters required to update a campaign.
/// </summary>
[Description("Parameters for updating an existing marketing campaign.")]
internal class UpdateCampaignParameters
{
    /// <summary>
    /// Both the Required attribute and the required modifier apply, yet an empty string still
    /// passes them, hence the check in ValidateParameters.
    /// </summary>
    [Required]
    [Description("Required. The campaign ID (ContentReference format, e.g., '123').")]
    public required string Id { get; set; }

    [Description("Optional. The new campaign name. Leave empty to keep existing.")]
    public string? Name { get; set; }

    /// <summary>
    /// Omitting this sends null to the service, which keeps the existing description.
    /// </summary>
    [Description("Optional. The new campaign description. Leave empty to keep existing.")]
    public string? Description { get; set; }
}
