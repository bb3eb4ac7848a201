/*
 * Moves catalog content under a new parent in two steps, and the only thing the steps share is the
 * fields of a form. ExecuteAsync authorizes the caller, resolves the item and the destination by
 * code, link or name (or a list of codes and links), and checks them. It then returns a
 * confirmation island whose hidden fields carry the content links. Only ConfirmMoveContent, which
 * that island's action posts to, calls MoveContent. A single item is moved once; a list travels as
 * JSON in a hidden field, is parsed back in MoveListed, and each entry is moved on its own so that
 * ItemResults accounts for every one. Refusals are logged and returned as responses with a status
 * code rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.Logging;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model;
using Optimizely.Commerce.Mark.Core.Security;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Catalog
{
    /// <summary>
    /// Tool for moving existing catalog content - Node/Category, Product or Variant - under a
    /// different parent.
    ///
    /// This is a MUTATING operation: the tool first returns an island holding the resolved inputs,
    /// which is shown as a confirmation form, and only a submit of that form reaches
    /// <see cref="ConfirmMoveContent"/>, which performs the move.
    ///
    /// The change is LIVE: a move has no draft, and it applies in every language at once.
    /// </summary>
    [CommerceToolPermission(CommerceToolScope.Catalog)]
    internal class CatalogContentMoveTool
    {
        /// <summary>
        /// Tag passed to every CatalogToolLog call, so log lines from the offer and the callback
        /// group together; it matches the OpalTool name on ExecuteAsync.
        /// </summary>
        private const string ToolName = "catalog_content_move";
        private const string EditContentLinkText = "Click here to edit content";
        private const string OpenDestinationLinkText = "Click here to open the destination";
        /// <summary>
        /// Shown in the Effect field of both confirmation forms, while LiveNote is appended to
        /// success messages; both say there is nothing to publish because a move has no draft.
        /// </summary>
        private const string ImmediateEffect = "The content is moved immediately, in every language. There is no draft to publish.";
        private const string LiveNote = "The move is live in every language; there is no draft to publish.";
        /// <summary>
        /// Applied twice: when offering a list move and again when the confirmed payload comes
        /// back, e.g. 201 entries are refused before any lookup or move happens.
        /// </summary>
        private const int MaxTargets = 200;
        /// <summary>
        /// Caps passed to CappedList: ListedMissing limits the quoted entries in refusal messages,
        /// ListedTargets the labels in the list form's Items field.
        /// </summary>
        private const int ListedMissing = 10;
        private const int ListedTargets = 20;

        /// <summary>
        /// Case-insensitive so the hidden JSON, written with default options as Link, Code and
        /// Name, still binds if the property casing changes on the way back.
        /// </summary>
        private static readonly JsonSerializerOptions PayloadFormat = new() { PropertyNameCaseInsensitive = true };

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(CatalogContentMoveTool));

        /// <summary>
        /// Every catalog read, move and edit-link lookup goes through this service; the tool itself
        /// never touches content directly.
        /// </summary>
        private readonly ICatalogContentService _catalogContentService;
        private readonly CommerceToolGuard _guard;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CatalogContentMoveTool(ICatalogContentService catalogContentService, CommerceToolGuard guard,
            IHttpContextAccessor httpContextAccessor)
        {
            _catalogContentService = catalogContentService;
            _guard = guard;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// The offer step, which never writes. Its order is: authorize, take the list path if Items
        /// is set, resolve names into links, check that identifiers are present, look up both
        /// items, report not-found, and return the form.
        /// </summary>
        [OpalTool(Name = "catalog_content_move")]
        [Description(
            "Moves existing catalog content (Node/Category, Product or Variant) under a different parent.\n" +
            "The move takes effect IMMEDIATELY and in EVERY language - there is no draft to publish.\n" +
            "\n" +
            "USE WHEN the user wants to relocate content in the catalog tree, in words like:\n" +
            "  'move P-1 into the Shirts category' | 'put this product under Accessories'\n" +
            "  'move the Shoes category to the Fashion catalog' | 'reorganise X under Y'\n" +
            "DO NOT USE to change any property of the content - name, description, dates, SEO and everything\n" +
            "else belong to catalog_content_update, which has no ParentLink parameter.\n" +
            "\n" +
            "=== 1. WHICH ITEM TO MOVE? -> Code, ContentLink or Name (one is REQUIRED), or Items for several ===\n" +
            "The user gives a CODE      -> Code = that code.        e.g. 'P-36127195', 'SKU P-123'\n" +
            "The user gives a LINK      -> ContentLink = that link. e.g. '123__CatalogContent'\n" +
            "The user gives only a NAME -> Name = that name. Resolved automatically; no need to call\n" +
            "                              catalog_content_detail first. Refused (400) if it matches more than\n" +
            "                              one item, naming every match, or (404) if it matches none.\n" +
            "\n" +
            "=== 2. WHERE TO? -> NewParentCode, NewParentLink or NewParentName (one is REQUIRED) ===\n" +
            "The destination is identified exactly like the item: by its code, its content link, or its name.\n" +
            "\n" +
            "=== 3. IS THE MOVE ALLOWED? ===\n" +
            "  Catalogs           -> CANNOT be moved. There is nothing above a catalog to move it under.\n" +
            "  Nodes/Categories   -> into a Catalog or another Node\n" +
            "  Products/Variants  -> into a Catalog or a Node\n" +
            "A destination that cannot hold the item is rejected with 400 and NOTHING is moved; the message\n" +
            "names the kinds of parent that would have worked.\n" +
            "\n" +
            "=== 4. MOVING SEVERAL ITEMS (IMPORTANT) ===\n" +
            "Put ALL of them in Items in ONE call, with Code and ContentLink left unset. The user then confirms\n" +
            "ONCE for the whole list. NEVER call this tool once per item - every call is a separate confirmation\n" +
            "the user has to click. Every item goes to the SAME destination; items bound for different\n" +
            "destinations need one call per destination.\n" +
            "Each entry is a code or a content link (codes are tried first); a NAME needs catalog_content_detail\n" +
            "first. If any entry cannot be found, is a Catalog, or is the destination itself, NOTHING is offered\n" +
            "and the offending entries are named. At most 200 items per call.\n" +
            "\n" +
            "=== WORKED EXAMPLES (user prompt -> call) ===\n" +
            "'Move product P-100 to the category with code CAT-5'\n" +
            "  -> {Code: 'P-100', NewParentCode: 'CAT-5'}\n" +
            "'Move P-1, P-2 and V-7 into CAT-5'\n" +
            "  -> {Items: ['P-1', 'P-2', 'V-7'], NewParentCode: 'CAT-5'}   (ONE call, ONE confirmation)\n" +
            "'Move \"Blue T-Shirt\" into Shirts'\n" +
            "  -> {Name: 'Blue T-Shirt', NewParentName: 'Shirts'}   (both resolved automatically)\n" +
            "\n" +
            "=== WHAT HAPPENS, AND WHAT TO TELL THE USER ===\n" +
            "The user sees a confirmation dialog naming the item and its destination before anything is written.\n" +
            "There is NO language parameter: an item lives in one place regardless of the language it is read in,\n" +
            "and its drafts and translations are untouched by the move.\n" +
            "Returns StatusCode 200, Message, ContentLink, Code, NewParentLink and LinkUrl to view the content.\n" +
            "For several items, ItemResults has one entry per item and LinkUrl opens the destination; 200 means\n" +
            "at least one item moved - report every item that did not to the user.\n" +
            "Unlike catalog_content_update, the change is LIVE - do NOT tell the user to publish anything.\n" +
            "If no such content or destination exists, returns 404 and the Message repeats the identifiers it\n" +
            "looked up - read them back to the user rather than retrying with the same values.")]
        [OpalAuthorization("OptiID", "default", true)]
        public async Task<object> ExecuteAsync(MoveContentParameters parameters, OpalToolContext context)
        {
            // Checked before logging or any lookup, so a caller without catalog access gets only
            // the refusal.
            var (_, refusal) = await _guard.AuthorizeAsync<CatalogContentMoveTool>(context);
            if (refusal is not null)
                return CommerceAccessRefusal.ForCatalog(refusal);

            // Logs the parameters as received, before names are resolved into links.
            CatalogToolLog.Invoked(_logger, ToolName, parameters);

            // Several items go through the same confirmation box as one, but as a list: the reply
            // carries every label to read back and every link to move. Checked before the 400 below
            // turns "Items given with Code" into the error it would otherwise be.
            var named = NamedItems(parameters);
            if (named.Count > 0)
            {
                return OfferListMove(parameters, named);
            }

            // The item may be named rather than identified. Resolved once up front, so every
            // response after this point - the confirmation island included - carries the code and
            // link it actually moves.
            var identifierError = ResolveItemIdentifier(
                parameters.Code, parameters.ContentLink, parameters.Name, "Name",
                link => parameters.ContentLink = link);
            // ResolutionError has already logged the 400 or 404, so it is returned as it is.
            if (identifierError is not null)
            {
                return identifierError;
            }

            // The "catalog,node" kinds string also switches ResolutionError's wording to catalogs
            // and categories.
            var destinationError = ResolveItemIdentifier(
                parameters.NewParentCode, parameters.NewParentLink, parameters.NewParentName, "NewParentName",
                link => parameters.NewParentLink = link,
                kinds: "catalog,node");
            if (destinationError is not null)
            {
                return destinationError;
            }

            // Must come after both name resolutions: the assign callbacks fill ContentLink and
            // NewParentLink, and a name-only request checked earlier would be refused as having no
            // identifier.
            var validationError = ValidateParameters(parameters);
            if (validationError is not null)
            {
                CatalogToolLog.Rejected(_logger, ToolName, validationError.StatusCode, validationError.Message);
                return validationError;
            }

            ResolvedContent? item;
            ResolvedContent? destination;
            // Both lookups share one try, so an access denial on either becomes the catalog
            // refusal, and any other exception becomes a 500 carrying the full exception text in
            // Error.
            try
            {
                item = Resolve(parameters.Code, parameters.ContentLink);
                destination = Resolve(parameters.NewParentCode, parameters.NewParentLink);
            }
            catch (CommerceAccessDeniedException accessDenied)
            {
                return CommerceAccessRefusal.ForCatalog(accessDenied);
            }
            catch (Exception ex)
            {
                CatalogToolLog.Failed(_logger, ToolName, ex);
                return MoveErrorResponse($"Error retrieving catalog content: {ex.Message}", 500, ex.ToString());
            }

            // The item is checked before the destination, so when both are missing only the item
            // is reported.
            var notFound = NotFoundMessage(parameters, item, destination);
            if (notFound is not null)
            {
                CatalogToolLog.Rejected(_logger, ToolName, 404, notFound);
                return MoveErrorResponse(notFound, 404);
            }

            // NotFoundMessage returns null only when both were found, which the null-forgiving
            // operators rely on.
            CatalogToolLog.Succeeded(_logger, ToolName, $"offered a move of '{item!.Code}' to '{destination!.Code}' for confirmation");
            CatalogToolLog.ContentProperties(_logger, ToolName, "read", item);

            // Nothing has moved yet; the write happens only when the form's confirm action posts
            // back.
            return CreateConfirmationIsland(item, destination);
        }

        /// <summary>
        /// The confirmation callback: the submitted form is posted back here and the actual
        /// move happens. Only this step mutates anything.
        /// </summary>
        [OpalToolCallback]
        public async Task<object> ConfirmMoveContent(MoveContentCallbackRequest parameters, OpalCallbackContext context)
        {
            // The callback is a request of its own, so access is checked again here instead of
            // relying on the check made when the form was offered.
            var (_, refusal) = await _guard.AuthorizeAsync<CatalogContentMoveTool>(context);
            object body = refusal is not null
                ? CommerceAccessRefusal.ForCatalog(refusal)
                : ConfirmMoveContentCore(parameters);

            // The real outcome is carried on the HTTP response - including the 403 for a call made
            // without catalog-admin access.
            return ToolResponseStatus.WithHttpStatus(_httpContextAccessor.HttpContext, body);
        }

        /// <summary>
        /// Returns either a ToolErrorResponse or a MoveContentResponse; the caller passes whichever
        /// it is to WithHttpStatus.
        /// </summary>
        private object ConfirmMoveContentCore(MoveContentCallbackRequest parameters)
        {
            CatalogToolLog.Invoked(_logger, ToolName, parameters);

            // Several items carry a list of every link; a single item carries only ContentLink.
            if (!string.IsNullOrWhiteSpace(parameters.ContentLinks))
            {
                // When the list field is present, ContentLink is not looked at.
                return MoveListed(parameters.ContentLinks, parameters.NewParentLink);
            }

            try
            {
                // Both links come back as strings from the form; a blank or unreadable value is a
                // 400 before the service is called.
                if (!ContentReference.TryParse(parameters.ContentLink, out var contentLink) ||
                    ContentReference.IsNullOrEmpty(contentLink))
                {
                    return Reject($"'{parameters.ContentLink}' is not a content link.", 400);
                }

                if (!ContentReference.TryParse(parameters.NewParentLink, out var newParentLink) ||
                    ContentReference.IsNullOrEmpty(newParentLink))
                {
                    return Reject($"'{parameters.NewParentLink}' is not a content link.", 400);
                }

                // The only write on the single-item path; whether the parent can hold the item is
                // left to MoveContent, and the catch clauses below turn its exceptions into status
                // codes.
                var result = _catalogContentService.MoveContent(contentLink, newParentLink);

                CatalogToolLog.Succeeded(_logger, ToolName,
                    $"moved {result.ContentLink.ToFormattedString()} (code '{result.Code}') " +
                    $"under {result.NewParentLink.ToFormattedString()}");
                CatalogToolLog.ContentProperties(_logger, ToolName, "moved", result);

                return Answer(result);
            }
            catch (CommerceAccessDeniedException accessDenied)
            {
                // The specific catch clauses must stay ahead of the general Exception one, or
                // every refusal would surface as a 500.
                return CommerceAccessRefusal.ForCatalog(accessDenied);
            }
            catch (ContentNotFoundException ex)
            {
                // The item or its new parent is gone - removed between the box call and this one.
                // Say so truthfully rather than as a server error.
                return Reject(ex.Message, 404);
            }
            catch (InvalidOperationException ex)
            {
                // The target is not the kind of content that kind of parent holds (e.g. a category
                // under a product), or it would end up under itself.
                return Reject(ex.Message, 400);
            }
            catch (ArgumentException ex)
            {
                // Bad arguments from the move are the caller's problem, so they are reported as
                // 400 rather than as a server error.
                return Reject(ex.Message, 400);
            }
            catch (Exception ex)
            {
                CatalogToolLog.Failed(_logger, ToolName, ex);
                // Anything unexpected is logged with its stack and returned as a 500 with the full
                // exception text in Error.
                return MoveErrorResponse($"Error moving catalog content: {ex.Message}", 500, ex.ToString());
            }
        }

        // -----------------------------------------------------------------
        // Several items - resolved up front, moved once confirmed
        // -----------------------------------------------------------------

        private object OfferListMove(MoveContentParameters parameters, IReadOnlyList<string> named)
        {
            // Items together with Code or ContentLink leaves it unclear what to move, so the
            // request is refused. Name is not consulted on this path at all.
            if (Identifies(parameters.Code, parameters.ContentLink))
            {
                return Reject(
                    $"Items names {named.Count} item(s), but Code or ContentLink is set as well. Nothing was " +
                    "offered for moving. Put every item to move in Items and leave Code and ContentLink unset, " +
                    "or drop Items to move the single item they name.", 400);
            }

            // A list's destination must be given by code or link; NewParentName is not resolved on
            // this path, so a name-only destination is refused here.
            if (!Identifies(parameters.NewParentCode, parameters.NewParentLink))
            {
                return Reject(
                    "Either NewParentLink or NewParentCode is required to say where to move the items to.", 400);
            }

            // Checked before any lookup, so an oversized list costs no service calls.
            if (named.Count > MaxTargets)
            {
                return Reject($"The request names {named.Count} items, which is more than the {MaxTargets} " +
                    "one move may cover. Nothing was moved. Send them in smaller groups.", 400);
            }

            ResolvedContent? destination;
            var resolved = new List<ResolvedContent>();
            var unresolved = new List<string>();
            try
            {
                // The destination is resolved in the same try as the items, so an access denial on
                // any lookup aborts the whole offer.
                destination = Resolve(parameters.NewParentCode, parameters.NewParentLink);

                foreach (var entry in named)
                {
                    // Misses are collected rather than failing at the first one, so the refusal
                    // can name all of them. Duplicates are matched by link ignoring the work ID,
                    // so the first spelling of an item is kept. namedCount still counts
                    // duplicates.
                    var item = ResolveListedItem(entry);
                    if (item is null)
                    {
                        unresolved.Add(entry);
                    }
                    else if (!resolved.Any(r => r.Link.CompareToIgnoreWorkID(item.Link)))
                    {
                        // Named twice in different ways (a code and its link), or entered twice,
                        // would otherwise be offered twice and moved twice.
                        resolved.Add(item);
                    }
                }
            }
            catch (CommerceAccessDeniedException accessDenied)
            {
                return CommerceAccessRefusal.ForCatalog(accessDenied);
            }
            catch (Exception ex)
            {
                CatalogToolLog.Failed(_logger, ToolName, ex);
                return MoveErrorResponse($"Error retrieving catalog content: {ex.Message}", 500, ex.ToString());
            }

            // The item lookups have already run by now; a missing destination is reported with the
            // identifiers it was looked up by.
            if (destination is null)
            {
                return Reject(DestinationNotFoundMessage(parameters), 404);
            }

            // The checks run in a fixed order (missing entries, a product or variant as
            // destination, catalogs among the items, the destination among the items), and only
            // the first that fails is reported.
            var refusal = RefuseListedMove(named.Count, resolved, unresolved, destination);
            if (refusal is not null)
            {
                return Reject(refusal, 400);
            }

            CatalogToolLog.Succeeded(_logger, ToolName,
                $"offered a move of {ItemCount(resolved.Count)} to '{destination.Code}' for confirmation");

            // A list that shrinks to one item after deduplication, e.g. ['P-1', 'P-1'], gets the
            // single-item form, so its callback takes the ContentLink path.
            return resolved.Count == 1
                ? CreateConfirmationIsland(resolved[0], destination)
                : CreateListConfirmationIsland(resolved, destination);
        }

        /// <summary>
        /// A listed entry is tried as a catalog code first, then as a content link, so either can
        /// be passed in.
        /// </summary>
        private ResolvedContent? ResolveListedItem(string entry)
        {
            // The code lookup runs first, so a string that is both a known code and a readable
            // link resolves as the code. Exceptions are not caught here and reach OfferListMove's
            // catch.
            var item = Resolve(entry, null);
            // Falls back to a link only when the code finds nothing and the entry parses to a
            // non-empty reference; anything else stays unresolved.
            if (item is null && ContentReference.TryParse(entry, out var link) &&
                !ContentReference.IsNullOrEmpty(link))
            {
                item = Resolve(null, link);
            }

            return item;
        }

        private static string? RefuseListedMove(
            int namedCount,
            IReadOnlyList<ResolvedContent> resolved,
            IReadOnlyList<string> unresolved,
            ResolvedContent destination)
        {
            // Returns the refusal text, or null when the offer may go ahead; the caller wraps the
            // text in a 400.
            if (unresolved.Count > 0)
            {
                return $"{unresolved.Count} of the {namedCount} items named could not be found, so nothing was " +
                    $"offered for moving: {Quoted(unresolved)}. Each entry must be a catalog code or a content " +
                    "link; a name is not enough. Check them, or drop them and call again with the items that exist.";
            }

            // Products and variants both resolve with the EntryDetails type label, so one
            // comparison refuses either as a destination.
            if (destination.TypeName == nameof(EntryDetails))
            {
                return $"{DescribeDestination(destination)} is a product or variant, which cannot hold other " +
                    "content, so nothing was offered for moving. Move the items into a catalog or a category.";
            }

            // A catalog cannot be under anything, and the message should say which items to drop
            // rather than suggest they are all refused.
            var catalogs = resolved.Where(r => r.TypeName == nameof(CatalogDetails)).Select(Label).ToList();
            // Catalogs are named by Label (the code, or the name when there is no code), so the
            // user can drop exactly those.
            if (catalogs.Count > 0)
            {
                return $"{Quoted(catalogs)} {(catalogs.Count == 1 ? "is a catalog" : "are catalogs")}, and a catalog " +
                    "cannot be moved, so nothing was offered for moving. Drop " +
                    $"{(catalogs.Count == 1 ? "it" : "them")} and call again with the categories, products and " +
                    "variants.";
            }

            // The comparison ignores the work ID, so any version of the destination among the
            // items counts as the destination itself.
            if (resolved.Any(r => r.Link.CompareToIgnoreWorkID(destination.Link)))
            {
                return $"The destination {DescribeDestination(destination)} is also one of the items to move, and " +
                    "content cannot be moved under itself, so nothing was offered for moving. Drop it from Items " +
                    "or choose a different destination.";
            }

            return null;
        }

        /// <summary>
        /// Performs the move for every item the user confirmed. Each is attempted on its own, so one
        /// being refused - or having been removed since the box was shown - does not leave the rest
        /// unmoved; <see cref="MoveContentResponse.ItemResults"/> accounts for every one of them.
        /// What already moved is left as it is.
        /// </summary>
        private MoveContentResponse MoveListed(string json, string? newParentLinkValue)
        {
            // A payload that fails to parse and one that carries an empty list lead to the same
            // 400, and nothing is moved in either case.
            var targets = ParseTargets(json);
            if (targets.Count == 0)
            {
                return RejectList("The confirmation did not carry the items to move, so nothing was moved. " +
                    "Call the tool again to get a fresh confirmation.");
            }

            // The same cap the offer was made with; a payload cannot carry more than one box offered.
            if (targets.Count > MaxTargets)
            {
                return RejectList($"The confirmation carried {targets.Count} items, which is more than the " +
                    $"{MaxTargets} one move may cover. Nothing was moved. Call the tool again with smaller groups.");
            }

            // The destination is parsed once and shared by every item in the batch.
            if (!ContentReference.TryParse(newParentLinkValue, out var newParentLink) ||
                ContentReference.IsNullOrEmpty(newParentLink))
            {
                return RejectList($"'{newParentLinkValue}' is not a content link, so nothing was moved.");
            }

            // Repeated because the payload comes back from the form rather than from the offer
            // that was checked. An entry whose link does not parse is passed over here and fails
            // on its own in MoveOne.
            if (targets.Any(t => ContentReference.TryParse(t.Link, out var link) &&
                link.CompareToIgnoreWorkID(newParentLink)))
            {
                return RejectList("The destination is also one of the items to move, and content cannot be " +
                    "moved under itself, so nothing was moved.");
            }

            // One result per target, in payload order.
            var results = new List<MoveItemResult>();
            string? newParentName = null;
            foreach (var target in targets)
            {
                // MoveOne catches every exception, so one failure never stops the loop, and moves
                // already made stay in place.
                var (result, parentName) = MoveOne(target, newParentLink);
                results.Add(result);
                // Takes the parent name from the first successful move, since failures return no
                // name; if nothing moved, the summary falls back to the formatted link.
                newParentName ??= parentName;
            }

            // The list answer links to the destination, not to any single item; the link is null
            // if it could not be generated.
            var editLink = EditLinkFor(newParentLink);
            var message = SummarizeListMove(results, newParentName ?? newParentLink.ToFormattedString());
            CatalogToolLog.Succeeded(_logger, ToolName, message);

            // A batch counts as a success if any item moved: 3 moved and 1 failed gives 200, while
            // all failed gives 400.
            return new MoveContentResponse
            {
                StatusCode = results.Any(r => r.Succeeded) ? 200 : 400,
                Message = string.IsNullOrEmpty(editLink) ? message : $"{message}\n\n[{OpenDestinationLinkText}]({editLink})",
                NewParentLink = newParentLink,
                LinkUrl = editLink,
                ItemResults = results
            };
        }

        private (MoveItemResult, string?) MoveOne(MoveTarget target, ContentReference newParentLink)
        {
            // An unreadable link fails only this item.
            if (!ContentReference.TryParse(target.Link, out var contentLink) ||
                ContentReference.IsNullOrEmpty(contentLink))
            {
                return (FailedItem(target, "Its content link could not be read from the confirmation."), null);
            }

            try
            {
                // Code and name are taken from the service's result, falling back to the payload's
                // values when the result's are blank.
                var result = _catalogContentService.MoveContent(contentLink, newParentLink);
                return (new MoveItemResult
                {
                    ContentLink = target.Link,
                    // Prefer what was actually moved over what the confirmation carried.
                    Code = string.IsNullOrWhiteSpace(result.Code) ? target.Code : result.Code,
                    Name = string.IsNullOrWhiteSpace(result.Name) ? target.Name : result.Name,
                    Succeeded = true,
                    Message = $"Moved under '{result.NewParentName}'."
                }, result.NewParentName);
            }
            catch (CommerceAccessDeniedException)
            {
                // An access denial becomes a failed entry for this item only, rather than a
                // refusal of the whole batch, and it is not logged.
                return (FailedItem(target, "You do not have permission to move it."), null);
            }
            catch (ContentNotFoundException)
            {
                return (FailedItem(target, "It could not be found; it may have been removed since the " +
                    "confirmation was shown."), null);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                // Refusals from the service are logged as 400 with the item's label, so the log
                // shows which entry was refused.
                CatalogToolLog.Rejected(_logger, ToolName, 400, $"{target.Label}: {ex.Message}");
                return (FailedItem(target, ex.Message), null);
            }
            catch (Exception ex)
            {
                CatalogToolLog.Failed(_logger, ToolName, ex);
                return (FailedItem(target, $"Move failed: {ex.Message}"), null);
            }
        }

        /// <summary>
        /// Keeps the payload's link, code and name, so a failed item can still be labelled in the
        /// summary.
        /// </summary>
        private static MoveItemResult FailedItem(MoveTarget target, string message) =>
            MoveItemResult.Failed(target.Link, target.Code, target.Name, message);

        /// <summary>
        /// Builds one of three messages: all moved, none moved, or mixed. With P-1 and P-2 moved
        /// and V-7 refused, it reads "Moved 2 of 3 items to 'Shirts': P-1, P-2. …", then the live
        /// note, "1 item could not be moved.", and V-7's reason.
        /// </summary>
        private static string SummarizeListMove(IReadOnlyList<MoveItemResult> results, string newParentName)
        {
            var moved = results.Where(r => r.Succeeded).Select(r => r.Label).ToList();
            var failed = results.Where(r => !r.Succeeded).ToList();
            var failures = string.Join(" ", failed.Select(r => $"{r.Label}: {r.Message}"));

            if (failed.Count == 0)
            {
                // There is no draft, so telling the user to publish afterwards would be wrong.
                return $"Moved {ItemCount(moved.Count)} to '{newParentName}': {string.Join(", ", moved)}. " +
                    $"{LiveNote}";
            }

            if (moved.Count == 0)
            {
                return $"No items were moved. {ItemCount(failed.Count)} could not be moved. {failures}";
            }

            return $"Moved {moved.Count} of {ItemCount(results.Count)} to '{newParentName}': " +
                $"{string.Join(", ", moved)}. {LiveNote} {ItemCount(failed.Count)} could not be moved. " +
                $"{failures}";
        }

        /// <summary>
        /// Returns a MoveContentResponse rather than a ToolErrorResponse because MoveListed's
        /// result type is fixed; it is always a 400 and always logged.
        /// </summary>
        private static MoveContentResponse RejectList(string message)
        {
            CatalogToolLog.Rejected(_logger, ToolName, 400, message);
            return new MoveContentResponse { StatusCode = 400, Message = message };
        }

        /// <summary>
        /// The non-empty entries of Items, trimmed: codes and/or content links, several moved
        /// together. A name is not resolved here; an entry that is neither a code nor a link is
        /// reported as not found (<see cref="ResolveListedItem"/>).
        /// </summary>
        private static IReadOnlyList<string> NamedItems(MoveContentParameters parameters)
        {
            // Blank entries are dropped and the rest trimmed, so ' P-1 ' looks up as 'P-1'. A null
            // or all-blank Items yields an empty list, which sends ExecuteAsync down the
            // single-item path.
            var named = new List<string>();
            named.AddRange((parameters.Items ?? new List<string>())
                .Where(entry => !string.IsNullOrWhiteSpace(entry))
                .Select(entry => entry.Trim()));
            return named;
        }

        /// <summary>
        /// The resolved items the confirmation box carries as JSON. Anything that is not a JSON
        /// list yields none, which the caller reports rather than moving anything.
        /// </summary>
        private static IReadOnlyList<MoveTarget> ParseTargets(string? json)
        {
            // The JSON text can only reach here non-blank, because ConfirmMoveContentCore takes
            // the list path only for a non-whitespace value.
            try
            {
                // A JSON null literal deserializes to null and becomes an empty list.
                var targets = JsonSerializer.Deserialize<List<MoveTarget>>(json!, PayloadFormat) ?? new();

                // A single null element discards the whole payload, e.g. a list of one object and
                // a null yields no targets, so MoveListed refuses the batch instead of moving part
                // of it.
                return targets.Contains(null!)
                    ? Array.Empty<MoveTarget>()
                    : new List<MoveTarget>(targets.OfType<MoveTarget>());
            }
            catch (JsonException)
            {
                // Malformed JSON is treated like an empty payload, and the caller reports it.
                return Array.Empty<MoveTarget>();
            }
        }

        /// <summary>
        /// Delegates the capping and joining to the shared resolution helper, so every catalog tool
        /// formats its lists the same way.
        /// </summary>
        private static string CappedList(IReadOnlyList<string> labels, int cap) =>
            CatalogIdentifierResolution.CappedList(labels, cap);

        /// <summary>Single-quotes each entry - the same style used for items and destinations.</summary>
        private static string Quoted(IReadOnlyList<string> entries)
            => CappedList(new List<string>(entries.Select(entry => $"'{entry}'")), ListedMissing);

        /// <summary>
        /// Gives the singular only for exactly one: 1 gives "1 item", while 0 gives "0 items".
        /// </summary>
        private static string ItemCount(int count)
            => count == 1 ? "1 item" : $"{count} items";

        // -----------------------------------------------------------------
        // 1. Offer the move - validate, resolve and ask the user to confirm
        // -----------------------------------------------------------------

        private static string Label(ResolvedContent item) =>
            string.IsNullOrWhiteSpace(item.Code) ? item.Name : item.Code;

        /// <summary>
        /// Checks only that identifiers are present; whether they exist is found out later by
        /// Resolve.
        /// </summary>
        private static ToolErrorResponse? ValidateParameters(MoveContentParameters parameters)
        {
            if (!Identifies(parameters.Code, parameters.ContentLink))
            {
                return MoveErrorResponse(
                    "Either ContentLink or Code is required to say which content to move, or Items to move several.", 400);
            }

            if (!Identifies(parameters.NewParentCode, parameters.NewParentLink))
            {
                return MoveErrorResponse(
                    "Either NewParentLink or NewParentCode is required to say where to move the content to.", 400);
            }

            return null;
        }

        /// <summary>
        /// Either identifier is enough; a code made only of whitespace counts as absent, and so
        /// does an empty link.
        /// </summary>
        private static bool Identifies(string? code, ContentReference? link) =>
            !string.IsNullOrWhiteSpace(code) || !ContentReference.IsNullOrEmpty(link);

        /// <summary>
        /// Assigns the link resolved from a name through <paramref name="assign"/> when only the
        /// name was given. Null when the item was identified or its name resolved; otherwise a
        /// 400/404 explaining why not.
        /// </summary>
        private ToolErrorResponse? ResolveItemIdentifier(
            string? code, ContentReference? link, string? name, string fieldName,
            Action<ContentReference?> assign, string? kinds = null)
            => CatalogIdentifierResolution.ResolveInto(_catalogContentService,
                Identifies(code, link), kinds, assign,
                refusal => ResolutionError(refusal, kinds),
                (name, fieldName));

        /// <summary>
        /// Turns a failed name lookup into a response: an ambiguous name gives 400, anything else
        /// 404, and both are logged here.
        /// </summary>
        private ToolErrorResponse ResolutionError(IdentifierRefusal refusal, string? kinds)
        {
            // Matches the exact string the destination call passes; any other kinds value gets the
            // wording for items.
            var catalogsAndNodes = kinds == "catalog,node";

            if (refusal.Resolution.IsAmbiguous)
            {
                var message = CatalogIdentifierResolution.AmbiguousMessage(
                    refusal, "Call this tool again with a Code or ContentLink instead, or use " +
                    "'catalog_content_search' to see them all.",
                    catalogsAndNodes ? "catalogs/categories" : "items");
                CatalogToolLog.Rejected(_logger, ToolName, 400, message);
                return MoveErrorResponse(message, 400);
            }

            var notFound = CatalogIdentifierResolution.NotFoundMessage(
                refusal, "Check the spelling, or pass its Code or ContentLink if you have one.",
                catalogsAndNodes ? "catalog or category" : "catalog content");
            CatalogToolLog.Rejected(_logger, ToolName, 404, notFound);
            return MoveErrorResponse(notFound, 404);
        }

        /// <summary>
        /// Code wins when both are given. The null-forgiving link assumes callers pass a link
        /// whenever code is blank, which they do only after Identifies or a successful parse.
        /// </summary>
        private ResolvedContent? Resolve(string? code, ContentReference? link)
        {
            object? content = string.IsNullOrWhiteSpace(code)
                ? _catalogContentService.GetContentDetails(link!)
                : _catalogContentService.GetContentByCode(code);

            // Only the three detail types map to a result; any other object, or null, gives null,
            // which every caller reports as not found.
            return content switch
            {
                CatalogDetails item => Build(item.Name, item.Code, item.ContentLink, nameof(CatalogDetails)),
                NodeDetails item => Build(item.Name, item.Code, item.ContentLink, nameof(NodeDetails)),
                EntryDetails item => Build(item.Name, item.Code, item.ContentLink, nameof(EntryDetails)),
                _ => null,
            };
        }

        /// <summary>
        /// An empty link gives null, so the content is treated as not found; a null name or code
        /// becomes "" so labels and messages never print null.
        /// </summary>
        private static ResolvedContent? Build(string? name, string? code, ContentReference link, string typeName) =>
            ContentReference.IsNullOrEmpty(link)
                ? null
                : new ResolvedContent(name ?? "", code ?? "", link, typeName);

        /// <summary>
        /// Shows the form the user confirms. Everything they need to judge the move is in the
        /// visible fields: which item, and the destination by its name and code; the content links
        /// the callback moves are carried in hidden fields.
        /// </summary>
        private static IslandResponse CreateConfirmationIsland(ResolvedContent item, ResolvedContent destination) =>
            new()
            {
                Configuration = new IslandConfiguration
                {
                    Islands = new List<Island>
                    {
                        new()
                        {
                            // The visible fields tell the user what is moving and where; the
                            // hidden contentLink and newParentLink fields carry the formatted
                            // links that ConfirmMoveContentCore parses back.
                            Fields = new List<IslandField>
                            {
                                new()
                                {
                                    // The hidden title reads "Confirm Move P-1" for an item with
                                    // code P-1, and ConfirmationTitleFor gives a generic title
                                    // when the item has no code.
                                    Name = "key", Label = "Title", Type = "string",
                                    Value = ConfirmationTitleFor(item.Code), Hidden = true
                                },
                                new() { Name = "contentName", Label = "Content Name", Type = "string", Value = item.Name },
                                new() { Name = "contentType", Label = "Content Type", Type = "string", Value = item.TypeName },
                                new() { Name = "currentCode", Label = "Current Code", Type = "string", Value = item.Code },
                                new() { Name = "newParent", Label = "New Parent", Type = "string", Value = DescribeDestination(destination) },
                                new() { Name = "effect", Label = "Effect", Type = "string", Value = ImmediateEffect },
                                new()
                                {
                                    Name = "contentLink", Label = "ContentLink", Type = "string",
                                    Value = item.Link.ToFormattedString(), Hidden = true
                                },
                                new()
                                {
                                    Name = "newParentLink", Label = "NewParentLink", Type = "string",
                                    Value = destination.Link.ToFormattedString(), Hidden = true
                                }
                            },
                            Actions = new List<IslandAction>
                            {
                                new()
                                {
                                    // Endpoint is taken with nameof, so renaming the callback
                                    // keeps the form pointing at it.
                                    Name = "confirm", Label = "Move Content",
                                    Operation = "update", Endpoint = nameof(ConfirmMoveContent)
                                }
                            }
                        }
                    }
                }
            };

        /// <summary>
        /// Base text shared by both titles: ConfirmationTitleFor appends the code, and the list
        /// title appends the item count.
        /// </summary>
        private const string ConfirmationTitle = "Confirm Move";

        /// <summary>
        /// The plural confirmation: the items as one capped list rather than one field each, with
        /// the resolved items carried as JSON in a hidden field for the callback.
        /// </summary>
        private static IslandResponse CreateListConfirmationIsland(
            IReadOnlyList<ResolvedContent> items, ResolvedContent destination) =>
            new()
            {
                Configuration = new IslandConfiguration
                {
                    Islands = new List<Island>
                    {
                        new()
                        {
                            // The hidden contentLinks field holds the items as JSON written with
                            // default options, giving Link, Code and Name properties; Label stays
                            // out because it is marked JsonIgnore.
                            Fields = new List<IslandField>
                            {
                                new()
                                {
                                    // The list title counts items after deduplication, e.g.
                                    // "Confirm Move 3 items".
                                    Name = "key", Label = "Title", Type = "string",
                                    Value = $"{ConfirmationTitle} {ItemCount(items.Count)}", Hidden = true
                                },
                                new()
                                {
                                    Name = "itemList", Label = "Items", Type = "string",
                                    Value = CappedList(new List<string>(items.Select(Label)), ListedTargets)
                                },
                                new() { Name = "newParent", Label = "New Parent", Type = "string", Value = DescribeDestination(destination) },
                                new() { Name = "effect", Label = "Effect", Type = "string", Value = ImmediateEffect },
                                new()
                                {
                                    Name = "contentLinks", Label = "ContentLinks", Type = "string",
                                    Value = JsonSerializer.Serialize(items.Select(MoveTarget.From).ToList()),
                                    Hidden = true
                                },
                                new()
                                {
                                    Name = "newParentLink", Label = "NewParentLink", Type = "string",
                                    Value = destination.Link.ToFormattedString(), Hidden = true
                                }
                            },
                            Actions = new List<IslandAction>
                            {
                                new()
                                {
                                    // Both forms post to the same callback, which tells them apart
                                    // by whether contentLinks is present.
                                    Name = "confirm", Label = "Move Content",
                                    Operation = "update", Endpoint = nameof(ConfirmMoveContent)
                                }
                            }
                        }
                    }
                }
            };

        /// <summary>
        /// A code of "P-1" gives "Confirm Move P-1"; a blank code gives "Confirm Move Catalog
        /// Content".
        /// </summary>
        private static string ConfirmationTitleFor(string? code) =>
            string.IsNullOrWhiteSpace(code) ? ConfirmationTitle + " Catalog Content" : $"{ConfirmationTitle} {code}";

        /// <summary>
        /// Gives "Shirts (CAT-5)" when the destination has a code, or just "Shirts" when it does
        /// not.
        /// </summary>
        private static string DescribeDestination(ResolvedContent destination) =>
            string.IsNullOrWhiteSpace(destination.Code)
                ? destination.Name
                : $"{destination.Name} ({destination.Code})";

        // -----------------------------------------------------------------
        // 2. Perform the move - only reachable once the user has confirmed
        // -----------------------------------------------------------------

        private MoveContentResponse Answer(ContentMoveResult result)
        {
            // Always a 200: it is reached only after MoveContent returned without throwing.
            var newParentName = result.NewParentName;
            // Links to the moved item itself, whereas a list move links to the destination.
            var editLink = EditLinkFor(result.ContentLink);
            var target = string.IsNullOrWhiteSpace(result.Code)
                ? $"'{result.Name}'"
                : $"'{result.Name}' ({result.Code})";

            var message = $"Moved {target} to '{newParentName}'. {LiveNote}";

            return new MoveContentResponse
            {
                StatusCode = 200,
                Message = string.IsNullOrEmpty(editLink)
                    ? message
                    : $"{message}\n\n[{EditContentLinkText}]({editLink})",
                ContentLink = result.ContentLink,
                Code = result.Code,
                NewParentLink = result.NewParentLink,
                LinkUrl = editLink
            };
        }

        /// <summary>
        /// Failure to build an edit link is logged and gives null, so a move that succeeded is
        /// still reported as a success, just without the link.
        /// </summary>
        private string? EditLinkFor(ContentReference? contentLink)
        {
            try
            {
                return _catalogContentService.GenerateContentEditLink(contentLink!);
            }
            catch (Exception linkException)
            {
                CatalogToolLog.Failed(_logger, ToolName, linkException);
                return null;
            }
        }

        /// <summary>
        /// Reads back the identifiers that were looked up: a code left unset and a link of
        /// '123__CatalogContent' give "Code = (not set), ContentLink = '123__CatalogContent'".
        /// </summary>
        private static string? NotFoundMessage(MoveContentParameters parameters, ResolvedContent? item, ResolvedContent? destination)
        {
            if (item is null)
            {
                return "No catalog content exists to move for the parameters given: " +
                    $"Code = {Describe(parameters.Code)}, ContentLink = {Describe(Format(parameters.ContentLink))}. " +
                    "Verify the identifier and try again.";
            }

            return destination is null ? DestinationNotFoundMessage(parameters) : null;
        }

        private static string DestinationNotFoundMessage(MoveContentParameters parameters) =>
            "No catalog content exists to move it to, for the parameters given: " +
            $"NewParentCode = {Describe(parameters.NewParentCode)}, " +
            $"NewParentLink = {Describe(Format(parameters.NewParentLink))}. " +
            "Verify the destination and try again.";

        /// <summary>
        /// An empty reference prints as not set rather than as a formatted empty link.
        /// </summary>
        private static string? Format(ContentReference? link) =>
            ContentReference.IsNullOrEmpty(link) ? null : link!.ToFormattedString();

        private static string Describe(string? value) =>
            string.IsNullOrEmpty(value) ? "(not set)" : $"'{value}'";

        /// <summary>
        /// Every refusal is logged with its status before it is returned, so the log matches what
        /// the caller sees.
        /// </summary>
        private static ToolErrorResponse Reject(string message, int statusCode)
        {
            CatalogToolLog.Rejected(_logger, ToolName, statusCode, message);
            return MoveErrorResponse(message, statusCode);
        }

        /// <summary>
        /// Error is filled only by the 500 paths, with the full exception text.
        /// </summary>
        private static ToolErrorResponse MoveErrorResponse(string message, int statusCode, string? error = null) =>
            new()
            {
                Message = message,
                StatusCode = statusCode,
                Error = error
            };

        /// <summary>An item being resolved for a move, plus a type label for the confirmation.</summary>
        private sealed record ResolvedContent(string Name, string Code, ContentReference Link, string TypeName);

        /// <summary>One item of the plural confirmation payload.</summary>
        private sealed class MoveTarget
        {
            /// <summary>
            /// Defaults to empty strings, so a property missing from the JSON deserializes as ""
            /// rather than null.
            /// </summary>
            public string Link { get; set; } = string.Empty;
            public string Code { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;

            /// <summary>
            /// Left out of the payload because it is derived from Code and Name on both sides.
            /// </summary>
            [System.Text.Json.Serialization.JsonIgnore]
            public string Label => string.IsNullOrWhiteSpace(Code) ? Name : Code;

            /// <summary>
            /// Formats the link into the text that MoveOne later parses back with TryParse.
            /// </summary>
            public static MoveTarget From(ResolvedContent item) => new()
            {
                Link = item.Link.ToFormattedString(),
                Code = item.Code,
                Name = item.Name
            };
        }
    }
}
