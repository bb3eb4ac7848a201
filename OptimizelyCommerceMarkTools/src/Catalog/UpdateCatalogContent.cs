/*
 * Defines what the catalog update tool accepts and returns, and turns an identifier a caller gave
 * into one content reference. UpdateCatalogContentParameters carries a call's targets and new
 * values, and ModeFor picks Replace or Append for each property.
 * UpdateCatalogContentCallbackRequest carries the same values again, all as text.
 * CatalogContentResponseModel reports per-property outcomes for one item, or per-item
 * ItemUpdateResult entries for a bulk call. CatalogIdentifierResolution takes identifier fields in
 * priority order and asks ICatalogContentService.ResolveContent about the first non-blank one. It
 * either hands the found reference to the caller's assign callback or turns the refusal into the
 * caller's own error through onRefusal.
 */
using System.ComponentModel;
using EPiServer.Core;
using System.ComponentModel.DataAnnotations;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model;
using Optimizely.Commerce.Mark.Tools;

namespace Optimizely.Commerce.Mark.Tools.Catalog
{
    #region Parameters

    /// <summary>
    /// Every value property is nullable or has a default, so an unset field stays distinct from an
    /// explicit null, false or zero. The descriptions are text for the model, and no validation
    /// beyond [Required] is declared on this class.
    /// </summary>
    [Description("Parameters for updating catalog content. Identify the item with ContentLink, Code OR CurrentName — CurrentName accepts a code, a ContentReference as text, or a free-text name, and is resolved automatically, with no need to call 'catalog_content_detail' first just to turn it into a ContentLink. Do not confuse CurrentName (identifies the item) with Name (the NEW name to rename the item to).")]
    internal class UpdateCatalogContentParameters
    {
        /// <summary>
        /// [Required] sits on a nullable string. ModeFor falls back to this value for every
        /// property that has no entry of its own in PropertyModes, so most properties run under it.
        /// </summary>
        [Required]
        [Description("REQUIRED whenever this call names any property to change: 'Replace' or 'Append'. 'Replace' puts the new value in place of the existing one and the OLD VALUE IS LOST. 'Append' adds the new value to the existing one (existing + new) and keeps what was there. \nIF THE USER DID NOT SAY WHICH ONE, ASK THEM TO PICK BEFORE CALLING THIS TOOL. There is NO default and you must NOT guess: a wrong guess destroys text the user still had. Do not call the tool and then ask; ask first, wait for the answer, then call once. Put the choice to them as two options, in words like: 'Do you want me to REPLACE the current value with \"<new value>\", or APPEND it to what is already there? 1) Replace - the current value is lost. 2) Append - the current value is kept and the new text is added to the end.' Only skip the question when the user's own wording already decides it: 'change X to ...', 'set X to ...', 'rename to ...', 'replace X with ...' are Replace; 'add ... to X', 'append ... to X', 'also mention ...' are Append. Wordings like 'update the description to X' or 'the keywords should be X' do NOT decide it - ask. \nAppend works on text and list properties only; on a date, flag, reference, number or unit code it is reported as Failed and nothing is written for that property.")]
        public string? Mode { get; set; }

        /// <summary>
        /// ModeFor compares keys case-insensitively, but the dictionary itself does not, so
        /// "Description" and "description" can both be present. The value is handed back unchecked
        /// and may be any text.
        /// </summary>
        [Description("OPTIONAL: overrides Mode for individual properties, so one call can replace one property and append to another. Keys are property names (including AdditionalProperties keys), values are 'Replace' or 'Append'. Example: {'Description': 'Append'} alongside Mode = 'Replace' renames the item but adds to its description.")]
        public Dictionary<string, string>? PropertyModes { get; set; }

        /// <summary>
        /// Kept as free text: nothing in this class limits it to Self, Children or List, or counts
        /// items against the 200-item cap.
        /// </summary>
        [Description("OPTIONAL: what the change is written to. 'Self' (the DEFAULT — omit it) updates the item named by Code/ContentLink. 'Children' leaves that item untouched and writes the SAME change to every one of its DIRECT children instead, so Code/ContentLink then names the parent. 'List' writes the SAME change to every item in the Items list, and Code/ContentLink are then not used at all. Children of a CATALOG or a NODE/CATEGORY are the items directly under it; children of a PRODUCT are the VARIANTS/SKUs related to it (a variant is tied to its product by a relation, not by sitting under it); a VARIANT has no children and the call is rejected. Never recursive: 'Children' of a catalog does NOT reach the entries inside its categories. Use 'Children' when the user says 'all', 'every' or 'each' about the things UNDER an item, e.g. 'set the brand on all variants of P-1' or 'add \", sale\" to every product in CAT-5'. Use 'List' when you ALREADY have the items - they came back from an earlier search or detail call, or the user listed them - e.g. 'update all the content in that list'. At most 200 items per call either way; more is rejected and nothing is written. Omit LangCode with both so each item is updated in ITS OWN master language.")]
        public string? ApplyTo { get; set; }

        /// <summary>
        /// A plain list. Collapsing duplicates and refusing unknown entries are not done by this
        /// class, so it can hold repeats and blanks as sent.
        /// </summary>
        [Description("REQUIRED with ApplyTo = 'List', and used ONLY then: the items to update, each named by its catalog CODE or its ContentLink ('123__CatalogContent'). The two may be mixed in one list; codes are tried first. A NAME is not accepted here - look it up with 'catalog_content_detail' first, or update it on its own with CurrentName instead of Items. Send the identifiers straight from the result you are working from rather than searching again. Duplicates are collapsed. If ANY entry cannot be found the whole call is rejected and NOTHING is written, so entries are never skipped silently. Leave unset for any other ApplyTo: sending it alongside 'Self' or 'Children' is rejected rather than ignored.")]
        public List<string>? Items { get; set; }

        /// <summary>
        /// Defaults to ContentReference.EmptyReference rather than null. A missing link must
        /// therefore be detected by comparing with the empty reference, not by a null check.
        /// </summary>
        [Description("OPTIONAL: The content reference (e.g., '123__CatalogContent'). One of this, Code or CurrentName must be provided, EXCEPT with ApplyTo = 'List', which uses Items instead. With ApplyTo = 'Children' this names the PARENT, not the item to change.")]
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;

        /// <summary>
        /// Names the item as it is now. A new code travels in AdditionalProperties under the key
        /// "Code", so the same word means "which item" here and "new value" there.
        /// </summary>
        [Description("OPTIONAL: The catalog code the item has RIGHT NOW — this says WHICH item to open, and is an alternative to ContentLink. Use it when the content has a code and the user gave it. Not used with ApplyTo = 'List'. TO CHANGE THE CODE, leave this as the CURRENT code and put the NEW code in AdditionalProperties as {'Code': '<new code>'}: 'change the code of P-1 to P-2' → Code = 'P-1', AdditionalProperties = {'Code': 'P-2'}. Putting the new code here instead looks up an item that does not exist yet and returns 404.")]
        public string? Code { get; set; }

        /// <summary>
        /// When this is handed to CatalogIdentifierResolution, it is tried only if every field
        /// listed before it is blank. A failure to resolve it is not retried against any later
        /// field.
        /// </summary>
        [Description("OPTIONAL: Fallback identifier for WHICH item to open, used only when neither Code nor ContentLink is known - pass whatever the item has RIGHT NOW: its catalog CODE, its ContentReference written as text, OR its display NAME. Tried in that order; a name is matched case-insensitively against every catalog, category, product and variant the caller may read. If it matches more than one item the call is refused (400) naming every match, so you can retry with a Code or ContentLink instead; if nothing matches it is refused (404). DO NOT confuse this with 'Name' below, which is the NEW name to rename the item TO: 'rename Blue Shirt to Red Shirt' → CurrentName = 'Blue Shirt', Name = 'Red Shirt'. Not used with ApplyTo = 'List'.")]
        public string? CurrentName { get; set; }

        /// <summary>
        /// Typed as a plain string, so a language name such as "Vietnamese" binds without error
        /// here. Nothing in this class checks that the value is a culture code.
        /// </summary>
        [Description("OPTIONAL: Which language version to update, as an ISO culture CODE. OMIT IT unless the user names a language — the content's own master language is then used, which is the right answer whenever the user did not ask for a particular language. Do NOT guess a code, and do NOT send the site's language or your own: an omitted LangCode is always safe, a guessed one updates the wrong translation or is rejected outright. When the user DOES name a language, send its code ('vi', 'en', 'sv', 'de-DE'), NEVER the name: 'Vietnamese' → LangCode = 'vi', 'English' → 'en', 'Swedish' → 'sv', 'German' → 'de', 'Japanese' → 'ja'. Add a region only when the user names one: 'US English' → 'en-US'. Sending a name such as LangCode = 'Vietnamese' is rejected with a 400 error. The content must already have a version in this language — call 'catalog_content_detail' to see which languages exist (ExistingLanguages).")]
        public string? LangCode { get; set; }

        [Description("OPTIONAL: New name for the content (standard EPiServer Name property) — the value to rename it TO, not an identifier. Use when user says 'Change name to...' or 'Rename to...'. To say WHICH item to update by its current name, use CurrentName instead.")]
        public string? Name { get; set; }

        [Description("OPTIONAL: New display name (standard DisplayName property shown in UI). Use when user says 'Change display name to...' Common for Products and Categories.")]
        public string? DisplayName { get; set; }

        /// <summary>
        /// Typed as text, so any string binds here and nothing in this class checks the ISO 8601
        /// format. ModeFor still returns whatever mode applies if asked about this property.
        /// </summary>
        [Description("The start publish date in ISO 8601 format (e.g., '2024-01-15T10:30:00Z' or '2024-01-15'). Cannot be appended to.")]
        public string? StartPublish { get; set; }

        [Description("The stop publish date in ISO 8601 format (e.g., '2024-12-31T23:59:59Z' or '2024-12-31'). Cannot be appended to.")]
        public string? StopPublish { get; set; }

        [Description("The SEO URI (for Categories, Products and Variants).")]
        public string? SeoUri { get; set; }

        [Description("OPTIONAL: The SEO/meta title, written to the content's SeoInformation.Title. Use when the user says 'SEO title' or 'meta title'. For Categories, Products and Variants only. Do NOT put this in AdditionalProperties — SeoInformation is an object on the content, not a custom property.")]
        public string? SeoTitle { get; set; }

        [Description("OPTIONAL: The SEO/meta description, written to the content's SeoInformation.Description. Use when the user says 'SEO description' or 'meta description'. For Categories, Products and Variants only. A plain 'description' with no mention of SEO means the content's own Description property instead — put that one in AdditionalProperties.")]
        public string? SeoDescription { get; set; }

        [Description("OPTIONAL: The SEO/meta keywords, written to the content's SeoInformation.Keywords. Use when the user says 'SEO keywords', 'meta keywords' or just 'keywords'. For Categories, Products and Variants only. Send the keywords as one string, e.g. 'shoes, running, sport'. With Mode = 'Append', include the separator you want at the start of the value, e.g. ', rgb'.")]
        public string? SeoKeywords { get; set; }

        [Description("The route segment.")]
        public string? RouteSegment { get; set; }

        [Description("The default currency (for Catalogs). Cannot be appended to.")]
        public string? DefaultCurrency { get; set; }

        /// <summary>
        /// Nullable so that "not sent" (null) stays distinct from "make it not primary" (false).
        /// </summary>
        [Description("Whether this is the primary catalog (for Catalogs). Cannot be appended to.")]
        public bool? IsPrimary { get; set; }

        /// <summary>
        /// A plain string. The kgs/lbs restriction is not enforced in this class, so any text binds
        /// here; the same holds for LengthBase.
        /// </summary>
        [Description("The base unit this CATALOG measures weights in. For Catalogs only — asking for it on a category, product or variant is reported as NotApplicable. It's not a custom properties and should not be in AdditionalProperties. Exactly one of 'kgs' or 'lbs'; send the code, not the word: 'kilograms'/'kilos' -> 'kgs', 'pounds' -> 'lbs'. Anything else is reported as Failed and nothing is written. Cannot be appended to.")]
        public string? WeightBase { get; set; }

        [Description("The base unit this CATALOG measures lengths in. For Catalogs only — asking for it on a category, product or variant is reported as NotApplicable. It's not a custom properties and should not be in AdditionalProperties. Exactly one of 'cm' or 'in'; send the code, not the word: 'centimetres'/'metric' -> 'cm', 'inches'/'imperial' -> 'in'. Anything else is reported as Failed and nothing is written. Cannot be appended to.")]
        public string? LengthBase { get; set; }

        /// <summary>
        /// Values are typed object so that a single string and a list both bind, and whoever
        /// applies them has to handle each shape. A key here can be given its own mode through a
        /// matching PropertyModes key, which ModeFor looks up.
        /// </summary>
        [Description("OPTIONAL: Custom properties to update from custom types like FashionProduct. Examples: - Brand (string): AdditionalProperties = {'Brand': 'Nike'} - AvailableColors (array): AdditionalProperties = {'AvailableColors': ['Red', 'Blue']} - Description (HTML/XhtmlString): AdditionalProperties = {'Description': '<p>New description</p>'} - Multiple: AdditionalProperties = {'Brand': 'Nike', 'AvailableColors': ['Red', 'Blue']} With Mode = 'Append', text properties are joined (include any separator at the start of your value) and list properties gain the entries they do not already have. IMPORTANT: Standard EPiServer properties (Name, DisplayName, StartPublish, etc.) and catalog's properties should use their dedicated parameters above, NOT AdditionalProperties. THE ONE EXCEPTION IS THE CODE, which has no dedicated parameter of its own because the Code parameter already means 'which item'. A code CAN be changed — unique does not mean fixed — and the new one goes here: AdditionalProperties = {'Code': 'NEW-CODE'}, with the item's CURRENT code in the Code parameter. It must stay unique and is at most 100 characters; Commerce rejects a duplicate when the draft is published. Codes belong to Categories, Products and Variants only, and are shared by every language, so omit LangCode or the change is refused with 'NotEditableInLanguage'.")]
        public Dictionary<string, object>? AdditionalProperties { get; set; }

        /// <summary>The Mode a property runs under: its own entry in PropertyModes when there is one (case-insensitively, so a key of "description" or "SeoUri" still matches), otherwise the call-level Mode.</summary>
        public string? ModeFor(string propertyName)
        {
            // When PropertyModes is null, an empty dictionary stands in and the loop does not run.
            // The first key that matches case-insensitively wins; if two keys differ only by case,
            // which one is seen first follows the dictionary's enumeration order. Example: with
            // Mode = "Replace" and PropertyModes = {"description": "Append"},
            // ModeFor("Description") returns "Append" and ModeFor("Name") returns "Replace".
            foreach (var choice in PropertyModes ?? new())
                if (string.Equals(choice.Key, propertyName, StringComparison.OrdinalIgnoreCase))
                    return choice.Value;
            // With no per-property entry, the call-level Mode is returned, which is null when
            // neither was given.
            return Mode;
        }
    }

    /// <summary>
    /// Every field is a string, including IsPrimary and the dictionaries PropertyModes and
    /// AdditionalProperties, so those values arrive as text and have to be converted back before
    /// use. TargetLinks has no counterpart among the parameters above.
    /// </summary>
    [Description("Callback request for catalog content update confirmation")]
    internal class UpdateCatalogContentCallbackRequest
    {
        [Description("The title.")]
        public string? Key { get; set; }
        /// <summary>
        /// Code and ContentLink are the only identifying fields here. CurrentName and Items have no
        /// counterpart in this request.
        /// </summary>
        public string? Code { get; set; }
        public string? LangCode { get; set; }
        public string? Mode { get; set; }
        public string? PropertyModes { get; set; }
        public string? ApplyTo { get; set; }
        public string? TargetLinks { get; set; }
        /// <summary>
        /// Unlike the nullable fields beside it, this one starts as empty text rather than null.
        /// </summary>
        public string ContentLink { get; set; } = string.Empty;
        public string? Name { get; set; }
        public string? DisplayName { get; set; }
        public string? StartPublish { get; set; }
        public string? StopPublish { get; set; }
        public string? SeoUri { get; set; }
        public string? SeoTitle { get; set; }
        public string? SeoDescription { get; set; }
        public string? SeoKeywords { get; set; }
        public string? RouteSegment { get; set; }
        public string? DefaultCurrency { get; set; }
        public string? IsPrimary { get; set; }
        public string? WeightBase { get; set; }
        public string? LengthBase { get; set; }
        public string? AdditionalProperties { get; set; }
    }

    /// <summary>
    /// Both result lists default to empty arrays, so a reader can enumerate either one without a
    /// null check. Published keeps the bool default of false unless something sets it.
    /// </summary>
    [Description("Response model for catalog content update operations")]
    internal class CatalogContentResponseModel : ICatalogToolResponse
    {
        [Description("The HTTP status code (200 for success).")]
        public int StatusCode { get; set; }

        [Description("The result message.")]
        public string? Message { get; set; }

        [Description("The URL to edit the updated content.")]
        public string? LinkUrl { get; set; }

        [Description("Whether the change went live. Always false: this tool only ever writes a draft, so the live content is unchanged until someone publishes that draft.")]
        public bool Published { get; set; }

        [Description("One entry per property the request asked to change, each with Name, Outcome (Updated, NotApplicable, NotFound or Failed) and a Message explaining anything that is not Updated. Properties are applied independently, so report this breakdown to the user instead of assuming they all succeeded. Empty for a bulk call (ApplyTo = 'Children' or 'List') — read ItemResults instead, which carries one of these lists per item.")]
        public IReadOnlyList<PropertyUpdateResult> PropertyResults { get; set; } = Array.Empty<PropertyUpdateResult>();

        [Description("One entry per item, for a bulk call (ApplyTo = 'Children' or 'List'); empty otherwise. Items are written independently, so some can succeed while others fail: each entry says whether that item was written (Succeeded), why not if it was not (Message), and what became of each property on it (PropertyResults). REPORT THE BREAKDOWN to the user — never say 'all updated' when any entry has Succeeded = false or a property Outcome other than Updated.")]
        public IReadOnlyList<ItemUpdateResult> ItemResults { get; set; } = Array.Empty<ItemUpdateResult>();
    }

    /// <summary>
    /// Failed gives the shape for an item that was not written. A written entry is filled in field
    /// by field instead.
    /// </summary>
    [Description("What a bulk update (ApplyTo = 'Children' or 'List') did to one item.")]
    internal class ItemUpdateResult
    {
        [Description("The item's catalog code.")]
        public string Code { get; set; } = string.Empty;

        [Description("The item's name.")]
        public string Name { get; set; } = string.Empty;

        [Description("The item's content reference.")]
        public string ContentLink { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to false, so an entry built without setting it reads as not written.
        /// </summary>
        [Description("Whether a draft was written for this item. False means nothing was changed on it; the other items are unaffected either way.")]
        public bool Succeeded { get; set; }

        [Description("What happened to this item: the per-property summary when it was written, or the reason it was not.")]
        public string? Message { get; set; }

        [Description("The URL to edit this item. Null when it was not written or no site URL is configured.")]
        public string? LinkUrl { get; set; }

        [Description("One entry per property the request asked to change on this item, each with Name, Outcome (Updated, NotApplicable, NotFound or Failed) and a Message. Empty for an item that was not written at all.")]
        public IReadOnlyList<PropertyUpdateResult> PropertyResults { get; set; } = Array.Empty<PropertyUpdateResult>();

        /// <summary>
        /// Leaves LinkUrl null and PropertyResults as the empty default, so a failed entry reports
        /// only which item it is and the reason.
        /// </summary>
        internal static ItemUpdateResult Failed(string code, string name, string contentLink, string reason)
            => new()
            {
                Code = code,
                Name = name,
                ContentLink = contentLink,
                Succeeded = false,
                Message = reason
            };
    }

    #endregion

    #region Identifier resolution

    /// <summary>
    /// Why an identifier could not be resolved: the field it was given as, the identifier itself, and the
    /// <see cref="CatalogContentResolution"/> that explains it.
    /// </summary>
    internal sealed record IdentifierRefusal(string FieldName, string Identifier, CatalogContentResolution Resolution);

    /// <summary>
    /// Turns the identifiers a caller may give - Code, ContentLink, CurrentName - into the one reference the tool then opens.
    ///
    /// The caller says what it is looking for (<c>kinds</c>) and hands in an <c>onRefusal</c> to report a failure in its own words;
    /// this helper owns the order the identifier fields are tried in.
    /// </summary>
    internal static class CatalogIdentifierResolution
    {
        /// <summary>How many candidates an "is ambiguous" refusal names. Enough for the model to pick one, not enough to paste a page of content.</summary>
        private const int ListedCandidates = 10;

        /// <summary>
        /// Resolves identifiers, first answer winning, and either fills the target through <paramref name="assign"/> or returns whatever
        /// <paramref name="onRefusal"/> makes of the refusal - so the tools differ only in how they say something could not be found.
        /// </summary>
        /// <param name="alreadyIdentified">True when the caller already has its target; nothing is resolved then.</param>
        /// <param name="kinds">Comma-separated ContentType filter for <see cref="ICatalogContentService.ResolveContent"/>, or null for all.</param>
        /// <param name="assign">Called once, with the resolved reference, when an identifier matched exactly one item.</param>
        /// <param name="fields">(value, field name) pairs, tried in order; blank values are skipped, and the field name is what a refusal reports back.</param>
        /// <returns>The tool's result to return - <paramref name="onRefusal"/>'s, or null when the item was found.</returns>
        public static TError? ResolveInto<TError>(
            ICatalogContentService service,
            bool alreadyIdentified,
            string? kinds,
            Action<ContentReference> assign,
            Func<IdentifierRefusal, TError> onRefusal,
            params (string? Value, string FieldName)[] fields)
            where TError : class
        {
            // Nothing to resolve: the service and assign are not called, and null is returned,
            // which the caller reads as "carry on".
            if (alreadyIdentified)
                return null;

            // Resolve either calls assign once and returns null, or returns a refusal without
            // calling assign. It also returns null without calling assign when every field is
            // blank, so a null from ResolveInto does not by itself prove that a target was filled.
            var refusal = Resolve(service, kinds, assign, fields);
            // The refusal becomes the caller's own result type. Each tool words its not-found or
            // ambiguous message its own way, while the lookup order stays in this helper.
            if (refusal != null)
                return onRefusal(refusal);

            return null;
        }

        /// <summary>
        /// Tries the first field that has a value: a resolved one is handed to <paramref name="assign"/>, an unresolved one comes back as a
        /// refusal naming that field. Fields after it are not tried.
        /// </summary>
        private static IdentifierRefusal? Resolve(ICatalogContentService service, string? kinds, Action<ContentReference> assign, params (string? Value, string FieldName)[] fields)
        {
            // Fields are tried in the order the caller lists them, so that order is the priority.
            // Example: with Code = "  " and then CurrentName = "Blue Shirt", Code is skipped as
            // whitespace and only "Blue Shirt" goes to ResolveContent.
            foreach (var (value, fieldName) in fields)
            {
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                // kinds narrows matching to the given content types, or to none when null. The
                // resolution carries either the single match or the candidates and MatchCount that
                // the refusal messages read.
                var resolution = service.ResolveContent(value, kinds);
                // ContentLink is taken with the null-forgiving operator, relying on IsResolved
                // meaning that a link is present.
                if (resolution.IsResolved)
                    assign(resolution.ContentLink!);
                else
                    return new IdentifierRefusal(fieldName, value, resolution);

                // Only the first non-blank field is ever tried. After a success the loop stops,
                // and a failure has already returned, so a later field never acts as a fallback
                // for an earlier one.
                break;
            }

            // Reached after a success, or when every field was blank.
            return null;
        }

        /// <summary>Names the candidates of an ambiguous match and adds the caller's retry advice.</summary>
        public static string AmbiguousMessage(IdentifierRefusal refusal, string retryAdvice, string matchNoun = "items")
            => $"'{refusal.Identifier}' given as {refusal.FieldName} matches {refusal.Resolution.MatchCount} {matchNoun}: {DescribeCandidates(refusal.Resolution)}. {retryAdvice}";

        /// <summary>The message for an identifier that matched nothing.</summary>
        public static string NotFoundMessage(IdentifierRefusal refusal, string retryAdvice, string subject = "catalog content")
            => $"No {subject} found matching '{refusal.Identifier}' given as {refusal.FieldName}. {retryAdvice}";

        /// <summary>A refusal's candidates as "'Name' (code 'X', Type)" entries, capped.</summary>
        public static string DescribeCandidates(CatalogContentResolution resolution, bool includeContentType = true)
            => CappedList(
                resolution.Candidates.Select(candidate => includeContentType
                    ? $"'{candidate.Name}' ({DescribeCode(candidate.Code)}, {candidate.ContentType})"
                    : $"'{candidate.Name}' ({DescribeCode(candidate.Code)})").ToList(),
                ListedCandidates,
                resolution.MatchCount);

        /// <summary>Joins labels, and past <paramref name="cap"/> appends how many were left out - so a broad match cannot make a message unreadable.</summary>
        public static string CappedList(IReadOnlyList<string> labels, int cap, int? total = null)
        {
            // Keeps at most cap labels; when there are fewer, Take returns them all.
            var shown = labels.Take(cap).ToList();
            // total lets the caller report more matches than it has labels, such as a MatchCount
            // larger than the candidate list. Example: 3 labels, cap 10 and total 12 give 9
            // omitted; 15 labels, cap 10 and no total give 5.
            var omitted = (total ?? labels.Count) - shown.Count;
            // A zero or negative omitted count, as when total is smaller than the number shown,
            // prints the plain join with no "and N more" tail. With the cap of 10 used for
            // candidates, a 12-match ambiguity ends in "... and 2 more".
            return omitted <= 0 ? string.Join(", ", shown) : $"{string.Join(", ", shown)} and {omitted} more";
        }

        /// <summary>
        /// Only null or empty counts as no code; a whitespace code is printed inside quotes as it
        /// stands.
        /// </summary>
        private static string DescribeCode(string? code)
            => string.IsNullOrEmpty(code) ? "no code" : $"code '{code}'";
    }

    #endregion
}
