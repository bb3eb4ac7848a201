/*
 * Runs a two-step catalog update for Opal: ExecuteAsync checks the call and builds a confirmation
 * dialog, and ConfirmUpdateContent writes what the user approved. The first step authorizes the
 * caller, turns a CurrentName into a ContentLink, validates targets, language and modes, and finds
 * the item, its children or the listed items. For a single item it also asks the service to
 * dry-run the change, then returns an island that replays every parameter, plus the captured
 * target links, in hidden fields. The callback authorizes again and rebuilds the payload from
 * those string fields through BuildPayload, the same builder the dry run used. It then writes one
 * item or each captured target and returns per-property and per-item outcomes. The only state
 * shared between the two steps is the parameters object, which ExecuteAsync changes in place by
 * setting ContentLink and pinning LangCode before the island is built.
 */
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using EPiServer.Core;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model;
using Optimizely.Commerce.Mark.Core.Security;
using Optimizely.Opal.Tools;
using EPiServerLogger = EPiServer.Logging.ILogger;

namespace Optimizely.Commerce.Mark.Tools.Catalog;

/// <summary>
/// Tool for updating an existing catalog content (Catalog, Node/Category, Product,
/// or Variant) as an Opal callback.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class CatalogContentUpdateTool
{
    /// <summary>
    /// Tags every CatalogToolLog entry from both steps, so offers, refusals and writes from one
    /// call can be matched in the log.
    /// </summary>
    private const string ToolName = "catalog_content_update";
    private const string ConfirmationTitle = "Confirm Update";
    /// <summary>
    /// Used only when the write produced no message of its own, before the edit link is appended in
    /// FormatSuccessMessage.
    /// </summary>
    private const string SuccessMessage = "Updated successfully";

    /// <summary>
    /// Text of the markdown link to the edit view, appended after the success message.
    /// </summary>
    private const string EditContentLinkText = "Click here to edit content";

    /// <summary>Shown in place of a value that clears the property.</summary>
    private const string ClearedValue = "(cleared)";

    /// <summary>Shown in the confirmation when a call named nothing to change.</summary>
    private const string NoPendingChanges = "No properties were named, so nothing will be changed.";

    /// <summary>The most items one update writes to, however they were named.</summary>
    private const int MaxTargets = 200;

    /// <summary>How many missing entries a refusal names before counting the rest.</summary>
    private const int ListedMissing = 10;

    /// <summary>
    /// The island serializes BulkTarget and PropertyModes with default options, so the JSON carries
    /// PascalCase names. Reading it back case-insensitively lets either spelling bind, which
    /// matters if whatever relays the hidden field changes the casing.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadFormat = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// What Opal sees when a call names what to change but not how. Replace and Append give the same
    /// words to two different outcomes, so the model is told to stop and ask rather than guess; it
    /// offers both spellings here so the question it puts to the user can quote them exactly. The
    /// parameter is a string rather than an enum, so that an absent mode is not filled in with a default.
    /// </summary>
    private const string ModeRequiredMessage =
            "Mode is required and was not sent. Nothing was updated. Do not guess it: ask the user to pick one, showing both options - " +
            "1) Replace - the existing value is lost and the new value takes its place; 2) Append - the existing value is kept and the " +
            "new value is added to it (existing + new). Wait for their answer, then call again with Mode = 'Replace' or Mode = 'Append'. " +
            "Use PropertyModes to give individual properties a different mode from the rest of the call.";

    /// <summary>
    /// The properties a call was given, with the value each would be given. The confirmation
    /// lists these so the user approves what will actually be written, not just the sentence the
    /// tool was called with - skipping a property the call cannot set is decided after this.
    /// </summary>
    private sealed record PendingChange(string Property, string Value);

    /// <summary>
    /// The only path to catalog data. It lists children, looks items up by code or link, dry-runs
    /// an update, writes the draft and builds the edit link.
    /// </summary>
    private readonly ICatalogContentService _catalogContentService;
    /// <summary>
    /// Authorizes both entry points separately: the callback arrives as its own request, so the
    /// approval given to ExecuteAsync is not carried over.
    /// </summary>
    private readonly CommerceToolGuard _guard;
    /// <summary>
    /// Read only in the callback, so the HTTP status of the response can be set to match the
    /// StatusCode in the returned body.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;
    /// <summary>
    /// Static and shared by every instance; it is passed into CatalogToolLog rather than written to
    /// directly.
    /// </summary>
    private static readonly EPiServerLogger _logger = EPiServer.Logging.LogManager.GetLogger(typeof(CatalogContentUpdateTool));

    /// <summary>
    /// Parameter names that identify or direct the call but are not content properties, and so
    /// are never listed as a change in the confirmation.
    /// </summary>
    private static readonly HashSet<string> NonChangeParameters = new()
    {
        nameof(UpdateCatalogContentParameters.ContentLink),
        nameof(UpdateCatalogContentParameters.Code),
        nameof(UpdateCatalogContentParameters.CurrentName),
        nameof(UpdateCatalogContentParameters.LangCode),
        nameof(UpdateCatalogContentParameters.Mode),
        nameof(UpdateCatalogContentParameters.PropertyModes),
        nameof(UpdateCatalogContentParameters.ApplyTo),
        nameof(UpdateCatalogContentParameters.Items),
    };

    /// <summary>
    /// The callback request fields that are plumbing rather than something the user asked to change,
    /// counted separately from the content parameters replayed above.
    /// </summary>
    private static readonly HashSet<string> NonChangeCallbackFields = new(StringComparer.Ordinal)
    {
        "Key",
        "ContentLink",
        "Code",
        "LangCode",
        "Mode",
        "PropertyModes",
        "AdditionalProperties",
        "ApplyTo",
        "TargetLinks",
    };

    public CatalogContentUpdateTool(
        ICatalogContentService catalogContentService,
        CommerceToolGuard guard,
        IHttpContextAccessor httpContextAccessor)
    {
        _catalogContentService = catalogContentService;
        _guard = guard;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Where one update is written.
    /// </summary>
    private enum UpdateTarget
    {
        /// <summary>The content named by Code or ContentLink (the default).</summary>
        Self,

        /// <summary>The content's own direct children.</summary>
        Children,

        /// <summary>An explicit list of items, named by Items.</summary>
        List,
    }

    /// <summary>
    /// The items a bulk update writes to, captured at confirmation time rather than re-resolved by
    /// name afterwards: a name can resolve to a different item by then.
    /// </summary>
    private sealed class BulkTarget
    {
        /// <summary>
        /// A child with no ContentLink gets an empty Link here. The item is not dropped: UpdateOne
        /// later reports it as Failed because its link cannot be parsed.
        /// </summary>
        public static BulkTarget For(CatalogChild child) =>
            new()
            {
                Link = child.ContentLink?.ToFormattedString() ?? string.Empty,
                Code = child.Code,
                Name = child.Name,
            };

        /// <summary>
        /// Builds a target from a resolved details object (catalog, node or entry) through LinkOf,
        /// CodeOf and NameOf. OfferListUpdate removes duplicates by the Link this produces.
        /// </summary>
        public static BulkTarget For(object details) =>
            new()
            {
                Link = LinkOf(details).ToFormattedString(),
                Code = CodeOf(details),
                Name = NameOf(details),
            };

        /// <summary>
        /// Kept as the formatted string rather than a ContentReference so the value survives the
        /// JSON round trip through the hidden targetLinks field; UpdateOne parses it back.
        /// </summary>
        public string Link { get; set; } = string.Empty;

        public string Code { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// What a bulk update writes to, described once so the confirmation and the success message
    /// speak the same words: named children, or named items.
    /// </summary>
    private sealed class BulkTargets
    {
        /// <summary>
        /// Private, so the two factories below are the only way to get the matching wording for
        /// children versus listed items.
        /// </summary>
        private BulkTargets(IReadOnlyList<BulkTarget> items, string heading, string appliesTo, string listLabel)
        {
            Items = items;
            Heading = heading;
            AppliesTo = appliesTo;
            ListLabel = listLabel;
        }

        /// <summary>
        /// Kept in resolution order; the confirmation lists them and the callback writes them in
        /// this same order.
        /// </summary>
        public IReadOnlyList<BulkTarget> Items { get; }

        /// <summary>What the confirmation is titled with.</summary>
        public string Heading { get; }

        /// <summary>
        /// Shown as the "Applies to" line of the dialog, above the list of items.
        /// </summary>
        public string AppliesTo { get; }

        /// <summary>
        /// Label of the dialog field holding the comma-separated item labels: "Children" or
        /// "Items".
        /// </summary>
        public string ListLabel { get; }

        /// <summary>
        /// With three children of P-1 the heading is "3 children of P-1", which the title turns
        /// into "Confirm Update 3 children of P-1". A parent without a code, such as a catalog,
        /// falls back to "Catalog Content".
        /// </summary>
        public static BulkTargets Children(IReadOnlyList<CatalogChild> children, string parentCode)
        {
            string subject = string.IsNullOrWhiteSpace(parentCode) ? "Catalog Content" : parentCode;

            return new BulkTargets(
                [.. children.Select(BulkTarget.For)],
                $"{ChildCount(children.Count)} of {subject}",
                $"{ChildCount(children.Count)} of this item. The item itself will not be changed.",
                "Children");
        }

        /// <summary>
        /// One listed item reads "1 item" and forty read "40 items". The same count appears in both
        /// the heading and the Applies-to line.
        /// </summary>
        public static BulkTargets Listed(IReadOnlyList<BulkTarget> items) =>
            new(
                items,
                ItemCount(items.Count),
                $"{ItemCount(items.Count)} named in the request. Each is changed in the same way.",
                "Items");
    }

    /// <summary>
    /// Raised when the content cannot be found, so the caller reports 404 rather than a generic
    /// failure.
    /// </summary>
    private sealed class ContentNotFoundException(string message) : Exception(message);

    /// <summary>
    /// First step of the tool. It checks the call and returns either an error reply or a
    /// confirmation island; nothing is written here. The steps run in a fixed order: authorize,
    /// resolve a name, validate, branch on ApplyTo, find the content, dry-run, then confirm.
    /// </summary>
    [OpalTool(Name = "catalog_content_update")]
    [Description(@"Updates one language version of existing catalog content (Catalog, Node/Category, Product or Variant).
The change is saved as a DRAFT and is never published.

USE WHEN the user wants to change, rename, or set any property on catalog content that already exists.
DO NOT USE to create content (use catalog_content_create), to delete it (use catalog_content_remove),
or to MOVE it to a different category or catalog (use catalog_content_move). This tool has no
ParentLink parameter: a move changes where the item lives, not what any version of it says, so it
is a separate operation with its own confirmation.

=== HOW TO BUILD THE CALL ===
Read the user's sentence and fill in five things. Leave every parameter the user did NOT mention unset;
unset means 'do not change this'.

--- 1. MODE IS REQUIRED. ASK THE USER IF YOU DO NOT KNOW IT AND SHOW OPTIONS FOR CHOOSING ---
Whenever the call names any property to change, Mode = 'Replace' or Mode = 'Append' is REQUIRED.
  Replace -> the new value takes the place of the existing one. The old value is GONE.
  Append  -> the new value is added to the existing one (existing + new). Nothing is lost.
There is NO default. Do NOT assume Replace. A wrong guess destroys text the user still had.

Set Mode = 'Replace' only when the user's words say the old value goes away:
  'change X to ...' | 'set X to ...' | 'rename to ...' | 'replace X with ...' | 'overwrite X'
Set Mode = 'Append' only when the user's words say the old value stays:
  'add ... to X' | 'append ... to X' | 'also mention ...' | 'put ... at the end of X'

IF THE USER DID NOT SAY WHICH ONE, DO NOT CALL THIS TOOL. Ask them to pick first, and show both
options so they can choose, in words like:
  'Do you want me to REPLACE the current description with ""<new value>"", or APPEND it to what is
   already there?
     1) Replace - the current value is lost.
     2) Append  - the current value is kept and the new text is added to the end.'
Wait for the answer, then call once with it. Do NOT call the tool and ask afterwards.
Sentences that do not decide the mode, and need the question asked, include:
  'update the description to X' | 'the keywords should be X' | 'make the name X and Y'
If you call without Mode you get a 400 telling you to go and ask - so ask first.

PropertyModes overrides Mode for individual properties, so ONE call can replace one property and
append to another (the user said both things in one sentence):
  'rename P-1 to ""Laptop"" and add "" - on sale"" to its description'
  -> {Code: 'P-1', Mode: 'Replace', Name: 'Laptop',
      AdditionalProperties: {'Description': ' - on sale'},
      PropertyModes: {'Description': 'Append'}}

WHAT CAN BE APPENDED TO: text properties (Name, DisplayName, RouteSegment, SeoUri, SeoTitle,
SeoDescription, SeoKeywords, and any text or HTML custom property) and list properties (entries
are added; ones already present are skipped). Append inserts NO separator - if the user wants a
space, a comma or a newline, include it at the START of the value you send.
WHAT CANNOT: StartPublish, StopPublish, IsPrimary, DefaultCurrency, WeightBase,
LengthBase, and custom properties holding a number, date, flag or reference. Each holds one
indivisible value, so Append is reported as Failed for it and NOTHING is written for it.

--- 1b. ONE ITEM, ITS CHILDREN, OR A LIST? -> ApplyTo (OPTIONAL, defaults to 'Self') ---
ApplyTo = 'Self'     -> change the item named by Code/ContentLink. THIS IS THE DEFAULT; omit it.
ApplyTo = 'Children' -> leave that item alone and write the SAME change to every one of its
                        direct children instead. Code/ContentLink then names the PARENT.
ApplyTo = 'List'     -> write the SAME change to every item in the Items list you send. Use this
                        when you ALREADY HAVE the items - they came back from a previous
                        catalog_product_search or catalog_content_detail call, or the user listed
                        them. Code/ContentLink are then NOT used; leave them unset.
What counts as a child depends on what you name:
  a CATALOG           -> the categories and entries directly under it
  a NODE / CATEGORY   -> the sub-categories and entries directly under it
  a PRODUCT           -> the VARIANTS/SKUs related to it (variants are tied to a product by a
                         relation, not by sitting under it, and this resolves that relation)
  a VARIANT           -> nothing; a variant is a leaf, so the call is rejected with 400
Only DIRECT children, never grandchildren: 'Children' of a catalog does NOT reach the entries
inside its categories. To change those, name each category.
Use it when the user says 'all', 'every', 'each' or 'the whole' about the things UNDER an item:
  'set the brand to Nike for all variants of P-1'   -> {Code: 'P-1', ApplyTo: 'Children', ...}
  'add "", sale"" to every product in category CAT-5' -> {Code: 'CAT-5', ApplyTo: 'Children', ...}
Do NOT use it when the user names one item - 'update P-1' means P-1 itself, not its variants.

Items (REQUIRED with ApplyTo = 'List', and ONLY then) is the list of items to change. Each entry
is a catalog CODE or a ContentLink, and you may mix the two; codes are tried first. Send the codes
from the earlier result you are working from - do NOT re-search, and do NOT send names:
  'search for laptops' then 'add "" - Sale"" to all of them'
  -> {ApplyTo: 'List', Items: ['P-1', 'P-2', 'P-3'], Mode: 'Append',
      AdditionalProperties: {'Description': ' - Sale'}}
  'update all the content in that list' / 'apply it to every item you just showed me'
  -> the same shape, with every code from that list in Items.
If any entry cannot be resolved the whole call is rejected with 400 naming them and NOTHING is
written - fix or drop those entries and call again, rather than letting them be skipped silently.
Duplicates are collapsed, so the same item named twice is written once.

Mode, LangCode and every property parameter mean exactly what they mean for a single item; the
same change is simply written to each item. At most 200 items per call, however they were named:
more than that is rejected rather than partly applied, so nothing is written behind the user's back.
OMIT LangCode for 'Children' and 'List' unless the user names a language - each item is then
updated in ITS OWN master language, which is what you want when the items differ.
The answer carries ItemResults, one entry per item, and items are written independently:
some can succeed while others fail. REPORT THAT BREAKDOWN, never just 'all updated'.

--- 2. WHICH ITEM? -> Code, ContentLink or CurrentName (one is REQUIRED, except with ApplyTo = 'List') ---
The user gives a CODE     -> Code = that code.        e.g. 'code = ""P-36127195""', 'SKU P-123'
The user gives a LINK     -> ContentLink = that link. e.g. '123__CatalogContent'
The user gives only a NAME-> CurrentName = that name, e.g. 'for product ""Blue T-Shirt""' ->
                             CurrentName = 'Blue T-Shirt'. Resolved automatically - no need to call
                             catalog_content_detail first. Refused (400) if it matches more than one
                             item, naming every match, or (404) if it matches none. DO NOT confuse
                             CurrentName (identifies the item) with Name (renames it).

--- 3. WHICH LANGUAGE? -> LangCode (OPTIONAL; set it ONLY when the user names a language) ---
NO LANGUAGE MENTIONED -> OMIT LangCode. The tool then reads the content's OWN master language and
updates that version. Do NOT guess a code, do NOT send the site's language, do NOT send 'en' as a
default: omitting it is always correct, guessing edits the wrong translation or fails outright.
If the user mentions a language ANYWHERE, set LangCode. Phrasings to watch for:
  'and Language is Vietnamese' | 'in German' | 'the Swedish name' | 'for the en-US version'
LangCode MUST be the ISO culture CODE, never the language name. Translate it yourself:
  Vietnamese=vi  English=en  Swedish=sv  German=de  French=fr  Spanish=es  Italian=it
  Japanese=ja  Chinese=zh  Korean=ko  Dutch=nl  Danish=da  Norwegian=nb  Finnish=fi
Add a region ONLY if the user names one: 'US English'=en-US, 'Brazilian Portuguese'=pt-BR.
Sending a name (LangCode='Vietnamese') is REJECTED with 400. Send LangCode='vi'.
The content must ALREADY have that language; this tool does not create translations. If it is rejected,
the error lists the languages that exist - retry with one of them.

--- 4. WHAT TO CHANGE? -> a named parameter, or AdditionalProperties ---
STANDARD properties have their own parameter:
  'name' / 'rename'          -> Name
  'display name'             -> DisplayName
  'start/stop publish date'  -> StartPublish / StopPublish  (ISO 8601: '2024-01-15' or '2024-01-15T10:30:00Z')
  'move to <category>'       -> NOT THIS TOOL. Call catalog_content_move instead.
  'route segment'            -> RouteSegment
  'SEO URI'                  -> SeoUri
  catalogs only              -> DefaultCurrency, IsPrimary, WeightBase, LengthBase
  'weight unit' / 'weights in kilos'  -> WeightBase = 'kgs' or 'lbs'   (CATALOGS ONLY)
  'length unit' / 'measure in inches' -> LengthBase = 'cm'  or 'in'    (CATALOGS ONLY)
      Send the CODE, never the word: 'kilograms'->'kgs', 'pounds'->'lbs',
      'centimetres'->'cm', 'inches'->'in'. Any other value is reported as Failed.
  NOTE: a content item's language is NEVER changed by this tool - there is no parameter for it.
SEO INFORMATION is an object on the content, NOT a custom property. Its three fields have their own
parameters - use them, do NOT put them in AdditionalProperties:
  'SEO title' / 'meta title'             -> SeoTitle: A direct parameter within UpdateCatalogContentParameters        (content.SeoInformation.Title)
  'SEO description' / 'meta description' -> SeoDescription: A direct parameter within UpdateCatalogContentParameters  (content.SeoInformation.Description)
  'SEO keywords' / 'meta keywords'       -> SeoKeywords: A direct parameter within UpdateCatalogContentParameters     (content.SeoInformation.Keywords)
  Only Categories, Products and Variants have SEO information; Catalogs do not.
  A plain 'description' with no mention of SEO means the content's own Description property, which
  goes in AdditionalProperties - not SeoDescription.
EVERYTHING ELSE goes in the AdditionalProperties dictionary:
  'description'  -> AdditionalProperties = {'Description': 'New text'}   <- Description has NO named parameter
  'brand'        -> AdditionalProperties = {'Brand': 'Nike'}
  list values    -> AdditionalProperties = {'AvailableColors': ['Red', 'Blue']}
  several at once-> AdditionalProperties = {'Brand': 'Nike', 'Description': 'New text'}

--- 4b. CHANGING THE CODE ITSELF -> YES, THIS IS ALLOWED. DO NOT REFUSE IT ---
A code is UNIQUE, but unique does NOT mean unchangeable. 'change the code of P-1 to P-2',
'rename the SKU', 'the code should be ABC-123' are all normal, supported requests. Never answer
that the code is an identifier and cannot be edited - it is editable on CATEGORIES, PRODUCTS and
VARIANTS exactly like any other property. Send it as a property in AdditionalProperties:
  'change the code of P-1 to P-2'
  -> {Code: 'P-1', Mode: 'Replace', AdditionalProperties: {'Code': 'P-2'}}
THE TWO 'Code's ARE DIFFERENT THINGS, and getting them the wrong way round edits the wrong item
or finds nothing at all:
  the Code PARAMETER            = the code the item has RIGHT NOW; it says WHICH item to open.
  AdditionalProperties['Code']  = the code you want it to have; it says WHAT TO WRITE.
So keep the OLD code in Code and put the NEW code in AdditionalProperties. If you only have a
ContentLink, use ContentLink to name the item and still put the new code in AdditionalProperties.
Four rules to tell the user about, before or after the call:
  1. MASTER LANGUAGE ONLY. A code is shared by every translation, so OMIT LangCode. Sending a
     non-master LangCode returns Outcome 'NotEditableInLanguage' and writes NOTHING; the message
     names the master language - call again with that one, or with no LangCode at all.
  2. IT MUST STAY UNIQUE, and it is max 100 characters. Commerce rejects a duplicate code when
     the draft is PUBLISHED (immediately, for content that has never been published). This tool
     does not check it up front, so warn the user that the new code must not already be in use.
  3. CATALOGS HAVE NO CODE. Asking for it on a catalog is reported as NotFound; a catalog is
     identified by its Name instead.
  4. AFTER IT IS PUBLISHED, THE OLD CODE STOPS WORKING. Every later call - this tool,
     catalog_content_detail, catalog_content_move - must use the NEW code. Tell the user that,
     and use the new code yourself for anything you do next with that item.
Use Mode = 'Replace' for a code unless the user really said to add to it: appending to a code
produces old+new ('P-1P-2'), which is almost never what was meant.

=== WORKED EXAMPLES (user prompt -> call) ===
=== if user doesn't pass value of Mode then ask him, tell him use Mode = Append or Replace. 'change Description to ""Description AI 2"" for product has code = ""P-36127195"" and Language is Vietnamese'
  -> {Code: 'P-36127195', LangCode: 'vi', Mode: 'Replace',
      AdditionalProperties: {'Description': 'Description AI 2'}}
     ('change ... to' is unambiguous, so Replace; 'Vietnamese' becomes the code 'vi')
'Update Brand to ""Nike"" for ""Blue T-Shirt""'
  -> {CurrentName: 'Blue T-Shirt', Mode: '?', AdditionalProperties: {'Brand': 'Nike'}}
     (no language in the sentence, so NO LangCode - the content's master language is used)
'Change the Swedish display name of P-100 to ""Bla T-shirt""'
  -> {Code: 'P-100', LangCode: 'sv', Mode: 'Replace', DisplayName: 'Bla T-shirt'}
'Rename P-200 to ""Gaming Laptop"" and set its brand to Asus'
  -> {Code: 'P-200', Mode: 'Replace', Name: 'Gaming Laptop', AdditionalProperties: {'Brand': 'Asus'}}
'Add ""rgb"" to the SEO keywords of P-300'
  -> {Code: 'P-300', Mode: 'Append', SeoKeywords: ', rgb'}
     (the caller supplies the ', ' separator - Append joins the two exactly as given)
'Update the description of P-400 to ""A great laptop""'
  -> AMBIGUOUS. Ask the user whether to replace or append, THEN call.

=== WHAT HAPPENS, AND WHAT TO TELL THE USER ===
The user sees a confirmation dialog before anything is written, listing every property this call
would change, the mode governing it, and the value - AdditionalProperties one line per property -
so only what you actually sent is shown to the user before they confirm.
The change is written to that language's DRAFT and is NEVER published - whatever is live stays live.
If that language already has a checked-out draft, THAT draft is updated. If it has none - including
when the language is published, checked in, rejected, awaiting approval or scheduled - a new draft
is created from the live version and the existing one is left alone. Either way, never refused.
Returns StatusCode 200, Message, Published (always false), LinkUrl to edit the content, and
PropertyResults - ONE ENTRY PER PROPERTY you asked to change, with an Outcome of:
  Updated       - written to the draft
  NotApplicable - a real property, but not on this kind of content (e.g. DefaultCurrency on a product)
  NotFound      - this content type has no such property; call catalog_content_detail to see its
                  real property names, then retry with a correct one
  NotEditableInLanguage - the property is real and you may edit it, but it is SHARED by every
                  language, and you aimed the call at a translation. Nothing was written.
                  Code, Name, StartPublish and StopPublish are always shared, and so is any
                  custom property the site did not mark as per-language. The Message names the
                  master language: call again with that LangCode (or with none at all) and the
                  new value then applies to EVERY language. Do NOT report this as 'cannot be
                  changed' - it can, in the master language.
  Failed        - the property exists but the value could not be set; Message says why. This is
                  what you get for asking to Append to a date, flag, reference or unit code.
Properties are applied independently, so some can succeed while others do not. REPORT THE BREAKDOWN
to the user - never say 'all updated' when PropertyResults contains anything other than Updated.
If no such content exists, returns 404 and the Message repeats the Code, ContentLink and LangCode
it looked up - read them back to the user rather than retrying with the same values.
If the change would break a validation rule the content type declares - the same rules the Catalog
UI enforces, e.g. MinQuantity greater than MaxQuantity, a negative quantity or weight, a code longer
than 100 characters - returns 400 BEFORE any confirmation and NOTHING is written. The Message names
the rule: tell the user and ask for a valid value. Values checked against each other, such as
MinQuantity and MaxQuantity, can be sent together in ONE call.
ALWAYS tell the user the change is a draft and must be published in the CMS to go live.")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(
        UpdateCatalogContentParameters parameters,
        OpalToolContext context)
    {
        // Refusal is non-null when the guard denies the caller. That is checked before the call is
        // even logged as invoked.
        var access = (await _guard.AuthorizeAsync<CatalogContentUpdateTool>(context)).Refusal;
        if (access is not null) return CommerceAccessRefusal.ForCatalog(access);

        CatalogToolLog.Invoked(_logger, ToolName, parameters);

        // Null or blank means Self. An unrecognised value parses to null, which still enters the
        // non-List branch below, so name resolution runs before ValidateParameters reports the bad
        // ApplyTo.
        var target = ParseApplyTo(parameters.ApplyTo);

        if (target != UpdateTarget.List)
        {
            // Must run before ValidateParameters: a call naming the item only by CurrentName has
            // no Code or ContentLink until this writes the resolved link into
            // parameters.ContentLink. Without it, ValidateTargetSet would reject every name-only
            // call.
            var resolved = ResolveItemIdentifier(parameters);
            if (resolved is not null)
            {
                return resolved;
            }
        }

        // Covers ApplyTo, Items versus target, LangCode format, PropertyModes values and Mode. All
        // of it runs before any content is looked up.
        var error = ValidateParameters(parameters);
        if (error is not null)
        {
            CatalogToolLog.Rejected(_logger, ToolName, error.StatusCode, error.Message);
            return error;
        }

        // The list path skips the single-item lookup below; each entry in Items is resolved on its
        // own inside OfferListUpdate.
        if (target == UpdateTarget.List)
        {
            return OfferListUpdate(parameters);
        }

        object? content;
        CultureInfo? language;
        // ParseLanguage is called inside this try, so a LangCode that is not a culture ends up as
        // a 400 from the ArgumentException handler rather than escaping the method.
        try
        {
            (content, language) = ResolveContent(parameters.Code, parameters.ContentLink, ParseLanguage(parameters.LangCode));
        }
        catch (CommerceAccessDeniedException ex)
        {
            // A denial raised by the service during the lookup becomes the same refusal shape the
            // guard produces.
            return CommerceAccessRefusal.ForCatalog(ex);
        }
        catch (ContentLanguageNotAvailableException ex)
        {
            CatalogToolLog.Rejected(_logger, ToolName, StatusCodes.Status400BadRequest, ex.Message);
            return UpdateErrorResponse(ex.Message, StatusCodes.Status400BadRequest);
        }
        catch (ArgumentException ex)
        {
            CatalogToolLog.Rejected(_logger, ToolName, StatusCodes.Status400BadRequest, ex.Message);
            return UpdateErrorResponse(ex.Message, StatusCodes.Status400BadRequest);
        }
        catch (Exception ex)
        {
            CatalogToolLog.Failed(_logger, ToolName, ex);
            // Unexpected failures become a 500 whose Error field carries the full exception text;
            // the Message carries only its summary.
            return UpdateErrorResponse($"Error retrieving catalog content: {ex.Message}", StatusCodes.Status500InternalServerError, ex.ToString());
        }

        // A null result is a clean miss. The message repeats the Code, ContentLink and language
        // that were tried, with a note when the master language was used because none was given.
        if (content is null)
        {
            var missing = ContentNotFoundMessage(parameters.Code, parameters.ContentLink, language);
            CatalogToolLog.Rejected(_logger, ToolName, StatusCodes.Status404NotFound, missing);
            return UpdateErrorResponse(missing, StatusCodes.Status404NotFound);
        }

        // The children path does not pin LangCode or dry-run the change. A blank LangCode stays
        // blank in the confirmation, and each child is handed a null language in the callback.
        if (target == UpdateTarget.Children)
        {
            return OfferChildUpdate(parameters, content);
        }

        // The confirmation writes the language version that was just resolved, so it is pinned here
        // rather than resolved again later.
        parameters.LangCode = language?.Name ?? parameters.LangCode;

        // The confirmation is composed only after the change has been checked, so the model hears
        // about a refusal before the user is asked to confirm it.
        var refused = RefuseIfUpdateWouldFail(LinkOf(content), language, parameters);
        // A refusal from the dry run returns before any island is built, so the user is never
        // asked to confirm a change the service already knows it will reject.
        if (refused is not null)
        {
            return refused;
        }

        // Logged as "offered" rather than updated: no draft exists yet, only a pending
        // confirmation.
        CatalogToolLog.Succeeded(_logger, ToolName, $"offered an update to {content.GetType().Name} in '{parameters.LangCode}' for confirmation");

        CatalogToolLog.ContentProperties(_logger, ToolName, "read", content);

        // Called without targets, so the island names this one item and carries no targetLinks
        // field.
        return CreateConfirmationIsland(parameters, content);
    }

    /// <summary>
    /// Builds the change that would be written and asks the service to check it, without writing
    /// anything. Returns null when the change passes, otherwise a reply for the model - 400 for a
    /// change that would break a rule, 409 when the version cannot be edited.
    /// </summary>
    private object? RefuseIfUpdateWouldFail(
        ContentReference contentLink,
        CultureInfo? language,
        UpdateCatalogContentParameters parameters)
    {
        // The payload is built through AsCallbackRequest and BuildPayload, the same steps the
        // callback takes. The check therefore judges the exact model that would be written,
        // including the Mode rule, which BuildPayload raises as an ArgumentException.
        try
        {
            var payload = BuildPayload(AsCallbackRequest(parameters));
            // Validation only: the service is handed the resolved link, payload and language but
            // nothing is saved. A rule it enforces comes back as one of the exceptions below.
            _catalogContentService.EnsureUpdateIsValid(contentLink, payload, language);
            return null;
        }
        catch (CommerceAccessDeniedException ex)
        {
            // Access can also be denied at this point, because the service checks rights against
            // the specific item.
            return CommerceAccessRefusal.ForCatalog(ex);
        }
        catch (ContentVersionNotEditableException ex)
        {
            CatalogToolLog.Rejected(_logger, ToolName, StatusCodes.Status409Conflict, ex.Message);
            // 409 rather than 400: the request is well formed, but the version it would write to
            // cannot be edited.
            return UpdateErrorResponse(ex.Message, StatusCodes.Status409Conflict);
        }
        catch (ContentLanguageNotAvailableException ex)
        {
            CatalogToolLog.Rejected(_logger, ToolName, StatusCodes.Status400BadRequest, ex.Message);
            return UpdateErrorResponse(ex.Message, StatusCodes.Status400BadRequest);
        }
        catch (ArgumentException ex)
        {
            CatalogToolLog.Rejected(_logger, ToolName, StatusCodes.Status400BadRequest, ex.Message);
            return UpdateErrorResponse(ex.Message, StatusCodes.Status400BadRequest);
        }
        catch (Exception ex)
        {
            CatalogToolLog.Failed(_logger, ToolName, ex);
            return UpdateErrorResponse($"Error checking whether the content can be edited: {ex.Message}", StatusCodes.Status500InternalServerError, ex.ToString());
        }
    }

    /// <summary>
    /// Resolves the item's direct children and offers the one parent-scoped bulk confirmation -
    /// refusing, rather than offering a no-op, when the item has no children to update and when
    /// there are too many to write to safely.
    /// </summary>
    private object OfferChildUpdate(UpdateCatalogContentParameters parameters, object parentDetails)
    {
        // Empty for a catalog, which has no code. Subject then substitutes a neutral phrase in the
        // messages below.
        string parentCode = CodeOf(parentDetails);
        ContentReference parentLink = LinkOf(parentDetails);

        IReadOnlyList<CatalogChild> children;
        try
        {
            // Returns only direct children. For a product, the tool description says this resolves
            // related variants rather than items sitting underneath it.
            children = _catalogContentService.GetChildren(parentLink);
        }
        catch (CommerceAccessDeniedException ex)
        {
            return CommerceAccessRefusal.ForCatalog(ex);
        }
        catch (Exception ex)
        {
            CatalogToolLog.Failed(_logger, ToolName, ex);
            return UpdateErrorResponse($"Error reading the children: {ex.Message}", StatusCodes.Status500InternalServerError, ex.ToString());
        }

        // No children is refused instead of being offered as an empty confirmation, so the user
        // never approves a change that would touch nothing.
        if (children.Count == 0)
        {
            var message = NoChildrenMessage(parentDetails, parentCode);
            CatalogToolLog.Rejected(_logger, ToolName, StatusCodes.Status400BadRequest, message);
            return UpdateErrorResponse(message, StatusCodes.Status400BadRequest);
        }

        // The limit is checked on the full child count, so 201 children are refused outright
        // rather than the first 200 being written.
        if (children.Count > MaxTargets)
        {
            var message = $"{Subject(parentCode, "That item")} has {children.Count} children, which is more than the " +
                $"{MaxTargets} one update may write to. Nothing was changed. Narrow the request — " +
                "name a category further down, or update the items in smaller groups.";
            CatalogToolLog.Rejected(_logger, ToolName, StatusCodes.Status400BadRequest, message);
            return UpdateErrorResponse(message, StatusCodes.Status400BadRequest);
        }

        // Unlike the single-item path, the change is not checked up front here; each child is
        // written separately and reports its own outcome.
        CatalogToolLog.Succeeded(_logger, ToolName, $"offered an update to {children.Count} child(ren) of {Subject(parentCode, "the named content")} for confirmation");
        // The parent's properties are logged because its details become the visible content fields
        // of the dialog, even though the parent itself is not written.
        CatalogToolLog.ContentProperties(_logger, ToolName, "read", parentDetails);

        // Passes the parent as contentDetails so the dialog shows which item's children are meant;
        // the children travel in the targetLinks field.
        return CreateConfirmationIsland(parameters, parentDetails, BulkTargets.Children(children, parentCode));
    }

    /// <summary>
    /// Resolves each named item by code or link and offers one confirmation covering them all,
    /// named so the dialog can say which items will be changed.
    /// </summary>
    private object OfferListUpdate(UpdateCatalogContentParameters parameters)
    {
        // Blank entries are dropped and the rest trimmed. The limit is applied to this list before
        // duplicates collapse, so 150 codes each sent twice count as 300 and are refused.
        var named = NamedItems(parameters);
        if (named.Count > MaxTargets)
        {
            var message = $"The request names {named.Count} items, which is more than the {MaxTargets} one " +
                "update may write to. Nothing was changed. Send them in smaller groups.";
            CatalogToolLog.Rejected(_logger, ToolName, StatusCodes.Status400BadRequest, message);
            return UpdateErrorResponse(message, StatusCodes.Status400BadRequest);
        }

        // Each entry is resolved now and carried by link into the confirmation, so what is written
        // is exactly what was shown in the dialog; an item named twice is kept once.
        var resolved = new List<BulkTarget>();
        // Entries that match nothing are gathered here so they can all be named in one refusal
        // instead of failing one by one.
        var unresolved = new List<string>();
        // Keyed on the formatted link, ignoring case, so a code and the content link of the same
        // item collapse into one target.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in named)
        {
            object? item;
            try
            {
                // An exception while resolving one entry aborts the whole list with a 500. Only
                // clean misses go into unresolved.
                item = ResolveListedItem(entry);
            }
            catch (CommerceAccessDeniedException ex)
            {
                return CommerceAccessRefusal.ForCatalog(ex);
            }
            catch (Exception ex)
            {
                CatalogToolLog.Failed(_logger, ToolName, ex);
                return UpdateErrorResponse($"Error reading the item '{entry}': {ex.Message}", StatusCodes.Status500InternalServerError, ex.ToString());
            }

            if (item is null)
            {
                unresolved.Add(entry);
                continue;
            }

            var target = BulkTarget.For(item);
            // HashSet.Add returns false for a link already seen, so the first occurrence keeps its
            // place in the order and later repeats are skipped.
            if (seen.Add(target.Link))
            {
                resolved.Add(target);
            }
        }

        // A single unresolved entry refuses the whole call, so nothing is written to the entries
        // that did resolve.
        if (unresolved.Count > 0)
        {
            var message = UnresolvedMessage(unresolved, named.Count);
            CatalogToolLog.Rejected(_logger, ToolName, StatusCodes.Status400BadRequest, message);
            return UpdateErrorResponse(message, StatusCodes.Status400BadRequest);
        }

        CatalogToolLog.Succeeded(_logger, ToolName, $"offered an update to {resolved.Count} listed item(s) for confirmation");

        // contentDetails is null, so the dialog shows no content name, type or code; the title and
        // the target list describe the items instead.
        return CreateConfirmationIsland(parameters, null, BulkTargets.Listed(resolved));
    }

    /// <summary>
    /// Resolves one entry without any refusal handling - <see cref="OfferListUpdate"/> collects
    /// the misses and rejects them as a group rather than one at a time. Returns null when nothing
    /// matches, including when the entry is not a valid reference at all: an unresolvable entry and
    /// a bad one are reported the same way, by name.
    /// </summary>
    private object? ResolveListedItem(string entry)
    {
        // The code lookup runs first with no language. An entry that happens to be both a valid
        // code and a parseable link is therefore taken as the code.
        var byCode = _catalogContentService.GetContentByCode(entry, null);
        if (byCode is not null)
        {
            return byCode;
        }

        // Falls back to a content link only when the entry parses to a non-empty reference.
        // Anything else returns null, so a malformed entry is reported the same way as a missing
        // one.
        return ContentReference.TryParse(entry, out var link) && !ContentReference.IsNullOrEmpty(link)
            ? _catalogContentService.GetContentDetails(link, null)
            : null;
    }

    /// <summary>
    /// Names the entries that could not be resolved, so the caller can fix the call instead of
    /// discovering later that part of a batch had no effect.
    /// </summary>
    private static string UnresolvedMessage(IReadOnlyList<string> unresolved, int namedCount)
    {
        // Example: 13 of 40 entries unresolved lists the first ten quoted, adds "and 3 more", and
        // opens with "13 of the 40 items named". The count uses the raw named list, duplicates
        // included.
        var listed = unresolved.Take(ListedMissing).Select(entry => $"'{entry}'").ToList();
        var rest = unresolved.Count - listed.Count;
        var shown = rest > 0 ? $"{string.Join(", ", listed)} and {rest} more" : string.Join(", ", listed);

        return $"{unresolved.Count} of the {namedCount} items named could not be found, so nothing was " +
            $"changed: {shown}. Each entry must be a catalog code or a content link; a name is not " +
            "enough. Check them, or drop them and call again with the items that exist.";
    }

    /// <summary>
    /// Returns the refusal text for a parent with no children. A variant gets its own wording, with
    /// advice pointing at ApplyTo = 'Self' or at its product.
    /// </summary>
    private static string NoChildrenMessage(object parentDetails, string parentCode)
    {
        string subject = Subject(parentCode, "The content named");

        // A variant is recognised by an EntryType containing "variation" in any case; a null
        // EntryType falls through to the generic message.
        if (parentDetails is EntryDetails entry &&
            (entry.EntryType?.Contains("variation", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            return $"{subject} is a variant, and a variant has no children — it is the item a product's children resolve to. " +
                "Update it directly with ApplyTo = 'Self', or name its product to update every variant of that product.";
        }

        return $"{subject} has no children, so there is nothing to update. Nothing was changed. " +
            "Check the identifier, or drop ApplyTo to update the item itself.";
    }

    /// <summary>
    /// Second step, called when the user presses the confirm action. Authorization is repeated
    /// because this arrives as a separate request from ExecuteAsync.
    /// </summary>
    [OpalToolCallback]
    public async Task<object> ConfirmUpdateContent(
        UpdateCatalogContentCallbackRequest parameters,
        OpalCallbackContext context)
    {
        var access = (await _guard.AuthorizeAsync<CatalogContentUpdateTool>(context)).Refusal;
        // Whether refused or processed, the body is routed through WithHttpStatus with the current
        // HttpContext, so the transport status can follow the body's StatusCode.
        var result = access is not null ? CommerceAccessRefusal.ForCatalog(access) : ConfirmUpdateContentCore(parameters);
        return ToolResponseStatus.WithHttpStatus(_httpContextAccessor.HttpContext, result);
    }

    private object ConfirmUpdateContentCore(UpdateCatalogContentCallbackRequest parameters)
    {
        CatalogToolLog.Invoked(_logger, ToolName, parameters);

        try
        {
            // Yields an empty list when targetLinks is missing, blank or not valid JSON, so a
            // damaged field looks the same as a single-item confirmation.
            var targets = ParseBulkTargets(parameters.TargetLinks);
            // An unrecognised ApplyTo is read as Self here. Whether the call is a bulk write
            // depends on targets.Count; ApplyTo only picks the wording and the check just below.
            var target = ParseApplyTo(parameters.ApplyTo) ?? UpdateTarget.Self;

            // A bulk target without the items it was confirmed for would otherwise fall through to
            // writing the parent itself under a bulk label.
            if (target != UpdateTarget.Self && targets.Count == 0)
            {
                var message = $"The confirmation did not carry the {Noun(target)} to update, so nothing was changed. " +
                    "Call the tool again to get a fresh confirmation.";
                CatalogToolLog.Rejected(_logger, ToolName, StatusCodes.Status400BadRequest, message);
                return UpdateErrorResponse(message, StatusCodes.Status400BadRequest);
            }

            // Every captured target is written through UpdateTargets; otherwise the single item
            // named by Code or ContentLink is written.
            var model = targets.Count > 0
                ? UpdateTargets(parameters, targets, target)
                : UpdateContent(parameters);

            // Reachable only from the single-item path, when the service's write returns nothing.
            if (model is null)
            {
                CatalogToolLog.Failed(_logger, ToolName, new InvalidOperationException("The update returned no result."));
                return UpdateErrorResponse("Failed to update catalog content", StatusCodes.Status500InternalServerError);
            }

            // A bulk reply is returned without FormatSuccessMessage; each item carries its own
            // LinkUrl in ItemResults, so no single edit link is appended.
            if (targets.Count > 0)
            {
                LogBulkOutcomes(parameters, model);
                return model;
            }

            LogPropertyOutcomes(parameters, model);
            // Changes the model in place, appending the edit link only to a 200 reply.
            FormatSuccessMessage(model);
            return model;
        }
        catch (CommerceAccessDeniedException ex)
        {
            return CommerceAccessRefusal.ForCatalog(ex);
        }
        catch (ContentNotFoundException ex)
        {
            // Raised by UpdateContent when the item or language version is gone by the time of
            // confirmation; it carries the same wording as the first step's 404.
            CatalogToolLog.Rejected(_logger, ToolName, StatusCodes.Status404NotFound, ex.Message);
            return UpdateErrorResponse(ex.Message, StatusCodes.Status404NotFound);
        }
        catch (ContentLanguageNotAvailableException ex)
        {
            CatalogToolLog.Rejected(_logger, ToolName, StatusCodes.Status400BadRequest, ex.Message);
            return UpdateErrorResponse(ex.Message, StatusCodes.Status400BadRequest);
        }
        catch (ContentVersionNotEditableException ex)
        {
            // The draft can become uneditable between confirmation and write, so the same 409
            // mapping as the dry run applies here.
            CatalogToolLog.Rejected(_logger, ToolName, StatusCodes.Status409Conflict, ex.Message);
            return UpdateErrorResponse(ex.Message, StatusCodes.Status409Conflict);
        }
        catch (ArgumentException ex)
        {
            CatalogToolLog.Rejected(_logger, ToolName, StatusCodes.Status400BadRequest, ex.Message);
            return UpdateErrorResponse(ex.Message, StatusCodes.Status400BadRequest);
        }
        catch (Exception ex)
        {
            CatalogToolLog.Failed(_logger, ToolName, ex);
            return UpdateErrorResponse($"Error updating catalog content: {ex.Message}", StatusCodes.Status500InternalServerError, ex.ToString());
        }
    }

    /// <summary>
    /// Records the outcome of the write, then each property that was not updated, so the skips
    /// leave a trace of their own.
    /// </summary>
    private void LogPropertyOutcomes(UpdateCatalogContentCallbackRequest parameters, CatalogContentResponseModel model)
    {
        // Logs by whichever identifier the confirmation carried: Code if present, otherwise the
        // ContentLink string.
        var identity = string.IsNullOrWhiteSpace(parameters.Code) ? parameters.ContentLink : parameters.Code;
        // Counts only the Updated outcomes, so the log line reads as, for example, "2 of 3
        // property(ies) updated".
        var applied = model.PropertyResults.Count(result => result.Outcome == PropertyUpdateOutcome.Updated);

        CatalogToolLog.Succeeded(
            _logger,
            ToolName,
            $"wrote a draft of '{identity}' in '{parameters.LangCode}'; {applied} of {model.PropertyResults.Count} property(ies) updated");

        // Each skipped property gets its own log entry with its outcome and message; updated
        // properties are covered by the summary line.
        foreach (var result in model.PropertyResults.Where(r => r.Outcome != PropertyUpdateOutcome.Updated))
        {
            CatalogToolLog.PropertyNotApplied(_logger, ToolName, result.Name, result.Outcome.ToString(), result.Message);
        }
    }

    /// <summary>
    /// Records the outcome of every item a bulk update touched: the outcome of the call, then each
    /// item that was refused and each property that was not updated, so a sweep over a large tree
    /// still leaves a trace.
    /// </summary>
    private void LogBulkOutcomes(UpdateCatalogContentCallbackRequest parameters, CatalogContentResponseModel model)
    {
        // Records which parent or identifier the bulk call named. For a list update this is
        // usually "(not set)".
        var named = string.IsNullOrWhiteSpace(parameters.Code) ? parameters.ContentLink : parameters.Code;
        // Counts items the write reached, including any whose properties were all skipped; those
        // show up in the per-property entries below.
        var applied = model.ItemResults.Count(item => item.Succeeded);

        CatalogToolLog.Succeeded(
            _logger,
            ToolName,
            $"wrote drafts for {applied} of {model.ItemResults.Count} item(s); " +
            $"ApplyTo={Describe(parameters.ApplyTo, "not set")}, named={Describe(named, "not set")}");

        foreach (var item in model.ItemResults)
        {
            if (!item.Succeeded)
            {
                // An item that failed outright is logged under its label with a fixed "Failed"
                // outcome, and its property results are not inspected.
                CatalogToolLog.PropertyNotApplied(_logger, ToolName, LabelFor(item), "Failed", item.Message);
                continue;
            }

            foreach (var result in item.PropertyResults.Where(r => r.Outcome != PropertyUpdateOutcome.Updated))
            {
                // Example: the property Brand skipped on item P-2 is logged as "P-2.Brand" with
                // its outcome.
                CatalogToolLog.PropertyNotApplied(_logger, ToolName, $"{LabelFor(item)}.{result.Name}", result.Outcome.ToString(), result.Message);
            }
        }
    }

    /// <summary>
    /// Checks the parameters before anything else happens, so a misstated call is reported without
    /// the user ever being asked to confirm it.
    /// </summary>
    private static ToolErrorResponse? ValidateParameters(UpdateCatalogContentParameters parameters)
    {
        // Null means ApplyTo named something other than Self, Children or List; blank has already
        // become Self.
        UpdateTarget? target = ParseApplyTo(parameters.ApplyTo);
        if (target is null)
        {
            // The rejected value is echoed back so the model can see exactly what it sent.
            return UpdateErrorResponse(
                $"ApplyTo is '{parameters.ApplyTo}', which names none of the three targets. " +
                "Use 'Self' to update the item itself, 'Children' to update its direct children " +
                "instead — for a product, that means the variants related to it — or 'List' to " +
                "update every item in Items.",
                StatusCodes.Status400BadRequest);
        }

        // Settles which items the call aims at before the language or mode are examined.
        var targetError = ValidateTargetSet(parameters, target.Value);
        if (targetError is not null)
        {
            return targetError;
        }

        // Uses the same culture lookup as ParseLanguage, so any name that GetCultureInfo rejects
        // is refused here, before any lookup and before the user sees a dialog.
        if (!string.IsNullOrWhiteSpace(parameters.LangCode) && !IsKnownCulture(parameters.LangCode))
        {
            return UpdateErrorResponse(InvalidLanguageMessage(parameters.LangCode), StatusCodes.Status400BadRequest);
        }

        // Checked up front: each mode is listed per property in the confirmation, so a value that is
        // not a write mode is reported at once rather than reaching the user as a choice they can make.
        foreach (var (property, mode) in parameters.PropertyModes ?? new Dictionary<string, string>())
        {
            // Every entry is checked, including one keyed to a property the call does not change,
            // so a bad value never appears as a choice in the confirmation.
            if (ParseMode(mode) is null)
            {
                return UpdateErrorResponse(
                    $"PropertyModes['{property}'] is '{mode}', which is not a write mode. Use 'Replace' or 'Append'.",
                    StatusCodes.Status400BadRequest);
            }
        }

        // Mode is demanded only when the call lists a change. A call naming nothing passes and
        // produces a dialog that says no properties were named.
        return PendingChanges(parameters).Count > 0 ? ValidateMode(parameters.Mode) : null;
    }

    /// <summary>
    /// A call aims at exactly one kind of target, and says which items under it. Naming Items
    /// without ApplyTo = 'List' would leave them silently undone - the self update would run and
    /// the listed items would be ignored - so that is reported rather than guessed at, and so is
    /// ApplyTo = 'List' without anything to update.
    /// </summary>
    private static ToolErrorResponse? ValidateTargetSet(
        UpdateCatalogContentParameters parameters,
        UpdateTarget target)
    {
        // Trimmed and non-blank entries only, so an Items array holding only blanks counts as
        // empty.
        var named = NamedItems(parameters);

        // For List, Code and ContentLink are not needed; an empty Items is the only failure here.
        if (target == UpdateTarget.List)
        {
            return named.Count == 0
                ? UpdateErrorResponse(
                    "ApplyTo is 'List', but Items names nothing to update. Send the catalog code or " +
                    "content link of every item to change — the ones from the search or detail result " +
                    "you are working from.",
                    StatusCodes.Status400BadRequest)
                : null;
        }

        // Items sent with Self or Children is refused rather than ignored, because otherwise only
        // the named item would change while the listed ones quietly stayed as they were.
        if (named.Count > 0)
        {
            return UpdateErrorResponse(
                $"Items names {named.Count} item(s), but ApplyTo is '{target}', which updates the content " +
                "named by Code or ContentLink instead. Nothing was changed. Set ApplyTo = 'List' to update " +
                "the items in Items, or drop Items.",
                StatusCodes.Status400BadRequest);
        }

        // ContentLink may already hold a link filled in by name resolution, which is why
        // CurrentName appears in the message even though it is not tested here.
        return ContentReference.IsNullOrEmpty(parameters.ContentLink) && string.IsNullOrEmpty(parameters.Code)
            ? UpdateErrorResponse("One of ContentLink, Code or CurrentName is required", StatusCodes.Status400BadRequest)
            : null;
    }

    /// <summary>
    /// Turns the name the user used into the identifier the rest of the call is written against,
    /// so the confirmation, the preview write and the eventual update all act on the same item.
    /// </summary>
    private ToolErrorResponse? ResolveItemIdentifier(UpdateCatalogContentParameters parameters)
    {
        // The flag tells the shared resolver whether Code or ContentLink was already given. The
        // setter stores the resolved link on parameters.ContentLink, and ResolutionError shapes
        // any refusal into this tool's error reply.
        return CatalogIdentifierResolution.ResolveInto<ToolErrorResponse>(
            _catalogContentService,
            !ContentReference.IsNullOrEmpty(parameters.ContentLink) ||
                !string.IsNullOrWhiteSpace(parameters.Code),
            null,
            link => parameters.ContentLink = link,
            ResolutionError,
            (parameters.CurrentName, "CurrentName"));
    }

    /// <summary>
    /// Phrased for the update UI, including how to recover; the resolution itself is shared with
    /// the detail tool. An ambiguous name is rejected outright (400) rather than turned into a
    /// confirmation for one of the items at random; a name that matches nothing is reported as 404.
    /// </summary>
    private ToolErrorResponse ResolutionError(IdentifierRefusal refusal)
    {
        // An ambiguous name is refused with 400, and the shared message lists the candidates
        // together with this tool's recovery hint.
        if (refusal.Resolution.IsAmbiguous)
        {
            var message = CatalogIdentifierResolution.AmbiguousMessage(
                refusal,
                "Call this tool again with a Code or ContentLink instead, or use 'catalog_content_search' to see them all.",
                "items");

            CatalogToolLog.Rejected(_logger, ToolName, StatusCodes.Status400BadRequest, message);
            return UpdateErrorResponse(message, StatusCodes.Status400BadRequest);
        }

        // Any other refusal is treated as a miss and reported with 404.
        var notFound = CatalogIdentifierResolution.NotFoundMessage(
            refusal,
            "Check the spelling, or pass its Code or ContentLink if you have one.",
            "catalog content");

        CatalogToolLog.Rejected(_logger, ToolName, StatusCodes.Status404NotFound, notFound);
        return UpdateErrorResponse(notFound, StatusCodes.Status404NotFound);
    }

    /// <summary>
    /// Null Items becomes an empty list, so callers can test Count without a null check.
    /// </summary>
    private static IReadOnlyList<string> NamedItems(UpdateCatalogContentParameters parameters) =>
    [
        .. (parameters.Items ?? [])
            .Where(entry => !string.IsNullOrWhiteSpace(entry))
            .Select(entry => entry.Trim()),
    ];

    private static ToolErrorResponse? ValidateMode(string? mode)
    {
        // A blank Mode gets the long ModeRequiredMessage, which tells the model to ask the user
        // rather than pick a mode itself.
        if (string.IsNullOrWhiteSpace(mode))
        {
            return UpdateErrorResponse(ModeRequiredMessage, StatusCodes.Status400BadRequest);
        }

        // A non-blank value that does not parse gets a shorter message naming the two valid
        // spellings.
        return ParseMode(mode) is null
            ? UpdateErrorResponse(
                $"Mode is '{mode}', which is not a write mode. Use 'Replace' to put the new value in " +
                "place of the existing one, or 'Append' to add it to the existing one.",
                StatusCodes.Status400BadRequest)
            : null;
    }

    /// <summary>
    /// Parsed case-insensitively, so the listing in the confirmation and every value written later
    /// are decided by the same rule. A number is no mode name, so "1" is refused.
    /// </summary>
    private static PropertyWriteMode? ParseMode(string? mode) =>
        !int.TryParse(mode, out _) && Enum.TryParse<PropertyWriteMode>(mode, ignoreCase: true, out var parsed) ? parsed : null;

    /// <summary>
    /// Accepted case-insensitively, so the value the model actually sent and the value it echoes
    /// back in the confirmation are decided by the same rule. Null means the value names no target.
    /// </summary>
    private static UpdateTarget? ParseApplyTo(string? applyTo)
    {
        // Unlike Mode, a missing ApplyTo has a default: Self.
        if (string.IsNullOrWhiteSpace(applyTo))
        {
            return UpdateTarget.Self;
        }

        // "children", "LIST" and similar spellings parse; anything else returns null, which
        // callers report or, in the callback, treat as Self.
        return Enum.TryParse<UpdateTarget>(applyTo, ignoreCase: true, out var target) ? target : null;
    }

    /// <summary>
    /// Shows the user which content the call resolved and the changes pending for it before anything
    /// is written; nothing is committed until they confirm. Every parameter also travels in a hidden
    /// field, so the callback receives the request as it was confirmed.
    /// </summary>
    private static IslandResponse CreateConfirmationIsland(
        UpdateCatalogContentParameters parameters,
        object? contentDetails,
        BulkTargets? targets = null)
    {
        // Blank for a listed update, where no single content is shown.
        var typeName = contentDetails?.GetType().Name ?? "";
        var contentName = contentDetails is null ? "" : NameOf(contentDetails);
        var currentCode = contentDetails is null ? "" : CodeOf(contentDetails);

        // The hidden "key" field carries the dialog title. It is added first so it stands ahead of
        // every visible field.
        var fields = new List<IslandField>
        {
            new()
            {
                Name = "key",
                Label = "Title",
                Type = "string",
                Value = ConfirmationTitleFor(parameters, currentCode, targets),
                Hidden = true,
            },
        };

        // A listed update names no single content, so these fields are shown only when there is one.
        if (contentDetails is not null)
        {
            // Shown only when one content item is known: the single item, or the parent whose
            // children will change.
            fields.Add(new() { Name = "contentName", Label = "Content Name", Type = "string", Value = contentName });
            fields.Add(new() { Name = "contentType", Label = "Content Type", Type = "string", Value = typeName });
            fields.Add(new() { Name = "currentCode", Label = "Current Code", Type = "string", Value = currentCode });
        }

        // Field order sets the dialog layout: what the change applies to, then the pending
        // changes, then the hidden replay of the parameters.
        fields.AddRange(TargetFields(targets));
        fields.AddRange(PendingChangeFields(parameters));

        // Every public parameter is replayed as a hidden field, given or not; unset ones carry an
        // empty string. This is how the callback receives the request as it was confirmed.
        foreach (var prop in typeof(UpdateCatalogContentParameters).GetProperties(
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            var paramValue = prop.GetValue(parameters);
            var valueString = "";

            if (paramValue is not null)
            {
                // ContentReference values are formatted, dictionaries such as AdditionalProperties
                // and PropertyModes become JSON objects, other collections such as Items become
                // JSON arrays, and the rest use ToString. IsPrimary therefore arrives as "True" or
                // "False", which bool.TryParse reads back.
                if (paramValue is ContentReference contentRef) valueString = contentRef.ToFormattedString();
                else if (paramValue is IDictionary dictionary) valueString = JsonSerializer.Serialize(dictionary, dictionary.GetType());
                else if (paramValue is System.Collections.IEnumerable and not string) valueString = JsonSerializer.Serialize(paramValue, paramValue.GetType());
                else valueString = paramValue.ToString() ?? "";
            }

            // The field name is the property name with its first letter lowered: LangCode becomes
            // langCode and AdditionalProperties becomes additionalProperties.
            var nameString = char.ToLowerInvariant(prop.Name[0]) + prop.Name[1..];

            fields.Add(new()
            {
                Name = nameString,
                Label = prop.Name,
                Type = "string",
                Value = valueString,
                Hidden = true
            });
        }

        // These travel to whichever callback runs, so it runs over the items the user was shown at
        // confirmation time rather than re-resolving names, which may resolve differently by then.
        if (targets is not null)
        {
            // Holds the captured targets as a JSON array of Link, Code and Name. ParseBulkTargets
            // reads it back, and the callback writes those links without resolving any name again.
            fields.Add(new()
            {
                Name = "targetLinks",
                Label = "TargetLinks",
                Type = "string",
                Value = JsonSerializer.Serialize(targets.Items),
                Hidden = true,
            });
        }

        // One island with one action; its endpoint is the callback method's name, so the confirm
        // button invokes ConfirmUpdateContent.
        return new IslandResponse
        {
            Configuration =
            {
                Islands =
                [
                    new()
                    {
                        Fields = fields,
                        Actions =
                        [
                            new()
                            {
                                Name = "confirm",
                                Label = "Update Content",
                                Operation = "update",
                                Endpoint = nameof(ConfirmUpdateContent)
                            }
                        ]
                    }
                ]
            }
        };
    }

    /// <summary>
    /// Names the item being changed in the confirmation's title, so the user can see WHICH content
    /// they are approving without opening any of the fields. When no code is known - a catalog
    /// addressed by link - the title falls back to something neutral rather than ending in a
    /// dangling 'Confirm Update'. A bulk update names what it will write to instead.
    /// </summary>
    private static string ConfirmationTitleFor(
        UpdateCatalogContentParameters parameters,
        string currentCode,
        BulkTargets? targets)
    {
        // A single item with no code, such as a catalog addressed by link, is titled "Catalog
        // Content".
        string subject = string.IsNullOrWhiteSpace(currentCode) ? "Catalog Content" : currentCode;
        // Example: one item P-1 gives "Confirm Update P-1"; a bulk update uses the heading
        // instead, as in "Confirm Update 3 children of P-1".
        string title = targets is null ? $"{ConfirmationTitle} {subject}" : $"{ConfirmationTitle} {targets.Heading}";

        // Each named property may use its own mode, so the title names every mode in play rather
        // than claiming Replace where a property would really be appended to.
        var modes = PendingChanges(parameters)
            .Select(change => ParseMode(parameters.ModeFor(change.Property)).GetValueOrDefault())
            .Distinct()
            .OrderBy(mode => mode)
            .ToList();

        // Modes are de-duplicated and ordered by enum value, then joined with "and". Two
        // properties both replaced add " (Replace)"; with nothing pending the title carries no
        // mode at all.
        return modes.Count == 0 ? title : $"{title} ({string.Join(" and ", modes)})";
    }

    /// <summary>
    /// Names what a bulk update will write to before the properties being changed, so the dialog
    /// answers 'to which content' above the 'what will change' list rather than burying it below.
    /// </summary>
    private static IEnumerable<IslandField> TargetFields(BulkTargets? targets)
    {
        // A single-item update shows no target fields.
        if (targets is null)
        {
            yield break;
        }

        // The Applies-to line comes from BulkTargets, so it says children or named items with the
        // matching count.
        yield return new()
        {
            Name = "updateTarget",
            Label = "Applies to",
            Type = "string",
            Value = targets.AppliesTo,
        };

        // At most 20 labels are shown. With 25 targets, twenty appear and the list ends with "and
        // 5 more".
        var shown = targets.Items.Take(20).Select(LabelFor).ToList();
        var remaining = targets.Items.Count - shown.Count;

        yield return new()
        {
            Name = "targetList",
            Label = targets.ListLabel,
            Type = "string",
            Value = remaining > 0 ? $"{string.Join(", ", shown)} and {remaining} more" : string.Join(", ", shown),
        };
    }

    /// <summary>
    /// How an item is named in user-facing text: its code, or its name where the item has none.
    /// </summary>
    private static string LabelFor(BulkTarget target) =>
        string.IsNullOrWhiteSpace(target.Code) ? target.Name : target.Code;

    /// <summary>
    /// Gives "1 child" or "N children"; zero gives "0 children".
    /// </summary>
    private static string ChildCount(int count) => count == 1 ? "1 child" : $"{count} children";

    private static string ItemCount(int count) => count == 1 ? "1 item" : $"{count} items";

    /// <summary>
    /// Lets the bulk summary count in the words the confirmation used: children for Children, items
    /// for everything else.
    /// </summary>
    private static string CountOf(int count, UpdateTarget target) =>
        target == UpdateTarget.Children ? ChildCount(count) : ItemCount(count);

    private static string Noun(UpdateTarget target) =>
        target == UpdateTarget.Children ? "children" : "items";

    /// <summary>
    /// Lists what the call will change, one line per property, in the user's own words: which
    /// property, and what happens to its existing value - appended to, or replaced. The count at
    /// the top keeps the dialog self-explanatory when it has to be scrolled.
    /// </summary>
    private static IEnumerable<IslandField> PendingChangeFields(UpdateCatalogContentParameters parameters)
    {
        // Built by the same routine the title and validation use, so the count here matches the
        // number of mode badges and the check on Mode.
        var changes = PendingChanges(parameters);

        // The count line comes before the per-property lines so a scrolled dialog still states how
        // many changes to expect.
        yield return new()
        {
            Name = "changeSummary",
            Label = "Pending changes",
            Type = "string",
            Value = changes.Count switch
            {
                0 => NoPendingChanges,
                1 => "1 property will be changed.",
                _ => $"{changes.Count} properties will be changed.",
            },
        };

        // Field names run change1, change2 and so on, following the order PendingChanges produces.
        for (int index = 0; index < changes.Count; index++)
        {
            yield return ChangeField($"change{index + 1}", changes[index], parameters);
        }
    }

    private static IslandField ChangeField(string fieldName, PendingChange change, UpdateCatalogContentParameters parameters)
    {
        // Any mode other than Append, including one that does not parse, is worded as a
        // replacement.
        var mode = ParseMode(parameters.ModeFor(change.Property));
        // Real values are quoted; a clearing value is shown bare. Example: Description "New text"
        // under Replace reads Replace with "New text".
        var value = change.Value == ClearedValue ? ClearedValue : $"\"{change.Value}\"";
        var action = mode == PropertyWriteMode.Append
            ? $"Append {value} to the existing value"
            : $"Replace with {value}";

        return new()
        {
            Name = fieldName,
            Label = change.Property,
            Type = "string",
            Value = action,
        };
    }

    /// <summary>
    /// Derives the changes from the call itself, so the dialog shows exactly what Opal sent rather
    /// than a second, separately worded rendering of it: every named parameter that was given, and
    /// each entry of AdditionalProperties on its own line.
    /// </summary>
    private static List<PendingChange> PendingChanges(
        UpdateCatalogContentParameters parameters)
    {
        // Parameter order follows reflection over the public properties, and AdditionalProperties
        // entries are inserted at that property's position in the order.
        var changes = new List<PendingChange>();

        foreach (var prop in typeof(UpdateCatalogContentParameters).GetProperties(
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            // Identifiers, language, modes and targeting parameters are skipped so they never look
            // like changes.
            if (NonChangeParameters.Contains(prop.Name))
            {
                continue;
            }

            // Each AdditionalProperties entry becomes its own line. A null value is listed as
            // "(cleared)" rather than omitted, so a property being emptied is visible to the user.
            if (prop.Name == nameof(UpdateCatalogContentParameters.AdditionalProperties))
            {
                foreach (var (property, value) in parameters.AdditionalProperties ?? [])
                {
                    changes.Add(new(property, DescribeValue(value)));
                }
                continue;
            }

            // Named parameters that are null or empty are not changes and are left out of the
            // list.
            var named = DescribeNamedParameter(prop.GetValue(parameters));
            if (named is not null)
            {
                changes.Add(new(prop.Name, named));
            }
        }

        return changes;
    }

    /// <summary>
    /// Null where the parameter was not given; otherwise the rendered value.
    /// A ContentReference is shown as the reference the user would recognise, rather than the
    /// empty string it would otherwise fall to.
    /// </summary>
    private static string? DescribeNamedParameter(object? value)
    {
        // Null is how an unset named parameter looks, so it is treated as absent rather than as a
        // clearing.
        if (value is null)
        {
            return null;
        }

        // An empty reference counts as not given; a real one is shown formatted.
        if (value is ContentReference link)
        {
            return ContentReference.IsNullOrEmpty(link) ? null : link.ToFormattedString();
        }

        // An empty string is dropped as well, matching BuildPayload, which maps an empty named
        // string to null and so writes nothing for it.
        var described = DescribeValue(value);
        return described == ClearedValue || described.Length == 0 ? null : described;
    }

    /// <summary>
    /// Renders a value for the dialog. JsonElement values come before the collection case, so a
    /// JSON array prints as raw JSON such as ["Red","Blue"], while a List&lt;string&gt; prints as
    /// Red, Blue.
    /// </summary>
    private static string DescribeValue(object? value) => value switch
    {
        null => ClearedValue,
        string text => text,
        ContentReference link => link.ToFormattedString(),
        bool flag => flag ? "true" : "false",
        JsonElement { ValueKind: JsonValueKind.String } element => element.GetString() ?? ClearedValue,
        JsonElement { ValueKind: JsonValueKind.Null } => ClearedValue,
        JsonElement element => element.ToString(),
        System.Collections.IEnumerable enumerable => string.Join(", ", enumerable.Cast<object?>().Select(DescribeValue)),
        _ => value.ToString() ?? ClearedValue,
    };

    /// <summary>
    /// Maps the tool parameters onto the strings the Opal callback contract carries, so the
    /// up-front check builds its payload the same way the callback does.
    /// </summary>
    private static UpdateCatalogContentCallbackRequest AsCallbackRequest(UpdateCatalogContentParameters parameters) => new()
    {
        Mode = parameters.Mode,
        PropertyModes = parameters.PropertyModes is null ? null : JsonSerializer.Serialize(parameters.PropertyModes),
        Name = parameters.Name,
        DisplayName = parameters.DisplayName,
        StartPublish = parameters.StartPublish,
        StopPublish = parameters.StopPublish,
        SeoUri = parameters.SeoUri,
        SeoTitle = parameters.SeoTitle,
        SeoDescription = parameters.SeoDescription,
        SeoKeywords = parameters.SeoKeywords,
        RouteSegment = parameters.RouteSegment,
        DefaultCurrency = parameters.DefaultCurrency,
        IsPrimary = parameters.IsPrimary?.ToString(),
        WeightBase = parameters.WeightBase,
        LengthBase = parameters.LengthBase,
        AdditionalProperties = parameters.AdditionalProperties is null ? null : JsonSerializer.Serialize(parameters.AdditionalProperties),
    };

    /// <summary>
    /// Converts the callback request into the model the service updates: date strings parsed to
    /// <see cref="DateTime"/>, the boolean passed through as nullable, and the
    /// <c>AdditionalProperties</c> JSON deserialised to a dictionary.
    /// </summary>
    private static UpdateCatalogContentModel BuildPayload(UpdateCatalogContentCallbackRequest parameters)
    {
        // Start with no value; each field is filled only when its string parses.
        DateTime? startPublish = null;
        DateTime? stopPublish = null;
        bool? isPrimary = null;
        Dictionary<string, object>? additionalProperties = null;

        // Parsed with the invariant culture and RoundtripKind, so a trailing Z yields a UTC value
        // and a bare date yields an unspecified kind. The result does not depend on the server's
        // locale.
        if (!string.IsNullOrEmpty(parameters.StartPublish) && DateTime.TryParse(parameters.StartPublish, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var startDate))
        {
            startPublish = startDate;
        }
        if (!string.IsNullOrEmpty(parameters.StopPublish) && DateTime.TryParse(parameters.StopPublish, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var stopDate))
        {
            stopPublish = stopDate;
        }
        // bool.TryParse ignores case, so the "True" or "False" produced by the island's ToString
        // round-trips.
        if (!string.IsNullOrEmpty(parameters.IsPrimary) && bool.TryParse(parameters.IsPrimary, out var primaryFlag))
        {
            isPrimary = primaryFlag;
        }
        // Values deserialized into Dictionary<string, object> come back as JsonElement instances,
        // so the service receives raw JSON elements rather than typed values.
        if (!string.IsNullOrEmpty(parameters.AdditionalProperties))
        {
            try
            {
                additionalProperties = JsonSerializer.Deserialize<Dictionary<string, object>>(parameters.AdditionalProperties);
            }
            catch
            {
                // Ignore invalid JSON
            }
        }

        // Checked again here rather than trusting the caller: this runs both for the up-front check
        // and in the callback that writes.
        if (NamesAnyChange(parameters, additionalProperties))
        {
            // Thrown as ArgumentException because both callers, the dry run and the callback, map
            // that to a 400 reply.
            var error = ValidateMode(parameters.Mode);
            if (error is not null)
            {
                throw new ArgumentException(error.Message);
            }
        }

        // Replace is the fallback only for a payload that names nothing, since a named change with
        // a missing or bad Mode has already thrown. Empty named strings become null, meaning leave
        // the property unchanged.
        return new UpdateCatalogContentModel
        {
            Mode = ParseMode(parameters.Mode) ?? PropertyWriteMode.Replace,
            PropertyModes = ParsePropertyModes(parameters.PropertyModes),
            Name = string.IsNullOrEmpty(parameters.Name) ? null : parameters.Name,
            DisplayName = string.IsNullOrEmpty(parameters.DisplayName) ? null : parameters.DisplayName,
            StartPublish = startPublish,
            StopPublish = stopPublish,
            SeoUri = string.IsNullOrEmpty(parameters.SeoUri) ? null : parameters.SeoUri,
            SeoTitle = string.IsNullOrEmpty(parameters.SeoTitle) ? null : parameters.SeoTitle,
            SeoDescription = string.IsNullOrEmpty(parameters.SeoDescription) ? null : parameters.SeoDescription,
            SeoKeywords = string.IsNullOrEmpty(parameters.SeoKeywords) ? null : parameters.SeoKeywords,
            RouteSegment = string.IsNullOrEmpty(parameters.RouteSegment) ? null : parameters.RouteSegment,
            DefaultCurrency = string.IsNullOrEmpty(parameters.DefaultCurrency) ? null : parameters.DefaultCurrency,
            IsPrimary = isPrimary,
            WeightBase = string.IsNullOrEmpty(parameters.WeightBase) ? null : parameters.WeightBase,
            LengthBase = string.IsNullOrEmpty(parameters.LengthBase) ? null : parameters.LengthBase,
            AdditionalProperties = additionalProperties
        };
    }

    private CatalogContentResponseModel? UpdateContent(UpdateCatalogContentCallbackRequest parameters)
    {
        // Built first, so a missing Mode is refused before any content is looked up.
        var payload = BuildPayload(parameters);

        ContentReference resolvedLink;
        // A missing or unparseable link leaves resolvedLink empty, and the code is then used for
        // the lookup instead.
        ContentReference.TryParse(parameters.ContentLink, out resolvedLink);

        if (ContentReference.IsNullOrEmpty(resolvedLink) && string.IsNullOrEmpty(parameters.Code))
        {
            throw new ArgumentException("Either ContentLink or Code must be provided.");
        }

        // Resolved before the update, so the draft is written to the content and language that
        // were asked for.
        var (matched, language) = ResolveContent(parameters.Code, resolvedLink, ParseLanguage(parameters.LangCode));

        // The item or its language version can disappear between confirmation and write. That case
        // is raised so ConfirmUpdateContentCore replies with 404.
        if (matched is null)
        {
            // Naming both the identifier and the language tells the user exactly which of the two
            // to check, rather than leaving them to guess whether a miss was the code or the language.
            throw new ContentNotFoundException(ContentNotFoundMessage(parameters.Code, resolvedLink, language));
        }

        // The link found by the lookup replaces the one given, so a code-addressed item is written
        // through its real link.
        var resolvedContentLink = LinkOf(matched);
        if (!ContentReference.IsNullOrEmpty(resolvedContentLink))
        {
            resolvedLink = resolvedContentLink;
        }

        if (ContentReference.IsNullOrEmpty(resolvedLink))
        {
            throw new ArgumentException("Either ContentLink or Code must be provided.");
        }

        // Writes into the chosen language's draft. The service returns per-property outcomes
        // together with the link of the written content.
        var result = _catalogContentService.UpdateContent(resolvedLink, payload, language);

        if (result is null)
        {
            return null;
        }

        // Reaching the item but updating none of the asked properties gives 400. Example: a lone
        // Brand that comes back NotFound yields 400 with the reason in Message.
        return new CatalogContentResponseModel
        {
            StatusCode = WroteNothing(result.PropertyResults) ? StatusCodes.Status400BadRequest : StatusCodes.Status200OK,
            Message = SummarizeUpdate(result.PropertyResults),
            Published = result.Published,
            PropertyResults = result.PropertyResults,
            LinkUrl = _catalogContentService.GenerateContentEditLink(result.Link)
        };
    }

    /// <summary>
    /// Writes the same change to every one of the targets, each in its own language version, so
    /// one rejected rule naming one item cannot leave the rest unwritten. Returns the per-item
    /// outcome; the overall status is 200 when anything was written and 400 when nothing was.
    /// </summary>
    private CatalogContentResponseModel UpdateTargets(
        UpdateCatalogContentCallbackRequest parameters,
        IReadOnlyList<BulkTarget> targets,
        UpdateTarget scope)
    {
        // Built once and shared by every target, so each item receives the same change.
        var payload = BuildPayload(parameters);
        // Parsed once for the whole sweep; a blank LangCode passes null to every item.
        var language = ParseLanguage(parameters.LangCode);
        var results = new List<ItemUpdateResult>();

        // Written one at a time in confirmation order; a failure on one item is recorded and the
        // loop moves on.
        foreach (var target in targets)
        {
            results.Add(UpdateOne(target, payload, language));
        }

        // 200 when at least one item had a property updated, otherwise 400. Published is always
        // false because only drafts are written.
        return new CatalogContentResponseModel
        {
            StatusCode = results.Any(ChangedSomething) ? StatusCodes.Status200OK : StatusCodes.Status400BadRequest,
            Message = SummarizeBulk(results, scope),
            Published = false,
            ItemResults = results,
        };
    }

    /// <summary>
    /// A write that reached the item but updated none of the properties it was asked to change is a
    /// refusal to tell the user about, not a success. An empty result does not count as one.
    /// </summary>
    private static bool WroteNothing(IReadOnlyList<PropertyUpdateResult> results)
    {
        // Examples: Updated plus NotFound gives false, NotFound alone gives true, and an empty
        // list gives false.
        return results.Count > 0 && results.All(result => result.Outcome != PropertyUpdateOutcome.Updated);
    }

    /// <summary>
    /// An item counts toward the 200 only if the write succeeded and updated at least one property.
    /// </summary>
    private static bool ChangedSomething(ItemUpdateResult item)
        => item.Succeeded && !WroteNothing(item.PropertyResults);

    /// <summary>
    /// Resolves and writes one item, capturing a per-item failure rather than letting it abort the
    /// whole sweep - a protected item midway through a tree is not a reason to throw away the
    /// changes already saved further along.
    /// </summary>
    private ItemUpdateResult UpdateOne(BulkTarget item, UpdateCatalogContentModel payload, CultureInfo? language)
    {
        // A Link that cannot be parsed, such as the empty string from a child without a
        // ContentLink, fails that item alone without calling the service.
        if (!ContentReference.TryParse(item.Link, out var link) || ContentReference.IsNullOrEmpty(link))
        {
            return ItemUpdateResult.Failed(item.Code, item.Name, item.Link, "Its content link could not be read from the confirmation.");
        }

        try
        {
            // Each item goes through the service with the shared payload and language, and the
            // per-item message leaves out the draft note, which SummarizeBulk adds once for the
            // whole batch.
            var result = _catalogContentService.UpdateContent(link, payload, language)!;
            return new ItemUpdateResult
            {
                Code = item.Code,
                Name = item.Name,
                ContentLink = item.Link,
                Succeeded = true,
                Message = SummarizeUpdate(result.PropertyResults, draftNote: false),
                PropertyResults = result.PropertyResults,
                LinkUrl = _catalogContentService.GenerateContentEditLink(result.Link),
            };
        }
        catch (CommerceAccessDeniedException)
        {
            // An access denial is rethrown and ends the whole sweep as a refusal. This method
            // undoes nothing, so drafts already written to earlier items stay written.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is captured as this item's message, and the loop carries on with
            // the next target.
            return ItemUpdateResult.Failed(item.Code, item.Name, item.Link, ex.Message);
        }
    }

    /// <summary>
    /// Says what a bulk update did in terms an Opal user can answer back about: the number of
    /// items, what was done, and - the part that matters - which items were skipped and why.
    /// </summary>
    private static string SummarizeBulk(IReadOnlyList<ItemUpdateResult> results, UpdateTarget scope)
    {
        // Splits the results into items the write reached and items it failed on; partial collects
        // reached items that had at least one property skipped.
        var written = results.Where(r => r.Succeeded).ToList();
        var skipped = results.Where(r => !r.Succeeded).ToList();
        // These entries are keyed by Code rather than LabelFor, so an item without a code shows an
        // empty prefix.
        var partial = string.Join(" ", written
            .Where(r => r.PropertyResults.Any(p => p.Outcome != PropertyUpdateOutcome.Updated))
            .Select(r => $"{r.Code}: {r.Message}"));

        // Example: three children all written, one with a skipped property, gives "Updated 3
        // children: A, B, C. B: …" followed by the draft note.
        if (skipped.Count == 0)
        {
            return $"Updated {CountOf(written.Count, scope)}: {Join(written)}." +
                (partial.Length == 0 ? string.Empty : $" {partial}") +
                " The changes were saved as drafts, so they are not live on the site yet — publish each draft to make it live.";
        }

        // Each failed item is named with its own failure message, so the user can see which items
        // need attention.
        var unsaved = string.Join(" ", skipped.Select(r => $"{LabelFor(r)}: {r.Message}"));

        // Nothing reached, so no draft note is added: there is no draft to publish.
        if (written.Count == 0)
        {
            return $"No {Noun(scope)} were changed. {CountOf(skipped.Count, scope)} could not be " +
                $"updated. {unsaved}";
        }

        // Mixed case, for example "Updated 2 items: P-1, P-2. 1 item could not be updated. P-3:
        // …", then any partial notes and the draft note.
        return $"Updated {CountOf(written.Count, scope)}: {Join(written)}. " +
            $"{CountOf(skipped.Count, scope)} could not be updated. {unsaved}" +
            (partial.Length == 0 ? string.Empty : $" {partial}") +
            " The changes were saved as drafts, so they are not live on the site yet — publish each draft to make it live.";
    }

    private static string Join(IEnumerable<ItemUpdateResult> results) =>
        string.Join(", ", results.Select(LabelFor));

    /// <summary>
    /// Matches the BulkTarget labelling: the code, or the name for an item without one.
    /// </summary>
    private static string LabelFor(ItemUpdateResult result) =>
        string.IsNullOrWhiteSpace(result.Code) ? result.Name : result.Code;

    /// <summary>
    /// What the user approved, as listed in the confirmation; empty when the confirmation carried
    /// nothing readable, in which case the caller refuses to guess rather than writing the parent
    /// under a bulk label.
    /// </summary>
    private static IReadOnlyList<BulkTarget> ParseBulkTargets(string? json)
    {
        // Missing or blank means a single-item confirmation.
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            // A JSON null literal also yields an empty list.
            return JsonSerializer.Deserialize<List<BulkTarget>>(json, PayloadFormat) ?? [];
        }
        catch (JsonException)
        {
            // Malformed JSON is read as no targets. With a bulk ApplyTo the callback then refuses
            // instead of writing the parent.
            return [];
        }
    }

    /// <summary>
    /// Whether the call names any change at all, so the mode is only demanded when there is
    /// something to write.
    /// </summary>
    private static bool NamesAnyChange(UpdateCatalogContentCallbackRequest parameters,
        Dictionary<string, object>? additionalProperties)
    {
        // The parsed dictionary is checked rather than the raw string, so "{}" counts as no change
        // while any entry counts as one.
        if (additionalProperties is { Count: > 0 })
        {
            return true;
        }

        // ApplyTo and TargetLinks say where the change goes, not what it is, so a call that only
        // names a target is not asking for a write mode either.
        return typeof(UpdateCatalogContentCallbackRequest)
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Any(prop => !NonChangeCallbackFields.Contains(prop.Name)
                         && prop.GetValue(parameters) is string value
                         && !string.IsNullOrEmpty(value));
    }

    /// <summary>
    /// <c>PropertyModes</c> arrives as JSON in the callback request, the same shape
    /// <c>AdditionalProperties</c> uses; a value that does not parse to a mode is left out here, it
    /// having been rejected up front in <see cref="ValidateParameters"/>.
    /// </summary>
    private static Dictionary<string, PropertyWriteMode>? ParsePropertyModes(string? json)
    {
        // Absent means no per-property overrides; Mode then covers every property.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        Dictionary<string, string>? named;
        try
        {
            // Malformed JSON and a JSON null both end as "no overrides" rather than an error.
            named = JsonSerializer.Deserialize<Dictionary<string, string>>(json, PayloadFormat);
        }
        catch (JsonException)
        {
            // Unreadable JSON carries no per-property override.
            return null;
        }

        if (named is null || named.Count == 0)
        {
            return null;
        }

        // Keys ignore case, so an override written as "description" still governs Description.
        var modes = new Dictionary<string, PropertyWriteMode>(StringComparer.OrdinalIgnoreCase);
        foreach (var (property, name) in named)
        {
            // Values that do not name a mode are left out rather than raising an error.
            var mode = ParseMode(name);
            if (mode is not null)
            {
                modes[property] = mode.Value;
            }
        }

        // Null instead of an empty dictionary, so "no overrides" has one representation in the
        // payload.
        return modes.Count > 0 ? modes : null;
    }

    /// <summary>
    /// Says which properties were updated and why the rest were not; a write that updated nothing is
    /// not reported as updated.
    /// </summary>
    private static string SummarizeUpdate(IReadOnlyList<PropertyUpdateResult> results, bool draftNote = true)
    {
        // The bulk summary passes false and adds its own draft note once for the whole batch.
        var note = draftNote
            ? " The change was saved as a draft, so it is not live on the site yet — publish the draft to make it live."
            : string.Empty;

        // An empty result means the request named no properties at all, which is different from
        // every named property being skipped.
        if (results.Count == 0)
        {
            return "No properties were changed: the request named none.";
        }

        var updated = results.Where(r => r.Outcome == PropertyUpdateOutcome.Updated).ToList();
        var skipped = results.Where(r => r.Outcome != PropertyUpdateOutcome.Updated).ToList();

        // Example: Name and Brand both Updated gives "Updated 2 properties: Name, Brand." followed
        // by the draft note.
        if (skipped.Count == 0)
        {
            return $"Updated {Count(updated.Count)}: {Join(updated)}.{note}";
        }

        // Each skipped property reads as name, outcome and message, for example "Brand: NotFound —
        // …".
        var reasons = string.Join(" ", skipped.Select(r => $"{r.Name}: {r.Outcome} — {r.Message}"));

        // When nothing was updated the draft note is dropped, since no change was saved.
        return updated.Count == 0
            ? $"No properties were changed. {reasons}"
            : $"Updated {Count(updated.Count)}: {Join(updated)}. {Count(skipped.Count)} could not be applied. {reasons}{note}";
    }

    /// <summary>
    /// Pluralises the property count: "1 property" or "N properties".
    /// </summary>
    private static string Count(int count) => count == 1 ? "1 property" : $"{count} properties";

    private static string Join(IEnumerable<PropertyUpdateResult> results) =>
        string.Join(", ", results.Select(r => r.Name));

    private (object? Content, CultureInfo? Language) ResolveContent(
        string? code,
        ContentReference? contentLink,
        CultureInfo? requested)
    {
        // First lookup, in the requested language or, when none was given, with a null language.
        var content = Load(code, contentLink, requested);

        // An explicit language is honored and never second-guessed.
        if (requested is not null || content is null)
        {
            return (content, requested);
        }

        // No master language, or one that is not a known culture, keeps the first lookup with a
        // null language.
        var master = MasterLanguageOf(content);
        if (master is null)
        {
            return (content, null);
        }

        // Loads a second time in the master language, so the confirmation and the write target
        // that version; the returned language is then pinned into LangCode by ExecuteAsync.
        return (Load(code, contentLink, master), master);
    }

    /// <summary>
    /// Looks the content up by <paramref name="contentLink"/> when one is given, otherwise by
    /// <paramref name="code"/>.
    /// </summary>
    private object? Load(string? code, ContentReference? contentLink, CultureInfo? language)
        => ContentReference.IsNullOrEmpty(contentLink)
            ? _catalogContentService.GetContentByCode(code, language)
            : _catalogContentService.GetContentDetails(contentLink, language);

    /// <summary>
    /// Any other type, including null, gives an empty code, which the messages and titles treat as
    /// "no code".
    /// </summary>
    private static string CodeOf(object? details) => details switch
    {
        CatalogDetails catalog => catalog.Code ?? "",
        NodeDetails node => node.Code ?? "",
        EntryDetails entry => entry.Code ?? "",
        _ => ""
    };

    /// <summary>
    /// Same shape as CodeOf; an unknown type yields an empty name.
    /// </summary>
    private static string NameOf(object? details) => details switch
    {
        CatalogDetails catalog => catalog.Name ?? "",
        NodeDetails node => node.Name ?? "",
        EntryDetails entry => entry.Name ?? "",
        _ => ""
    };

    /// <summary>
    /// Never returns null: an unknown type or a missing link becomes EmptyReference, which callers
    /// test with IsNullOrEmpty.
    /// </summary>
    private static ContentReference LinkOf(object? details) => details switch
    {
        CatalogDetails catalog => catalog.ContentLink ?? ContentReference.EmptyReference,
        NodeDetails node => node.ContentLink ?? ContentReference.EmptyReference,
        EntryDetails entry => entry.ContentLink ?? ContentReference.EmptyReference,
        _ => ContentReference.EmptyReference
    };

    private static CultureInfo? MasterLanguageOf(object? details)
    {
        // Only the shared details base exposes MasterLanguage; any other object, or a blank value,
        // has no master language to offer.
        if (details is not CatalogContentDetailsBase content
            || string.IsNullOrWhiteSpace(content.MasterLanguage))
        {
            return null;
        }

        try
        {
            // A master language the runtime cannot resolve as a culture is treated like none.
            return CultureInfo.GetCultureInfo(content.MasterLanguage);
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }

    private static CultureInfo? ParseLanguage(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            // Null means "the master language", which is resolved per item. One culture here would
            // be wrong for every item whose master language is another.
            return null;
        }

        try
        {
            // Accepts culture names such as "sv" or "de-DE"; a region is kept only when the caller
            // sends one.
            return CultureInfo.GetCultureInfo(language);
        }
        catch (CultureNotFoundException)
        {
            // Rethrown as ArgumentException carrying the user-facing text, so each caller's 400
            // handler reports it.
            throw new ArgumentException(InvalidLanguageMessage(language));
        }
    }

    /// <summary>
    /// Same check as ParseLanguage but returning false instead of throwing, for use in up-front
    /// validation.
    /// </summary>
    private static bool IsKnownCulture(string language)
    {
        try
        {
            CultureInfo.GetCultureInfo(language);
            return true;
        }
        catch (CultureNotFoundException)
        {
            return false;
        }
    }

    private static string ContentNotFoundMessage(string? code, ContentReference? contentLink, CultureInfo? language)
    {
        // An empty reference prints as "(not set)" rather than as a formatted empty link.
        string? reference = ContentReference.IsNullOrEmpty(contentLink) ? null : contentLink.ToFormattedString();

        // Example: Code P-1 with no link or language reads "Code = 'P-1', ContentLink = (not set),
        // LangCode = (not set, so the master language was used)".
        return $"No catalog content exists for the parameters given: Code = {Describe(code)}, ContentLink = {Describe(reference)}, LangCode = {Describe(language?.Name, "not set, so the master language was used")}. Verify the identifier and the language, then try again.";
    }

    /// <summary>
    /// Examples: null gives "(not set)" and "P-1" gives "'P-1'". Callers can pass their own wording
    /// for the missing case.
    /// </summary>
    private static string Describe(string? value, string whenMissing = "not set") =>
        string.IsNullOrEmpty(value) ? $"({whenMissing})" : $"'{value}'";

    /// <summary>
    /// How an item is named in a message: its quoted code, or the given phrase where it has none.
    /// </summary>
    private static string Subject(string? code, string whenMissing) =>
        string.IsNullOrWhiteSpace(code) ? whenMissing : $"'{code}'";

    /// <summary>
    /// The same text serves the up-front check and the parse failure, so both routes give the model
    /// identical advice.
    /// </summary>
    private static string InvalidLanguageMessage(string language) =>
        $"'{language}' is not a valid language code. Set LangCode to a culture code such as 'en', 'sv' or 'de-DE', or omit LangCode to update the content's master language.";

    private void FormatSuccessMessage(CatalogContentResponseModel model)
    {
        // Refusals and replies without an edit link are left untouched.
        if (model.StatusCode != StatusCodes.Status200OK || string.IsNullOrEmpty(model.LinkUrl))
        {
            return;
        }

        // Falls back to the generic success text only when the write produced no summary.
        var baseMessage = model.Message ?? SuccessMessage;
        // Appends a markdown link on its own paragraph, for example "Updated 1 property: Name. …"
        // followed by the edit link.
        model.Message = $"{baseMessage}\n\n[{EditContentLinkText}]({model.LinkUrl})";
    }

    /// <summary>
    /// Every error reply goes through here. Error is filled only by the 500 handlers, which pass
    /// the full exception text.
    /// </summary>
    private static ToolErrorResponse UpdateErrorResponse(string message, int statusCode, string? error = null)
        => new ToolErrorResponse
        {
            Message = message,
            StatusCode = statusCode,
            Error = error
        };
}
