/*
 * Stand-in for the commerce catalog's content types (EPiServer.Commerce.Catalog.ContentTypes,
 * EPiServer.Commerce.Catalog.DataAnnotations, EPiServer.Commerce.SpecializedProperties):
 * catalogs, nodes and entries (products, variations, bundles, packages) as content in the one
 * store, with their SEO block, media and list properties. A catalog's id is its content id; nodes
 * and entries take the id of the catalog above them, worked out from the tree on every load. Codes
 * are made from the name when none is given and must be unique.
 */
using System.Globalization;
using EPiServer.Commerce.SpecializedProperties;
using EPiServer.Core;
using EPiServer.DataAnnotations;
using Mediachase.Commerce.Catalog;

namespace EPiServer.Commerce.Catalog.DataAnnotations
{
    /// <summary>Marks a catalog model class; its content type is made from it.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class CatalogContentTypeAttribute : ContentTypeAttribute
    {
        public string? MetaClassName { get; set; }
    }
}

namespace EPiServer.Commerce.Catalog.ContentTypes
{
    using EPiServer.Commerce.Catalog.DataAnnotations;

    /// <summary>Content that carries search-engine text.</summary>
    public interface ISearchEngineInformation
    {
        string SeoUri { get; set; }
        SeoInformation SeoInformation { get; set; }
    }

    public abstract partial class CatalogContentBase : ContentItemBase, ILocalizable
    {
        public int CatalogId { get; set; }

        public abstract CatalogContentType ContentType { get; }

        public CatalogContentBase CreateWritableClone() => (CatalogContentBase)CloneItem();

        protected internal override void OnPlaced(ContentStore store)
        {
            // In this stub, CatalogId is worked out again from the store's tree every time the
            // item is placed. It takes the first catalog found in the parent and then its
            // ancestors, and gives 0 when there is none. The platform instead reads this value
            // from its catalog data.
            CatalogId = this is CatalogContent
                ? ContentLink.ID
                : new[] { ParentLink }.Concat(store.AncestorLinks(ParentLink))
                    .FirstOrDefault(link => typeof(CatalogContent).IsAssignableFrom(store.ModelTypeOf(link)))?.ID ?? 0;
        }
    }

    [CatalogContentType(DisplayName = "Catalog", GUID = "5c3b2f0e-0001-4c1a-9d01-000000000001")]
    public partial class CatalogContent : CatalogContentBase
    {
        public override CatalogContentType ContentType => CatalogContentType.Catalog;
        public string DefaultCurrency { get; set; } = string.Empty;
        public string DefaultLanguage { get; set; } = string.Empty;
        public bool IsPrimary { get; set; }
        public string Owner { get; set; } = string.Empty;
        public string WeightBase { get; set; } = string.Empty;
        public string LengthBase { get; set; } = string.Empty;
        public IEnumerable<string> CatalogLanguages { get; set; } = new List<string>();
        public IEnumerable<string> Sites { get; set; } = new List<string>();

        public override void SetDefaultValues(EPiServer.DataAbstraction.ContentType contentType)
        {
            DefaultLanguage = Language.Name;
            CatalogLanguages = new List<string> { Language.Name };
            WeightBase = "kgs";
            LengthBase = "cm";
        }

        protected internal override void OnSaving(ContentStore store)
        {
            if (string.IsNullOrEmpty(DefaultLanguage))
            {
                DefaultLanguage = MasterLanguage.Name.Length > 0 ? MasterLanguage.Name : Language.Name;
            }
        }
    }

    public abstract partial class NodeContentBase : CatalogContentBase
    {
    }

    [CatalogContentType(DisplayName = "Category", GUID = "5c3b2f0e-0002-4c1a-9d01-000000000002")]
    public partial class NodeContent : NodeContentBase, ISearchEngineInformation
    {
        public override CatalogContentType ContentType => CatalogContentType.CatalogNode;
        public string Code { get; set; } = string.Empty;

        [CultureSpecific]
        public string DisplayName { get; set; } = string.Empty;

        [CultureSpecific]
        public string SeoUri { get; set; } = string.Empty;

        [CultureSpecific]
        public SeoInformation SeoInformation { get; set; } = new();

        protected internal override void OnSaving(ContentStore store) => Code = CatalogCodes.Claim(store, this, Code);
    }

    public abstract partial class EntryContentBase : CatalogContentBase, ISearchEngineInformation
    {
        public override CatalogContentType ContentType => CatalogContentType.CatalogEntry;
        public string Code { get; set; } = string.Empty;

        [CultureSpecific]
        public string DisplayName { get; set; } = string.Empty;

        [CultureSpecific]
        public string SeoUri { get; set; } = string.Empty;

        [CultureSpecific]
        public SeoInformation SeoInformation { get; set; } = new();

        /// <summary>The entry's kind: Product, Variation, Bundle or Package.</summary>
        public abstract string ClassTypeId { get; }

        protected internal override void OnSaving(ContentStore store) => Code = CatalogCodes.Claim(store, this, Code);
    }

    [CatalogContentType(DisplayName = "Product", GUID = "5c3b2f0e-0003-4c1a-9d01-000000000003")]
    public partial class ProductContent : EntryContentBase
    {
        public override string ClassTypeId => "Product";
    }

    [CatalogContentType(DisplayName = "Variation", GUID = "5c3b2f0e-0004-4c1a-9d01-000000000004")]
    public partial class VariationContent : EntryContentBase
    {
        public override string ClassTypeId => "Variation";
        public double Weight { get; set; }
        public double? MinQuantity { get; set; }
        public double? MaxQuantity { get; set; }
    }

    [CatalogContentType(DisplayName = "Bundle", GUID = "5c3b2f0e-0005-4c1a-9d01-000000000005")]
    public partial class BundleContent : EntryContentBase
    {
        public override string ClassTypeId => "Bundle";
    }

    [CatalogContentType(DisplayName = "Package", GUID = "5c3b2f0e-0006-4c1a-9d01-000000000006")]
    public partial class PackageContent : EntryContentBase
    {
        public override string ClassTypeId => "Package";
    }

    /// <summary>Codes of nodes and entries: unique in the store, ignoring case.</summary>
    internal static class CatalogCodes
    {
        public static string Claim(ContentStore store, CatalogContentBase content, string? code)
        {
            var owner = ReferenceConverter.FindByCode;
            if (string.IsNullOrWhiteSpace(code))
            {
                var stem = string.Concat((content.Name ?? "item").Trim().Select(c => char.IsLetterOrDigit(c) ? c : '-')).Trim('-');
                code = stem;
                for (var n = 1; owner(store, code) is { } taken && taken.ID != content.ContentLink.ID; n++)
                {
                    code = $"{stem}_{n}";
                }

                return code;
            }

            if (owner(store, code) is { } other && other.ID != content.ContentLink.ID)
            {
                throw new InvalidOperationException($"The code '{code}' is already used by content {other}.");
            }

            return code;
        }
    }
}

namespace EPiServer.Commerce.SpecializedProperties
{
    /// <summary>Search-engine text of a node or entry.</summary>
    public class SeoInformation : BlockData
    {
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Keywords { get; set; } = string.Empty;
    }

    /// <summary>A media asset attached to catalog content.</summary>
    public class CommerceMedia
    {
        public ContentReference? AssetLink { get; set; }
        public string? AssetType { get; set; }
        public string? GroupName { get; set; }
        public int SortOrder { get; set; }
    }

    /// <summary>A list-valued content property.</summary>
    public class ItemCollection<T> : List<T>
    {
        public ItemCollection()
        {
        }

        public ItemCollection(IEnumerable<T> items) : base(items)
        {
        }

        public override string ToString() => string.Join(", ", this);
    }
}
