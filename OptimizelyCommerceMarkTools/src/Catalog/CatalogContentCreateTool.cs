/*
 * Creates catalog content in two calls, with a user confirmation between them. The first call
 * authorizes the caller and resolves a parent given by code or name into ParentLink; catalogs skip
 * this because they go at the root. It then returns a confirmation island instead of creating
 * anything. When the user confirms, the island's fields carry name, type and parent to
 * ConfirmCreateContent. That call re-authorizes, validates, creates through ICatalogContentService
 * and reads the item back. It returns the code, publish state and an edit link, or a 400, 404 or
 * 500 error response.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using EPiServer.Logging;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model;
using Optimizely.Commerce.Mark.Core.Security;
using Optimizely.Commerce.Mark.Tools;
using EPiServer.Core;
using Optimizely.Opal.Tools;
using System.Collections.Generic;
using Mediachase.Commerce.Catalog;

namespace Optimizely.Commerce.Mark.Tools.Catalog;

[CommerceToolPermission(CommerceToolScope.Catalog)]

internal class CatalogContentCreateTool
{
    /// <summary>
    /// A single static logger shared by all instances; every log call tags the tool name
    /// 'catalog_content_create'.
    /// </summary>
    private static readonly ILogger _logger = LogManager.GetLogger(typeof(CatalogContentCreateTool));
    private const string ConfirmationTitle = "Confirm Content Creation";
    private const string SuccessMessage = "Content created successfully";
    private const string EditContentLinkText = "Click here to edit content";
    private readonly ICatalogContentService _catalogContentService;
    private readonly CommerceToolGuard _guard;
    /// <summary>
    /// Used only by the callback, which passes the current HttpContext to
    /// ToolResponseStatus.WithHttpStatus together with the response.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;

    public CatalogContentCreateTool(ICatalogContentService catalogContentService, CommerceToolGuard guard, IHttpContextAccessor httpContextAccessor)
    {
        _catalogContentService = catalogContentService;
        _guard = guard;
        _httpContextAccessor = httpContextAccessor;
    }

    [OpalTool(Name = "catalog_content_create")]
    [Description(
        "Creates new catalog content (Catalog, Node/Category, Product, or Variant). USE THIS TOOL WHEN user wants to create new catalog content. \n" +
        "REQUIRED PARAMETERS: - Name: Display name for new content - ContentType: Fully qualified type name (e.g., 'EPiServer.Reference.Commerce.Site.Features.Product.Models.FashionProduct') - ParentLink: ContentReference of parent catalog or category node. ALWAYS REQUIRED as a parameter, but when you do not already have its ContentReference, leave ParentLink empty (or '0') and use ParentCode (the user gave its code) or ParentName (the user gave its display name) instead - this tool resolves either for you, so there is no need to call 'catalog_content_detail' first just to get a ContentLink. When creating a Catalog, ParentLink/ParentCode/ParentName is IGNORED - a catalog always goes at the catalog root - so do NOT look one up for a catalog, pass '0' for ParentLink. \n" +
        "CREATING A VARIANT FOR A PRODUCT: Variants do not live under their product in the content tree — they live under a node — but they are shown under their product in the Catalog UI via a ProductVariation relation. To create a variant and link it to its product, simply NAME THE PRODUCT AS THE PARENT: ParentLink, ParentCode or ParentName identifies the product. The tool automatically uses the product's own parent node as the tree location and creates the ProductVariation relation, so the variant appears under the product in the UI. The same applies to a Bundle parent (BundleEntry relation) and a Package parent (PackageEntry relation). Naming a NODE as the parent creates the entry under that node with NO relation - so if the user said 'add a variant to Product A', name Product A as the parent, not the node it sits in. The user will see ONE confirmation dialog and the variant will appear under the product in the Catalog UI after creation. \n" +
        "RESOLVING ParentCode / ParentName: each is resolved the same way - a code is looked up directly; a name is matched case-insensitively against every catalog, category, product and variant the caller may read, with no need to say what kind of content it is. If a code or a name is unique it resolves automatically; if a name matches several items, the call is refused (400) naming every match so you can retry with its ContentReference instead, or run 'catalog_content_search' to look it up with more criteria; if nothing matches, it is refused (404). Prefer ParentLink directly when you already have the ContentReference (e.g. from a prior tool response); use ParentCode when the user gave a code; use ParentName when the user only gave a display name. \n" +
        "IF YOU DON'T KNOW WHICH CONTENT TYPES ARE AVAILABLE:    - call 'catalog_content_types_list' tool with appropriate BaseType:      * 'Catalog' for catalogs      * 'Node' for categories/nodes      * 'Entry' for products/variants    - Show list to user to select from    - Use FullName from response as ContentType parameter \n" +
        "The user will see a confirmation dialog before content is created. \n" +
        "AFTER CREATION the response message ends with a markdown link to the new content in the Catalog UI, and the same URL is in the link field. Show that link to the user as-is. \n" +
        "EXAMPLES: - User: 'Create product Blue Shirt in Summer Collection' → ParentName: 'Summer Collection', get the type via content_types_list, then create - User: 'Create variant Shoes 1 for Product A' → ParentName: 'Product A', pick a variant type, call this tool - User provides a ContentReference directly → use it as ParentLink as-is"
    )]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(
        CreateContentParameters parameters,
        OpalToolContext context)
    {
        var refusal = (await _guard.AuthorizeAsync<CatalogContentCreateTool>(context)).Refusal;
        // Here a refusal is wrapped by CommerceAccessRefusal.ForCatalog, whereas the Graph tools
        // return the guard's refusal as it is.
        if (refusal is not null) return CommerceAccessRefusal.ForCatalog(refusal);

        CatalogToolLog.Invoked(_logger, "catalog_content_create", parameters);

        // A catalog always goes at the catalog root - it has no parent node, so there is nothing to
        // resolve: skip it, leaving ParentLink exactly as supplied (the catalog root), e.g. '0'.
        if (!_catalogContentService.IsCatalogContentType(parameters.ContentType))
        {
            // Resolution may rewrite parameters.ParentLink. It must run before the island is
            // built, because the island copies ParentLink into its hidden field.
            var error = ResolveParentIdentifier(parameters);
            if (error is not null) return error;
        }

        // Nothing is created yet. The returned island is the confirmation dialog, and creation
        // happens only when its action calls back.
        return CreateConfirmationIsland(parameters);
    }

    /// <summary>
    /// Returns null when the parent is usable, or an error response otherwise. The second argument
    /// tells the resolver whether ParentLink is already set. The lambda writes any resolved
    /// reference back into parameters.ParentLink, and failures go through ResolutionError.
    /// Candidates are passed as ParentCode, then ParentName, each paired with its parameter name.
    /// </summary>
    private ToolErrorResponse? ResolveParentIdentifier(CreateContentParameters parameters)
    {
        return CatalogIdentifierResolution.ResolveInto<ToolErrorResponse>(
            _catalogContentService,
            !ContentReference.IsNullOrEmpty(parameters.ParentLink),
            null,
            link => parameters.ParentLink = link,
            ResolutionError,
            (parameters.ParentCode, nameof(CreateContentParameters.ParentCode)),
            (parameters.ParentName, nameof(CreateContentParameters.ParentName)));
    }

    /// <summary>
    /// An ambiguous match gives 400, so the assistant can retry with one of the listed matches. Any
    /// other failure is treated as not found and gives 404. Both outcomes are logged as rejections
    /// before the response is returned.
    /// </summary>
    private ToolErrorResponse ResolutionError(IdentifierRefusal refusal)
    {
        if (refusal.Resolution.IsAmbiguous)
        {
            var message = CatalogIdentifierResolution.AmbiguousMessage(refusal,
                "Call this tool again with its ContentReference instead, or use 'catalog_content_search' to see them all.",
                "items");
            CatalogToolLog.Rejected(_logger, "catalog_content_create", 400, message);
            return CreateErrorResponse(message, 400);
        }

        var notFound = CatalogIdentifierResolution.NotFoundMessage(refusal,
            "Check the spelling, or pass its ContentReference (format 'ID__Provider') if you have one.",
            "catalog content");
        CatalogToolLog.Rejected(_logger, "catalog_content_create", 404, notFound);
        return CreateErrorResponse(notFound, 404);
    }

    /// <summary>
    /// Second step. It runs when the user presses confirm in the island and works from the values
    /// the island sent back, not from the first call's parameters.
    /// </summary>
    [OpalToolCallback]
    public async Task<object> ConfirmCreateContent(
        CreateContentCallbackRequest parameters,
        OpalCallbackContext context)
    {
        // Re-check on the follow-up call: auth is re-resolved here and never carried across from the island.
        var refusal = (await _guard.AuthorizeAsync<CatalogContentCreateTool>(context)).Refusal;
        // Authorization is checked again before any work. On refusal nothing is created, and the
        // refusal is wrapped the same way as in ExecuteAsync.
        object response = refusal is null
            ? ConfirmCreateContentCore(parameters)
            : CommerceAccessRefusal.ForCatalog(refusal);
        return ToolResponseStatus.WithHttpStatus(_httpContextAccessor.HttpContext, response);
    }

    private object ConfirmCreateContentCore(CreateContentCallbackRequest parameters)
    {
        CatalogToolLog.Invoked(_logger, "catalog_content_create", parameters);

        try
        {
            // Only Name and ContentType are checked here; the parent is parsed just before
            // creation.
            var validationError = ValidateParameters(parameters);
            if (validationError != null)
            {
                CatalogToolLog.Rejected(_logger, "catalog_content_create", validationError.StatusCode, validationError.Message);
                return validationError;
            }

            // Declared outside the try so the values outlive it; a normal return from
            // CreateContent overwrites both from its result.
            var createdContentLink = ContentReference.EmptyReference;
            var published = false;
            try
            {
                // The parent comes back from the island as text, e.g. '5__CatalogContent', and is
                // parsed back into a ContentReference for CreateContent.
                ContentReference.TryParse(parameters.ParentLink, out var parentContentLink);
                var createResult = _catalogContentService.CreateContent(parentContentLink, parameters.Name, parameters.ContentType);
                createdContentLink = createResult.Link;
                published = createResult.Published;
            }
            catch (CommerceAccessDeniedException accessDenied)
            {
                // A permission failure inside the service is turned into the same catalog refusal
                // shape the guard produces.
                return CommerceAccessRefusal.ForCatalog(accessDenied);
            }
            catch (ArgumentException ex)
            {
                // ArgumentException, including subclasses such as ArgumentNullException, is
                // treated as a caller mistake and answered with 400.
                CatalogToolLog.Rejected(_logger, "catalog_content_create", 400, ex.Message);
                return CreateErrorResponse("Invalid parameters: " + ex.Message, 400);
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException is treated as a server-side failure, logged with the
                // exception and answered with 500. Other exception types go to the outer catch.
                CatalogToolLog.Failed(_logger, "catalog_content_create", ex);
                return CreateErrorResponse("Content creation failed: " + ex.Message, 500);
            }

            // Covers the case where CreateContent returns without throwing but with an empty link.
            // The read-back and the success response are then skipped.
            if (createdContentLink == ContentReference.EmptyReference)
            {
                CatalogToolLog.Rejected(_logger, "catalog_content_create", 500, $"Content creation returned no link for parent '{parameters.ParentLink}'");
                return CreateErrorResponse("Content creation failed", 500);
            }

            // Read the created content back so the response and the logged properties show what the editors
            // actually got (display settings, assets, content assets, seo) rather than what was requested.
            var createdDetails = _catalogContentService.GetContentDetails(createdContentLink);
            // Only catalog, node and entry details carry a code. Any other details type, or a null
            // result, which the discard also matches, yields an empty string.
            var createdCode = createdDetails switch
            {
                CatalogDetails catalog => catalog.Code,
                NodeDetails node => node.Code,
                EntryDetails entry => entry.Code,
                _ => string.Empty
            };

            // Logs the requested type and name against the real link and code, e.g. 'created
            // FashionProduct 'Blue Shirt' as 75__CatalogContent'.
            CatalogToolLog.Succeeded(_logger, "catalog_content_create",
                $"created {parameters.ContentType} '{parameters.Name}' as {createdContentLink.ToFormattedString()} " +
                $"(code '{createdCode}', published: {published})");
            CatalogToolLog.ContentProperties(_logger, "catalog_content_create", "created", createdDetails);

            // The wording depends on the publish state. A caller who may create but not publish
            // gets the draft notice, so the user learns the content is not live yet.
            var response = new CreateContentResponse
            {
                StatusCode = 200,
                Message = published
                    ? SuccessMessage
                    : $"{SuccessMessage} It was saved as an unpublished draft because you do not have publish access, so it is not visible on the site yet.",
                Link = EditContentLink(createdContentLink),
                Contents = new List<CreateContentInfoResponse>
                {
                    new()
                    {
                        // Name echoes the request, while ContentLink, Code and Published come from
                        // the created item.
                        Name = parameters.Name,
                        ContentLink = createdContentLink,
                        Code = createdCode ?? string.Empty,
                        Published = published
                    }
                }
            };

            // Must run after Link is assigned, since it appends the link only when one exists.
            FormatSuccessMessage(response);
            return response;
        }
        catch (Exception ex)
        {
            // Catches anything not handled inside, such as a failure in the read-back. Unlike the
            // inner catches, it also fills Error with the full exception text.
            CatalogToolLog.Failed(_logger, "catalog_content_create", ex);
            return CreateErrorResponse($"Error creating content: {ex.Message}", 500, ex.ToString());
        }
    }

    /// <summary>
    /// Example: the message 'Content created successfully' with a link becomes that message, a
    /// blank line, then '[Click here to edit content](url)'. A null or empty link, or a status
    /// other than 200, leaves the message unchanged.
    /// </summary>
    private static void FormatSuccessMessage(CreateContentResponse response)
    {
        if (response.StatusCode == 200 && !string.IsNullOrEmpty(response.Link))
        {
            response.Message = $"{response.Message}\n\n[{EditContentLinkText}]({response.Link})";
        }
    }

    /// <summary>
    /// A failure to build the link is logged and returned as null instead of failing the request,
    /// because by this point the content already exists.
    /// </summary>
    private string? EditContentLink(ContentReference contentLink)
    {
        try
        {
            return _catalogContentService.GenerateContentEditLink(contentLink);
        }
        catch (Exception ex)
        {
            CatalogToolLog.Failed(_logger, "catalog_content_create", ex);
            return null;
        }
    }

    /// <summary>
    /// Builds a dialog with one island whose field names (key, name, contentType, parentLink) match
    /// the properties of CreateContentCallbackRequest apart from case. Those fields carry the
    /// values into ConfirmCreateContent.
    /// </summary>
    private static IslandResponse CreateConfirmationIsland(CreateContentParameters parameters)
    {
        // ParentLink is turned into text for the hidden field, e.g. '5__CatalogContent'; a null
        // reference becomes an empty string.
        var parent = parameters.ParentLink?.ToFormattedString() ?? string.Empty;

        return new IslandResponse
        {
            Configuration =
            {
                Islands =
                [
                    new Island
                    {
                        Fields =
                        [
                            new IslandField
                            {
                                Name = "key",
                                Label = "Title",
                                Type = "string",
                                Value = ConfirmationTitleFor(parameters.Name),
                                Hidden = true,
                            },
                            new IslandField
                            {
                                Name = "name",
                                Label = "Content Name",
                                Type = "string",
                                Value = parameters.Name
                            },
                            new IslandField
                            {
                                Name = "contentType",
                                Label = "Content Type",
                                Type = "string",
                                Value = parameters.ContentType
                            },
                            new IslandField
                            {
                                Name = "parentLink",
                                Label = "Parent Link",
                                Type = "string",
                                Value = parent,
                                Hidden = true
                            }
                        ],
                        Actions =
                        [
                            new IslandAction
                            {
                                // Endpoint uses nameof, so the confirm action keeps pointing at
                                // ConfirmCreateContent if the method is renamed.
                                Name = "confirm",
                                Label = "Confirm Create Content",
                                Operation = "create",
                                Endpoint = nameof(ConfirmCreateContent)
                            }
                        ]
                    }
                ]
            }
        };
    }

    /// <summary>
    /// A null or blank name falls back to the bare title; 'Blue Shirt' gives 'Confirm Content
    /// Creation: Blue Shirt'.
    /// </summary>
    private static string ConfirmationTitleFor(string? name) =>
        string.IsNullOrWhiteSpace(name)
            ? ConfirmationTitle
            : ConfirmationTitle + ": " + name;

    /// <summary>
    /// Returns the first failing rule as a 400 error, or null when Name and ContentType are both
    /// non-empty. Values made only of whitespace pass.
    /// </summary>
    private static ToolErrorResponse? ValidateParameters(CreateContentCallbackRequest parameters)
    {
        if (string.IsNullOrEmpty(parameters.Name))
            return CreateErrorResponse("Content name is required", 400);

        if (string.IsNullOrEmpty(parameters.ContentType))
            return CreateErrorResponse("Content type is required", 400);

        return null;
    }

    /// <summary>
    /// Single factory for every error response. Error stays null except when the outer catch passes
    /// the exception text.
    /// </summary>
    private static ToolErrorResponse CreateErrorResponse(string message, int statusCode, string? error = null)
    {
        return new ToolErrorResponse
        {
            Message = message,
            StatusCode = statusCode,
            Error = error
        };
    }
}
