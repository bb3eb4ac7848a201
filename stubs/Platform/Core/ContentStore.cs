/*
 * Stand-in for the platform's content database: one in-memory store for every content item
 * (the site root, the catalog tree, campaigns and promotions), each with its versions per
 * language, its place in the tree and an optional access list. Everything handed out is a copy
 * stamped with the item's current identity, parent, languages and access; everything saved is
 * copied in. The loader, repository, version repository, archive and reference converter all
 * work on it. Marked partial so other areas can add what they need in their own files.
 */
using System.Globalization;
using System.Text;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;

namespace EPiServer.Core
{
    public partial class ContentStore
    {
        private readonly object _lock = new();
        /// <summary>
        /// Every item, version and access list is held only in this process's memory, behind one
        /// lock, and nothing is written to a database, so all content is lost whenever the store is
        /// rebuilt; the platform's own content store keeps its content in SQL Server.
        /// </summary>
        private readonly Dictionary<int, StoredContent> _items = new();
        private readonly Dictionary<string, int> _roots = new(StringComparer.OrdinalIgnoreCase);
        private readonly ContentTypeRepository _contentTypes;
        private readonly IContentLanguageAccessor _languageAccessor;
        private int _nextId = 1;
        private int _nextWorkId = 1;
        private DateTime _lastSaved = DateTime.MinValue;

        public ContentStore(ContentTypeRepository contentTypes, IContentLanguageAccessor languageAccessor)
        {
            _contentTypes = contentTypes;
            _languageAccessor = languageAccessor;
            RootLink = EnsureRoot("Root", "Root");
        }

        /// <summary>The site root (id 1); every other item sits below it.</summary>
        public ContentReference RootLink { get; }

        /// <summary>
        /// A named container below the site root (e.g. the catalog root, the campaign root), made on
        /// first use; its children carry the provider name it is given.
        /// </summary>
        public ContentReference EnsureRoot(string key, string name, string? providerName = null)
        {
            lock (_lock)
            {
                if (_roots.TryGetValue(key, out var known))
                {
                    return LinkOf(_items[known]);
                }

                var folder = new ContentFolder { Name = name, ContentGuid = Guid.NewGuid(), RouteSegment = Slug(name) };
                folder.ContentTypeID = (_contentTypes.Load(typeof(ContentFolder)) ?? _contentTypes.Register(typeof(ContentFolder))).ID;
                var item = new StoredContent(_nextId++, folder.ContentGuid, typeof(ContentFolder), providerName, string.Empty)
                {
                    ParentId = _items.Count == 0 ? 0 : RootLink.ID,
                };
                AddVersion(item, folder, VersionStatus.Published, string.Empty, "system", setCommonDraft: true);
                _items[item.Id] = item;
                _roots[key] = item.Id;
                return LinkOf(item);
            }
        }

        // ----- reads -----

        public bool Exists(ContentReference? link)
        {
            lock (_lock) return Live(link) is not null;
        }

        public Type? ModelTypeOf(ContentReference? link)
        {
            lock (_lock) return Live(link)?.ModelType;
        }

        /// <summary>A copy of the item in the language the options ask for, or null.</summary>
        public ContentItemBase? Load(ContentReference? link, LoaderOptions? options = null)
        {
            lock (_lock)
            {
                var item = Live(link);
                if (item is null)
                {
                    return null;
                }

                if (link!.WorkID > 0)
                {
                    var exact = item.Versions.FirstOrDefault(v => v.WorkId == link.WorkID);
                    return exact is null ? null : Stamp(item, exact, withWorkId: true);
                }

                var version = PickVersion(item, options?.Language);
                return version is null ? null : Stamp(item, version, withWorkId: false);
            }
        }

        public IReadOnlyList<ContentReference> ChildLinks(ContentReference? link)
        {
            lock (_lock)
            {
                var parent = Live(link);
                return parent is null ? [] : Children(parent.Id).Select(LinkOf).ToList();
            }
        }

        /// <summary>Every live item below the link, depth first.</summary>
        public IReadOnlyList<ContentReference> DescendantLinks(ContentReference? link)
        {
            lock (_lock)
            {
                var parent = Live(link);
                var found = new List<ContentReference>();
                if (parent is not null)
                {
                    Walk(parent.Id, found);
                }

                return found;
            }
        }

        /// <summary>The parent, its parent and so on up to the site root.</summary>
        public IReadOnlyList<ContentReference> AncestorLinks(ContentReference? link)
        {
            lock (_lock)
            {
                var found = new List<ContentReference>();
                for (var item = Live(link); item is not null && item.ParentId != 0 && _items.TryGetValue(item.ParentId, out var parent); item = parent)
                {
                    found.Add(LinkOf(parent));
                }

                return found;
            }
        }

        /// <summary>Every live item, in creation order.</summary>
        public IReadOnlyList<ContentReference> AllLinks()
        {
            lock (_lock) return _items.Values.Where(i => !i.Deleted).OrderBy(i => i.Id).Select(LinkOf).ToList();
        }

        /// <summary>Every version of a live item, newest last.</summary>
        public IReadOnlyList<ContentVersion> Versions(ContentReference? link, bool includeDeleted = false)
        {
            lock (_lock)
            {
                var item = includeDeleted && link is not null && _items.TryGetValue(link.ID, out var any) ? any : Live(link);
                return item is null ? [] : item.Versions.Select(v => Describe(item, v)).ToList();
            }
        }

        // ----- writes -----

        /// <summary>
        /// Saves a copy of the content: a new item under its parent, a new language branch, or a
        /// version of an existing item. A draft being edited is saved in place; anything else becomes
        /// a new version. Returns the link to the saved version.
        /// </summary>
        public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
        {
            var source = (ContentItemBase)content;
            var data = source.CloneItem();
            var user = CurrentUser;
            lock (_lock)
            {
                var now = NextSaveTime();
                var isNew = ContentReference.IsNullOrEmpty(content.ContentLink) || !_items.ContainsKey(content.ContentLink.ID);
                StoredContent item;
                if (isNew)
                {
                    var parent = Live(content.ParentLink) ?? throw new ContentNotFoundException(content.ParentLink ?? ContentReference.EmptyReference);
                    EnsureAccess(parent.Id, access);
                    data.ContentTypeID = (_contentTypes.Load(content.GetType()) ?? _contentTypes.Register(content.GetType())).ID;
                    var master = content is ILocalizable ? LanguageOf(data.Language) : string.Empty;
                    item = new StoredContent(_nextId++, data.ContentGuid == Guid.Empty ? Guid.NewGuid() : data.ContentGuid, content.GetType(), parent.ProviderName, master)
                    {
                        ParentId = parent.Id,
                    };
                    data.Created = now;
                    data.CreatedBy = user;
                }
                else
                {
                    item = Live(content.ContentLink) ?? throw new ContentNotFoundException(content.ContentLink);
                    EnsureAccess(item.Id, access);
                }

                var language = item.IsLocalizable ? LanguageOf(data.Language, item.MasterLanguage) : string.Empty;
                data.ContentLink = new ContentReference(item.Id, 0, item.ProviderName);
                data.ParentLink = item.ParentId == 0 ? ContentReference.EmptyReference : LinkOf(_items[item.ParentId]);
                data.ContentGuid = item.Guid;
                data.IsDeleted = false;
                if (string.IsNullOrEmpty(data.RouteSegment))
                {
                    data.RouteSegment = Slug(data.Name);
                }

                if (isNew)
                {
                    _items[item.Id] = item;
                }

                try
                {
                    data.OnSaving(this);
                }
                catch
                {
                    if (isNew)
                    {
                        _items.Remove(item.Id);
                    }

                    throw;
                }

                var status = action.HasFlag(SaveAction.Publish)
                    ? (action.HasFlag(SaveAction.DelayedPublish) && data.StartPublish > DateTime.UtcNow ? VersionStatus.DelayedPublish : VersionStatus.Published)
                    : action.HasFlag(SaveAction.CheckIn) ? VersionStatus.CheckedIn
                    : action.HasFlag(SaveAction.Reject) ? VersionStatus.Rejected
                    : VersionStatus.CheckedOut;

                var sourceWorkId = content.ContentLink?.WorkID > 0 ? content.ContentLink.WorkID : source.SourceWorkId;
                var current = item.Versions.FirstOrDefault(v => v.WorkId == sourceWorkId && v.Language == language);
                var inPlace = current is not null && !action.HasFlag(SaveAction.ForceNewVersion)
                    && (action.HasFlag(SaveAction.ForceCurrentVersion) || current.Status is VersionStatus.NotCreated or VersionStatus.CheckedOut or VersionStatus.Rejected);

                data.Changed = now;
                data.ChangedBy = user;
                var version = inPlace ? current! : AddVersion(item, data, status, language, user, setCommonDraft: false);
                version.Data = data;
                version.Saved = now;
                version.SavedBy = user;
                if (version.Status != status)
                {
                    version.StatusChangedBy = user;
                }

                version.Status = status;
                data.Status = status;
                data.Saved = now;
                if (status == VersionStatus.Published)
                {
                    foreach (var other in item.Versions.Where(v => v != version && v.Language == language && v.Status == VersionStatus.Published))
                    {
                        other.Status = VersionStatus.PreviouslyPublished;
                        other.Data.Status = VersionStatus.PreviouslyPublished;
                    }
                }

                if (!action.HasFlag(SaveAction.SkipSetCommonDraft))
                {
                    MarkCommonDraft(item, version);
                }

                return new ContentReference(item.Id, version.WorkId, item.ProviderName);
            }
        }

        public void SetCommonDraft(ContentReference versionLink)
        {
            lock (_lock)
            {
                var item = Live(versionLink) ?? throw new ContentNotFoundException(versionLink);
                var version = item.Versions.FirstOrDefault(v => v.WorkId == versionLink.WorkID) ?? throw new ContentNotFoundException(versionLink);
                MarkCommonDraft(item, version);
            }
        }

        /// <summary>Removes the item and everything below it for good.</summary>
        public void Delete(ContentReference link, bool forceDelete, AccessLevel access)
        {
            lock (_lock)
            {
                var item = Live(link) ?? throw new ContentNotFoundException(link);
                EnsureAccess(item.Id, access);
                if (!forceDelete && Children(item.Id).Any())
                {
                    throw new InvalidOperationException($"Content {link} has children; delete them first or force the delete.");
                }

                foreach (var id in Subtree(item.Id))
                {
                    _items.Remove(id);
                }
            }
        }

        /// <summary>Takes the item and everything below it out of every lookup (it stays restorable).</summary>
        public void Archive(ContentReference link)
        {
            lock (_lock)
            {
                var item = Live(link) ?? throw new ContentNotFoundException(link);
                foreach (var id in Subtree(item.Id))
                {
                    _items[id].Deleted = true;
                }
            }
        }

        public void Move(ContentReference link, ContentReference destination, AccessLevel requiredSourceAccess, AccessLevel requiredDestinationAccess)
        {
            lock (_lock)
            {
                var item = Live(link) ?? throw new ContentNotFoundException(link);
                var target = Live(destination) ?? throw new ContentNotFoundException(destination);
                EnsureAccess(item.Id, requiredSourceAccess);
                EnsureAccess(target.Id, requiredDestinationAccess);
                if (Subtree(item.Id).Contains(target.Id))
                {
                    throw new InvalidOperationException("Content cannot be moved below itself.");
                }

                item.ParentId = target.Id;
            }
        }

        /// <summary>Copies the item and everything below it under the destination; returns the copy's link.</summary>
        public ContentReference Copy(ContentReference link, ContentReference destination)
        {
            lock (_lock)
            {
                var item = Live(link) ?? throw new ContentNotFoundException(link);
                var target = Live(destination) ?? throw new ContentNotFoundException(destination);
                EnsureAccess(item.Id, AccessLevel.Read);
                EnsureAccess(target.Id, AccessLevel.Create);
                return LinkOf(CopyInto(item, target));
            }
        }

        // ----- security -----

        /// <summary>Gives the item its own access list; null makes it inherit its parent's again.</summary>
        public void SetAccess(ContentReference link, AccessControlList? accessList)
        {
            lock (_lock)
            {
                var item = Live(link) ?? throw new ContentNotFoundException(link);
                item.AccessList = accessList;
            }
        }

        /// <summary>The access list in force for the item: its own, else the nearest ancestor's.</summary>
        public AccessControlList EffectiveAccess(int id)
        {
            lock (_lock)
            {
                for (var current = id; current != 0 && _items.TryGetValue(current, out var item); current = item.ParentId)
                {
                    if (item.AccessList is not null)
                    {
                        return item.AccessList;
                    }
                }

                return new AccessControlList();
            }
        }

        public bool HasAccess(ContentReference link, AccessLevel level) =>
            level == AccessLevel.NoAccess || EffectiveAccess(link.ID).HasAccess(PrincipalInfo.CurrentPrincipal, level);

        /// <summary>Stamps a new, unsaved item with its parent's access and lets it complete itself.</summary>
        internal void Place(ContentItemBase content)
        {
            content.SetSecurityDescriptor(new StoredContentDescriptor(this, content.ParentLink?.ID ?? 0));
            content.OnPlaced(this);
        }

        // ----- internals -----

        private static string CurrentUser =>
            PrincipalInfo.CurrentPrincipal.Identity?.Name is { Length: > 0 } name ? name : "system";

        private void EnsureAccess(int id, AccessLevel access)
        {
            if (access != AccessLevel.NoAccess && !EffectiveAccess(id).HasAccess(PrincipalInfo.CurrentPrincipal, access))
            {
                throw new AccessDeniedException($"Access was denied to content {id} ({access}).");
            }
        }

        private StoredContent? Live(ContentReference? link) =>
            link is not null && link.ID > 0 && _items.TryGetValue(link.ID, out var item) && !item.Deleted ? item : null;

        private IEnumerable<StoredContent> Children(int id) =>
            _items.Values.Where(i => i.ParentId == id && !i.Deleted).OrderBy(i => i.Id);

        private void Walk(int id, List<ContentReference> found)
        {
            foreach (var child in Children(id))
            {
                found.Add(LinkOf(child));
                Walk(child.Id, found);
            }
        }

        private List<int> Subtree(int id)
        {
            var ids = new List<int> { id };
            for (var i = 0; i < ids.Count; i++)
            {
                ids.AddRange(_items.Values.Where(c => c.ParentId == ids[i]).Select(c => c.Id));
            }

            return ids;
        }

        private ContentReference LinkOf(StoredContent item) => new(item.Id, 0, item.ProviderName);

        private string LanguageOf(CultureInfo? language, string? fallback = null) =>
            language is null || language.Equals(CultureInfo.InvariantCulture)
                ? fallback ?? _languageAccessor.Language.Name
                : language.Name;

        /// <summary>
        /// A version in the asked language (else none, for a specific ask; else the master
        /// language): the published one, else the common draft, else the newest.
        /// </summary>
        private StoredVersion? PickVersion(StoredContent item, LanguageLoaderOption? option)
        {
            IEnumerable<string> languages;
            if (!item.IsLocalizable)
            {
                languages = [string.Empty];
            }
            else
            {
                var asked = option?.Language?.Name ?? _languageAccessor.Language.Name;
                languages = option?.Behaviour switch
                {
                    LanguageBehaviour.MasterLanguage => [item.MasterLanguage],
                    LanguageBehaviour.Specific => [asked],
                    _ => [asked, item.MasterLanguage],
                };
            }

            foreach (var language in languages)
            {
                var branch = item.Versions.Where(v => string.Equals(v.Language, language, StringComparison.OrdinalIgnoreCase)).ToList();
                var version = branch.LastOrDefault(v => v.Status == VersionStatus.Published)
                    ?? branch.LastOrDefault(v => v.IsCommonDraft)
                    ?? branch.LastOrDefault();
                if (version is not null)
                {
                    return version;
                }
            }

            return null;
        }

        private ContentItemBase Stamp(StoredContent item, StoredVersion version, bool withWorkId)
        {
            var copy = version.Data.CloneItem();
            copy.ContentLink = new ContentReference(item.Id, withWorkId ? version.WorkId : 0, item.ProviderName);
            copy.ParentLink = item.ParentId != 0 && _items.TryGetValue(item.ParentId, out var parent) ? LinkOf(parent) : ContentReference.EmptyReference;
            copy.ContentGuid = item.Guid;
            copy.IsDeleted = item.Deleted;
            copy.Status = version.Status;
            copy.Saved = version.Saved;
            copy.SourceWorkId = version.WorkId;
            copy.Language = CultureOf(version.Language);
            copy.MasterLanguage = CultureOf(item.MasterLanguage);
            copy.ExistingLanguages = item.Languages.Select(CultureOf).ToList();
            if (item.IsLocalizable && !string.Equals(version.Language, item.MasterLanguage, StringComparison.OrdinalIgnoreCase)
                && PickVersion(item, LanguageLoaderOption.MasterLanguage()) is { } master)
            {
                // Properties that are not language-specific are shared: they come from the master language.
                var shared = master.Data.CloneItem().Property;
                foreach (var property in copy.Property.Where(p => !p.IsLanguageSpecific))
                {
                    property.Value = shared[property.Name]?.Value;
                }
            }

            copy.SetSecurityDescriptor(new StoredContentDescriptor(this, item.Id));
            copy.OnPlaced(this);
            return copy;
        }

        private StoredVersion AddVersion(StoredContent item, ContentItemBase data, VersionStatus status, string language, string user, bool setCommonDraft)
        {
            var version = new StoredVersion(_nextWorkId++, language, data) { Status = status, Saved = NextSaveTime(), SavedBy = user, StatusChangedBy = user };
            item.Versions.Add(version);
            if (setCommonDraft)
            {
                MarkCommonDraft(item, version);
            }

            return version;
        }

        private static void MarkCommonDraft(StoredContent item, StoredVersion version)
        {
            foreach (var other in item.Versions.Where(v => v.Language == version.Language))
            {
                other.IsCommonDraft = other == version;
            }
        }

        private StoredContent CopyInto(StoredContent item, StoredContent target)
        {
            var copy = new StoredContent(_nextId++, Guid.NewGuid(), item.ModelType, target.ProviderName, item.MasterLanguage)
            {
                ParentId = target.Id,
                AccessList = item.AccessList,
            };
            _items[copy.Id] = copy;
            foreach (var language in item.Languages)
            {
                var version = PickVersion(item, LanguageLoaderOption.Specific(CultureOf(language)))!;
                var data = version.Data.CloneItem();
                data.ContentGuid = copy.Guid;
                data.ContentLink = new ContentReference(copy.Id, 0, copy.ProviderName);
                data.ParentLink = LinkOf(target);
                data.OnSaving(this);
                AddVersion(copy, data, version.Status, language, CurrentUser, setCommonDraft: true);
            }

            foreach (var child in Children(item.Id).ToList())
            {
                CopyInto(child, copy);
            }

            return copy;
        }

        private ContentVersion Describe(StoredContent item, StoredVersion version) => new()
        {
            ContentLink = new ContentReference(item.Id, version.WorkId, item.ProviderName),
            LanguageBranch = version.Language,
            IsMasterLanguageBranch = string.Equals(version.Language, item.MasterLanguage, StringComparison.OrdinalIgnoreCase),
            Status = version.Status,
            IsCommonDraft = version.IsCommonDraft,
            Name = version.Data.Name,
            Saved = version.Saved,
            SavedBy = version.SavedBy,
            StatusChangedBy = version.StatusChangedBy,
        };

        /// <summary>Save times never repeat, so the newest version is always the last saved.</summary>
        private DateTime NextSaveTime()
        {
            var now = DateTime.UtcNow;
            _lastSaved = now > _lastSaved ? now : _lastSaved.AddTicks(1);
            return _lastSaved;
        }

        private static CultureInfo CultureOf(string name) => name.Length == 0 ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(name);

        /// <summary>A URL-safe segment made from a name ("Summer Shoes" → "summer-shoes").</summary>
        public static string Slug(string? name)
        {
            var slug = new StringBuilder();
            foreach (var c in (name ?? string.Empty).Trim().ToLowerInvariant())
            {
                slug.Append(char.IsLetterOrDigit(c) ? c : '-');
            }

            return slug.ToString().Trim('-');
        }

        private sealed class StoredContent(int id, Guid guid, Type modelType, string? providerName, string masterLanguage)
        {
            public int Id { get; } = id;
            public Guid Guid { get; } = guid;
            public Type ModelType { get; } = modelType;
            public string? ProviderName { get; } = providerName;
            public string MasterLanguage { get; } = masterLanguage;
            public bool IsLocalizable => typeof(ILocalizable).IsAssignableFrom(ModelType);
            public int ParentId { get; set; }
            public bool Deleted { get; set; }
            public AccessControlList? AccessList { get; set; }
            public List<StoredVersion> Versions { get; } = new();

            public IEnumerable<string> Languages =>
                Versions.Select(v => v.Language).Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(l => string.Equals(l, MasterLanguage, StringComparison.OrdinalIgnoreCase) ? 0 : 1);
        }

        private sealed class StoredVersion(int workId, string language, ContentItemBase data)
        {
            public int WorkId { get; } = workId;
            public string Language { get; } = language;
            public ContentItemBase Data { get; set; } = data;
            public VersionStatus Status { get; set; }
            public bool IsCommonDraft { get; set; }
            public DateTime Saved { get; set; }
            public string SavedBy { get; set; } = string.Empty;
            public string StatusChangedBy { get; set; } = string.Empty;
        }

        /// <summary>An item's access, read from the store when asked, so it follows later changes.</summary>
        private sealed class StoredContentDescriptor(ContentStore store, int id) : ISecurityDescriptor
        {
            public bool HasAccess(System.Security.Principal.IPrincipal principal, AccessLevel access) =>
                store.EffectiveAccess(id).HasAccess(principal, access);
        }
    }
}
