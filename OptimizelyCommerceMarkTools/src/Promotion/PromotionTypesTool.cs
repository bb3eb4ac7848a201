/*
 * Returns the registered promotion types as clickable suggestions for the assistant. After the
 * guard check, ExecuteAsync asks the promotion service for the type list and answers 404 when it
 * is null or empty. Otherwise it maps each entry into a suggestion carrying its display name, full
 * type name and CLR name.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Promotion;

/// <summary>
/// Lists available promotion types as clickable suggestions.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class PromotionTypesTool(IPromotionService promotionService, CommerceToolGuard guard)
{
    /// <summary>
    /// Lists promotion types. Each registered promotion type is resolved to its proper
    /// display name and system name, matching what the commerce UI shows.
    /// </summary>
    [OpalTool(Name = "promotion_types_list")]
    [Description("Lists all available promotion types in Commerce Connect as clickable suggestions. Each type shows its display name (matching the Commerce UI) and its system name. When creating a promotion, use the DisplayName or the FullName — both are accepted. Examples: 'Buy Quantity Get Free Items', 'BuyQuantityGetFreeItems'.")]
    [OpalAuthorization("OptiID", "default")]
    public async Task<object> ExecuteAsync(PromotionTypesParameters parameters, OpalToolContext context)
    {
        // A refusal is returned as produced by the guard, without being rewrapped.
        if ((await guard.AuthorizeAsync<PromotionTypesTool>(context)).Refusal is { } refusal)
        {
            return refusal;
        }

        // This call is outside any try block, so an exception from the service propagates to the
        // caller instead of becoming a problem response.
        IEnumerable<PromotionTypeInfo> promotionTypes = await promotionService.GetPromotionTypesAsync();

        // The null check comes first so that Any is never called on null. Any and the later Select
        // each enumerate the sequence, once apiece.
        if (promotionTypes == null || !promotionTypes.Any())
        {
            return Results.Problem(
                "No promotion types found",
                statusCode: 404);
        }

        // Title takes DisplayName, Value takes FullName and SystemName takes Name, so a client can
        // pass back either the display or the full name.
        return new PromotionTypesResponse
        {
            Text = "Please select a promotion type:",
            Suggestions = promotionTypes.Select(pt => new PromotionTypeSuggestion
            {
                Title = pt.DisplayName,
                Value = pt.FullName,
                SystemName = pt.Name
            }).ToList()
        };
    }
}

/// <summary>
/// Parameters for listing promotion types.
/// </summary>
[Description("Parameters for listing promotion types. No parameters required.")]
internal class PromotionTypesParameters
{
}

/// <summary>
/// Response model for the promotion types list tool.
/// </summary>
[Description("Response containing clickable promotion type suggestions.")]
internal class PromotionTypesResponse
{
    [Description("The instruction text to display to the user before the suggestions.")]
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Holds one entry per type returned by the service, in the service's order.
    /// </summary>
    [Description("The list of clickable promotion type suggestions.")]
    public List<PromotionTypeSuggestion> Suggestions { get; set; } = [];
}

/// <summary>
/// A suggestion representing a promotion type.
/// </summary>
[Description("A clickable suggestion representing a promotion type.")]
internal class PromotionTypeSuggestion
{
    [Description("The display name matching the Commerce UI (e.g., 'Buy Quantity Get Free Items'). Use this or Value when creating a promotion.")]
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Filled from the type's FullName.
    /// </summary>
    [Description("The full type name (e.g., 'EPiServer.Commerce.Marketing.Promotions.BuyQuantityGetFreeItems'). Also accepted when creating a promotion.")]
    public string Value { get; set; } = string.Empty;

    [Description("The system name (CLR class name, e.g., 'BuyQuantityGetFreeItems'). Also accepted when creating a promotion.")]
    public string SystemName { get; set; } = string.Empty;
}
