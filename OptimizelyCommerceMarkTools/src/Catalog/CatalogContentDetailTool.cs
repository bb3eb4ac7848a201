/*
 * Serves the catalog_content_detail tool, which returns one catalog item in full. The guard
 * authorizes the call first. An optional language is then resolved, and the first non-empty
 * identifier picks the lookup, in the order Name, then Code, then ContentLink. Both the Name path
 * and the Code/ContentLink path finish the same way: the edit link is built from the item's
 * ContentLink, the version list is attached, and the markdown link is appended to Message last.
 * Building the link and listing versions each swallow their own failures so the item still comes
 * back. Any other exception becomes a 500 problem, and an access-denied exception becomes a
 * catalog refusal.
 */
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model;
using Optimizely.Opal.Tools;
using System;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.Logging;
using Microsoft.AspNetCore.Http;
using System.ComponentModel;
using System.Globalization;
using Microsoft.AspNetCore.Http.HttpResults;
using Optimizely.Commerce.Mark.Core.Security;

namespace Optimizely.Commerce.Mark.Tools.Catalog
{

    /// <summary>
    /// Opal tool for retrieving detailed information about one catalog item.
    /// </summary>
    [CommerceToolPermission(CommerceToolScope.Catalog)]
    class CatalogContentDetailTool
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(CatalogContentDetailTool));

        /// <summary>
        /// Text of the markdown link that FormatSuccessMessage appends. CatalogContentLinkTool
        /// declares the same text, so change both together if the two tools' messages are to stay
        /// alike.
        /// </summary>
        private const string EditContentLinkText = "Click here to edit content";

        /// <summary>
        /// Used both as the logged reason and as the 400 message when a Name search lacks
        /// ContentType. It names another tool and the words ContentType accepts, so editing it
        /// changes what the assistant is told to do next.
        /// </summary>
        private const string ContentTypeRequiredMessage =
            "ContentType is required when searching by Name, because a name is not unique - the same word names a category, a product and its variants. Do not guess: " +
            "call the 'catalog_content_types_list' tool (BaseType 'Catalog', 'Node' or 'Entry') to list the content types this site defines, show them to the user, " +
            "ask which one they mean, and pass their answer as ContentType. The words 'catalog', 'product' and 'category' (or 'node') are accepted as well as any type name from that list.";

        private readonly ICatalogContentService _catalogContentService;
        private readonly CommerceToolGuard _guard;
        /// <summary>
        /// Used only on the unexpected-failure path, to set the status of the live HTTP response to
        /// 500.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;

        /// <summary>
        /// Initializes a new instance of the <see cref="CatalogContentDetailTool"/> class.
        /// </summary>
        /// <param name="catalogContentService">The catalog content service.</param>
        public CatalogContentDetailTool(ICatalogContentService catalogContentService, CommerceToolGuard guard, IHttpContextAccessor httpContextAccessor)
        {
            _catalogContentService = catalogContentService;
            _guard = guard;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Gets detailed information about one catalog item.
        /// </summary>
        /// <param name="parameters">Search parameters.</param>
        /// <param name="context">Opal tool context.</param>
        /// <returns>The content detail object or error information.</returns>
        [OpalTool(Name = "catalog_content_detail")]
        [Description(
            "Gets detailed information about ONE catalog content item (Catalog, Node, Product, or Variation) with ALL properties - no optimization or filtering applied. " +
            "REQUIRED: Must provide at least one of: ContentLink (format: ID__ProviderName), Code, or Name to identify the content. " +
            "SEARCHING BY NAME REQUIRES ContentType. A name is not unique - the same word names a category, a product and its variants - so a Name search without ContentType is " +
            "rejected with 400. If the user has not said what kind of content they mean, DO NOT GUESS: call the 'catalog_content_types_list' tool (BaseType 'Catalog', 'Node' or 'Entry'), " +
            "show the user the content types this site defines, ask them to pick one, and pass their answer as ContentType. The words 'catalog', 'product' and 'category' (or 'node') work too. " +
            "THIS TOOL RETURNS ONE ITEM. Whichever way the content is identified, the single item comes back in ContentDetail. " +
            "A Name search returns the FIRST match and sets MatchCount to how many matched in total - when MatchCount is above 1, tell the user others matched and offer the 'catalog_content_search' " +
            "tool to list them, or ask for a Code. " +
            "Every returned item carries an AccessRights object saying what the signed-in user may do with it " +
            "(read/create/edit/delete/publish) - check it before offering an edit, delete, or publish. " +
            "Content the user has no read access to is not returned, and is indistinguishable from content that does not exist. " +
            "PROPERTIES: beyond the named fields, every item carries an AdditionalProperties map holding THE FULL PROPERTY SET OF ITS OWN CONTENT TYPE - " +
            "CatalogContent, NodeContent, ProductContent, VariationContent, PackageContent, DynamicPackageContent or BundleContent - so the fields Commerce declares on it " +
            "(Weight, TrackInventory, ShippingDimensions, VariantsReference, BundleReference, PackageReference, SeoInformation, ClassTypeId, MetaClassId) come back alongside " +
            "the ones the site modelled (Color, Size, Material). Block-shaped values are nested maps of their own fields, e.g. AdditionalProperties['SeoInformation']['Title']. " +
            "A property the item does not set is absent from the map rather than present with a null. " +
            "VERSIONS: ContentDetail describes ONE version - one language, and the published copy of it unless nothing is published. The Versions list carries EVERY version " +
            "of the item in EVERY language, each with its Language, Status, IsMasterLanguageBranch, IsCommonDraft, WorkId, Saved and SavedBy. Answer 'which languages is this " +
            "translated into', 'is there an unpublished draft' and 'who changed it last' from Versions, never from ContentDetail alone. TotalVersionCount is the real count; the list is capped. " +
            "CATALOG UI LINK: LinkUrl opens the returned item in the Catalog UI, and the Message ends with the same address as a markdown link. Show it to the user as-is. " +
            "IMPORTANT: Returns full raw data provided by the tool.")]
        [OpalAuthorization("OptiID", "default", RequireSignIn = true)]
        public async Task<object> ExecuteAsync(
            ContentDetailParameters parameters,
            OpalToolContext context)
        {
            // Authorization runs before anything is logged or looked up. A non-null refusal ends
            // the call at once, and the first element of the tuple is not needed here.
            var (_, refusal) = await _guard.AuthorizeAsync<CatalogContentDetailTool>(context);
            if (refusal != null)
            {
                return CommerceAccessRefusal.ForCatalog(refusal);
            }

            // Logged only after authorization passes, so a refused call leaves no invoked entry
            // from this tool.
            CatalogToolLog.Invoked(_logger, "catalog_content_detail", parameters);

            try
            {
                // Null means no language was requested, and it is passed on as null to every
                // service call below.
                CultureInfo language = null;
                if (!string.IsNullOrWhiteSpace(parameters.Language))
                {
                    try
                    {
                        // GetCultureInfo throws CultureNotFoundException for a name it cannot
                        // resolve. Catching it here turns a bad code into a 400 instead of letting
                        // it fall through to the generic 500 catch.
                        language = CultureInfo.GetCultureInfo(parameters.Language);
                    }
                    catch (CultureNotFoundException)
                    {
                        CatalogToolLog.Rejected(_logger, "catalog_content_detail", 400, $"Unknown language code '{parameters.Language}'.");
                        return Results.Problem($"Unknown language code '{parameters.Language}'.", statusCode: 400, title: "Invalid parameters");
                    }
                }

                // Name is checked first, so it wins whenever several identifiers are given. For
                // example, Name 'Shirt' together with a Code runs the name search and ignores the
                // Code. SearchByName builds its whole response, link and versions included, and
                // returns it directly.
                if (!string.IsNullOrWhiteSpace(parameters.Name))
                {
                    return SearchByName(parameters, language);
                }

                object content;
                // Code comes before ContentLink. ContentLink defaults to EmptyReference, so it
                // only counts when the caller actually set it.
                if (!string.IsNullOrWhiteSpace(parameters.Code))
                {
                    content = _catalogContentService.GetContentByCode(parameters.Code, language);
                }
                else if (!ContentReference.IsNullOrEmpty(parameters.ContentLink))
                {
                    content = _catalogContentService.GetContentDetails(parameters.ContentLink, language);
                }
                else
                {
                    // Reached only when Name, Code and ContentLink are all null, empty or
                    // whitespace.
                    CatalogToolLog.Rejected(_logger, "catalog_content_detail", 400, "Either ContentLink, Code, or Name must be provided.");
                    return Results.Problem("Either ContentLink, Code, or Name must be provided.", statusCode: 400, title: "Invalid parameters");
                }

                // A null from either lookup becomes the same 404. The message does not say which
                // identifier was used.
                if (content == null)
                {
                    CatalogToolLog.Rejected(_logger, "catalog_content_detail", 404, "Content not found");
                    return Results.Problem("Content not found", statusCode: 404);
                }

                // The runtime type name, for example NodeDetails, goes into the success log line.
                CatalogToolLog.Succeeded(_logger, "catalog_content_detail", $"returned one {content.GetType().Name}");
                CatalogToolLog.ContentProperties(_logger, "catalog_content_detail", "read", content);

                // The link is read only when the result derives from CatalogContentDetailsBase.
                // Otherwise it stays null, EditLink and AddVersions both return early, and the
                // response has LinkUrl null, an empty Versions list and no markdown link.
                var contentLink = (content as CatalogContentDetailsBase)?.ContentLink;
                // The service's own message is kept only if the content object is itself a
                // ContentDetailResponse. Every other type gets the default success text.
                var response = new ContentDetailResponse
                {
                    StatusCode = 200,
                    Message = (content as ContentDetailResponse)?.Message ?? "Content retrieved successfully.",
                    ContentDetail = content,
                    LinkUrl = EditLink(contentLink)
                };
                // The order is needed: AddVersions may append a truncation note, and
                // FormatSuccessMessage then adds the markdown link, which keeps the link at the
                // very end of Message.
                AddVersions(response, contentLink);
                FormatSuccessMessage(response);
                return response;
            }
            catch (CommerceAccessDeniedException ex)
            {
                // An access denial raised inside a lookup produces the same catalog refusal as a
                // guard refusal, not a 500.
                return CommerceAccessRefusal.ForCatalog(ex);
            }
            catch (Exception ex)
            {
                // Sets the status on the live HTTP response, in addition to the 500 carried in the
                // problem result below.
                ToolResponseStatus.Apply(_httpContextAccessor.HttpContext, StatusCodes.Status500InternalServerError);
                CatalogToolLog.Failed(_logger, "catalog_content_detail", ex);
                // The exception's own message goes back to the caller as the problem detail.
                return Results.Problem(ex.Message, statusCode: 500, title: "Failed to retrieve content details");
            }
        }

        /// <summary>
        /// Lists the content versions that exist, in every language. A lookup, not a workflow step, so it affects neither the tool's status
        /// nor its message beyond reporting how many versions were found.
        /// </summary>
        private void AddVersions(ContentDetailResponse response, ContentReference contentLink)
        {
            // Without a content link there is nothing to look up, so the response keeps its empty
            // Versions list and a TotalVersionCount of 0.
            if (contentLink == null || ContentReference.IsNullOrEmpty(contentLink))
            {
                return;
            }

            try
            {
                // A null from the service falls back to ContentVersionsResult.None, so the
                // assignments below have an object to read.
                var versions = _catalogContentService.GetContentVersions(contentLink) ?? ContentVersionsResult.None;
                response.Versions = versions.Versions;
                response.TotalVersionCount = versions.TotalCount;
                // With truncation, for example 200 versions listed out of 340, Message gains
                // 'Showing the 200 most recently saved of this item's 340 versions.' Without
                // truncation, Message is left untouched.
                if (versions.Truncated)
                {
                    response.Message = $"{response.Message} Showing the {versions.Versions.Count} most " +
                        $"recently saved of this item's {versions.TotalCount} versions.";
                }
            }
            catch (Exception ex)
            {
                // Versions ride along on a detail the caller already has; failing to list them does not fail that lookup.
                CatalogToolLog.Failed(_logger, "catalog_content_detail", ex);
            }
        }

        /// <summary>
        /// Points the result at the Catalog UI editor while keeping the tool's own message intact. "Editing" is the product vocabulary here - that is the action the
        /// link performs - even though nothing in this tool changes the item.
        /// </summary>
        private static void FormatSuccessMessage(ContentDetailResponse response)
        {
            // Responses that are not 200 or have no link keep their message unchanged.
            // SearchByName's 400 and 404 responses return before this method is ever called.
            if (response.StatusCode != 200 || string.IsNullOrEmpty(response.LinkUrl))
            {
                return;
            }

            // For example, 'Content retrieved successfully.' becomes that text, a blank line, and
            // then '[Click here to edit content](url)'.
            response.Message = $"{response.Message}\n\n[{EditContentLinkText}]({response.LinkUrl})";
        }

        /// <summary>
        /// Parameters are validated in the body rather than with a [Required] attribute so this handler stays the one place a missing ContentType is rejected.
        /// </summary>
        private ContentDetailResponse SearchByName(ContentDetailParameters parameters, CultureInfo language)
        {
            // A ContentType that is empty or only whitespace counts as missing.
            if (string.IsNullOrWhiteSpace(parameters.ContentType))
            {
                CatalogToolLog.Rejected(_logger, "catalog_content_detail", 400, ContentTypeRequiredMessage);
                // Unlike the Results.Problem rejections in ExecuteAsync, this returns a
                // ContentDetailResponse whose StatusCode field carries the 400. ContentDetail,
                // LinkUrl and Versions are left at their defaults.
                return new ContentDetailResponse
                {
                    StatusCode = 400,
                    Message = $"Invalid parameters: {ContentTypeRequiredMessage}"
                };
            }

            // The service returns the first matching item together with MatchCount, and the
            // language is passed through unchanged.
            var match = _catalogContentService.GetFirstContentByName(parameters.Name, parameters.ContentType, language);
            // A null Content is the not-found signal. The message names both the type and the name
            // so the caller can tell which one to correct.
            if (match.Content == null)
            {
                var message = $"No '{parameters.ContentType}' content found matching the name " +
                    $"'{parameters.Name}'. Check the spelling of the name, and check the content type " +
                    "with the 'catalog_content_types_list' tool.";
                CatalogToolLog.Rejected(_logger, "catalog_content_detail", 404, message);
                return new ContentDetailResponse
                {
                    StatusCode = 404,
                    Message = $"Content not found: {message}"
                };
            }

            CatalogToolLog.Succeeded(
                _logger,
                "catalog_content_detail",
                $"returned the first of {match.MatchCount} '{parameters.ContentType}' item(s) matching " +
                $"name '{parameters.Name}'");
            CatalogToolLog.ContentProperties(_logger, "catalog_content_detail", "read", match.Content);

            var contentLink = (match.Content as CatalogContentDetailsBase)?.ContentLink;
            // MatchCount is set only on this path. Code and ContentLink lookups leave it at 0.
            var response = new ContentDetailResponse
            {
                StatusCode = 200,
                Message = NameMatchMessage(parameters, match),
                ContentDetail = match.Content,
                MatchCount = match.MatchCount,
                LinkUrl = EditLink(contentLink)
            };
            // Same order as the main path, so any truncation note comes before the markdown link.
            AddVersions(response, contentLink);
            FormatSuccessMessage(response);
            return response;
        }

        /// <summary>
        /// Spells out, on a multi-match result, that only the first item is returned and where to look for the rest - otherwise a caller has no way of knowing the list above was one
        /// of several.
        /// </summary>
        private static string NameMatchMessage(ContentDetailParameters parameters, CatalogContentNameMatch match)
        {
            var single = $"Found 1 '{parameters.ContentType}' content item matching '{parameters.Name}'.";
            // Any count of 1 or less gets the singular wording.
            if (match.MatchCount <= 1)
            {
                return single;
            }

            // The first item's name is quoted only when it can be read. For example, 3 matches for
            // 'Shirt' of type 'product' gives "Found 3 'product' content items matching 'Shirt'.
            // Returning the first one, 'Blue Shirt'." followed by the pointer to
            // catalog_content_search.
            var name = (match.Content as CatalogContentDetailsBase)?.Name;
            return $"Found {match.MatchCount} '{parameters.ContentType}' content items matching " +
                $"'{parameters.Name}'. Returning the first one" +
                $"{(string.IsNullOrEmpty(name) ? string.Empty : $", '{name}'")}. " +
                "Use the 'catalog_content_search' tool to list them all, or pass a " +
                "Code or ContentLink to get a specific one.";
        }

        /// <summary>
        /// URL of the item in the Catalog UI, opening its detail panel. Null when it cannot be built - for instance when the site base URL cannot be resolved -
        /// and a failure to build it never fails the result it accompanies.
        /// </summary>
        private string EditLink(ContentReference contentLink)
        {
            // An empty reference yields no link, which leaves LinkUrl null so FormatSuccessMessage
            // adds nothing.
            if (contentLink == null || ContentReference.IsNullOrEmpty(contentLink))
            {
                return null;
            }

            try
            {
                return _catalogContentService.GenerateContentEditLink(contentLink);
            }
            catch (Exception ex)
            {
                // A failure to build the URL is logged and turned into null, so the detail result
                // is still returned, just without a link.
                CatalogToolLog.Failed(_logger, "catalog_content_detail", ex);
                return null;
            }
        }
    }

    /// <summary>
    /// Parameters for getting content details.
    /// </summary>
    /// <remarks>
    /// At least one of the three identifiers is required: ContentLink, Code, or Name.
    /// </remarks>
    [Description("Parameters for retrieving content details. REQUIRED: Must provide at least one of ContentLink, Code, or Name. ContentType is additionally required whenever Name is used.")]
    class ContentDetailParameters
    {
        /// <summary>
        /// The content link to get details for. Format: ID__ProviderName (e.g., "14__Mediachase.Commerce.Catalog..."))
        /// </summary>
        [Description("The content link of the item to retrieve. Format: ID__ProviderName.")]
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;

        /// <summary>
        /// The code of the catalog entry or node to get details for.
        /// </summary>
        [Description("The code of the catalog entry or node to retrieve. Alternative to ContentLink.")]
        public string Code { get; set; } = string.Empty;

        /// <summary>
        /// The name (or partial name) to search for. REQUIRES ContentType - see the Name description.
        /// </summary>
        [Description("The name (or partial name) of the content to search for. Alternative to ContentLink and Code. " +
            "REQUIRES ContentType. Returns only the FIRST match; MatchCount says how many there were.")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The kind of content being searched for. Mandatory alongside <see cref="Name"/> - a name matches a category, a product and a variant alike, and returning silently the first
        /// of them was ambiguous by construction. Ignored when Code or ContentLink is given, each of which already identifies exactly one item.
        /// </summary>
        [Description("REQUIRED WHEN Name IS USED, ignored otherwise (a Code or a ContentLink already names one item). Which kind of content the name belongs to. Accepts the words 'catalog', 'product' and " +
            "'category' (or 'node'), or the name of any content type this site defines, e.g. 'FashionProduct'. If the user named content without saying what kind it is, STOP: call the " +
            "'catalog_content_types_list' tool with BaseType 'Catalog', 'Node' or 'Entry', show the returned type names to the user, ask which one they mean, and pass their answer here. " +
            "Do not guess - a name matches a category, a product and its variants alike, and picking one silently returns an item the user did not ask about.")]
        public string ContentType { get; set; } = string.Empty;

        /// <summary>
        /// The language code to retrieve content in (e.g., "en", "sv").
        /// </summary>
        [Description("Optional language code (e.g., 'en', 'sv') to retrieve localized content.")]
        public string Language { get; set; } = string.Empty;
    }

    /// <summary>
    /// Response containing the content details with all properties.
    /// </summary>
    [Description("Response carrying ONE content item with ALL properties, unoptimized, in ContentDetail. " +
        "Its runtime type is CatalogDetails, NodeDetails or EntryDetails, with the full type-specific property set. " +
        "For a Name search, MatchCount says how many items matched even though only the first is returned. " +
        "Versions carries every version of that item in every language, which ContentDetail does not.")]
    class ContentDetailResponse
    {
        /// <summary>
        /// HTTP status code indicating the result of the operation.
        /// </summary>
        [Description("The HTTP status code. 200 = success, 400 = bad request, 404 = not found, 500 = server error.")]
        public int StatusCode { get; set; }

        /// <summary>
        /// The full content detail model with all properties.
        /// </summary>
        [Description("The content item, with ALL properties and no optimization. Its runtime type is CatalogDetails, NodeDetails, or EntryDetails, " +
            "with the full type-specific properties. Null when nothing was found.")]
        public object ContentDetail { get; set; }

        /// <summary>
        /// Number of items the name matched, when the result was found by Name. Only the first is returned in ContentDetail.
        /// </summary>
        [Description("How many items matched the Name and ContentType, even though only the first is returned in ContentDetail. 1 means the answer is unambiguous. Above 1, tell the user other items " +
            "matched and offer 'catalog_content_search' to list them. 0 for a Code or ContentLink lookup, which names one item and does not count.")]
        public int MatchCount { get; set; }

        /// <summary>
        /// Total number of versions the item has, which can exceed the number listed in <see cref="Versions"/>.
        /// </summary>
        [Description("How many versions the item has in total, across all languages. Count versions from THIS number, never from the length of Versions, which is capped at " +
            "200 - when it is larger, Versions holds only the most recently saved ones and Message says so.")]
        public int TotalVersionCount { get; set; }

        /// <summary>
        /// URL of the item in the Catalog UI, opening its detail panel - and the same address appended to <see cref="Message"/> as a markdown link. Null when it cannot be built,
        /// for instance when the site base URL cannot be resolved; the item itself is still returned.
        /// </summary>
        [Description("The URL to open the returned content in the Catalog UI. The same URL is appended to Message as a markdown link. Null when the site URL could not be resolved.")]
        public string LinkUrl { get; set; }

        /// <summary>
        /// A message describing the result of the operation.
        /// </summary>
        [Description("A message describing the result of the operation.")]
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Every version of the item that exists, in every language. <see cref="ContentDetail"/> is one version - whichever one the content API resolved for the requested
        /// language - so on its own it cannot say which languages the item is translated into, whether an edit is parked as an unpublished draft, or who made it last.
        /// Empty when there is nothing to report: the item has no history yet, or the version lookup could not run.
        /// </summary>
        [Description("EVERY version of the returned item, in EVERY language it exists in - not just the one shown in ContentDetail, which is a " +
            "single language's live copy. Each entry carries its Language, Status (Published, Checked Out, Awaiting Approval, ...), " +
            "IsMasterLanguageBranch, IsCommonDraft, WorkId, Name, Saved and SavedBy. Use it to answer which languages the item is " +
            "translated into, whether an unpublished draft is waiting behind the published version, and who last touched each one. " +
            "Ordered master language first, then by language, newest version of each language first. Empty when the item has no version " +
            "history to report.")]
        public System.Collections.Generic.IReadOnlyList<ContentVersionInfo> Versions { get; set; } = Array.Empty<ContentVersionInfo>();
    }
}
