/*
 * Defines the data passed to and from a catalog move tool. The parameters name one item, a list of
 * items, and a destination. The confirmation request carries the chosen item and destination
 * references as plain strings, with several items packed into one string field. The response holds
 * a single-item result and a list with one result per item. All identifiers in the parameters are
 * optional, and nothing here checks that exactly one of them is set. MoveItemResult records one
 * item's outcome, and its Failed helper builds a failure entry in one call.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;
using EPiServer.Core;

namespace Optimizely.Commerce.Mark.Tools.Catalog;

/// <summary>
/// Parameters for moving catalog content (e.g. a product or variant) under a different parent (catalog or category).
/// </summary>
[Description("Parameters for moving catalog content. Name ONE item with Code, ContentLink OR Name, or SEVERAL with Items (Code/ContentLink/Name all unset), and the destination with NewParentCode, NewParentLink OR NewParentName. Name/NewParentName accept a code, a ContentReference as text, or a free-text name, and are resolved automatically — there is no need to call 'catalog_content_detail' first just to turn either one into a ContentLink.")]
internal class MoveContentParameters
{
    /// <summary>
    /// Nullable, so an omitted code arrives as null. Nothing in this class stops Code, ContentLink
    /// and Name from all being set at once.
    /// </summary>
    [Description("OPTIONAL: The unique catalog code of the content to move (e.g. 'P-36127195'). One of this, ContentLink or Name must be provided for a single item. Leave unset when using Items.")]
    public string? Code { get; set; }

    /// <summary>
    /// This is a typed reference, unlike Name, which carries the same kind of value as text.
    /// </summary>
    [Description("OPTIONAL: The content reference of the content to move (e.g. '123__CatalogContent'). One of this, Code or Name must be provided for a single item. Leave unset when using Items.")]
    public ContentReference? ContentLink { get; set; }

    /// <summary>
    /// One string that may hold a code, a reference or a name. Its meaning is known only after it
    /// is resolved, which is why it ranks below the two typed fields.
    /// </summary>
    [Description("OPTIONAL: Fallback for whichever identifier the caller has, used only when neither Code nor ContentLink is known - its catalog CODE, its ContentReference as text, OR its display NAME. Tried in that order; a name is matched case-insensitively against every catalog, category, product and variant the caller may read. If it matches more than one item the call is refused (400) naming every match, so you can retry with a Code or ContentLink instead; if nothing matches it is refused (404).")]
    public string? Name { get; set; }

    /// <summary>
    /// Each entry stays untyped text. A null list and an empty list are distinct values here.
    /// </summary>
    [Description("Use to move SEVERAL items with ONE confirmation: every item to move, each named by its catalog CODE or its ContentLink ('123__CatalogContent'). The two may be mixed; codes are tried first. A NAME is not accepted here - look it up with 'catalog_content_detail' first, or move it on its own with Name instead of Items. Send ALL items in this one list rather than calling the tool once per item. All of them go to the same destination. Duplicates are collapsed. If ANY entry cannot be found, is a Catalog, or is the destination itself, nothing is offered. At most 200 entries. Leave Code, ContentLink and Name unset when using this.")]
    public List<string>? Items { get; set; }

    /// <summary>
    /// This is the destination's counterpart to Code, and it is just as unchecked against the other
    /// two destination fields.
    /// </summary>
    [Description("OPTIONAL: The unique catalog code of the catalog or category to move the content INTO (e.g. 'CAT-5'). One of this, NewParentLink or NewParentName must be provided.")]
    public string? NewParentCode { get; set; }

    [Description("OPTIONAL: The content reference of the catalog or category to move the content INTO (e.g. '45__CatalogContent'). One of this, NewParentCode or NewParentName must be provided.")]
    public ContentReference? NewParentLink { get; set; }

    /// <summary>
    /// This is the destination's counterpart to Name. It is the same single-string fallback,
    /// holding a code, a reference or a name.
    /// </summary>
    [Description("OPTIONAL: Fallback for whichever identifier the caller has, used only when neither NewParentCode nor NewParentLink is known - its catalog CODE, its ContentReference as text, OR its display NAME. Tried in that order; a name is matched case-insensitively against every catalog, category, product and variant the caller may read. If it matches more than one item the call is refused (400) naming every match; if nothing matches it is refused (404).")]
    public string? NewParentName { get; set; }
}

/// <summary>
/// Request model for confirming the content move.
/// </summary>
[Description("Request model for confirming the content move.")]
internal class MoveContentCallbackRequest
{
    /// <summary>
    /// Nullable, unlike the two link fields below, which default to an empty string.
    /// </summary>
    [Description("The island title key (hidden field).")]
    public string? Key { get; set; }

    /// <summary>
    /// Defaults to an empty string, so it is never null after construction. It stays a string here
    /// rather than a ContentReference, so it must be parsed before use.
    /// </summary>
    [Description("The content reference of the content to move.")]
    public string ContentLink { get; set; } = string.Empty;

    [Description("The content reference of the catalog or category to move the content into.")]
    public string NewParentLink { get; set; } = string.Empty;

    /// <summary>
    /// Several items arrive packed in this one string rather than as a list, so it must be parsed
    /// before the items can be used.
    /// </summary>
    [Description("The items to move, as JSON (hidden field).")]
    public string? ContentLinks { get; set; }
}

/// <summary>
/// Response returned after moving catalog content.
/// </summary>
[Description("Response returned after moving catalog content.")]
internal class MoveContentResponse : ICatalogToolResponse
{
    /// <summary>
    /// For a list, 200 does not mean every item moved, so ItemResults must still be checked.
    /// </summary>
    [Description("HTTP status code. 200 means the content was moved successfully (for several items: at least one was moved).")]
    public int StatusCode { get; set; }

    [Description("A human-readable message describing the outcome. The move is live immediately, so do not tell the user to publish anything.")]
    public string? Message { get; set; }

    [Description("The URL that opens the moved content in the Catalog UI; for several items, the destination.")]
    public string? LinkUrl { get; set; }

    /// <summary>
    /// Starts as EmptyReference rather than null, so readers can compare it without a null check.
    /// </summary>
    [Description("The content reference of the content that was moved. Single-item move only; see ItemResults for several.")]
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;

    [Description("The unique catalog code of the content that was moved. Single-item move only.")]
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Same EmptyReference default as ContentLink above.
    /// </summary>
    [Description("The content reference of the parent the content now lives under.")]
    public ContentReference NewParentLink { get; set; } = ContentReference.EmptyReference;

    /// <summary>
    /// Starts as an empty list, so consumers can enumerate it without a null check.
    /// </summary>
    [Description("One result per item when several items were moved under one confirmation. Report every failed item to the user.")]
    public List<MoveItemResult> ItemResults { get; set; } = new();
}

/// <summary>
/// The outcome of moving one item of a list.
/// </summary>
[Description("The outcome of moving one item of a list.")]
internal class MoveItemResult
{
    [Description("The content link of the item.")]
    public string ContentLink { get; set; } = string.Empty;

    [Description("The catalog code of the item.")]
    public string Code { get; set; } = string.Empty;

    [Description("The name of the item.")]
    public string Name { get; set; } = string.Empty;

    [Description("True if the item was moved.")]
    public bool Succeeded { get; set; }

    [Description("Where the item was moved, or why it could not be moved.")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Falls back to Name whenever Code is null, empty or whitespace. For example, Code "P-1" gives
    /// "P-1", while Code "  " with Name "Shirt" gives "Shirt". JsonIgnore keeps this derived value
    /// out of the serialized output.
    /// </summary>
    [JsonIgnore]
    public string Label => !string.IsNullOrWhiteSpace(Code) ? Code : Name;

    /// <summary>
    /// Builds a failed entry in one expression with Succeeded fixed to false. The message then
    /// carries the reason the item could not be moved.
    /// </summary>
    internal static MoveItemResult Failed(string link, string code, string name, string message) =>
        new() { ContentLink = link, Code = code, Name = name, Succeeded = false, Message = message };
}
