/*
 * Holds the data shapes passed between the campaign and promotion tools and the promotion service:
 * promotion type names, the create and update payloads for campaigns and promotions, the
 * path-to-value map of a dynamic update, and the property descriptions of a promotion or promotion
 * type. They carry values only. The service copies the create and update payloads onto content by
 * matching property names, so a payload property is applied only where the content has a property
 * of the same name; the update payloads use nulls for "leave unchanged".
 */
using System;
using System.Collections.Generic;

namespace Optimizely.Commerce.Mark.Core.Model
{
    /// <summary>
    /// Describes a promotion type by its short, full and display names; the init-only setters fix
    /// the values once the object is created.
    /// </summary>
    public class PromotionTypeInfo
    {
        /// <summary> Short technical name (e.g., "BuyQuantityGetFreeItems") </summary>
        public string Name { get; init; } = string.Empty;

        /// <summary> Full type name with namespace </summary>
        public string FullName { get; init; } = string.Empty;

        /// <summary> Display name from the content type or the type name </summary>
        public string DisplayName { get; init; } = string.Empty;
    }

    /// <summary>
    /// Values for a new sales campaign; the dates are already parsed by the tool.
    /// </summary>
    public class CreateCampaignModel
    {
        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public DateTime ValidFrom { get; set; }

        public DateTime ValidUntil { get; set; }
    }

    /// <summary>
    /// Values for a campaign update; a null leaves that field unchanged.
    /// </summary>
    public class UpdateCampaignModel
    {
        public string? Name { get; set; }

        public string? Description { get; set; }
    }

    /// <summary>
    /// Values for a new promotion. PromotionType is the display, short or full type name the
    /// service resolves to a promotion class; no promotion carries a property of that name, so it
    /// is not copied onto the content.
    /// </summary>
    public class CreatePromotionModel
    {
        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string PromotionType { get; set; } = string.Empty;
    }

    /// <summary>
    /// Values for a promotion update; a null leaves that field unchanged.
    /// </summary>
    public class UpdatePromotionModel
    {
        public string? Name { get; set; }

        public string? Description { get; set; }

        public bool? IsActive { get; set; }

        public int? Priority { get; set; }
    }

    /// <summary>
    /// Property paths mapped to their new values; the values arrive as JSON elements from the
    /// tool's request.
    /// </summary>
    public class DynamicPromotionUpdateModel
    {
        public Dictionary<string, object> Properties { get; set; } = new();
    }

    /// <summary>
    /// An existing promotion described for an edit form: its id, its type names and the tree of its
    /// editable properties with their current values.
    /// </summary>
    public class PromotionEditableInfo
    {
        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        /// <summary> Short type name of the promotion </summary>
        public string PromotionType { get; set; } = string.Empty;

        public string FullTypeName { get; set; } = string.Empty;

        public List<PromotionPropertyInfo> Properties { get; set; } = [];
    }

    /// <summary>
    /// One property of a promotion or promotion type. A description from a type fills the
    /// attribute-derived fields (group, order, range, default value...) and lists nested
    /// properties as separate entries; a description from a live promotion fills CurrentValue and
    /// nests the block properties under NestedProperties instead.
    /// </summary>
    public class PromotionPropertyInfo
    {
        public string Name { get; set; } = string.Empty;

        /// <summary> Path of the property from the promotion, through its nested blocks </summary>
        public string Path { get; set; } = string.Empty;

        public string TypeName { get; set; } = string.Empty;

        public string FullTypeName { get; set; } = string.Empty;

        public string? DisplayName { get; set; }

        public string? Description { get; set; }

        public string? GroupName { get; set; }

        public int? Order { get; set; }

        public string? Prompt { get; set; }

        public bool IsRequired { get; set; }

        public bool IsCollection { get; set; }

        public bool IsNestedType { get; set; }

        /// <summary>
        /// The Range bounds as the attribute holds them, so either may be an int, a double or a
        /// string.
        /// </summary>
        public object? MinValue { get; set; }

        public object? MaxValue { get; set; }

        public int? MaxLength { get; set; }

        public object? DefaultValue { get; set; }

        public string? UIHint { get; set; }

        /// <summary> Names of the attributes on the property, without the Attribute suffix </summary>
        public List<string> Attributes { get; set; } = [];

        /// <summary> The promotion's current value, in a JSON-friendly form </summary>
        public object? CurrentValue { get; set; }

        /// <summary> Properties of a nested block; null for simple values and empty blocks </summary>
        public List<PromotionPropertyInfo>? NestedProperties { get; set; }
    }
}
