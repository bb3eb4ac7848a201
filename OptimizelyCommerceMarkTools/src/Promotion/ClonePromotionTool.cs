/*
 * Clones a promotion in two steps. ExecuteAsync checks the Marketing-scope guard and returns an
 * island that shows the promotion ID and the optional target campaign ID with a confirm action;
 * nothing is changed at this point. The confirm action names ConfirmClonePromotion as its
 * endpoint. That callback checks the guard again, requires a promotion ID, asks the promotion
 * service to clone, and builds an edit link into the Commerce marketing UI from the site base URL
 * and the new content reference. Failures come back as small anonymous objects with Message,
 * StatusCode and sometimes Error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Threading.Tasks;
using EPiServer.Core;
using Microsoft.AspNetCore.Http;
using Optimizely.Opal.Tools;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Security;

namespace Optimizely.Commerce.Mark.Tools.Promotion;

[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class ClonePromotionTool
{
    /// <summary>
    /// Serves both as the value of the hidden key field and as the label of the confirm button.
    /// </summary>
    private const string ConfirmationTitle = "Confirm Clone Promotion";
    private const string SuccessMessage = "Promotion cloned successfully";
    private const string EditPromotionLinkText = "Click here to edit new promotion";

    private readonly CommerceToolGuard _guard;
    private readonly IPromotionService _promotionService;

    public ClonePromotionTool(
        CommerceToolGuard guard,
        IPromotionService promotionService)
    {
        _guard = guard;
        _promotionService = promotionService;
    }

    /// <summary>
    /// Clones an existing commerce marketing promotion.
    /// </summary>
    /// <param name="parameters">The parameters for cloning a promotion</param>
    /// <returns>Island response with confirmation dialog or error response</returns>
    [OpalTool(Name = "promotion_clone")]
    [Description("Clones an existing commerce marketing promotion. " +
                 "Steps: " +
                 "1. Provide the existing promotion ID (required). " +
                 "2. Optionally provide a target campaign ID to clone the promotion into a different campaign. " +
                 "3. Confirm to create the cloned promotion. " +
                 "4. Returns StatusCode, Message, and EditLinkUrl to the newly cloned promotion. " +
                 "5. If StatusCode is 200, display the EditLinkUrl as a clickable link.")]
    [OpalAuthorization]
    public async Task<object> ExecuteAsync(ClonePromotionParameters parameters, OpalToolContext context)
    {
        var (_, denial) = await _guard.AuthorizeAsync<ClonePromotionTool>(context);
        if (denial is not null)
        {
            // A guard denial is reshaped into the same anonymous error form the callback uses,
            // instead of being returned as a problem result.
            return CreateErrorResponse(denial.Detail, denial.StatusCode, denial.Title);
        }

        // Nothing is validated here. The IDs are only shown in the island for the user to check
        // before confirming.
        return CreateConfirmationIsland(parameters);
    }

    /// <summary>
    /// Callback method invoked after user confirms the promotion clone.
    /// </summary>
    /// <param name="parameters">The confirmation parameters</param>
    /// <returns>Response containing success or error information</returns>
    [OpalToolCallback]
    public async Task<object> ConfirmClonePromotion(ClonePromotionCallbackRequest parameters, OpalCallbackContext context)
    {
        // Authorization is repeated because the callback is its own entry point, reached through
        // the confirmation independently of ExecuteAsync.
        var (_, denial) = await _guard.AuthorizeAsync<ClonePromotionTool>(context);
        if (denial is not null)
        {
            return CreateErrorResponse(denial.Detail, denial.StatusCode, denial.Title);
        }

        // Only the promotion ID is checked. The campaign ID goes to the service as it is, whether
        // null or empty.
        var validationError = ValidateParameters(parameters);
        if (validationError is not null)
        {
            return validationError;
        }

        try
        {
            ContentReference result = await _promotionService.ClonePromotionAsync(
                parameters.PromotionId,
                parameters.CampaignId);

            // A null reference from the service counts as a failed clone and is reported as 500.
            if (result == null)
            {
                return CreateErrorResponse("Failed to clone promotion", StatusCodes.Status500InternalServerError);
            }

            string siteBaseUrl = await _promotionService.GetSiteBaseUrlAsync();

            var successModel = new PromotionResponseModel
            {
                StatusCode = StatusCodes.Status200OK,
                Message = SuccessMessage,
                LinkUrl = $"{siteBaseUrl}/ui/Commerce/marketing#context=epi.cms.contentdata:///{result.ToFormattedString()}"
            };

            // Appends a markdown link, so a client that renders markdown shows a clickable edit
            // link.
            FormatSuccessMessage(successModel);

            return successModel;
        }
        catch (CommerceAccessDeniedException ex)
        {
            return CreateErrorResponse(ex.Message, StatusCodes.Status403Forbidden, "Access denied");
        }
        catch (Exception ex)
        {
            // Exception.ToString puts the full exception text, with its stack trace, into the
            // Error field.
            return CreateErrorResponse(
                $"Error cloning promotion: {ex.Message}",
                StatusCodes.Status500InternalServerError,
                ex.ToString());
        }
    }

    private static IslandResponse CreateConfirmationIsland(ClonePromotionParameters parameters)
    {
        return new IslandResponse
        {
            Configuration = new IslandConfiguration
            {
                Islands = new List<Island>
                {
                    new()
                    {
                        Fields = new List<IslandField>
                        {
                            new()
                            {
                                // Hidden field named to match ClonePromotionCallbackRequest.Key.
                                // Its value is the confirmation title.
                                Name = "key",
                                Label = "Title",
                                Type = "string",
                                Value = ConfirmationTitle,
                                Hidden = true
                            },
                            new()
                            {
                                Name = "promotionId",
                                Label = "Promotion ID",
                                Type = "string",
                                Value = parameters.PromotionId ?? ""
                            },
                            new()
                            {
                                Name = "campaignId",
                                Label = "Target Campaign ID (Optional)",
                                Type = "string",
                                Value = parameters.CampaignId ?? ""
                            }
                        },
                        Actions = new List<IslandAction>
                        {
                            new()
                            {
                                // Endpoint uses nameof, so renaming the callback method keeps the
                                // button tied to its handler.
                                Name = "confirm",
                                Label = ConfirmationTitle,
                                Operation = "clone",
                                Endpoint = nameof(ConfirmClonePromotion)
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Returns null when the parameters are valid, otherwise the 400 error object to send back.
    /// </summary>
    private static object? ValidateParameters(ClonePromotionCallbackRequest parameters)
    {
        if (string.IsNullOrEmpty(parameters.PromotionId))
        {
            return CreateErrorResponse("Promotion ID is required", StatusCodes.Status400BadRequest);
        }

        return null;
    }

    private static void FormatSuccessMessage(PromotionResponseModel model)
    {
        // Changes only successful responses that have a link. The message becomes "Promotion
        // cloned successfully", a blank line, then "[Click here to edit new promotion](link)".
        if (model.StatusCode == StatusCodes.Status200OK && !string.IsNullOrEmpty(model.LinkUrl))
        {
            string message = model.Message ?? SuccessMessage;
            model.Message = $"{message}\n\n[{EditPromotionLinkText}]({model.LinkUrl})";
        }
    }

    private static object CreateErrorResponse(string message, int statusCode, string? error = null)
    {
        // When no error detail is given, the Error property is left out entirely rather than sent
        // as null.
        return error != null
            ? new { Message = message, StatusCode = statusCode, Error = error }
            : new { Message = message, StatusCode = statusCode };
    }
}

/// <summary>
/// Parameters for cloning a promotion.
/// </summary>
[Description("Parameters for cloning an existing promotion to create a copy.")]
internal class ClonePromotionParameters
{
    /// <summary>
    /// The ID of the existing promotion to clone.
    /// </summary>
    [Required]
    [Description("Required. The ID of the existing promotion to clone (ContentReference format, e.g., '123').")]
    public string PromotionId { get; set; } = default!;

    /// <summary>
    /// The target campaign ID to clone the promotion into.
    /// If not specified, the promotion is cloned into the same campaign as the source.
    /// </summary>
    [Description("Optional. The target campaign ID to clone the promotion into. If not specified, clones into the same campaign.")]
    public string? CampaignId { get; set; }
}

/// <summary>
/// Request model for the promotion clone confirmation callback.
/// </summary>
[Description("Request model for confirming the promotion clone operation.")]
internal class ClonePromotionCallbackRequest
{
    [Description("The island title key (hidden field).")]
    public string Key { get; set; } = default!;

    [Description("The ID of the promotion to clone.")]
    public string PromotionId { get; set; } = default!;

    [Description("The target campaign ID for the cloned promotion.")]
    public string? CampaignId { get; set; } = default!;
}
