/*
 * Updates a promotion's properties, which are given as a map from property path to value.
 * ExecuteAsync checks permission and loads the promotion's editable info. With no properties it
 * returns that info so the user can choose paths, and with properties it updates at once.
 * ConfirmDynamicUpdate is a callback that checks permission, requires an ID and at least one
 * property, and runs the same update. UpdatePromotionAsync is the single place that calls the
 * update service and maps its exceptions to 400, 403 or 500 replies.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Security;
using Optimizely.Opal.Tools;
using EPiServer.Core;

namespace Optimizely.Commerce.Mark.Tools.Promotion;

[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class DynamicPromotionUpdateTool
{
    private const string SuccessMessage = "Promotion updated successfully";
    private const string EditPromotionLinkText = "Click here to edit promotion";

    private readonly IPromotionService _promotionService;
    private readonly CommerceToolGuard _guard;

    public DynamicPromotionUpdateTool(IPromotionService promotionService, CommerceToolGuard guard)
    {
        _promotionService = promotionService;
        _guard = guard;
    }

    [OpalTool(Name = "promotion_dynamic_update")]
    [Description("Updates a commerce marketing promotion with dynamic property support. Following these steps:" +
        "1. Provides the promotion ID to get promotion type and all editable properties." +
        "2. Returns the promotion type name and all properties with their current values." +
        "3. Specify which properties to update using property paths (e.g., 'Condition_RequiredQuantity')." +
        "4. Confirms to update promotion." +
        "5. The return value includes StatusCode, Message and EditLinkUrl to newly updated promotion." +
        "6. If StatusCode is 200, show the EditLinkUrl to the user as updated promotion.")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(DynamicPromotionUpdateParameters parameters, OpalToolContext context)
    {
        // The refusal's Detail, StatusCode and Title become the reply's Message, StatusCode and
        // Error.
        var (_, refusal) = await _guard.AuthorizeAsync<DynamicPromotionUpdateTool>(context);
        if (refusal is not null)
            return CreateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);

        // The lookup doubles as an existence check, so an unknown ID gets a 404 before any update
        // is tried.
        var editableInfo = await _promotionService.GetPromotionEditableInfoAsync(parameters.Id);
        if (editableInfo == null)
            return CreateErrorResponse($"Promotion with ID '{parameters.Id}' not found", 404);

        // When properties are given, the update runs in this same call and no confirmation island
        // is shown.
        if (parameters.Properties != null && parameters.Properties.Count > 0)
        {
            return await UpdatePromotionAsync(parameters.Id, parameters.Properties);
        }

        // With no properties this call only reads. The reply holds the promotion's name, its type
        // and its editable info, so the user can choose paths.
        return new
        {
            StatusCode = 200,
            Message = $"Found promotion '{editableInfo.Name}' of type '{editableInfo.PromotionType}'. Provide property paths and values to update.",
            Promotion = editableInfo
        };
    }

    [OpalToolCallback]
    public async Task<object> ConfirmDynamicUpdate(DynamicPromotionUpdateCallbackRequest request, OpalCallbackContext context)
    {
        var (_, refusal) = await _guard.AuthorizeAsync<DynamicPromotionUpdateTool>(context);
        if (refusal is not null)
            return CreateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);

        try
        {
            // Id and Properties default to empty values, so a request missing either one lands on
            // these 400 checks.
            if (string.IsNullOrEmpty(request.Id))
                return CreateErrorResponse("Promotion Id is required", 400);

            if (request.Properties == null || request.Properties.Count == 0)
                return CreateErrorResponse("No properties specified for update", 400);

            return await UpdatePromotionAsync(request.Id, request.Properties);
        }
        catch (CommerceAccessDeniedException ex)
        {
            return CreateErrorResponse(ex.Message, 403, "Access denied");
        }
        catch (Exception ex)
        {
            return CreateErrorResponse($"Error updating promotion: {ex.Message}", 500, ex.ToString());
        }
    }

    /// <summary>
    /// Returns either a 200 model or an error object, since every exception is caught below. The ID
    /// is turned into a ContentReference inside the try, so a failure there also ends in one of the
    /// catch branches.
    /// </summary>
    private async Task<object> UpdatePromotionAsync(string promotionId, Dictionary<string, object> properties)
    {
        try
        {
            var contentRef = new ContentReference(promotionId);
            var updateModel = new Core.Model.DynamicPromotionUpdateModel
            {
                Properties = properties
            };
            // The dictionary is passed through unchanged. Resolving paths such as
            // 'Condition_RequiredQuantity' is left to the service.
            var result = await _promotionService.UpdatePromotionDynamicAsync(contentRef, updateModel);

            var siteUrl = await _promotionService.GetSiteBaseUrlAsync();

            // The same edit link appears twice: as markdown inside Message and on its own in
            // LinkUrl. Both use the reference the service returned.
            return new PromotionResponseModel
            {
                StatusCode = 200,
                Message = $"{SuccessMessage}\n\n[{EditPromotionLinkText}]({siteUrl}/ui/Commerce/marketing#context=epi.cms.contentdata:///{result.ToFormattedString()})",
                LinkUrl = siteUrl + "/ui/Commerce/marketing#context=epi.cms.contentdata:///" + result.ToFormattedString()
            };
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException becomes a 400 with no Error field. It is caught before the
            // general Exception clause, so it never turns into a 500.
            return CreateErrorResponse(ex.Message, 400);
        }
        catch (CommerceAccessDeniedException ex)
        {
            return CreateErrorResponse(ex.Message, 403, "Access denied");
        }
        catch (Exception ex)
        {
            return CreateErrorResponse($"Failed to update promotion: {ex.Message}", 500, ex.ToString());
        }
    }

    private static object CreateErrorResponse(string message, int statusCode, string? error = null)
    {
        if (error != null)
            return new { Message = message, StatusCode = statusCode, Error = error };

        return new { Message = message, StatusCode = statusCode };
    }
}

[Description("Parameters for dynamic promotion update. First call without properties to get editable properties, then call with properties to update.")]
internal class DynamicPromotionUpdateParameters
{
    [Required]
    [Description("Required. The promotion content reference ID (e.g., '123').")]
    public required string Id { get; set; }

    /// <summary>
    /// A null or empty dictionary makes ExecuteAsync return the promotion's info instead of
    /// updating it.
    /// </summary>
    [Description("Optional. Dictionary of property paths to their new values. Use underscore notation for nested properties (e.g., 'Condition_RequiredQuantity': 5, 'Discount_Percentage': 10).")]
    public Dictionary<string, object>? Properties { get; set; }
}

[Description("Callback request for dynamic promotion update confirmation.")]
internal class DynamicPromotionUpdateCallbackRequest
{
    [Description("The promotion content reference ID.")]
    public string Id { get; set; } = string.Empty;

    [Description("Dictionary of property paths to their new values.")]
    public Dictionary<string, object> Properties { get; set; } = new();
}
