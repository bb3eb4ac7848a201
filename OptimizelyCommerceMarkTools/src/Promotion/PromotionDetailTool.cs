/*
 * Returns one promotion's details for the signed-in user, looked up by content reference or by
 * name. ExecuteAsync runs the guard and validates the identifier. It tries a content-reference
 * load, falls back to a name lookup through the promotion service, then hides any promotion the
 * user cannot read behind the same not-found answer as a missing one. BuildPromotionInfoAsync maps
 * the promotion into PromotionDetailInfo, resolving its real type past any proxy with
 * GetActualType. It adds audit data and the type's property metadata only on request. Every
 * failure path returns the anonymous shape built by CreateErrorResponse rather than a problem
 * result.
 */
using EPiServer;
using EPiServer.Commerce.Marketing;
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model;
using Optimizely.Commerce.Mark.Core.Model.Security;
using Optimizely.Commerce.Mark.Core.Security;
using Optimizely.Opal.Tools;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Optimizely.Commerce.Mark.Tools.Promotion
{
    /// <summary>
    /// Tool to get detailed information about a commerce marketing promotion.
    /// </summary>
    [CommerceToolPermission(CommerceToolScope.Marketing)]
    class PromotionDetailTool
    {
        /// <summary>
        /// Supplies the name lookup, the site base URL, type display names and property metadata
        /// for a promotion type.
        /// </summary>
        private readonly IPromotionService _promotionService;
        /// <summary>
        /// Checked first on every call; its denial ends the request before any content is touched.
        /// </summary>
        private readonly CommerceToolGuard _guard;
        /// <summary>
        /// Used only to load a promotion by parsed content reference.
        /// </summary>
        private readonly IContentRepository _contentRepository;
        /// <summary>
        /// Turns the banner content reference into a URL for the response.
        /// </summary>
        private readonly IUrlResolver _urlResolver;
        /// <summary>
        /// Answers both the read check that can hide a promotion and the rights object attached to
        /// the response.
        /// </summary>
        private readonly ICommerceContentAccessEvaluator _accessEvaluator;

        /// <summary>
        /// Initializes a new instance of the <see cref="PromotionDetailTool"/> class.
        /// </summary>
        /// <param name="promotionService">Promotion service.</param>
        /// <param name="guard">Commerce tool guard.</param>
        /// <param name="contentRepository">Optimizely content repository.</param>
        /// <param name="urlResolver">Optimizely URL resolver.</param>
        /// <param name="accessEvaluator">Evaluates content/function permissions against the signed-in user.</param>
        public PromotionDetailTool(
            IPromotionService promotionService,
            CommerceToolGuard guard,
            IContentRepository contentRepository,
            IUrlResolver urlResolver,
            ICommerceContentAccessEvaluator accessEvaluator)
        {
            _promotionService = promotionService;
            _guard = guard;
            _contentRepository = contentRepository;
            _urlResolver = urlResolver;
            _accessEvaluator = accessEvaluator;
        }

        /// <summary>
        /// Retrieves detailed information about a commerce marketing promotion by name or ID.
        /// </summary>
        /// <param name="parameters">Parameters containing identifier and optional details flag.</param>
        /// <param name="context">Commerce Connect tool context.</param>
        /// <returns>Promotion details or error response.</returns>
        [
            OpalTool(Name = "promotion_detail"),
            Description("Retrieves detailed information about a commerce marketing promotion by name or ID. The identifier can be either the promotion name (case-insensitive search) or the promotion ID (ContentReference format like '123' or '123_456'). Returns promotion details including: ID, name, description, type, dates, active status, priority, coupon code, discount type, and excluded items. Set includeAdditionalDetails to true to also retrieve: ContentGuid, Created, Changed, CreatedBy, ChangedBy, and all promotion type properties with their metadata (attributes, types, descriptions). The response carries an AccessRights object saying what the signed-in user may do with the promotion - check it before offering an edit, clone, or delete."),
            OpalAuthorization]
        public async Task<object> ExecuteAsync(PromotionDetailParameters parameters, OpalToolContext context)
        {
            // Authorization runs before the identifier is checked, so an unauthorized caller with
            // an empty identifier gets the guard's answer, not a 400.
            var (_, denied) = await _guard.AuthorizeAsync<PromotionDetailTool>(context);
            if (denied is not null)
            {
                // The denial is reshaped into this tool's error shape; its Title becomes the Error
                // field, which is left out entirely when Title is null.
                return CreateErrorResponse(denied.Detail, denied.StatusCode, denied.Title);
            }

            // The try covers validation, both lookups and the response build, but not the guard
            // call above.
            try
            {
                // Null, empty and whitespace-only identifiers are rejected before any lookup.
                if (string.IsNullOrWhiteSpace(parameters.Identifier))
                {
                    // The 400 uses the same anonymous shape as other errors, without an Error
                    // member.
                    return CreateErrorResponse("Promotion name or ID is required", 400);
                }

                // Stays null unless one of the two lookups yields a promotion; null afterwards
                // means not found.
                PromotionData? promotion = null;

                // Try to parse as content reference (ID) first
                if (ContentReference.TryParse(parameters.Identifier, out var contentRef))
                {
                    // Any identifier that parses as a content reference, such as "123" or
                    // "123_456", is tried as an ID first, so a promotion literally named "123" is
                    // reached by name only if nothing loads as a promotion from reference 123.
                    try
                    {
                        // Any exception from this load, whatever its cause, is swallowed and
                        // treated as no match, which hands the identifier to the name lookup
                        // below.
                        promotion = _contentRepository.Get<PromotionData>(contentRef);
                    }
                    catch (Exception)
                    {
                        // If parsing as ID fails, try by name
                        promotion = null;
                    }
                }

                // If not found by ID, try by name
                if (promotion is null)
                {
                    // Reached both for identifiers that are not references and for references that
                    // failed to load; the raw identifier is passed unchanged as the name.
                    promotion = await _promotionService.GetPromotionDataAsync(parameters.Identifier);
                }

                // A promotion the caller cannot read is reported as not found, not "access denied",
                // so its existence is not disclosed to a caller without access.
                if (promotion is not null && !_accessEvaluator.HasAccess(promotion, AccessLevel.Read))
                {
                    // Clearing the promotion routes an unreadable one into the same 404 branch as
                    // a missing one.
                    promotion = null;
                }

                // From here on a non-null promotion is both found and readable by the caller.
                if (promotion is null)
                {
                    // The message echoes the identifier and names both possible causes, so a 404
                    // never tells the caller which one applied.
                    return CreateErrorResponse($"Promotion not available with identifier: {parameters.Identifier}. "
                        + "It does not exist, or you do not have access to it.", 404);
                }

                // The base URL is fetched only once a readable promotion is in hand; it may be
                // null, which BuildPromotionInfoAsync accepts.
                var baseUrl = await _promotionService.GetSiteBaseUrlAsync();
                // IncludeAdditionalDetails defaults to false, so a call that omits it gets only
                // the basic fields.
                var promotionInfo = await BuildPromotionInfoAsync(promotion, parameters.IncludeAdditionalDetails, baseUrl);

                // Success is the only path that returns the typed response, and its Promotion is
                // never null here.
                return new PromotionDetailResponse
                {
                    StatusCode = 200,
                    Message = "Promotion retrieved successfully.",
                    Promotion = promotionInfo
                };
            }
            catch (Exception ex)
            {
                // Any later failure, including in the base URL, display name, rights or property
                // lookups, becomes a 500; Message carries only the exception message, while Error
                // carries the exception's full ToString text.
                return CreateErrorResponse($"Error retrieving promotion: {ex.Message}", 500, ex.ToString());
            }
        }

        /// <summary>
        /// Builds the promotion information object from the promotion data.
        /// </summary>
        /// <param name="promotion">Promotion object.</param>
        /// <param name="includeAdditionalDetails">Include additional details flag.</param>
        /// <param name="baseUrl">URL to the Optimizely instance.</param>
        /// <returns>Promotion info with optional additional details.</returns>
        private async Task<PromotionDetailInfo> BuildPromotionInfoAsync(PromotionData promotion, bool includeAdditionalDetails, string? baseUrl)
        {
            // Handle proxy types - Commerce Connect may return proxy instances
            var actualType = GetActualType(promotion.GetType());
            
            var promotionInfo = new PromotionDetailInfo
            {
                Id = promotion.ContentLink.ToFormattedString(),
                Name = promotion.Name,
                Description = promotion.Description?.ToString() ?? string.Empty,
                IsActive = promotion.IsActive,
                PromotionType = _promotionService.ResolveDisplayName(actualType),
                SystemTypeName = actualType.Name,
                FullTypeName = actualType.FullName ?? actualType.Name,
                CampaignId = promotion.ParentLink?.ToFormattedString(),
                Priority = promotion.Priority,
                CouponCode = promotion.Coupon?.Code,
                DiscountType = promotion.DiscountType.ToString(),
                ValidFrom = promotion.Schedule?.ValidFrom,
                ValidUntil = promotion.Schedule?.ValidUntil,
                IsScheduled = promotion.Schedule is not null,
                ExcludedCatalogItems = promotion.ExcludedCatalogItems?.Select(x => x.ToString()).ToList() ?? new List<string>(),
                ExcludedItems = promotion.ExcludedItems?.Select(x => x.ToString()).ToList() ?? new List<string>(),
                HasRedemptionLimits = promotion.RedemptionLimits is not null,
                EditLinkUrl = baseUrl + "/ui/Commerce/marketing" + "#context=epi.cms.contentdata:///" + promotion.ContentLink.ToFormattedString(),
                AccessRights = _accessEvaluator.GetRights(promotion)
            };

            // Map banner if available
            if (!ContentReference.IsNullOrEmpty(promotion.Banner))
            {
                // Banner is set only for a non-empty reference and otherwise stays null.
                promotionInfo.Banner = _urlResolver.GetUrl(promotion.Banner);

            }

            // Add additional details if requested
            if (includeAdditionalDetails)
            {
                // Audit fields and Properties are set only when requested; otherwise they stay
                // null in the response.
                promotionInfo.ContentGuid = promotion.ContentGuid;
                promotionInfo.Created = promotion.Created;
                promotionInfo.Changed = promotion.Changed;
                promotionInfo.CreatedBy = promotion.CreatedBy;
                promotionInfo.ChangedBy = promotion.ChangedBy;

                // Use FullName for nested types, fallback to Name if not available
                var fullTypeName = actualType.FullName ?? actualType.Name;
                // Property metadata is looked up by the unproxied type's full name, the same value
                // already placed in FullTypeName.
                var properties = await _promotionService.GetPromotionPropertiesAsync(fullTypeName);
                // Each property description from the service is copied field by field into the
                // response type, keeping the service's order.
                promotionInfo.Properties = properties.Select(p => new PromotionPropertyDetail
                {
                    Name = p.Name,
                    Path = p.Path,
                    TypeName = p.TypeName,
                    FullTypeName = p.FullTypeName,
                    DisplayName = p.DisplayName,
                    Description = p.Description,
                    GroupName = p.GroupName,
                    Order = p.Order,
                    Prompt = p.Prompt,
                    IsRequired = p.IsRequired,
                    IsCollection = p.IsCollection,
                    IsNestedType = p.IsNestedType,
                    MinValue = p.MinValue,
                    MaxValue = p.MaxValue,
                    MaxLength = p.MaxLength,
                    DefaultValue = p.DefaultValue,
                    UIHint = p.UIHint,
                    Attributes = p.Attributes
                }).ToList();
            }

            // The same object is returned whether or not extra details were added; a null
            // Properties list tells callers they were not requested.
            return promotionInfo;
        }

        /// <summary>
        /// Creates a standardized error response.
        /// </summary>
        private static object CreateErrorResponse(string message, int statusCode, string? error = null)
        {
            // Two anonymous shapes: the Error member exists only when error text is given, so
            // callers without detail see just Message and StatusCode.
            return error is not null
                ? new { Message = message, StatusCode = statusCode, Error = error }
                : new { Message = message, StatusCode = statusCode };
        }

        /// <summary>
        /// Gets the actual type from a potentially proxied type.
        /// Commerce Connect may return proxy instances, so we need to unproxy to get the real type.
        /// </summary>
        private static Type GetActualType(Type type)
        {
            // Check if this is a proxy type by looking for _DynamicProxy or a Proxy suffix in the type name
            if (type.Name.Contains("_DynamicProxy") || type.Name.EndsWith("Proxy"))
            {
                // For proxy types, the base type is usually the actual type
                var baseType = type.BaseType;
                // Only proxy-looking names are unwrapped, and only one level. A type whose name
                // contains "_DynamicProxy" or ends in "Proxy", and whose base is not object,
                // reports its base class instead. Example: a generated
                // "BuyQuantityGetFreeItemsProxy" deriving from BuyQuantityGetFreeItems resolves to
                // BuyQuantityGetFreeItems. The name test applies to any type, so a non-proxy class
                // whose name ends in "Proxy" is also replaced by its base.
                if (baseType is not null && baseType != typeof(object))
                {
                    return baseType;
                }
            }

            // Non-proxy types, and proxy-named types whose base is object or absent, are returned
            // unchanged.
            return type;
        }
    }

    /// <summary>
    /// Parameters for retrieving promotion detail.
    /// </summary>
    [Description("Parameters for retrieving detailed information about a specific promotion.")]
    class PromotionDetailParameters
    {
        /// <summary>
        /// The promotion identifier. Can be either a name (string) or ID (ContentReference format).
        /// Name-based search is case-insensitive.
        /// </summary>
        [Required]
        [Description("Required. The promotion name or ID (ContentReference format). Examples: 'Summer Sale Discount' (name) or '123' or '123_456' (ID).")]
        public required string Identifier { get; set; }

        /// <summary>
        /// Whether to include additional details: ContentGuid, Created, Changed, CreatedBy, ChangedBy,
        /// and complete Properties list with metadata (attributes, types, descriptions).
        /// </summary>
        [Description("Optional. Set to true to include additional details: audit info (ContentGuid, Created, Changed, CreatedBy, ChangedBy) and all promotion type properties with metadata (attributes, types, descriptions). Default is false.")]
        public bool IncludeAdditionalDetails { get; set; }
    }

    /// <summary>
    /// Response model for promotion detail retrieval.
    /// </summary>
    [Description("Response model containing the result of the promotion detail retrieval operation.")]
    class PromotionDetailResponse
    {
        /// <summary>
        /// HTTP status code of the operation.
        /// </summary>
        [Description("The HTTP status code. 200 = success, 400 = bad request, 404 = not found, 500 = server error.")]
        public int StatusCode { get; set; }

        /// <summary>
        /// Operation message.
        /// </summary>
        [Description("A message describing the result of the operation.")]
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// The retrieved promotion with all its information.
        /// </summary>
        [Description("The detailed promotion information. Null if the promotion was not found.")]
        public PromotionDetailInfo? Promotion { get; set; }
    }

    /// <summary>
    /// Comprehensive information about a promotion.
    /// </summary>
    [Description("Comprehensive information about a promotion including configuration, scheduling, and metadata.")]
    class PromotionDetailInfo
    {
        /// <summary>
        /// The unique promotion identifier (ContentReference).
        /// </summary>
        [Description("The promotion ID in ContentReference format (e.g., '123' or '123_456').")]
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// The promotion name.
        /// </summary>
        [Description("The promotion display name.")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The promotion description.
        /// </summary>
        [Description("The promotion description text.")]
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// The display name of the promotion type, matching the Commerce UI
        /// (e.g., "Buy Quantity Get Free Items").
        /// </summary>
        [Description("The promotion type display name matching the Commerce UI (e.g., 'Buy Quantity Get Free Items'). Use this or SystemTypeName when filtering or creating promotions.")]
        public string PromotionType { get; set; } = string.Empty;

        /// <summary>
        /// The system type name (class name) of the promotion.
        /// </summary>
        [Description("The system type name (CLR class name, e.g., 'BuyQuantityGetFreeItems'). Also accepted when creating or filtering promotions.")]
        public string SystemTypeName { get; set; } = string.Empty;

        /// <summary>
        /// The full type name including namespace.
        /// </summary>
        [Description("The full promotion type name including namespace.")]
        public string FullTypeName { get; set; } = string.Empty;

        /// <summary>
        /// Whether the promotion is currently active.
        /// </summary>
        [Description("Whether the promotion is currently active and can be applied.")]
        public bool IsActive { get; set; }

        /// <summary>
        /// The campaign ID this promotion belongs to (parent).
        /// </summary>
        [Description("The parent campaign ID (ContentReference format). Null if not associated with a campaign.")]
        public string? CampaignId { get; set; }

        /// <summary>
        /// The display priority of the promotion (lower number = higher priority).
        /// </summary>
        [Description("The promotion priority. Lower numbers = higher priority. Used when multiple promotions could apply.")]
        public int Priority { get; set; }

        /// <summary>
        /// The coupon code for the promotion.
        /// </summary>
        [Description("The coupon code for this promotion. Null if no coupon is required.")]
        public string? CouponCode { get; set; }

        /// <summary>
        /// The banner image URL for the promotion.
        /// </summary>
        [Description("The banner image URL (includes hostname). Null if no banner is configured.")]
        public string? Banner { get; set; }

        /// <summary>
        /// The discount type (Amount, Percentage, FreeItem, etc.).
        /// </summary>
        [Description("The discount type (e.g., 'PercentageDiscount', 'AmountDiscount', 'FreeItem').")]
        public string DiscountType { get; set; } = string.Empty;

        /// <summary>
        /// Whether the promotion has redemption limits.
        /// </summary>
        [Description("Whether the promotion has redemption limits (per customer or total usage limits).")]
        public bool HasRedemptionLimits { get; set; }

        /// <summary>
        /// The start date of the promotion schedule.
        /// </summary>
        [Description("The promotion start date/time. Null if inheriting schedule from parent campaign.")]
        public DateTime? ValidFrom { get; set; }

        /// <summary>
        /// The end date of the promotion schedule.
        /// </summary>
        [Description("The promotion end date/time. Null if inheriting schedule from parent campaign.")]
        public DateTime? ValidUntil { get; set; }

        /// <summary>
        /// Whether the promotion has its own schedule (true) or inherits from campaign (false).
        /// </summary>
        [Description("Whether the promotion has its own schedule. If false, uses parent campaign schedule.")]
        public bool IsScheduled { get; set; }

        /// <summary>
        /// List of catalog item IDs excluded from this promotion (as strings in ContentReference format).
        /// </summary>
        [Description("List of catalog item IDs excluded from this promotion (ContentReference format).")]
        public List<string> ExcludedCatalogItems { get; set; } = new();

        /// <summary>
        /// List of content item IDs excluded from this promotion (as strings in ContentReference format).
        /// </summary>
        [Description("List of content item IDs excluded from this promotion (ContentReference format).")]
        public List<string> ExcludedItems { get; set; } = new();

        /// <summary>
        /// Content GUID. Only included when includeAdditionalDetails=true.
        /// </summary>
        [Description("The unique content GUID. Only included when IncludeAdditionalDetails is true.")]
        public Guid? ContentGuid { get; set; }

        /// <summary>
        /// When the promotion was created. Only included when includeAdditionalDetails=true.
        /// </summary>
        [Description("When the promotion was created. Only included when IncludeAdditionalDetails is true.")]
        public DateTime? Created { get; set; }

        /// <summary>
        /// When the promotion was last changed. Only included when includeAdditionalDetails=true.
        /// </summary>
        [Description("When the promotion was last modified. Only included when IncludeAdditionalDetails is true.")]
        public DateTime? Changed { get; set; }

        /// <summary>
        /// Username who created the promotion. Only included when includeAdditionalDetails=true.
        /// </summary>
        [Description("Username who created the promotion. Only included when IncludeAdditionalDetails is true.")]
        public string? CreatedBy { get; set; }

        /// <summary>
        /// Username who last modified the promotion. Only included when includeAdditionalDetails=true.
        /// </summary>
        [Description("Username who last modified the promotion. Only included when IncludeAdditionalDetails is true.")]
        public string? ChangedBy { get; set; }

        /// <summary>
        /// Complete list with all promotion type properties and their details.
        /// Only included when includeAdditionalDetails=true.
        /// </summary>
        [Description("All properties for this promotion type with metadata. Only included when IncludeAdditionalDetails is true.")]
        public List<PromotionPropertyDetail>? Properties { get; set; }

        /// <summary>
        /// What the signed-in user may do with this promotion. Changing a promotion requires
        /// both edit and publish, because every save publishes. Check this before offering an
        /// edit, clone, or delete.
        /// </summary>
        [Description("What the signed-in user may do with this promotion (view/create/edit/delete/publish). Changing a promotion requires BOTH edit and publish, because every promotion save publishes. Check this before offering an edit, clone, or delete.")]
        public CommerceAccessRights AccessRights { get; set; }

        /// <summary>
        /// Edit link URL for the promotion within the specified domain.
        /// </summary>
        [Description("URL to edit this promotion in the Commerce admin interface. Display as a clickable link.")]
        public string EditLinkUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// Detailed information about a promotion property.
    /// </summary>
    [Description("Detailed information about a promotion property.")]
    class PromotionPropertyDetail
    {
        /// <summary>
        /// The property name.
        /// </summary>
        [Description("The property name.")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The property path (uses underscore notation for nested properties).
        /// </summary>
        [Description("The property path. Uses underscore notation for nested properties (e.g., 'Condition_RequiredQuantity').")]
        public string Path { get; set; } = string.Empty;

        /// <summary>
        /// The property type (CLR type name).
        /// </summary>
        [Description("The property type (e.g., 'Int32', 'String', 'Decimal').")]
        public string TypeName { get; set; } = string.Empty;

        /// <summary>
        /// The full type name including namespace.
        /// </summary>
        [Description("The full type name including namespace.")]
        public string FullTypeName { get; set; } = string.Empty;

        /// <summary>
        /// The display name attribute value.
        /// </summary>
        [Description("The display name from Display attribute.")]
        public string? DisplayName { get; set; }

        /// <summary>
        /// The description attribute value.
        /// </summary>
        [Description("The property description from Description or Display attribute.")]
        public string? Description { get; set; }

        /// <summary>
        /// The group name for UI organization.
        /// </summary>
        [Description("The group name for organizing properties in the UI.")]
        public string? GroupName { get; set; }

        /// <summary>
        /// The order for display.
        /// </summary>
        [Description("The display order for this property.")]
        public int? Order { get; set; }

        /// <summary>
        /// The prompt text.
        /// </summary>
        [Description("The prompt or placeholder text for this property.")]
        public string? Prompt { get; set; }

        /// <summary>
        /// The required attribute status.
        /// </summary>
        [Description("Whether the property is marked with RequiredAttribute.")]
        public bool IsRequired { get; set; }

        /// <summary>
        /// List of all attributes as strings.
        /// </summary>
        [Description("List of attribute names applied to this property.")]
        public List<string> Attributes { get; set; } = new();

        /// <summary>
        /// Whether the property is a collection type.
        /// </summary>
        [Description("Whether the property is a collection type.")]
        public bool IsCollection { get; set; }

        /// <summary>
        /// Whether the property is a nested type.
        /// </summary>
        [Description("Whether this property is a nested complex type.")]
        public bool IsNestedType { get; set; }

        /// <summary>
        /// Range constraint - minimum value.
        /// </summary>
        [Description("The minimum allowed value for numeric properties.")]
        public object? MinValue { get; set; }

        /// <summary>
        /// Range constraint - maximum value.
        /// </summary>
        [Description("The maximum allowed value for numeric properties.")]
        public object? MaxValue { get; set; }

        /// <summary>
        /// String length constraint - max length.
        /// </summary>
        [Description("The maximum length for string properties.")]
        public int? MaxLength { get; set; }

        /// <summary>
        /// Default value.
        /// </summary>
        [Description("The default value for this property.")]
        public object? DefaultValue { get; set; }

        /// <summary>
        /// UI hint.
        /// </summary>
        [Description("The UI hint indicating how this property should be rendered.")]
        public string? UIHint { get; set; }
    }
}
