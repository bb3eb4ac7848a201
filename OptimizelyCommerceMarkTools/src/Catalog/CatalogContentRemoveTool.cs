/*
 * Removes catalog content in two calls. The tool call resolves what to remove and returns a
 * confirmation island without removing anything. The island's confirm action then posts back to
 * ConfirmRemoveContent, which does the removal. A single item is found by ContentLink, Code or a
 * resolved Name. A list in Items is resolved entry by entry, deduplicated, and refused whole if
 * any entry is missing or ambiguous. For a list, the resolved RemovalTarget records travel in a
 * hidden island field and are parsed back in the callback. List removal runs entries, then nodes,
 * then catalogs, and keeps any catalog whose contained items failed to archive. Both entry points
 * pass the same CommerceToolGuard check first.
 */
using EPiServer.Core;
using EPiServer.Logging;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model;
using Optimizely.Commerce.Mark.Core.Security;
using Optimizely.Opal.Tools;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Optimizely.Commerce.Mark.Tools.Catalog;

/// <summary>
/// Tool to remove catalog content from Commerce Manager.
/// Two-stage tool: First call shows an island for confirmation, second call
/// (via callback) performs the actual removal. Also accepts a list of
/// several catalog content items, show them in the confirmation dialog, 
/// and remove them all on confirmation.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class CatalogContentRemoveTool
{
    /// <summary>
    /// Used as the hidden title of the single-item island; ConfirmationTitleFor appends the item's
    /// code when it has one.
    /// </summary>
    private const string ConfirmationTitle = "Confirm Content Removal";
    /// <summary>
    /// Shown only when a catalog is among the targets, since catalogs are the one kind removed
    /// permanently rather than archived.
    /// </summary>
    private const string WarningMessage = "⚠️ WARNING: This action cannot be undone for Catalogs!";
    /// <summary>
    /// Action label for entries and nodes, and the fallback label for any kind that is not a
    /// catalog.
    /// </summary>
    private const string ArchiveAction = "ARCHIVE";
    private const string DeleteAction = "PERMANENTLY DELETE";
    // How many items one confirmation may cover, and how many a message may name before capping.
    private const int MaxTargets = 200;
    /// <summary>
    /// Cap on how many missing or ambiguous entries one refusal message names.
    /// </summary>
    private const int ListedMissing = 10;
    /// <summary>
    /// Cap on how many item labels the list island and the kept-catalog message name.
    /// </summary>
    private const int ListedTargets = 20;

    // Lenient about casing and extra properties: the confirmation callback carries exactly what
    // this tool produced, but a stale or hand-made one must not fail to deserialize on a detail
    // Optimizely's serializer did not happen to emit first.
    private static readonly JsonSerializerOptions PayloadFormat = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Static, so one logger is shared by every instance of the tool.
    /// </summary>
    private static readonly ILogger _logger = LogManager.GetLogger(typeof(CatalogContentRemoveTool));
    private readonly ICatalogContentService _catalogContentService;
    private readonly CommerceToolGuard _guard;
    private readonly IHttpContextAccessor _httpContextAccessor;

    /// <summary>
    /// All three dependencies come from the container. The HTTP context accessor is only used to
    /// set the callback's HTTP status.
    /// </summary>
    public CatalogContentRemoveTool(
        ICatalogContentService catalogContentService,
        CommerceToolGuard guard,
        IHttpContextAccessor httpContextAccessor)
    {
        _catalogContentService = catalogContentService;
        _guard = guard;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Everything one removal reads from a listed item. Serialized straight into the
    /// confirmation, so the user approves exactly the items that are named there and never a
    /// second lookup taken at a moment nobody reviewed.
    /// </summary>
    private sealed class RemovalTarget
    {
        /// <summary>
        /// Holds the link in its formatted text form, so RemoveOne and ParseTargets can read it
        /// back with ContentReference.TryParse.
        /// </summary>
        public string Link { get; set; } = string.Empty;

        public string Code { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string ContentType { get; set; } = string.Empty;

        /// <summary>
        /// Zero when the details carried none. FailuresBeneath treats zero as "could be in any
        /// catalog".
        /// </summary>
        public int CatalogId { get; set; }

        /// <summary>
        /// Compares the CLR type name stored in ContentType, so it still holds for a target rebuilt
        /// from the JSON payload, where the details object is gone.
        /// </summary>
        [JsonIgnore]
        public bool IsCatalog => ContentType == "CatalogDetails";

        /// <summary>
        /// Falls back to Name when Code is blank, so messages still name items that have no code.
        /// </summary>
        [JsonIgnore]
        public string Label => string.IsNullOrWhiteSpace(Code) ? Name : Code;

        /// <summary>
        /// Variants, then nodes, then catalogs. Everything listed under a catalog goes before
        /// the catalog itself, so no removal runs with its parent already gone.
        /// </summary>
        [JsonIgnore]
        public int RemovalOrder => ContentType switch
        {
            "EntryDetails" => 0,
            "NodeDetails" => 1,
            _ => 2
        };

        /// <summary>
        /// A null input yields an empty target whose Link is empty, and RemoveOne later refuses
        /// that. An unrecognised type keeps only its type name, which gives it RemovalOrder 2 but
        /// IsCatalog false.
        /// </summary>
        public static RemovalTarget From(object details)
        {
            return details switch
            {
                CatalogDetails catalog => Create(catalog, catalog.Code, catalog.Name, catalog.ContentLink),
                NodeDetails node => Create(node, node.Code, node.Name, node.ContentLink),
                EntryDetails entry => Create(entry, entry.Code, entry.Name, entry.ContentLink),
                null => new RemovalTarget(),
                _ => new RemovalTarget { ContentType = details.GetType().Name }
            };
        }

        /// <summary>
        /// Every string is null-coalesced to empty, so the serialized payload never carries null
        /// properties.
        /// </summary>
        private static RemovalTarget Create(CatalogContentDetailsBase details, string code, string name, ContentReference link)
        {
            return new RemovalTarget
            {
                Link = link?.ToFormattedString() ?? string.Empty,
                Code = code ?? string.Empty,
                Name = name ?? string.Empty,
                ContentType = details.GetType().Name,
                CatalogId = details.CatalogId
            };
        }
    }

    /// <summary>
    /// Authorizes, then takes the Items path when Items has any non-blank entry. Otherwise it
    /// resolves one item from ContentLink, Code or Name and returns a confirmation island. Nothing
    /// is removed on this call.
    /// </summary>
    [OpalTool(Name = "catalog_content_remove")]
    [OpalAuthorization("OptiID", "default", required: true)]
    [Description("Removes catalog content from the Commerce catalog. USE THIS TOOL WHEN user wants to delete or remove catalog content. \n" +
        "BEHAVIOR (IMPORTANT): - Catalogs (CatalogContent): PERMANENTLY DELETED (force delete, cannot undo) - Products/Variants (Entries): ARCHIVED (soft delete, moved to the catalog archive, restorable) - Categories/Nodes: ARCHIVED (soft delete, moved to the catalog archive, restorable) \n" +
        "REQUIRED PARAMETERS: ONE item: 'ContentLink' (ContentReference format '123__CatalogContent'), 'Code' (unique identifier), OR 'Name' (a fallback field: pass a code, a ContentReference as text, or a display name - resolved automatically, no need to call 'catalog_content_detail' first just to get a ContentLink). SEVERAL items: 'Items', a list of codes, content links and/or names, with ContentLink, Code and Name left unset. \n" +
        "REMOVING SEVERAL ITEMS (IMPORTANT): put ALL of them in 'Items' in ONE call. The user then confirms ONCE for the whole list. NEVER call this tool once per item - every call is a separate confirmation the user has to click. If any entry in 'Items' cannot be found, or a name matches more than one item, nothing is offered and the problem entries are named. At most 200 items per call. \n" +
        "IF THE USER NAMES CONTENT BY NAME: pass it in 'Name'. If the name matches more than one item the call is refused (400) naming every match, so you can retry with a Code or ContentLink instead; if nothing matches it is refused (404). \n" +
        "WORKFLOW: 1. Call this tool with ContentLink, Code or Name for one item, or Items for several \n" +
        "2. User sees confirmation dialog, which already names the item and its kind:    - Catalogs: Shows '⚠️ WARNING: This action cannot be undone!'    - Entries/Nodes: Shows 'ARCHIVE' action \n" +
        "EXAMPLES: - Remove product by name: {Name: 'Blue Shirt'} - Remove by code: {Code: 'PROD-001'} - Remove three products: {Items: ['PROD-001', 'PROD-002', '57__CatalogContent']} (ONE call, ONE confirmation) - Remove catalog: {Name: 'Old Catalog'} (user sees warning)")]

    public async Task<object> ExecuteAsync(RemoveContentParameters parameters, OpalToolContext context)
    {
        // A refusal short-circuits before anything is logged or looked up, so an unauthorized
        // caller learns nothing about the catalog.
        var (_, refusal) = await _guard.AuthorizeAsync<CatalogContentRemoveTool>(context);
        if (refusal is not null)
        {
            return CommerceAccessRefusal.ForCatalog(refusal);
        }

        // Logged only after authorization passes, so refused calls do not show up as invocations.
        CatalogToolLog.Invoked(_logger, "catalog_content_remove", parameters);

        // Items takes precedence. OfferListRemoval itself refuses the call when ContentLink or
        // Code is also set.
        var named = NamedItems(parameters);
        if (named.Count > 0)
        {
            return OfferListRemoval(parameters, named);
        }

        // May write a link resolved from Name into parameters.ContentLink before the lookup below
        // reads it. A non-null result is a ready 400 or 404 response for an ambiguous or unmatched
        // name.
        var identifierError = ResolveItemIdentifier(parameters);
        if (identifierError is not null)
        {
            return identifierError;
        }

        // Stays null when no identifier is set. RemovalTarget.From then yields an empty target,
        // and the island shows blank details.
        object? details = null;
        try
        {
            // ContentLink is checked before Code, so when both are set the link decides which item
            // is shown.
            if (parameters.ContentLink is not null && parameters.ContentLink != ContentReference.EmptyReference)
            {
                details = _catalogContentService.GetContentDetails(parameters.ContentLink);
            }
            else if (!string.IsNullOrEmpty(parameters.Code))
            {
                details = _catalogContentService.GetContentByCode(parameters.Code);
            }
        }
        catch (CommerceAccessDeniedException ex)
        {
            return CommerceAccessRefusal.ForCatalog(ex);
        }
        catch (Exception ex)
        {
            // No confirmation is offered for an item whose details could not be read.
            CatalogToolLog.Failed(_logger, "catalog_content_remove", ex);
            return CreateErrorResponse($"Error reading the item: {ex.Message}", StatusCodes.Status500InternalServerError, ex.ToString());
        }

        CatalogToolLog.ContentProperties(_logger, "catalog_content_remove", "offered to remove", details);
        // The confirmation reflects the details read here; the callback acts on the link stored in
        // the island's hidden field.
        return CreateConfirmationIsland(RemovalTarget.From(details));
    }

    /// <summary>
    /// Receives the confirm action's POST from either island: ContentLinks for a list, ContentLink
    /// for a single item.
    /// </summary>
    [OpalToolCallback]
    public async Task<object> ConfirmRemoveContent(RemoveContentCallbackRequest parameters, OpalCallbackContext context)
    {
        // The callback is an unsigned POST too: the same gate as ExecuteAsync, so a request
        // nobody ran through Optimizely Opal cannot remove anything.
        var (_, refusal) = await _guard.AuthorizeAsync<CatalogContentRemoveTool>(context);
        // Authorization refusals and removal outcomes both flow through the status mapping below,
        // so a refused callback also reports a non-200 status.
        var removal = refusal is null ? ConfirmRemoveContentCore(parameters) : CommerceAccessRefusal.ForCatalog(refusal);

        // .NET routing sees only the plain object returned here. Without this the confirm
        // island always comes back 200 and the HTTP check of "did it succeed?" is blind.
        return ToolResponseStatus.WithHttpStatus(_httpContextAccessor.HttpContext, removal);
    }

    /// <summary>
    /// Shows the user the items they named and their content kinds, removes nothing, and offers
    /// to remove them all in one go. Resolving them here is what keeps that one confirmation
    /// honest: a name that matches two items, or one that matches nothing, refuses the whole
    /// batch instead of leaving part of a named list for another confirmation.
    /// </summary>
    private object OfferListRemoval(RemoveContentParameters parameters, IReadOnlyList<string> named)
    {
        // Mixing Items with ContentLink or Code is refused rather than merged, because it is
        // unclear which one the user meant to remove.
        if (parameters.ContentLink is not null && !ContentReference.IsNullOrEmpty(parameters.ContentLink) ||
            !string.IsNullOrWhiteSpace(parameters.Code))
        {
            var refusal =
                $"Items names {named.Count} item(s), but ContentLink or Code is set as well. Nothing " +
                "was offered for removal. Put every item to remove in Items and leave ContentLink and " +
                "Code unset, or drop Items to remove the single item they name.";
            CatalogToolLog.Rejected(_logger, "catalog_content_remove", StatusCodes.Status400BadRequest, refusal);
            return CreateErrorResponse(refusal, StatusCodes.Status400BadRequest);
        }

        if (named.Count > MaxTargets)
        {
            // Refused rather than trimmed: removing fewer than the user named, quietly, is worse
            // than saying so.
            var refusal =
                $"The request names {named.Count} items, which is more than the {MaxTargets} one " +
                "removal may cover. Nothing was removed. Send them in smaller groups.";
            CatalogToolLog.Rejected(_logger, "catalog_content_remove", StatusCodes.Status400BadRequest, refusal);
            return CreateErrorResponse(refusal, StatusCodes.Status400BadRequest);
        }

        // The loop fills targets with deduplicated resolved items. Entries that match nothing go
        // to unresolved, and names with several matches go to ambiguous. Only when both problem
        // lists end up empty is anything offered.
        var targets = new List<RemovalTarget>();
        var unresolved = new List<string>();
        var ambiguous = new List<(string Entry, CatalogContentResolution Resolution)>();
        // Deduplicates on the formatted link, ignoring case. Items ['PROD-001',
        // '57__CatalogContent'] naming the same item give one target, and the island then counts
        // one item.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Entries are resolved in the order named. The first exception aborts the whole offer, so
        // a half-read list is never shown.
        foreach (var entry in named)
        {
            (object? Details, CatalogContentResolution? Ambiguous) found;
            try
            {
                found = ResolveListedItem(entry);
            }
            catch (CommerceAccessDeniedException ex)
            {
                // No permission is not an unresolvable item: it cannot become one by retrying,
                // so it is not reported that way. Distinct 403, like the single-item path.
                return CommerceAccessRefusal.ForCatalog(ex);
            }
            catch (Exception ex)
            {
                CatalogToolLog.Failed(_logger, "catalog_content_remove", ex);
                return CreateErrorResponse($"Error reading the item '{entry}': {ex.Message}", StatusCodes.Status500InternalServerError, ex.ToString());
            }

            // Problems are collected rather than returned early, so one refusal can name every bad
            // entry at once.
            if (found.Ambiguous is not null)
            {
                ambiguous.Add((entry, found.Ambiguous));
                continue;
            }

            if (found.Details is null)
            {
                unresolved.Add(entry);
                continue;
            }

            // A target reaches the list only after its details were found, so its Link comes from
            // a real content reference.
            var target = RemovalTarget.From(found.Details);
            if (seen.Add(target.Link))
            {
                targets.Add(target);
            }
        }

        // Any single missing or ambiguous entry refuses the whole list. The resolved entries are
        // not offered on their own either.
        if (unresolved.Count > 0 || ambiguous.Count > 0)
        {
            var refusal = UnresolvedMessage(unresolved, ambiguous, named.Count);
            CatalogToolLog.Rejected(_logger, "catalog_content_remove", StatusCodes.Status400BadRequest, refusal);
            return CreateErrorResponse(refusal, StatusCodes.Status400BadRequest);
        }

        CatalogToolLog.Succeeded(_logger, "catalog_content_remove", $"offered the removal of {targets.Count} listed item(s) for confirmation");
        // A list that resolves, or deduplicates, to one item gets the single-item island. Its
        // callback then carries ContentLink and takes the single path in ConfirmRemoveContentCore.
        return targets.Count == 1
            ? CreateConfirmationIsland(targets[0])
            : CreateListConfirmationIsland(targets);
    }

    /// <summary>
    /// Passes whether ContentLink or Code already names the item, a setter that writes a resolved
    /// link back into parameters.ContentLink, ResolutionError for a failed Name, and Name as the
    /// value to resolve. A null result means continue with the lookup.
    /// </summary>
    private ToolErrorResponse? ResolveItemIdentifier(RemoveContentParameters parameters)
    {
        return CatalogIdentifierResolution.ResolveInto(
            _catalogContentService,
            !ContentReference.IsNullOrEmpty(parameters.ContentLink) || !string.IsNullOrWhiteSpace(parameters.Code),
            null,
            link => parameters.ContentLink = link,
            ResolutionError,
            (parameters.Name, "Name"));
    }

    /// <summary>
    /// An ambiguous name becomes a 400 that lists the candidates, so the caller can retry with a
    /// code. Anything else unresolved becomes a 404.
    /// </summary>
    private ToolErrorResponse ResolutionError(IdentifierRefusal refusal)
    {
        if (refusal.Resolution.IsAmbiguous)
        {
            var message = CatalogIdentifierResolution.AmbiguousMessage(
                refusal,
                "Call this tool again with a Code or ContentLink instead, or use 'catalog_content_search' to see them all.",
                "items");
            CatalogToolLog.Rejected(_logger, "catalog_content_remove", StatusCodes.Status400BadRequest, message);
            return CreateErrorResponse(message, StatusCodes.Status400BadRequest);
        }

        var notFound = CatalogIdentifierResolution.NotFoundMessage(
            refusal,
            "Check the spelling, or pass its Code or ContentLink if you have one.",
            "catalog content");
        CatalogToolLog.Rejected(_logger, "catalog_content_remove", StatusCodes.Status404NotFound, notFound);
        return CreateErrorResponse(notFound, StatusCodes.Status404NotFound);
    }

    /// <summary>
    /// Resolves one entry of a named removal list: returns the item's details, or the
    /// resolution when its name matched more than one item.
    /// </summary>
    private (object? Details, CatalogContentResolution? Ambiguous) ResolveListedItem(string entry)
    {
        // Code is tried first, then a content link, then a name. An entry that is both one item's
        // code and another item's display name therefore resolves to the item with that code.
        var byCode = _catalogContentService.GetContentByCode(entry);
        if (byCode is not null)
        {
            return (byCode, null);
        }

        // TryParse alone is not enough, because an empty reference can still parse and would point
        // at nothing.
        if (ContentReference.TryParse(entry, out var contentLink) && !ContentReference.IsNullOrEmpty(contentLink))
        {
            var byLink = _catalogContentService.GetContentDetails(contentLink);
            if (byLink is not null)
            {
                return (byLink, null);
            }
        }

        // Reached only when the entry is neither a known code nor a link to existing content.
        var resolution = _catalogContentService.ResolveContent(entry);
        if (resolution.IsResolved)
        {
            // A resolved name is re-read by link, so the result has the same details type as the
            // other two branches.
            return (_catalogContentService.GetContentDetails(resolution.ContentLink), null);
        }

        // An unmatched entry returns (null, null). The caller tells "not found" from "ambiguous"
        // by which half is non-null.
        return (null, resolution.IsAmbiguous ? resolution : null);
    }

    /// <summary>
    /// Builds one refusal covering both kinds of problem. With 5 entries named, one unmatched and
    /// one ambiguous, it opens with "2 of the 5 items named could not be resolved", followed by
    /// each capped list.
    /// </summary>
    private static string UnresolvedMessage(
        IReadOnlyList<string> unresolved,
        IReadOnlyList<(string Entry, CatalogContentResolution Resolution)> ambiguous,
        int namedCount)
    {
        var problems = new List<string>();
        if (unresolved.Count > 0)
        {
            // Both lists share the ListedMissing cap, so a long list of bad entries keeps the
            // message bounded.
            problems.Add($"{unresolved.Count} could not be found: {CappedList(unresolved.Select(entry => $"'{entry}'").ToList(), ListedMissing)}");
        }

        if (ambiguous.Count > 0)
        {
            problems.Add($"{ambiguous.Count} matched more than one item: {CappedList(ambiguous.Select(a => DescribeAmbiguousEntry(a.Entry, a.Resolution)).ToList(), ListedMissing)}");
        }

        return $"{unresolved.Count + ambiguous.Count} of the {namedCount} items named could not be resolved, so " +
               $"nothing was offered for removal. {string.Join(" ", problems)} Each entry must be a catalog " +
               "code, a content link, or a name that matches exactly one item. Use 'catalog_content_search' to " +
               "narrow an ambiguous name down to a code, or drop the entries and call again with the items that exist.";
    }

    private static string DescribeAmbiguousEntry(string entry, CatalogContentResolution resolution)
    {
        // Candidates are described by name and code, without their content types, matching the
        // candidate lookup's includeContentType flag.
        return $"'{entry}' ({resolution.MatchCount} matches: {CatalogIdentifierResolution.DescribeCandidates(resolution, includeContentType: false)})";
    }

    /// <summary>
    /// A non-blank ContentLinks means the list island was confirmed. Otherwise the single-item
    /// island's ContentLink is removed.
    /// </summary>
    private object ConfirmRemoveContentCore(RemoveContentCallbackRequest parameters)
    {
        CatalogToolLog.Invoked(_logger, "catalog_content_remove", parameters);

        if (!string.IsNullOrWhiteSpace(parameters.ContentLinks))
        {
            return RemoveListed(parameters.ContentLinks);
        }

        try
        {
            var validationError = ValidateParameters(parameters);
            if (validationError is not null)
            {
                CatalogToolLog.Rejected(_logger, "catalog_content_remove", validationError.StatusCode, validationError.Message);
                return validationError;
            }

            // The TryParse result itself is ignored; a failed parse is caught by the null or empty
            // check that follows.
            ContentReference.TryParse(parameters.ContentLink, out var contentLink);
            if (contentLink is null || contentLink == ContentReference.EmptyReference)
            {
                CatalogToolLog.Rejected(_logger, "catalog_content_remove", StatusCodes.Status400BadRequest, $"'{parameters.ContentLink}' is not a content link");
                return CreateErrorResponse("ContentLink is required", StatusCodes.Status400BadRequest);
            }

            // The service decides between archiving and permanent deletion. IsPermanentDelete on
            // the result reports which happened.
            var result = _catalogContentService.RemoveContent(contentLink);

            CatalogToolLog.Succeeded(_logger, "catalog_content_remove",
                $"{(result.IsPermanentDelete ? "permanently deleted" : "archived")} {result.ContentLink.ToFormattedString()} (code '{result.Code}')");
            CatalogToolLog.ContentProperties(_logger, "catalog_content_remove", "removed", result);

            return new RemoveContentResponse
            {
                StatusCode = StatusCodes.Status200OK,
                Message = result.Message,
                ContentLink = result.ContentLink,
                Code = result.Code,
                IsPermanentDelete = result.IsPermanentDelete
            };
        }
        catch (CommerceAccessDeniedException ex)
        {
            // Handled before the general catch, so a missing permission yields its own refusal
            // instead of a 500.
            return CommerceAccessRefusal.ForCatalog(ex);
        }
        catch (ArgumentException ex)
        {
            // ArgumentException is read as bad input and returns 400. InvalidOperationException
            // below returns 500 without the stack trace, and any other exception returns 500 with
            // ex.ToString() as Error.
            CatalogToolLog.Rejected(_logger, "catalog_content_remove", StatusCodes.Status400BadRequest, ex.Message);
            return CreateErrorResponse($"Invalid parameters: {ex.Message}", StatusCodes.Status400BadRequest);
        }
        catch (InvalidOperationException ex)
        {
            CatalogToolLog.Failed(_logger, "catalog_content_remove", ex);
            return CreateErrorResponse($"Content removal failed: {ex.Message}", StatusCodes.Status500InternalServerError);
        }
        catch (Exception ex)
        {
            CatalogToolLog.Failed(_logger, "catalog_content_remove", ex);
            return CreateErrorResponse($"Error removing content: {ex.Message}", StatusCodes.Status500InternalServerError, ex.ToString());
        }
    }

    /// <summary>
    /// Removes every item the confirmation carried, one at a time. An item that is missing by
    /// now, whose removal fails, or that still has items under it which could not be archived
    /// first is reported in its own line, and every other item of the batch is still removed.
    /// </summary>
    private RemoveContentResponse RemoveListed(string json)
    {
        // A payload that is unreadable, null, empty or contains a null element becomes an empty
        // list, which is refused below. Nothing is removed in that case.
        var targets = ParseTargets(json);
        if (targets.Count == 0)
        {
            const string refusal = "The confirmation did not carry the items to remove, so nothing was removed. " +
                                   "Call the tool again to get a fresh confirmation.";
            CatalogToolLog.Rejected(_logger, "catalog_content_remove", StatusCodes.Status400BadRequest, refusal);
            return new RemoveContentResponse { StatusCode = StatusCodes.Status400BadRequest, Message = refusal };
        }

        // Checked again here because the callback only sees the payload, not the capped request
        // that produced it.
        if (targets.Count > MaxTargets)
        {
            // The confirmation was hand-edited into something the tool would not have built.
            var refusal =
                $"The confirmation carried {targets.Count} items, which is more than the {MaxTargets} " +
                "one removal may cover. Nothing was removed. Call the tool again with smaller groups.";
            CatalogToolLog.Rejected(_logger, "catalog_content_remove", StatusCodes.Status400BadRequest, refusal);
            return new RemoveContentResponse { StatusCode = StatusCodes.Status400BadRequest, Message = refusal };
        }

        var results = new List<RemoveItemResult>();
        // Maps a CatalogId to the labels of non-catalog items that failed. It is filled during the
        // loop and read before each catalog is deleted.
        var failedByCatalog = new Dictionary<int, List<string>>();

        // OrderBy is stable, so entries run first, then nodes, then catalogs and other kinds, each
        // group in listed order. Every failure beneath a catalog is therefore known before that
        // catalog comes up.
        foreach (var target in targets.OrderBy(target => target.RemovalOrder))
        {
            IReadOnlyList<string> blockers = [];
            if (target.IsCatalog)
            {
                blockers = FailuresBeneath(target, failedByCatalog);
            }

            // A blocked catalog is never passed to the service. It is reported as failed with the
            // reason why.
            var result = blockers.Count > 0 ? KeptCatalog(target, blockers) : RemoveOne(target);
            results.Add(result);

            // Only failures of non-catalog items are recorded, since only those can leave content
            // inside a catalog. Catalog failures do not block other catalogs.
            if (!result.Succeeded && !target.IsCatalog)
            {
                failedByCatalog.TryAdd(target.CatalogId, []);
                failedByCatalog[target.CatalogId].Add(target.Label);
            }
        }

        var message = SummarizeListRemoval(results);

        CatalogToolLog.Succeeded(_logger, "catalog_content_remove", message);

        return new RemoveContentResponse
        {
            StatusCode = results.Any(r => r.Succeeded) ? StatusCodes.Status200OK : StatusCodes.Status400BadRequest,
            Message = message,
            ItemResults = results
        };
    }

    private RemoveItemResult RemoveOne(RemovalTarget target)
    {
        // Catches a link the payload did not carry, or one edited into something unreadable, and
        // reports that item only.
        if (!ContentReference.TryParse(target.Link, out var contentLink) || ContentReference.IsNullOrEmpty(contentLink))
        {
            return FailedItem(target, "Its content link could not be read from the confirmation.");
        }

        try
        {
            var result = _catalogContentService.RemoveContent(contentLink);
            return new RemoveItemResult
            {
                ContentLink = target.Link,
                Code = string.IsNullOrWhiteSpace(result.Code) ? target.Code : result.Code,
                Name = target.Name,
                Succeeded = true,
                IsPermanentDelete = result.IsPermanentDelete,
                Message = result.Message
            };
        }
        catch (CommerceAccessDeniedException)
        {
            // Reported on the item and the loop continues, unlike the list offer, where a missing
            // permission aborts the whole offer.
            return FailedItem(target, "You do not have permission to remove it.");
        }
        catch (ArgumentException ex)
        {
            CatalogToolLog.Rejected(_logger, "catalog_content_remove", StatusCodes.Status400BadRequest, $"{target.Label}: {ex.Message}");
            return FailedItem(target, ex.Message);
        }
        catch (Exception ex)
        {
            CatalogToolLog.Failed(_logger, "catalog_content_remove", ex);
            return FailedItem(target, $"Removal failed: {ex.Message}");
        }
    }

    private static RemoveItemResult FailedItem(RemovalTarget target, string message)
    {
        return RemoveItemResult.Failed(target.Link, target.Code, target.Name, message);
    }

    /// <summary>
    /// The labels of the items that could not be removed and may still be in the catalog.
    /// Deleting the catalog while they are in it would destroy them permanently, while
    /// leaving it keeps them restorable one by one.
    /// </summary>
    private static IReadOnlyList<string> FailuresBeneath(RemovalTarget catalog, IReadOnlyDictionary<int, List<string>> failedByCatalog)
    {
        // A catalog is blocked by failures with its own CatalogId or with zero. A catalog whose
        // own CatalogId is zero is blocked by any failure. Example: failures {3: [A], 0: [B], 5:
        // [C]} block catalog 3 with A and B, and block catalog 0 with all three.
        return failedByCatalog
            .Where(failure => catalog.CatalogId == 0 || failure.Key == 0 || failure.Key == catalog.CatalogId)
            .SelectMany(failure => failure.Value)
            .ToList();
    }

    private static RemoveItemResult KeptCatalog(RemovalTarget catalog, IReadOnlyList<string> blockers)
    {
        // Agrees verb and pronoun with the blocker count: one blocker reads "was ... it", two or
        // more read "were ... them".
        var verb = blockers.Count == 1 ? "was" : "were";
        var pronoun = blockers.Count == 1 ? "it" : "them";
        return FailedItem(catalog,
            $"Not deleted, because {CappedList(blockers, ListedTargets)} {verb} not archived and may still " +
            $"be in this catalog, where deleting it would destroy {pronoun} permanently. Resolve that, then " +
            "remove the catalog again.");
    }

    /// <summary>
    /// Example: A and B archived, C deleted, D failed, giving "Removed 3 of 4 items: archived A, B;
    /// permanently deleted C. 1 item could not be removed. D: &lt;message&gt;". With no failures it
    /// reads "Removed 3 items: ...".
    /// </summary>
    private static string SummarizeListRemoval(IReadOnlyList<RemoveItemResult> results)
    {
        var archived = results.Where(r => r.Succeeded && !r.IsPermanentDelete).Select(r => r.Label).ToList();
        var deleted = results.Where(r => r.Succeeded && r.IsPermanentDelete).Select(r => r.Label).ToList();
        var failed = results.Where(r => !r.Succeeded).ToList();

        var removed = archived.Count + deleted.Count;
        var clauses = new List<string>();
        if (archived.Count > 0)
        {
            clauses.Add("archived " + string.Join(", ", archived));
        }

        if (deleted.Count > 0)
        {
            clauses.Add("permanently deleted " + string.Join(", ", deleted));
        }

        // Failure lines are joined with spaces and are not capped, so each failed item's own
        // message reaches the caller.
        var failures = string.Join(" ", failed.Select(r => $"{r.Label}: {r.Message}"));

        if (failed.Count == 0)
        {
            return $"Removed {ItemCount(removed)}: {string.Join("; ", clauses)}.";
        }

        return removed == 0
            ? $"No items were removed. {ItemCount(failed.Count)} could not be removed. {failures}"
            : $"Removed {removed} of {ItemCount(results.Count)}: {string.Join("; ", clauses)}. {ItemCount(failed.Count)} could not be removed. {failures}";
    }

    private static IslandResponse CreateConfirmationIsland(RemovalTarget target)
    {
        // Chosen from the target's kind, so a catalog's button reads "Confirm PERMANENTLY DELETE"
        // and any other kind's reads "Confirm ARCHIVE".
        var actionType = target.IsCatalog ? DeleteAction : ArchiveAction;
        return new IslandResponse
        {
            Configuration = new IslandConfiguration
            {
                Islands =
                [
                    new Island
                    {
                        // The hidden contentLink field holds the formatted link that
                        // ConfirmRemoveContentCore parses. The warning field is visible only for a
                        // catalog.
                        Fields =
                        [
                            new IslandField { Name = "key", Label = "Title", Type = "string", Value = ConfirmationTitleFor(target.Code), Hidden = true },
                            new IslandField { Name = "warning", Label = "Warning", Type = "string", Value = target.IsCatalog ? WarningMessage : "", Hidden = !target.IsCatalog },
                            new IslandField { Name = "contentName", Label = "Content Name", Type = "string", Value = target.Name },
                            new IslandField { Name = "contentType", Label = "Content Type", Type = "string", Value = target.ContentType },
                            new IslandField { Name = "actionType", Label = "Action", Type = "string", Value = actionType },
                            new IslandField { Name = "contentLink", Label = "Content Link", Type = "string", Value = target.Link, Hidden = true }
                        ],
                        Actions =
                        [
                            new IslandAction
                            {
                                // Endpoint names ConfirmRemoveContent, which is how the click
                                // reaches this class's callback.
                                Name = "confirm",
                                Label = $"Confirm {actionType}",
                                Operation = "delete",
                                Endpoint = nameof(ConfirmRemoveContent)
                            }
                        ]
                    }
                ]
            }
        };
    }

    /// <summary>
    /// One confirmation covering every item the request named. The whole list is serialized
    /// into a hidden field, so the click carries exactly what was named here - not a search
    /// that might have changed since, and not one that skipped an item silently.
    /// </summary>
    private static IslandResponse CreateListConfirmationIsland(IReadOnlyList<RemovalTarget> targets)
    {
        // Splits the targets by kind so the button label, action summary and warning describe the
        // mix. Example: three products and one catalog give "ARCHIVE 3 items, PERMANENTLY DELETE 1
        // catalog" and the button "Confirm ARCHIVE AND PERMANENTLY DELETE".
        var catalogs = targets.Where(t => t.IsCatalog).ToList();
        var others = targets.Count - catalogs.Count;
        var actionType = catalogs.Count == 0 ? ArchiveAction : others == 0 ? DeleteAction : "ARCHIVE AND PERMANENTLY DELETE";
        var actionSummary = catalogs.Count == 0
            ? $"{ArchiveAction} {ItemCount(others)}"
            : others == 0
                ? $"{DeleteAction} {CatalogCount(catalogs.Count)}"
                : $"{ArchiveAction} {ItemCount(others)}, {DeleteAction} {CatalogCount(catalogs.Count)}";

        // The warning names only the catalogs, because they are the items that cannot be restored.
        var warning = catalogs.Count > 0
            ? $"{WarningMessage} Permanently deleted: {CappedList(catalogs.Select(t => t.Label).ToList(), ListedTargets)}."
            : "";

        return new IslandResponse
        {
            Configuration = new IslandConfiguration
            {
                Islands =
                [
                    new Island
                    {
                        // The visible itemList is capped at ListedTargets labels. The hidden
                        // contentLinks field carries the full target list as JSON without the
                        // JsonIgnore members, and that field is what RemoveListed removes.
                        Fields =
                        [
                            new IslandField { Name = "key", Label = "Title", Type = "string", Value = $"Confirm Content Removal: {ItemCount(targets.Count)}", Hidden = true },
                            new IslandField { Name = "warning", Label = "Warning", Type = "string", Value = warning, Hidden = catalogs.Count == 0 },
                            new IslandField { Name = "itemList", Label = "Items", Type = "string", Value = CappedList(targets.Select(t => t.Label).ToList(), ListedTargets) },
                            new IslandField { Name = "actionType", Label = "Action", Type = "string", Value = actionSummary },
                            new IslandField { Name = "contentLinks", Label = "Content Links", Type = "string", Value = JsonSerializer.Serialize(targets), Hidden = true }
                        ],
                        Actions =
                        [
                            new IslandAction
                            {
                                // Same endpoint as the single-item island.
                                // ConfirmRemoveContentCore tells the two apart by whether
                                // ContentLinks is set.
                                Name = "confirm",
                                Label = $"Confirm {actionType}",
                                Operation = "delete",
                                Endpoint = nameof(ConfirmRemoveContent)
                            }
                        ]
                    }
                ]
            }
        };
    }

    /// <summary>
    /// Example: code "PROD-001" gives "Confirm Content Removal: PROD-001", and a blank code gives
    /// the plain title.
    /// </summary>
    private static string ConfirmationTitleFor(string code)
    {
        return string.IsNullOrWhiteSpace(code) ? ConfirmationTitle : $"{ConfirmationTitle}: {code}";
    }

    /// <summary>
    /// The non-empty entries named in <c>Items</c>, trimmed.
    /// </summary>
    private static IReadOnlyList<string> NamedItems(RemoveContentParameters parameters)
    {
        // A null Items is treated as empty, so ExecuteAsync falls through to the single-item path.
        // Blank entries are dropped, so ['', ' '] also counts as no list.
        return (parameters.Items ?? [])
            .Where(entry => !string.IsNullOrWhiteSpace(entry))
            .Select(entry => entry.Trim())
            .ToList();
    }

    private static IReadOnlyList<RemovalTarget> ParseTargets(string json)
    {
        try
        {
            // Refuses the entire payload when any element is null rather than skipping it, so a
            // damaged list never removes just part of what was confirmed.
            return JsonSerializer.Deserialize<List<RemovalTarget>>(json, PayloadFormat) is { } parsed
                && !parsed.Contains(null)
                ? [.. parsed.OfType<RemovalTarget>()]
                : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static string CappedList(IReadOnlyList<string> labels, int cap)
    {
        // Every capped list in this class goes through the shared helper, so all messages use one
        // capping style.
        return CatalogIdentifierResolution.CappedList(labels, cap);
    }

    private static string ItemCount(int count)
    {
        return count == 1 ? "1 item" : $"{count} items";
    }

    private static string CatalogCount(int count)
    {
        return count == 1 ? "1 catalog" : $"{count} catalogs";
    }

    /// <summary>
    /// Checks only for a missing or empty link. A whitespace-only value passes here and is refused
    /// by the parse check in ConfirmRemoveContentCore.
    /// </summary>
    private static ToolErrorResponse? ValidateParameters(RemoveContentCallbackRequest parameters)
    {
        if (string.IsNullOrEmpty(parameters.ContentLink))
        {
            return CreateErrorResponse("ContentLink is required", StatusCodes.Status400BadRequest);
        }

        return null;
    }

    /// <summary>
    /// Error stays null unless a caller passes exception text, which only the unexpected-exception
    /// paths do.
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
