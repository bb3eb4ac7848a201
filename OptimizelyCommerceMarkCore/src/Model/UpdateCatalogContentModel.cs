using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Optimizely.Commerce.Mark.Core.Model;

/// <summary>
/// Input model for updating an <c>EPiServer.Commerce.Catalog.ContentTypes.CatalogContentBase</c> entry or node.
/// </summary>
public class UpdateCatalogContentModel
{
    /// <summary>
    /// The property updates to apply to the content.
    /// </summary>
    public IReadOnlyList<PropertyUpdateModel> Properties { get; init; }

    /// <summary>
    /// How values are written unless <see cref="PropertyModes"/> names the property.
    /// </summary>
    public PropertyWriteMode Mode { get; init; }

    /// <summary>
    /// Per-property write modes, by property name (ignoring case).
    /// </summary>
    public Dictionary<string, PropertyWriteMode>? PropertyModes { get; init; }

    public string? Name { get; init; }
    public string? DisplayName { get; init; }
    public DateTime? StartPublish { get; init; }
    public DateTime? StopPublish { get; init; }
    public string? SeoUri { get; init; }
    public string? SeoTitle { get; init; }
    public string? SeoDescription { get; init; }
    public string? SeoKeywords { get; init; }
    public string? RouteSegment { get; init; }
    public string? DefaultCurrency { get; init; }
    public bool? IsPrimary { get; init; }
    public string? WeightBase { get; init; }
    public string? LengthBase { get; init; }

    /// <summary>
    /// Properties the typed members do not name, by property name; values arrive as JSON elements.
    /// </summary>
    public Dictionary<string, object?>? AdditionalProperties { get; init; }

    /// <summary>
    /// The write mode for one property: its own entry in <see cref="PropertyModes"/>, else <see cref="Mode"/>.
    /// </summary>
    public PropertyWriteMode ModeFor(string propertyName) =>
        PropertyModes is not null && PropertyModes.TryGetValue(propertyName, out var mode) ? mode : Mode;
}

/// <summary>
/// The element type of <see cref="UpdateCatalogContentModel.Properties"/>; nothing reads that list.
/// </summary>
public sealed class PropertyUpdateModel;
