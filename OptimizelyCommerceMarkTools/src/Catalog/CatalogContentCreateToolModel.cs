/*
 * Defines the data passed through catalog content creation. The first call's parameters offer
 * three ways to name a parent; the island sends the confirmation callback back as plain strings;
 * and a response describes the created item. The Description texts are written for the calling
 * assistant and spell out the order, precedence and refusal codes used to resolve a parent.
 * ParentLink is the only value the tool rewrites between the two calls: a resolved code or name is
 * stored there before the island copies it.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using EPiServer.Core;

namespace Optimizely.Commerce.Mark.Tools.Catalog;

[Description("Parameters for creating catalog content (Catalog/Node/Product/Variant). ParentLink can be given directly as a ContentReference, or resolved automatically from ParentCode (a catalog code) or ParentName (a display name, or any identifier at all) — with no need to call 'catalog_content_detail' first. Naming a PRODUCT, BUNDLE or PACKAGE as the parent creates the Commerce relation to it automatically; there is no separate parameter for that.")]
internal class CreateContentParameters
{
    /// <summary>
    /// Declared non-null with default!, yet it may arrive empty or as '0'. When
    /// ContentReference.IsNullOrEmpty holds, the tool resolves ParentCode or ParentName into it, so
    /// after the first call it holds the parent actually used. Catalog types leave it untouched.
    /// </summary>
    [Description("The parent ContentReference in format ID__Provider (e.g., '5__CatalogContent'). Required. This is EITHER the catalog/category node to create under, OR — for an entry — the PRODUCT, BUNDLE or PACKAGE the new entry belongs to, in which case the tool places it under that entry's own node and creates the Commerce relation automatically. When creating a Catalog the value is IGNORED — a catalog always goes at the catalog root — so do not look one up for a catalog, pass '0'. If the user named the parent by its code or its display name instead of giving its ContentReference, leave this empty (or '0') and use ParentCode or ParentName instead — do not call 'catalog_content_detail' first just to get a ContentLink for it.")]
    [Required]
    public ContentReference ParentLink { get; set; } = default!;

    /// <summary>
    /// Matters only while ParentLink is empty, and is handed to resolution ahead of ParentName.
    /// </summary>
    [Description("Alternative to ParentLink: the parent's unique catalog CODE (e.g. 'CAT-5'), used when the user gave a code rather than a ContentReference. Ignored when ParentLink is already set. Takes precedence over ParentName when both are set. If the code does not resolve, the call is refused (404); use 'catalog_content_search' or ParentName if you are not sure of the code.")]
    public string? ParentCode { get; set; }

    [Description("Alternative to ParentLink and ParentCode, for whichever identifier the caller actually has: its unique catalog CODE, its ContentReference written as text (e.g. '75__CatalogContent'), OR its display name. Tried in that order — code, then ContentReference, then a case-insensitive name match against every catalog, category, product and variant the caller may read, with no need to say what kind of content it is. Ignored when ParentLink or ParentCode is already set. If a name matches more than one item the call is refused (400) naming every match, so you can retry with the right ContentReference or ask the user which one they meant; if nothing matches it is refused (404).")]
    public string? ParentName { get; set; }

    /// <summary>
    /// Has both the required keyword and [Required], so object initializers must set it and
    /// annotation validation rejects a null or empty value. The tool also checks it to decide
    /// whether to skip parent resolution for a catalog.
    /// </summary>
    [Description("The fully qualified type name of the content to create. " +
        "Examples: 'EPiServer.Commerce.Catalog.ContentTypes.CatalogContent', 'EPiServer.Commerce.Catalog.ContentTypes.NodeContent', 'FashionProduct', 'FashionVariant'")]
    [Required]
    public required string ContentType { get; set; }

    /// <summary>
    /// Defaults to empty instead of null. The callback checks the name again, because the island
    /// returns it as a separate, nullable string.
    /// </summary>
    [Description("The display name for the new content. Example: 'Blue T-Shirt', 'Summer Collection', 'Men''s Shoes'")]
    [Required]
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Built only on success, with StatusCode 200; failures return ToolErrorResponse instead.
/// </summary>
[Description("Response returned after creating catalog content.")]
internal class CreateContentResponse : ICatalogToolResponse
{
    [Description("HTTP status code. 200 means the content was created successfully.")]
    public int StatusCode { get; set; }

    /// <summary>
    /// Serialized explicitly as 'link'. It is null when generating the edit link threw, and then
    /// Message carries no markdown link.
    /// </summary>
    [JsonPropertyName("link")]
    [Description("The URL to open the newly created content in the Catalog UI, also appended to Message as a markdown link. Null when the site URL could not be resolved.")]
    public string? Link { get; set; }

    [Description("A human-readable message describing the outcome.")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Starts empty; the create tool always fills it with exactly one item.
    /// </summary>
    [Description("List of content items that were created.")]
    public List<CreateContentInfoResponse> Contents { get; set; } = [];
}

[Description("Details of a single created catalog content item.")]
internal class CreateContentInfoResponse
{
    /// <summary>
    /// Copies the Published flag from the service result; false goes with the draft wording in
    /// Message.
    /// </summary>
    [Description("Whether the content went live. False means the caller may create but not publish, so the content was saved as an unpublished draft and is not visible on the site until someone with publish access publishes it.")]
    public bool Published { get; set; }

    [Description("The display name of the created content.")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Starts as EmptyReference; the create tool sets it from the created link.
    /// </summary>
    [Description("The content reference link of the created content.")]
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;

    /// <summary>
    /// Filled for catalogs, nodes and entries alike. It is empty for any other details type or when
    /// the code is null.
    /// </summary>
    [Description("The unique content code identifier (for catalog entries).")]
    public string Code { get; set; } = string.Empty;
}

/// <summary>
/// Every property is a nullable string because the values come back through the island's fields.
/// Key is carried back but not used in the creation path.
/// </summary>
[Description("Request model for confirming the content creation.")]
internal class CreateContentCallbackRequest
{
    [Description("The island title key (hidden field).")]
    public string? Key { get; set; }

    [Description("The display name for the new content.")]
    public string? Name { get; set; }

    [Description("The fully qualified type name of the content to create.")]
    public string? ContentType { get; set; }

    /// <summary>
    /// Holds text such as '5__CatalogContent', which is parsed back into a ContentReference before
    /// creation.
    /// </summary>
    [Description("The parent ContentReference. Ignored when the content being created is a catalog, which always goes at the catalog root.")]
    public string? ParentLink { get; set; }
}
