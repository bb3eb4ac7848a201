/*
 * Stand-in for the commerce catalog's services (Mediachase.Commerce.Catalog,
 * EPiServer.Commerce.Catalog, EPiServer.Commerce.Catalog.Linking): the reference converter (the
 * catalog root, codes to links and back, the kind of an item), the catalog archive, and the
 * relations (product-variation, bundle and package entries) and associations between entries.
 * Relations and associations are kept here and read only while both ends are live in the store.
 */
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Commerce.Catalog.Linking;
using EPiServer.Core;

namespace Mediachase.Commerce.Catalog
{
    public enum CatalogContentType
    {
        Root,
        Catalog,
        CatalogNode,
        CatalogEntry,
    }

    /// <summary>Identifies an entry by its code, as prices and stock do.</summary>
    public class CatalogKey
    {
        public CatalogKey(string catalogEntryCode) => CatalogEntryCode = catalogEntryCode;

        public string CatalogEntryCode { get; }

        public override bool Equals(object? obj) =>
            obj is CatalogKey other && string.Equals(other.CatalogEntryCode, CatalogEntryCode, StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(CatalogEntryCode ?? string.Empty);
    }

    public partial class ReferenceConverter
    {
        /// <summary>The key of the catalog root in the store; catalog content carries this provider name.</summary>
        public const string CatalogProviderName = "CatalogContent";

        private readonly ContentStore _store;

        public ReferenceConverter(ContentStore store) => _store = store;

        public ContentReference GetRootLink() => _store.EnsureRoot("CatalogRoot", "Catalog Root", CatalogProviderName);

        /// <summary>The link of the node or entry with the code (ignoring case), or the empty reference.</summary>
        public ContentReference GetContentLink(string code) => FindByCode(_store, code) ?? ContentReference.EmptyReference;

        public string GetCode(ContentReference contentLink) => _store.Load(contentLink, MasterLanguage) switch
        {
            EntryContentBase entry => entry.Code,
            NodeContent node => node.Code,
            _ => string.Empty,
        };

        public CatalogContentType GetContentType(ContentReference contentLink)
        {
            var type = _store.ModelTypeOf(contentLink);
            return type is null ? CatalogContentType.Root
                : typeof(CatalogContent).IsAssignableFrom(type) ? CatalogContentType.Catalog
                : typeof(NodeContentBase).IsAssignableFrom(type) ? CatalogContentType.CatalogNode
                : typeof(EntryContentBase).IsAssignableFrom(type) ? CatalogContentType.CatalogEntry
                : CatalogContentType.Root;
        }

        /// <summary>
        /// This stub finds a code by loading every node and entry in the store in its master
        /// language and comparing codes. The platform looks the code up in its catalog database
        /// instead.
        /// </summary>
        internal static ContentReference? FindByCode(ContentStore store, string? code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return null;
            }

            foreach (var link in store.AllLinks())
            {
                var type = store.ModelTypeOf(link);
                if (!typeof(EntryContentBase).IsAssignableFrom(type) && !typeof(NodeContent).IsAssignableFrom(type))
                {
                    continue;
                }

                var found = store.Load(link, MasterLanguage) switch
                {
                    EntryContentBase entry => entry.Code,
                    NodeContent node => node.Code,
                    _ => null,
                };
                if (string.Equals(found, code.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return link;
                }
            }

            return null;
        }

        private static LoaderOptions MasterLanguage => new() { LanguageLoaderOption.MasterLanguage() };
    }
}

namespace EPiServer.Commerce.Catalog
{
    public interface ICatalogArchive
    {
        void ArchiveContent(ContentReference contentLink);
    }

    /// <summary>Archived content leaves every lookup; relations to it are no longer read.</summary>
    public class CatalogArchive(ContentStore store) : ICatalogArchive
    {
        public void ArchiveContent(ContentReference contentLink) => store.Archive(contentLink);
    }
}

namespace EPiServer.Commerce.Catalog.Linking
{
    public abstract class Relation
    {
        public ContentReference Parent { get; set; } = ContentReference.EmptyReference;
        public ContentReference Child { get; set; } = ContentReference.EmptyReference;
        public int SortOrder { get; set; }
        public decimal Quantity { get; set; } = 1m;
        public string? GroupName { get; set; }
    }

    /// <summary>A product and one of its variations.</summary>
    public class ProductVariation : Relation
    {
    }

    /// <summary>A bundle and one of its entries.</summary>
    public class BundleEntry : Relation
    {
    }

    /// <summary>A package and one of its entries.</summary>
    public class PackageEntry : Relation
    {
    }

    public interface IRelationRepository
    {
        IEnumerable<T> GetChildren<T>(ContentReference parentLink) where T : Relation;
        IEnumerable<T> GetParents<T>(ContentReference childLink) where T : Relation;
        void UpdateRelations(IEnumerable<Relation> relations);
        void RemoveRelations(IEnumerable<Relation> relations);
    }

    public class AssociationGroup
    {
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public int SortOrder { get; set; }
    }

    public class AssociationType
    {
        public string Id { get; set; } = string.Empty;
        public string? Description { get; set; }
    }

    /// <summary>An entry pointing at another (cross-sell, up-sell, accessories...).</summary>
    public class Association
    {
        public ContentReference Source { get; set; } = ContentReference.EmptyReference;
        public ContentReference Target { get; set; } = ContentReference.EmptyReference;
        public AssociationGroup? Group { get; set; }
        public AssociationType? Type { get; set; }
        public int SortOrder { get; set; }
    }

    public interface IAssociationRepository
    {
        IEnumerable<Association> GetAssociations(ContentReference contentLink);
        void UpdateAssociations(IEnumerable<Association> associations);
    }

    /// <summary>Relations and associations by content id, each kept once per pair (and kind).</summary>
    public partial class CatalogLinkRepository(ContentStore store) : IRelationRepository, IAssociationRepository
    {
        /// <summary>
        /// In this stub, relations exist only in this in-memory list for as long as the repository
        /// instance lives. The platform keeps them in its catalog database.
        /// </summary>
        private readonly List<Relation> _relations = new();
        /// <summary>
        /// In this stub, associations are likewise held only in memory for the life of this
        /// instance. The platform keeps them in its catalog database.
        /// </summary>
        private readonly List<Association> _associations = new();

        public IEnumerable<T> GetChildren<T>(ContentReference parentLink) where T : Relation
        {
            lock (_relations)
            {
                return _relations.OfType<T>().Where(r => r.Parent.ID == parentLink?.ID && Live(r)).OrderBy(r => r.SortOrder).ToList();
            }
        }

        public IEnumerable<T> GetParents<T>(ContentReference childLink) where T : Relation
        {
            lock (_relations)
            {
                return _relations.OfType<T>().Where(r => r.Child.ID == childLink?.ID && Live(r)).OrderBy(r => r.SortOrder).ToList();
            }
        }

        public void UpdateRelations(IEnumerable<Relation> relations)
        {
            lock (_relations)
            {
                foreach (var relation in relations)
                {
                    if (!store.Exists(relation.Parent) || !store.Exists(relation.Child))
                    {
                        throw new ContentNotFoundException(store.Exists(relation.Parent) ? relation.Child : relation.Parent);
                    }

                    _relations.RemoveAll(r => Same(r, relation));
                    _relations.Add(relation);
                }
            }
        }

        public void RemoveRelations(IEnumerable<Relation> relations)
        {
            lock (_relations)
            {
                foreach (var relation in relations)
                {
                    _relations.RemoveAll(r => Same(r, relation));
                }
            }
        }

        public IEnumerable<Association> GetAssociations(ContentReference contentLink)
        {
            lock (_associations)
            {
                return _associations.Where(a => a.Source.ID == contentLink?.ID && store.Exists(a.Source) && store.Exists(a.Target))
                    .OrderBy(a => a.SortOrder).ToList();
            }
        }

        public void UpdateAssociations(IEnumerable<Association> associations)
        {
            lock (_associations)
            {
                foreach (var association in associations)
                {
                    _associations.RemoveAll(a => a.Source.ID == association.Source.ID && a.Target.ID == association.Target.ID
                        && a.Group?.Name == association.Group?.Name);
                    _associations.Add(association);
                }
            }
        }

        private bool Live(Relation relation) => store.Exists(relation.Parent) && store.Exists(relation.Child);

        private static bool Same(Relation a, Relation b) =>
            a.GetType() == b.GetType() && a.Parent.ID == b.Parent.ID && a.Child.ID == b.Child.ID;
    }
}
