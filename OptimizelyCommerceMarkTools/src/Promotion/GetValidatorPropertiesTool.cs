/*
 * Lists the names of the properties that the promotion service reports as validated for one
 * promotion type. The guard runs first, and a refusal is mapped into the usual response shape. The
 * type name is then percent-escaped and passed to the service. A null or empty answer becomes 404,
 * and success returns only each property's Name.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Net;
using EPiServer.ServiceLocation;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Promotion;

/// <summary>
/// The permission attribute tags the tool with the Marketing scope, and the constructor parameters
/// become the two fields below.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class GetValidatorPropertiesTool(IPromotionService promotionService, CommerceToolGuard guard)
{
    private readonly IPromotionService _promotionService = promotionService;
    private readonly CommerceToolGuard _guard = guard;

    [OpalTool(Name = "get_validator_properties")]
    [Description("Retrieves all properties that have EPiServer.Validation.IValidator implementations for a specific campaign or promotion type. Use this tool to discover which properties are required or have validation rules before creating or updating a promotion. " +
        "Pass the full type name (e.g., 'EPiServer.Commerce.Marketing.Promotions.BuyQuantityGetFreeItems') to get its validated properties.")]
    [OpalAuthorization("OptiID")]
    public async Task<object> ExecuteAsync(GetValidatorPropertiesParameters parameters, OpalToolContext context)
    {
        var authResult = await _guard.AuthorizeAsync<GetValidatorPropertiesTool>(context);
        if (authResult.Refusal is { } refusal)
        {
            // A refusal keeps its status code and detail but drops its title.
            return new ValidatorPropertiesResponse { StatusCode = refusal.StatusCode, Message = refusal.Detail };
        }

        // Uri.EscapeDataString percent-escapes the name before the call, e.g. 'Buy Quantity Get
        // Free Items' reaches the service as 'Buy%20Quantity%20Get%20Free%20Items'.
        var validatedProperties = await _promotionService.GetRequiredPropertiesAsync(Uri.EscapeDataString(parameters.PromotionType));

        if (validatedProperties is null || !validatedProperties.Any())
        {
            return new ValidatorPropertiesResponse
            {
                StatusCode = (int)HttpStatusCode.NotFound,
                Message = $"No validator properties found for type: {parameters.PromotionType}"
            };
        }

        // Only each entry's Name is kept, and the order is the order in which the service returned
        // them.
        return new ValidatorPropertiesResponse
        {
            StatusCode = (int)HttpStatusCode.OK,
            Message = "Validator properties retrieved successfully.",
            Properties = validatedProperties.Select(p => p.Name).ToList()
        };
    }
}

[Description("Parameters for retrieving validator properties of a campaign or promotion type.")]
internal class GetValidatorPropertiesParameters
{
    [Required]
    [Description("Required. The promotion type — accepts the display name from the Commerce UI (e.g., 'Buy Quantity Get Free Items'), the system name (e.g., 'BuyQuantityGetFreeItems'), or the full type name (e.g., 'EPiServer.Commerce.Marketing.Promotions.BuyQuantityGetFreeItems'). Use the promotion_types_list tool to see available types.")]
    public required string PromotionType { get; set; }
}

/// <summary>
/// Properties defaults to an empty list, so refusal and 404 responses carry an empty list rather
/// than null.
/// </summary>
[Description("Response containing the list of properties with validation requirements.")]
internal class ValidatorPropertiesResponse
{
    [Description("The HTTP status code. 200 = success, 401 = unauthorized, 404 = type not found or no properties.")]
    public int StatusCode { get; set; }

    [Description("A message describing the result of the operation.")]
    public string Message { get; set; } = string.Empty;

    [Description("The list of property names that have validation requirements.")]
    public List<string> Properties { get; set; } = [];
}
