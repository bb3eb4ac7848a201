/*
 * Returns the configurable properties of one promotion type, as reported by the promotion service,
 * so a later update can name them by path. Once the guard allows the call, the type name goes to
 * the service as given. Each returned entry is then copied field by field into a
 * PromotionPropertyItem. A null or empty result becomes 404, an ArgumentException becomes 400
 * carrying its own message, and any other exception becomes 500. Every response has StatusCode and
 * Message; only success adds the type and the property list.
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
/// are captured into the two fields below.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class GetPromotionPropertiesTool(IPromotionService promotionService, CommerceToolGuard guard)
{
    private readonly IPromotionService _promotionService = promotionService;
    private readonly CommerceToolGuard _guard = guard;

    [OpalTool(Name = "promotion_properties")]
    [Description("Gets all properties of a promotion type including nested properties. " +
        "Use this tool before creating or updating a promotion to understand available properties. " +
        "1. Provide the promotion type name (e.g., 'BuyQuantityGetFreeItems' or full name). " +
        "2. Returns all property paths with types. Nested properties use underscore notation (e.g., 'Condition_RequiredQuantity', 'Condition_Items', 'Discount_Percentage'). " +
        "3. Use these property paths with the dynamic promotion update tool.")]
    [OpalAuthorization("OptiID")]
    public async Task<object> ExecuteAsync(GetPromotionPropertiesParameters parameters, OpalToolContext context)
    {
        // The guard is given this tool's type and is consulted before the service is touched.
        var authResult = await _guard.AuthorizeAsync<GetPromotionPropertiesTool>(context);
        // The refusal object goes back exactly as the guard produced it. GetCampaignTool, by
        // contrast, rewraps its refusal into a message, status code and error object.
        if (authResult.Refusal is not null)
        {
            return authResult.Refusal;
        }

        try
        {
            // The type name is not trimmed or changed here, so whatever form the caller sends,
            // whether display name, system name or full name, reaches the service unchanged.
            var properties = await _promotionService.GetPromotionPropertiesAsync(parameters.PromotionType);

            // A null result and an empty collection both give this 404, so a type with no
            // properties gets the same answer as one the service returned nothing for.
            if (properties is null || !properties.Any())
            {
                return new
                {
                    StatusCode = (int)HttpStatusCode.NotFound,
                    Message = $"No properties found for promotion type '{parameters.PromotionType}'. Make sure the type name is correct."
                };
            }

            // PromotionType echoes the caller's input rather than a resolved name. The count in
            // Message equals the number of items, e.g. 12 entries give 'Found 12 properties for
            // promotion type ...'.
            return new GetPromotionPropertiesResponse
            {
                StatusCode = (int)HttpStatusCode.OK,
                Message = $"Found {properties.Count()} properties for promotion type '{parameters.PromotionType}'.",
                PromotionType = parameters.PromotionType,
                Properties = properties.Select(p => new PromotionPropertyItem
                {
                    Name = p.Name,
                    PropertyPath = p.Path,
                    PropertyType = p.TypeName,
                    FullTypeName = p.FullTypeName,
                    DisplayName = p.DisplayName,
                    Description = p.Description,
                    GroupName = p.GroupName,
                    Order = p.Order,
                    Prompt = p.Prompt,
                    IsRequired = p.IsRequired,
                    IsCollection = p.IsCollection,
                    IsNested = p.IsNestedType,
                    MinValue = p.MinValue,
                    MaxValue = p.MaxValue,
                    MaxLength = p.MaxLength,
                    DefaultValue = p.DefaultValue,
                    UIHint = p.UIHint,
                    Attributes = p.Attributes
                }).ToList()
            };
        }
        catch (ArgumentException ex)
        {
            // This handler sits before the general one, so an ArgumentException from the service
            // reaches the caller as 400 with the service's own message.
            return new
            {
                StatusCode = (int)HttpStatusCode.BadRequest,
                Message = ex.Message
            };
        }
        catch (Exception ex)
        {
            // Any other exception gives 500 with only the exception message, with no stack trace
            // or Error field.
            return new
            {
                StatusCode = (int)HttpStatusCode.InternalServerError,
                Message = $"Error retrieving properties: {ex.Message}"
            };
        }
    }
}

[Description("Parameters for retrieving promotion type properties.")]
internal class GetPromotionPropertiesParameters
{
    [Required]
    [Description("Required. The promotion type — accepts the display name from the Commerce UI (e.g., 'Buy Quantity Get Free Items'), the system name (e.g., 'BuyQuantityGetFreeItems'), or the full type name (e.g., 'EPiServer.Commerce.Marketing.Promotions.BuyQuantityGetFreeItems'). Use the promotion_types_list tool to see available types.")]
    public required string PromotionType { get; set; }
}

/// <summary>
/// Only the success path returns this type; the 404, 400, 500 and refusal paths return other
/// shapes.
/// </summary>
[Description("Response containing promotion type properties.")]
internal class GetPromotionPropertiesResponse
{
    [Description("The HTTP status code (200 for success).")]
    public int StatusCode { get; set; }

    [Description("The response message.")]
    public string Message { get; set; } = string.Empty;

    [Description("The promotion type that was queried.")]
    public string PromotionType { get; set; } = string.Empty;

    [Description("The list of properties for this promotion type.")]
    public List<PromotionPropertyItem> Properties { get; set; } = [];
}

/// <summary>
/// Each item is a straight copy of one service entry. PropertyPath carries the nesting: a
/// RequiredQuantity under Condition has the path 'Condition_RequiredQuantity'.
/// </summary>
[Description("A property of a promotion type.")]
internal class PromotionPropertyItem
{
    [Description("The property name.")]
    public string Name { get; set; } = string.Empty;

    [Description("The property path. Uses underscore notation for nested properties (e.g., 'Condition_RequiredQuantity', 'Discount_Percentage').")]
    public string PropertyPath { get; set; } = string.Empty;

    [Description("The property type (e.g., 'Int32', 'String', 'Decimal', 'Boolean', 'IEnumerable<ContentReference>').")]
    public string PropertyType { get; set; } = string.Empty;

    [Description("The full type name including namespace (e.g., 'System.String', 'EPiServer.Core.ContentReference').")]
    public string FullTypeName { get; set; } = string.Empty;

    [Description("The display name if available from the Display attribute.")]
    public string? DisplayName { get; set; }

    [Description("The property description if available from the Description or Display attribute.")]
    public string? Description { get; set; }

    [Description("The group name for organizing properties in the UI.")]
    public string? GroupName { get; set; }

    [Description("The display order for this property.")]
    public int? Order { get; set; }

    [Description("The prompt or placeholder text for this property.")]
    public string? Prompt { get; set; }

    [Description("True if the property is marked with RequiredAttribute.")]
    public bool IsRequired { get; set; }

    [Description("True if the property is a collection type.")]
    public bool IsCollection { get; set; }

    [Description("True if this property is nested within a complex type.")]
    public bool IsNested { get; set; }

    /// <summary>
    /// MinValue and MaxValue are typed as object so each keeps whatever type the service supplies,
    /// such as an int or a decimal bound.
    /// </summary>
    [Description("The minimum allowed value for numeric properties.")]
    public object? MinValue { get; set; }

    [Description("The maximum allowed value for numeric properties.")]
    public object? MaxValue { get; set; }

    [Description("The maximum length for string properties.")]
    public int? MaxLength { get; set; }

    [Description("The default value for this property.")]
    public object? DefaultValue { get; set; }

    [Description("The UI hint indicating how this property should be rendered.")]
    public string? UIHint { get; set; }

    [Description("List of attribute names applied to this property (e.g., 'Required', 'Display', 'Range').")]
    public List<string> Attributes { get; set; } = [];
}
