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
}
