/*
 * Answers an assistant's request for creatable catalog content types. The guard authorizes the
 * call first. The tool then reads every type from the content type service, and BaseType swaps
 * that set for the catalog, node or entry subset. The result is projected to Name/FullName pairs
 * inside a 200 response. An empty full set returns a 404 problem, and an unknown BaseType a 400
 * problem. Every outcome is logged through CatalogToolLog under the same tool name.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Catalog;

/// <summary>
/// Lists concrete content types available for catalog content creation.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class ListCatalogContentTypesTool
{
    /// <summary>
    /// One static logger is shared by all instances.
    /// </summary>
    private static readonly ILogger _logger = LogManager.GetLogger(typeof(ListCatalogContentTypesTool));
    private readonly IContentTypesService _contentTypesService;
    private readonly CommerceToolGuard _guard;

    public ListCatalogContentTypesTool(IContentTypesService contentTypesService, CommerceToolGuard guard)
    {
        _contentTypesService = contentTypesService;
        _guard = guard;
    }

    /// <summary>
    /// The assistant reads this description, so the BaseType values it lists must match the switch
    /// cases exactly. FullName is what it should pass on.
    /// </summary>
    [OpalTool(Name = ToolNames.CatalogContentTypesToolName)]
    [OpalAuthorization("OptiID", "default", required: true)]
    [Description("Lists all available catalog content types for creating new content. " +
        "USE THIS TOOL WHEN: (1) User wants to create content but you don't know what types are available " +
        "(2) User asks 'what product types can I create?' or 'what types are available?' " +
        "(3) Before calling catalog_content_create to discover available ContentType values \n" +
        "REQUIRED PARAMETER: BaseType - Must be EXACTLY one of: 'Catalog', 'Node', or 'Entry' " +
        "- 'Catalog' = List catalog types (CatalogContent) " +
        "- 'Node' = List category/node types (NodeContent, custom node types) " +
        "- 'Entry' = List product/variant types (ProductContent, VariationContent, FashionProduct, FashionVariant, etc.) \n" +
        "RETURNS: List of types with Name and FullName. Use FullName as ContentType parameter when calling catalog_content_create. \n" +
        "EXAMPLES: " +
        "- Before creating product: {BaseType: 'Entry'} → Returns FashionProduct, FashionVariant, etc. " +
        "- Before creating category: {BaseType: 'Node'} → Returns NodeContent, FashionNode, etc. " +
        "- Before creating catalog: {BaseType: 'Catalog'} → Returns CatalogContent")]
    public async Task<object> ExecuteAsync(ListContentTypesParameters parameters, OpalToolContext context)
    {
        // Authorization runs before anything is logged or read. A non-null refusal is returned
        // as-is as the tool result, and the first tuple element is not used.
        var (_, refusal) = await _guard.AuthorizeAsync<ListCatalogContentTypesTool>(context);
        if (refusal != null)
            return refusal;

        _logger.Invoked(ToolNames.CatalogContentTypesToolName, parameters);

        var allTypes = _contentTypesService.GetAllTypes();
        // This check runs on the full set before any filtering, so a 404 depends only on whether
        // any types exist at all.
        if (allTypes == null || !allTypes.Any())
        {
            _logger.Rejected(ToolNames.CatalogContentTypesToolName, StatusCodes.Status404NotFound, "No types found");
            return Results.Problem("No types found", statusCode: StatusCodes.Status404NotFound);
        }

        // String switch matching is case-sensitive and ordinal, so "entry" or "ENTRY" goes to the
        // default branch and is refused.
        switch (parameters.BaseType)
        {
            case "Catalog":
                allTypes = _contentTypesService.GetCustomCatalogTypes();
                break;
            case "Node":
                allTypes = _contentTypesService.GetAllNodeTypes();
                break;
            case "Entry":
                allTypes = _contentTypesService.GetAllEntryTypes();
                break;
            default:
                var unknownBaseType = $"BaseType '{parameters.BaseType}' is not one of 'Catalog', 'Node' or 'Entry'.";
                _logger.Rejected(ToolNames.CatalogContentTypesToolName, StatusCodes.Status400BadRequest, unknownBaseType);
                return Results.Problem(unknownBaseType, statusCode: StatusCodes.Status400BadRequest);
        }

        // FullName falls back to Name when null. A type without a namespace therefore still has a
        // usable FullName.
        var types = allTypes.Select(ct => new ContentTypeInfo
        {
            Name = ct.Name,
            FullName = ct.FullName ?? ct.Name
        }).ToList();

        // The logged count is the number of items in the filtered list.
        _logger.Succeeded(ToolNames.CatalogContentTypesToolName,
            $"returned {types.Count} '{parameters.BaseType}' type(s)");

        return new ListContentTypesResponse
        {
            StatusCode = StatusCodes.Status200OK,
            Message = "Catalog content types retrieved successfully.",
            Types = types
        };
    }
}

/// <summary>
/// Bound from the assistant's call arguments. BaseType carries both a validation attribute and the
/// C# required modifier.
/// </summary>
[Description("Parameters for listing concrete content types.")]
internal class ListContentTypesParameters
{
    [Description("The base type to filter. Must be one of: 'Catalog', 'Node', or 'Entry'.")]
    [Required]
    public required string BaseType { get; set; }
}

/// <summary>
/// Success payload. StatusCode is always 200 when this type is built.
/// </summary>
[Description("Response containing the filtered list of catalog content types.")]
internal class ListContentTypesResponse
{
    [Description("HTTP status code. 200 means types were retrieved successfully.")]
    public int StatusCode { get; set; }
    [Description("A human-readable message describing the outcome.")]
    public string Message { get; set; } = string.Empty;
    [Description("List of content types matching the requested base type.")]
    public List<ContentTypeInfo> Types { get; set; } = [];
}

/// <summary>
/// One projected content type.
/// </summary>
[Description("Details of a single content type.")]
internal class ContentTypeInfo
{
    [Description("The short display name of the content type. Example: 'FashionProduct'")]
    public string Name { get; set; } = string.Empty;
    [Description("The fully qualified type name including namespace. Example: 'MyStore.Models.FashionProduct'")]
    public string FullName { get; set; } = string.Empty;
}
