/*
 * The example site's own catalog content types, as a commerce site models them: a category and a
 * product with rich-text descriptions per language, variants with colour and size, a bundle and
 * a package. The platform makes their content types from these classes.
 */
using System.ComponentModel.DataAnnotations;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Commerce.Catalog.DataAnnotations;
using EPiServer.Commerce.SpecializedProperties;
using EPiServer.Core;
using EPiServer.DataAnnotations;

namespace Site.Models;

[CatalogContentType(DisplayName = "Fashion category", GUID = "a1d0c6e2-0001-4b7e-8f00-00000000f001")]
public class FashionNode : NodeContent
{
    [CultureSpecific]
    public XhtmlString? Description { get; set; }
}

[CatalogContentType(DisplayName = "Fashion product", GUID = "a1d0c6e2-0002-4b7e-8f00-00000000f002")]
public class FashionProduct : ProductContent
{
    [CultureSpecific]
    public XhtmlString? Description { get; set; }

    [StringLength(40)]
    public string? Brand { get; set; }

    public string? Material { get; set; }

    public ItemCollection<string> Tags { get; set; } = new();
}

[CatalogContentType(DisplayName = "Fashion variant", GUID = "a1d0c6e2-0003-4b7e-8f00-00000000f003")]
public class FashionVariant : VariationContent
{
    public string? Color { get; set; }

    [StringLength(5)]
    public string? Size { get; set; }
}

[CatalogContentType(DisplayName = "Fashion bundle", GUID = "a1d0c6e2-0004-4b7e-8f00-00000000f004")]
public class FashionBundle : BundleContent
{
    [CultureSpecific]
    public XhtmlString? Description { get; set; }
}

[CatalogContentType(DisplayName = "Fashion package", GUID = "a1d0c6e2-0005-4b7e-8f00-00000000f005")]
public class FashionPackage : PackageContent
{
    [CultureSpecific]
    public XhtmlString? Description { get; set; }
}
