/*
 * Defines the shapes used to remove catalog content: a request that names one item by ContentLink,
 * Code or Name, or several by Items, and a response that carries either single-item fields or one
 * RemoveItemResult per listed item. The classes only hold data. Nothing here checks that exactly
 * one identifier or Items is set, caps the list, or collapses duplicates, so the rules in the
 * Description texts are not enforced by these types.
 */
using System.Collections.Generic;
using System.ComponentModel;
using EPiServer.Core;

namespace Optimizely.Commerce.Mark.Tools.Catalog;

/// <summary>
/// All four members are nullable and start unset, so null means the caller did not supply that
/// identifier.
/// </summary>
[Description("Parameters for removing catalog content. Provide ContentLink, Code OR Name for one item, or Items for several (with ContentLink, Code and Name unset). Name accepts a code, a ContentReference as text, or a free-text name, and is resolved automatically — there is no need to call 'catalog_content_detail' first just to turn it into a ContentLink.")]
internal class RemoveContentParameters
{
	[Description("The ContentReference of the content to remove in format ID__Provider (e.g., '5__CatalogContent'). One of this, Code or Name must be provided for a single item. Leave unset when using Items.")]
	public ContentReference? ContentLink { get; set; }

	[Description("The unique code identifier of the content to remove (e.g., 'BLUE-TSHIRT-001'). One of this, ContentLink or Name must be provided for a single item. Leave unset when using Items.")]
	public string? Code { get; set; }

	[Description("OPTIONAL: Fallback for whichever identifier the caller has, used only when neither Code nor ContentLink is known - its catalog CODE, its ContentReference as text, OR its display NAME. Tried in that order; a name is matched case-insensitively against every catalog, category, product and variant the caller may read. If it matches more than one item the call is refused (400) naming every match, so you can retry with a Code or ContentLink instead; if nothing matches it is refused (404).")]
	public string? Name { get; set; }

	/// <summary>
	/// Null means no list was sent, which is distinct from an empty list; the entries are raw
	/// strings, and each may be a code, a content link or a name.
	/// </summary>
	[Description("Use to remove SEVERAL items with ONE confirmation: every item to remove, each named by its catalog CODE, its ContentLink ('123__CatalogContent'), or its display NAME - the three may be mixed in one list. Each entry is tried in that order: code, then ContentReference, then a case-insensitive name match. Send ALL items in this one list rather than calling the tool once per item. Duplicates are collapsed. If ANY entry cannot be found, or a name matches more than one item, nothing is offered for removal and the problem entries are named - narrow an ambiguous name to its code, or use 'catalog_content_search' to find it. At most 200 entries. Leave ContentLink, Code and Name unset when using this.")]
	public List<string>? Items { get; set; }
}

/// <summary>
/// Non-nullable members start with empty values: an empty Message and Code, ContentLink at
/// EmptyReference, and an empty ItemResults. A response therefore never serializes these as null.
/// </summary>
[Description("Response returned after removing catalog content.")]
internal class RemoveContentResponse : ICatalogToolResponse
{
	[Description("HTTP status code. 200 means the content was removed successfully (for several items: at least one was removed).")]
	public int StatusCode { get; set; }

	[Description("A human-readable message describing the outcome.")]
	public string Message { get; set; } = string.Empty;

	[Description("The content reference link of the removed content. Single-item removal only; see ItemResults for several.")]
	public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;

	[Description("The unique content code identifier (if applicable). Single-item removal only.")]
	public string Code { get; set; } = string.Empty;

	[Description("True if the content was permanently deleted (Catalog), False if it was archived (Node/Entry). Single-item removal only.")]
	public bool IsPermanentDelete { get; set; }

	/// <summary>
	/// Starts as an empty list, so a single-item response serializes an empty array here rather
	/// than null.
	/// </summary>
	[Description("One result per item when several items were removed under one confirmation. Report every failed item to the user.")]
	public List<RemoveItemResult> ItemResults { get; set; } = [];
}

/// <summary>
/// ContentLink is kept as plain text here, unlike the ContentReference on the response, so each
/// entry serializes as a string.
/// </summary>
[Description("The outcome of removing one item of a list.")]
internal class RemoveItemResult
{
	[Description("The content link of the item.")]
	public string ContentLink { get; set; } = string.Empty;

	[Description("The catalog code of the item, if it has one.")]
	public string Code { get; set; } = string.Empty;

	[Description("The name of the item.")]
	public string Name { get; set; } = string.Empty;

	[Description("True if the item was removed.")]
	public bool Succeeded { get; set; }

	[Description("True if the item was permanently deleted (Catalog), False if archived or not removed.")]
	public bool IsPermanentDelete { get; set; }

	[Description("What was done to the item, or why it could not be removed.")]
	public string Message { get; set; } = string.Empty;

	/// <summary>
	/// Excluded from JSON output. It prefers Code and falls back to Name when Code is blank; for
	/// example, Code "" and Name "Blue shirt" give "Blue shirt", and if both are blank it returns
	/// the blank Name.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public string Label => !string.IsNullOrWhiteSpace(Code) ? Code : Name;

	/// <summary>
	/// Copies the four arguments as given and leaves IsPermanentDelete at false, so a failed entry
	/// never reports a permanent delete.
	/// </summary>
	internal static RemoveItemResult Failed(string link, string code, string name, string message) => new()
	{
		ContentLink = link,
		Code = code,
		Name = name,
		Succeeded = false,
		Message = message
	};
}
