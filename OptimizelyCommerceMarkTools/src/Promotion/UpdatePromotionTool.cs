/*
 * Updates a promotion's name, description, active flag and priority, then returns an edit link.
 * ExecuteAsync checks the guard and hands the parameters to ConfirmUpdatePromotion. That method
 * validates the Id, calls UpdatePromotionAsync (which applies the change through the promotion
 * service and builds the UI link) and appends the link to the message. Every error is turned into
 * an anonymous Message/StatusCode object, with an optional Error, through UpdateErrorResponse.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using EPiServer.Commerce.Marketing;
using EPiServer.Core;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model;
using Optimizely.Commerce.Mark.Core.Security;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Promotion;

/// <summary>
/// Updates an existing promotion in the specified sales campaign.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class UpdatePromotionTool(
    IPromotionService promotionService,
    CommerceToolGuard guard)
{
    private const string ConfirmationTitle = "Confirm Promotion Updating";
    /// <summary>
    /// Used as the message prefix only when a successful result carries a null Message.
    /// </summary>
    private const string SuccessMessage = "Promotion updated successfully";
    private const string EditPromotionLinkText = "Click here to edit promotion";

    /// <summary>
    /// Updates an existing promotion in the specified sales campaign.
    /// </summary>
    [OpalTool(Name = "promotion_update")]
    [Description("Updates a commerce marketing promotion. Following these steps:1. Provides the promotion link id." +
                 "2. Declares promotion properties want to update. Likes Name, Description, IsActive, Priority..." +
                 "3. Confirms to update promotion." +
                 "4. The return value includes StatusCode, Message and EditLinkUrl to newly updated promotion." +
                 "5. If StatusCode is 200, show the EditLinkUrl to the user as updated promotion. Show the link with a hint text \"Click here to edit promotion\".")]
    [OpalAuthorization("OptiID", "default")]
    public async Task<object> ExecuteAsync(UpdatePromotionParameters parameters, OpalToolContext context)
    {
        // The refusal is mapped into this tool's error shape, and its title becomes the Error
        // value.
        if ((await guard.AuthorizeAsync<UpdatePromotionTool>(context)).Refusal is { } refusal)
        {
            return UpdateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);
        }

        // The guard check runs only in ExecuteAsync; from here on, validation, the update and
        // error mapping all live in ConfirmUpdatePromotion.
        return await ConfirmUpdatePromotion(parameters);
    }

    /// <summary>
    /// Processes the promotion update after user confirmation.
    /// </summary>
    /// <param name="parameters">The parameters for the promotion.</param>
    /// <returns>A response indicating the result of the operation.</returns>
    public async Task<object> ConfirmUpdatePromotion(UpdatePromotionParameters parameters)
    {
        try
        {
            // Validation runs inside the try block, so the success path, validation errors and
            // exceptions all leave through the same method.
            object? validationError = ValidateParameters(parameters);
            if (validationError is not null)
            {
                return validationError;
            }

            PromotionResponseModel? result = await UpdatePromotionAsync(parameters);
            // A null result means the service returned no reference, which is reported as a
            // generic 500.
            if (result is null)
            {
                return UpdateErrorResponse("Failed to update promotion", statusCode: 500);
            }

            // Format success message
            FormatSuccessMessage(result);

            return result;
        }
        catch (CommerceAccessDeniedException ex)
        {
            // Access-denied failures become 403 with a fixed Error text before the general catch
            // can take them.
            return UpdateErrorResponse(ex.Message, statusCode: 403, error: "Access denied");
        }
        catch (Exception ex)
        {
            // Error holds the full exception text from ToString, and Message holds only the short
            // exception message.
            return UpdateErrorResponse("Error updating promotion: " + ex.Message, statusCode: 500, error: ex.ToString());
        }
    }

    /// <summary>
    /// Returns an empty string for null or empty input, and otherwise a JSON array: ["a","b"]
    /// serializes to the text ["a","b"].
    /// </summary>
    private static string SerializeList(List<string>? items)
    {
        return items is null || items.Count == 0
            ? ""
            : JsonSerializer.Serialize(items);
    }

    /// <summary>
    /// Only the Id is validated, and a null or empty Id yields a 400 response object.
    /// </summary>
    private object? ValidateParameters(UpdatePromotionParameters parameters)
    {
        // Check required parameters
        if (string.IsNullOrEmpty(parameters.Id))
        {
            return UpdateErrorResponse("Promotion Id is required", statusCode: 400);
        }

        return null;
    }

    /// <summary>
    /// Updates the promotion with new properties
    /// </summary>
    private async Task<PromotionResponseModel?> UpdatePromotionAsync(UpdatePromotionParameters parameters)
    {
        // All four values are passed through as given, including nulls. As in the campaign tool,
        // Description is not defaulted to an empty string.
        var updateModel = new UpdatePromotionModel
        {
            Name = parameters.Name,
            Description = parameters.Description,
            IsActive = parameters.IsActive,
            Priority = parameters.Priority
        };

        // Convert ID string to ContentReference
        var promotionReference = new ContentReference(parameters.Id);
        // The reference is parsed from the Id string, and a null return from the service becomes a
        // null result and then a 500.
        ContentReference? updatedReference = await promotionService.UpdatePromotionAsync(promotionReference, updateModel);

        if (updatedReference == null)
            return null;

        // The link is assembled from the site base URL, the marketing UI path and the formatted
        // reference of the updated promotion.
        string siteBaseUrl = await promotionService.GetSiteBaseUrlAsync();

        // Return response model
        return new PromotionResponseModel
        {
            StatusCode = 200,
            Message = "Update promotion successfully.",
            LinkUrl = $"{siteBaseUrl}/ui/Commerce/marketing#context=epi.cms.contentdata:///{updatedReference.ToFormattedString()}"
        };
    }

    /// <summary>
    /// Formats the success message with a link to the promotion
    /// </summary>
    private void FormatSuccessMessage(PromotionResponseModel model)
    {
        // The message is rewritten only for a 200 result with a link. For example, "Update
        // promotion successfully." gains a blank line and "[Click here to edit
        // promotion](LinkUrl)".
        if (model.StatusCode == 200 && !string.IsNullOrEmpty(model.LinkUrl))
        {
            string originalMessage = model.Message ?? SuccessMessage;
            model.Message = $"{originalMessage}\n\n[{EditPromotionLinkText}]({model.LinkUrl})";
        }
    }

    /// <summary>
    /// Creates a standardized error response.
    /// </summary>
    private object UpdateErrorResponse(string message, int statusCode, string? error = null)
    {
        // Error is included only when detail was given, so callers must not rely on the property
        // existing.
        if (error is not null)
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
/// Parameters required to update a marketing promotion.
/// </summary>
[Description("Parameters required to update a marketing promotion, including name, description, isActive, priority, excludedItems, excludedCatalogItems")]
internal class UpdatePromotionParameters
{
    /// <summary>
    /// The Required attribute and the required modifier still admit an empty string, which
    /// ValidateParameters rejects.
    /// </summary>
    [Required]
    [Description("The promotion link id.")]
    public required string Id { get; set; }

    [Description("The promotion name.")]
    public string? Name { get; set; }

    [Description("The promotion description. This is optional.")]
    public string? Description { get; set; }

    /// <summary>
    /// Null leaves the choice to the service, and true or false is passed on as given.
    /// </summary>
    [Description("Whether the promotion is active.")]
    public bool? IsActive { get; set; }

    /// <summary>
    /// Passed to the update model unchanged, and null is allowed.
    /// </summary>
    [Description("The priority of the promotion. Lower numbers have higher priority.")]
    public int? Priority { get; set; }
}

/// <summary>
/// Request model for the promotion confirmation callback.
/// </summary>
[Description("Request model for the promotion confirmation callback.")]
internal class UpdatePromotionCallbackRequest
{
    /// <summary>
    /// Initialized with the null-forgiving operator, so Key is null at runtime until it is
    /// assigned.
    /// </summary>
    [Description("The title.")]
    public string Key { get; set; } = null!;

    /// <summary>
    /// Defaults to an empty string instead of null.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    [Description("The promotion name.")]
    public string? Name { get; set; }

    [Description("The promotion description.")]
    public string? Description { get; set; }

    [Description("Whether the promotion is active.")]
    public bool? IsActive { get; set; }

    [Description("The priority of the promotion.")]
    public int? Priority { get; set; }
}
