/*
 * Serves the catalog_content_link tool, which returns Catalog UI addresses and no properties.
 * After the guard authorizes the call and the optional language resolves, the first non-empty of
 * Name, Code and ContentLink picks the path. A Code or ContentLink lookup goes through LinkToOne
 * and yields a single LinkUrl. A Name search goes through LinksByName and yields one
 * ContentEditLinkInfo per match. Both paths build each link with EditLink, and a link that cannot
 * be built is reported as a 400 rather than returned as an empty URL. Rejections go through
 * Reject, so each one is logged under this tool's name.
 */
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model;
using Optimizely.Opal.Tools;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.Logging;
using Microsoft.AspNetCore.Http;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Http.HttpResults;
using Optimizely.Commerce.Mark.Core.Model.Security;
using Optimizely.Commerce.Mark.Core.Security;

namespace Optimizely.Commerce.Mark.Tools.Catalog
{
    /// <summary>
    /// Opal tool that hands back the Catalog UI address of catalog content.
    /// </summary>
    /// <remarks>
    /// Existing so a conversation can turn "a link to that variant" into data the caller can use - this service reads nothing else.
    /// Properties are the job of <see cref="CatalogContentDetailTool"/>, which returns the same URL alongside them, so the two describe themselves for different triggers.
    /// </remarks>
    [CommerceToolPermission(CommerceToolScope.Catalog)]
    class CatalogContentLinkTool
    {
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(CatalogContentLinkTool));

        /// <summary>
        /// Same text as in CatalogContentDetailTool. Change both together to keep the two tools'
        /// markdown links alike.
        /// </summary>
        private const string EditContentLinkText = "Click here to edit content";

        private readonly ICatalogContentService _catalogContentService;
        private readonly CommerceToolGuard _guard;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CatalogContentLinkTool(
            ICatalogContentService catalogContentService,
            CommerceToolGuard guard,
            IHttpContextAccessor httpContextAccessor)
        {
            _catalogContentService = catalogContentService;
            _guard = guard;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Returns an Opal tool for generating a link to catalog content.
        /// </summary>
        [OpalTool(Name = "catalog_content_link")]
        [Description(
            "USE THIS TOOL when the user asks for a LINK or URL to a catalog item rather than for its data. " +
            "Trigger phrases: 'give me the link to', 'send me a URL for', 'where can I see/open/edit', " +
            "'link to the product page', 'take me to that category'. Returns the Catalog UI address that " +
            "opens the item's detail page, and nothing else - it reads no properties and changes nothing. " +
            "REQUIRED: provide at least one of Name, Code or ContentLink (format: ID__ProviderName). When more than one is given, Name wins, then Code, then ContentLink - the " +
            "same order catalog_content_detail uses. " +
            "A Code or ContentLink lookup identifies one item and returns LinkUrl, with Content naming what the link opens; the Message ends with the same URL as a markdown link. " +
            "A Name search can match several items and returns Links instead, one entry per match with its Name, Code, ContentLink and Url - list them and let the user pick. " +
            "Items the user has no read access to are omitted and counted in WithheldCount. " +
            "Use catalog_content_detail instead when the user wants the item's properties; it returns the same link alongside them.")]
        [OpalAuthorization("OptiID", "default", RequireSignIn = true)]
        public async Task<object> ExecuteAsync(ContentLinkParameters parameters, OpalToolContext context)
        {
            // Authorization comes before logging and lookups. A refusal returns at once, with
            // nothing logged as invoked.
            var (_, refusal) = await _guard.AuthorizeAsync<CatalogContentLinkTool>(context);
            if (refusal != null)
            {
                return CommerceAccessRefusal.ForCatalog(refusal);
            }

            CatalogToolLog.Invoked(_logger, "catalog_content_link", parameters);

            try
            {
                // For an unknown code, languageError already holds the logged 400 problem and is
                // returned as it is.
                if (!TryResolveLanguage(parameters.Language, out var language, out var languageError))
                {
                    return languageError;
                }

                // Name wins over Code, which wins over ContentLink. Whichever path runs, the
                // resolved language goes to its lookup.
                if (!string.IsNullOrWhiteSpace(parameters.Name))
                {
                    return LinksByName(parameters.Name, language);
                }

                if (!string.IsNullOrWhiteSpace(parameters.Code))
                {
                    // Whatever the lookup returns, null included, goes to LinkToOne. LinkToOne
                    // treats anything that is not a CatalogContentDetailsBase as not found.
                    return LinkToOne(_catalogContentService.GetContentByCode(parameters.Code, language));
                }

                if (!ContentReference.IsNullOrEmpty(parameters.ContentLink))
                {
                    return LinkToOne(_catalogContentService.GetContentDetails(parameters.ContentLink, language));
                }

                // Reached only when all three identifiers are empty or whitespace.
                return Reject(400, "Either ContentLink, Code, or Name must be provided.", "Invalid parameters");
            }
            catch (CommerceAccessDeniedException ex)
            {
                return CommerceAccessRefusal.ForCatalog(ex);
            }
            catch (System.Exception ex)
            {
                // Sets the live HTTP response status as well as the 500 in the problem body. The
                // exception message is returned as the problem detail.
                ToolResponseStatus.Apply(_httpContextAccessor.HttpContext, StatusCodes.Status500InternalServerError);
                CatalogToolLog.Failed(_logger, "catalog_content_link", ex);
                return Results.Problem(ex.Message, statusCode: 500, title: "Failed to generate the content link");
            }
        }

        private object LinkToOne(object result)
        {
            // The type pattern rejects both a null result and a result of any other type, and both
            // become the same 404.
            if (result is not CatalogContentDetailsBase details)
            {
                CatalogToolLog.Rejected(_logger, "catalog_content_link", 404, "Content not found");
                return Results.Problem("Content not found", statusCode: 404);
            }

            // Null when the site base URL cannot be resolved. That is reported rather than returning an empty link the caller would have to guess about.
            var link = EditLink(details);
            // EditLink also returns null when the item has no content link. That case takes this
            // same 400, whose message quotes the item's name.
            if (link == null)
            {
                return Reject(400,
                    $"'{details.Name}' was found, but its Catalog UI address could not be built because the site URL could not be resolved. Open the item from the Catalog tree in the CMS instead.",
                    "Content link unavailable");
            }

            CatalogToolLog.Succeeded(_logger, "catalog_content_link", $"returned one link to {link.ContentLink}");
            // LinkUrl, the markdown link and Content all use the same link object, so the three
            // addresses always agree.
            return new ContentLinkResponse
            {
                StatusCode = 200,
                Message = $"{details.Name} can be opened in the Catalog UI.\n\n[{EditContentLinkText}]({link.Url})",
                LinkUrl = link.Url,
                Content = link
            };
        }

        private object LinksByName(string name, CultureInfo language)
        {
            // The service returns readable matches in Items and a separate WithheldCount. Only
            // Items are turned into links.
            var result = _catalogContentService.GetContentByName(name, language);
            // With no readable match this is a 404 even when WithheldCount is above 0, and the
            // message does not mention withheld items.
            if (result.Items.Count == 0)
            {
                CatalogToolLog.Rejected(_logger, "catalog_content_link", 404, $"No content found matching name '{name}'");
                return Results.Problem("No content found matching the specified name", statusCode: 404);
            }

            // A link that cannot be built is skipped rather than returned with an empty Url; if every match is like that, say so instead of an empty response.
            var links = result.Items.OfType<CatalogContentDetailsBase>().Select(EditLink).OfType<ContentEditLinkInfo>().ToList();
            // This count covers every item in result.Items. It includes any item the first OfType
            // dropped for not being a CatalogContentDetailsBase, so 3 matches with no buildable
            // URL reads "3 item(s) match …".
            if (links.Count == 0)
            {
                return Reject(400,
                    $"{result.Items.Count} item(s) match '{name}', but no Catalog UI address could be built " +
                    "for any of them because the site URL could not be resolved. Open them from the Catalog tree in the CMS instead.",
                    "Content link unavailable");
            }

            // The success message counts only the links built. For example, 3 matches with 2 URLs
            // plus WithheldCount 1 gives "Found 2 content item(s) matching 'Shirt'. 1 further
            // match(es) were withheld …".
            CatalogToolLog.Succeeded(_logger, "catalog_content_link", $"returned {links.Count} link(s) matching name '{name}', {result.WithheldCount} withheld");
            return new ContentLinkResponse
            {
                StatusCode = 200,
                Message = result.WithheldCount > 0
                    ? $"Found {links.Count} content item(s) matching '{name}'. {result.WithheldCount} further " +
                      "match(es) were withheld because you do not have read access to them."
                    : $"Found {links.Count} content item(s) matching '{name}'.",
                Links = links,
                WithheldCount = result.WithheldCount
            };
        }

        /// <summary>
        /// The item's link plus the name, code and link that make it identifiable when several are returned at once. Null when it cannot be built.
        /// </summary>
        private ContentEditLinkInfo EditLink(CatalogContentDetailsBase details)
        {
            // Checked first so that no URL is requested for an empty reference.
            if (ContentReference.IsNullOrEmpty(details.ContentLink))
            {
                return null;
            }

            // Exceptions from GenerateContentEditLink are not caught here. They reach
            // ExecuteAsync's catch and produce a 500.
            var url = _catalogContentService.GenerateContentEditLink(details.ContentLink);
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            // ContentLink is stored as its formatted string, the ID__ProviderName form this tool
            // accepts as input.
            return new ContentEditLinkInfo
            {
                ContentLink = details.ContentLink.ToFormattedString(),
                Name = details.Name,
                Code = details.Code,
                Url = url
            };
        }

        /// <summary>
        /// Returns true with a null language when none was requested, and callers pass that null on
        /// to the service.
        /// </summary>
        private static bool TryResolveLanguage(string requested, out CultureInfo language, out object error)
        {
            language = null;
            error = null;
            if (string.IsNullOrWhiteSpace(requested))
            {
                return true;
            }

            try
            {
                language = CultureInfo.GetCultureInfo(requested);
                return true;
            }
            catch (CultureNotFoundException)
            {
                // On an unknown code, the rejection is logged here and the problem goes back
                // through error, so ExecuteAsync only has to return it.
                var message = $"Unknown language code '{requested}'.";
                CatalogToolLog.Rejected(_logger, "catalog_content_link", 400, message);
                error = Results.Problem(message, statusCode: 400, title: "Invalid parameters");
                return false;
            }
        }

        private static object Reject(int statusCode, string reason, string title)
        {
            CatalogToolLog.Rejected(_logger, "catalog_content_link", statusCode, reason);
            return Results.Problem(reason, statusCode: statusCode, title: title);
        }
    }

    /// <summary>
    /// Parameters for generating a Catalog UI link.
    /// </summary>
    /// <remarks>
    /// At least one of the three identifiers is required: Name, Code or ContentLink.
    /// </remarks>
    [Description("Parameters for generating a Catalog UI link. REQUIRED: Must provide at least one of Name, Code or ContentLink.")]
    class ContentLinkParameters
    {
        /// <summary>
        /// Name to search for. Matched like the CMS name search, so it can return several items.
        /// </summary>
        [Description("The name (or partial name) of the content to link to. Can match several items, in which case one " +
            "link per match is returned. Takes precedence over Code and ContentLink.")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Code of the catalog entry or node. Identifies exactly one item.
        /// </summary>
        [Description("The code of the catalog entry or node to link to. Identifies exactly one item.")]
        public string Code { get; set; } = string.Empty;

        /// <summary>
        /// Content link to link to. Format: ID__ProviderName (e.g., "14__Mediachase.Commerce.Catalog..."). Identifies exactly one item.
        /// </summary>
        [Description("The content link of the item to link to. Format: ID__ProviderName.")]
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;

        /// <summary>
        /// Language to evaluate the content in before its name is read back. The resulting URL opens the item itself rather than a translated copy, so this does not change the address.
        /// </summary>
        [Description("Optional language code (e.g., 'en', 'sv') used to find the content. The returned URL " +
            "opens the item itself, so this does not change the address.")]
        public string Language { get; set; } = string.Empty;
    }

    /// <summary>
    /// A Catalog UI link for one returned item, carrying what identifies it.
    /// </summary>
    /// <remarks>
    /// Returned on its own for a Code or ContentLink lookup, and together in <see cref="ContentLinkResponse.Links"/> when a name used to find it matched several items.
    /// </remarks>
    [Description("A Catalog UI link for one returned item.")]
    internal class ContentEditLinkInfo
    {
        [Description("The name of the item, for use as the link text.")]
        public string Name { get; set; }

        /// <summary>
        /// Filled from details.Code by EditLink, so it can be null.
        /// </summary>
        [Description("The code of the item. Null for catalogs, which have no code.")]
        public string Code { get; set; }

        /// <summary>
        /// EditLink always replaces this empty default with the formatted reference.
        /// </summary>
        [Description("The content link of the item this URL opens, in ID__ProviderName format.")]
        public string ContentLink { get; set; } = string.Empty;

        [Description("The URL to open this item in the Catalog UI.")]
        public string Url { get; set; } = string.Empty;
    }
}
