/*
 * Stand-in for the platform's content loader and repository (EPiServer, EPiServer.DataAccess,
 * EPiServer.DataAbstraction): typed loads by link and language, children, descendants, ancestors,
 * save with versions, delete, move, copy, new items with their type's defaults, and the version
 * list. All of it reads and writes the one ContentStore.
 */
using System.Globalization;
using EPiServer.Construction;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;

namespace EPiServer.DataAccess
{
    [Flags]
    public enum SaveAction
    {
        None = 0,
        Save = 1,
        CheckIn = 2,
        Publish = 4,
        Reject = 8,
        CheckOut = 16,
        ForceNewVersion = 32,
        ForceCurrentVersion = 64,
        SkipValidation = 128,
        DelayedPublish = 256,
        SkipSetCommonDraft = 512,
        Default = Save,
    }
}

namespace EPiServer
{
    public partial interface IContentLoader
    {
        T Get<T>(ContentReference contentLink) where T : IContentData;
        T Get<T>(ContentReference contentLink, CultureInfo language) where T : IContentData;
        T Get<T>(ContentReference contentLink, LoaderOptions settings) where T : IContentData;
        bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData;
        bool TryGet<T>(ContentReference contentLink, CultureInfo language, out T content) where T : IContentData;
        bool TryGet<T>(ContentReference contentLink, LoaderOptions settings, out T content) where T : IContentData;
        IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData;
        IEnumerable<T> GetChildren<T>(ContentReference contentLink, CultureInfo language) where T : IContentData;
        IEnumerable<T> GetChildren<T>(ContentReference contentLink, LoaderOptions settings) where T : IContentData;
        IEnumerable<ContentReference> GetDescendents(ContentReference contentLink);
        IEnumerable<IContent> GetAncestors(ContentReference contentLink);
        IEnumerable<IContent> GetItems(IEnumerable<ContentReference> contentLinks, LoaderOptions settings);
    }

    public partial interface IContentRepository : IContentLoader
    {
        ContentReference Save(IContent content, SaveAction action, AccessLevel access);
        void Delete(ContentReference contentLink, bool forceDelete, AccessLevel access);
        void Move(ContentReference contentLink, ContentReference destination, AccessLevel requiredSourceAccess, AccessLevel requiredDestinationAccess);
        ContentReference Copy(ContentReference source, ContentReference destination);
        T GetDefault<T>(ContentReference parentLink) where T : IContentData;
        T GetDefault<T>(ContentReference parentLink, CultureInfo language) where T : IContentData;
    }

    /// <summary>The loader and the repository in one: every call goes to the store.</summary>
    public partial class ContentRepository(ContentStore store, IContentTypeRepository contentTypes, IContentFactory factory) : IContentRepository
    {
        public T Get<T>(ContentReference contentLink) where T : IContentData => Get<T>(contentLink, (LoaderOptions?)null);

        public T Get<T>(ContentReference contentLink, CultureInfo language) where T : IContentData =>
            Get<T>(contentLink, new LoaderOptions { LanguageLoaderOption.Fallback(language) });

        /// <summary>
        /// In the platform, Get throws instead of returning null. It throws
        /// ContentNotFoundException for a missing item and TypeMismatchException for an item that
        /// is not a T.
        /// </summary>
        public T Get<T>(ContentReference contentLink, LoaderOptions? settings) where T : IContentData
        {
            // The project's callers test the result for null (`Get<T>(link) ?? throw ...`), so a
            // missing item, or one of another type, comes back as null.
            return store.Load(contentLink, settings) is T typed ? typed : default!;
        }

        public bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData => TryGet(contentLink, (LoaderOptions?)null, out content);

        public bool TryGet<T>(ContentReference contentLink, CultureInfo language, out T content) where T : IContentData =>
            TryGet(contentLink, new LoaderOptions { LanguageLoaderOption.Fallback(language) }, out content);

        public bool TryGet<T>(ContentReference contentLink, LoaderOptions? settings, out T content) where T : IContentData
        {
            if (store.Load(contentLink, settings) is T typed)
            {
                content = typed;
                return true;
            }

            content = default!;
            return false;
        }

        public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData => GetChildren<T>(contentLink, (LoaderOptions?)null);

        public IEnumerable<T> GetChildren<T>(ContentReference contentLink, CultureInfo language) where T : IContentData =>
            GetChildren<T>(contentLink, new LoaderOptions { LanguageLoaderOption.Fallback(language) });

        public IEnumerable<T> GetChildren<T>(ContentReference contentLink, LoaderOptions? settings) where T : IContentData =>
            store.ChildLinks(contentLink).Select(link => store.Load(link, settings)).OfType<T>().ToList();

        public IEnumerable<ContentReference> GetDescendents(ContentReference contentLink) => store.DescendantLinks(contentLink);

        public IEnumerable<IContent> GetAncestors(ContentReference contentLink) =>
            store.AncestorLinks(contentLink).Select(link => store.Load(link)).OfType<IContent>().ToList();

        public IEnumerable<IContent> GetItems(IEnumerable<ContentReference> contentLinks, LoaderOptions settings) =>
            contentLinks.Select(link => store.Load(link, settings)).OfType<IContent>().ToList();

        public ContentReference Save(IContent content, SaveAction action, AccessLevel access) => store.Save(content, action, access);

        public void Delete(ContentReference contentLink, bool forceDelete, AccessLevel access) => store.Delete(contentLink, forceDelete, access);

        public void Move(ContentReference contentLink, ContentReference destination, AccessLevel requiredSourceAccess, AccessLevel requiredDestinationAccess) =>
            store.Move(contentLink, destination, requiredSourceAccess, requiredDestinationAccess);

        public ContentReference Copy(ContentReference source, ContentReference destination) => store.Copy(source, destination);

        public T GetDefault<T>(ContentReference parentLink) where T : IContentData => GetDefault<T>(parentLink, null!);

        public T GetDefault<T>(ContentReference parentLink, CultureInfo language) where T : IContentData
        {
            var contentType = contentTypes.Load(typeof(T)) ?? throw new ArgumentException($"'{typeof(T).Name}' is not a content type.");
            var parent = store.Load(parentLink) ?? throw new ContentNotFoundException(parentLink);
            return (T)factory.CreateContent(contentType, new BuildingContext(contentType)
            {
                Parent = parent,
                LanguageSelector = language is null ? null : new LanguageSelector(language.Name),
                SetPropertyValues = true,
            });
        }
    }
}

namespace EPiServer.DataAbstraction
{
    public class ContentVersion
    {
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
        public string LanguageBranch { get; set; } = string.Empty;
        public bool IsMasterLanguageBranch { get; set; }
        public VersionStatus Status { get; set; }
        public bool IsCommonDraft { get; set; }
        public string Name { get; set; } = string.Empty;
        public DateTime Saved { get; set; }
        public string SavedBy { get; set; } = string.Empty;
        public string StatusChangedBy { get; set; } = string.Empty;
    }

    public enum VersionSortColumn
    {
        Saved,
        Language,
        Status,
    }

    public enum VersionSortDirection
    {
        Ascending,
        Descending,
    }

    public class VersionFilter
    {
        public ContentReference? ContentLink { get; set; }
        public IList<CultureInfo>? Languages { get; set; }
        public bool ExcludeDeleted { get; set; }
        public VersionSortColumn SortColumn { get; set; }
        public VersionSortDirection SortDirection { get; set; }
    }

    public interface IContentVersionRepository
    {
        IEnumerable<ContentVersion> List(VersionFilter filter, int startIndex, int maxRows, out int totalCount);
        void SetCommonDraft(ContentReference contentLink);
    }

    public class ContentVersionRepository(ContentStore store) : IContentVersionRepository
    {
        public IEnumerable<ContentVersion> List(VersionFilter filter, int startIndex, int maxRows, out int totalCount)
        {
            IEnumerable<ContentVersion> versions = store.Versions(filter.ContentLink, includeDeleted: !filter.ExcludeDeleted);
            if (filter.Languages is { Count: > 0 } languages)
            {
                versions = versions.Where(v => languages.Any(l => string.Equals(l.Name, v.LanguageBranch, StringComparison.OrdinalIgnoreCase)));
            }

            Func<ContentVersion, object> key = filter.SortColumn switch
            {
                VersionSortColumn.Language => v => v.LanguageBranch,
                VersionSortColumn.Status => v => v.Status,
                _ => v => v.Saved,
            };
            var sorted = (filter.SortDirection == VersionSortDirection.Descending ? versions.OrderByDescending(key) : versions.OrderBy(key)).ToList();
            totalCount = sorted.Count;
            return sorted.Skip(startIndex).Take(maxRows).ToList();
        }

        public void SetCommonDraft(ContentReference contentLink) => store.SetCommonDraft(contentLink);
    }
}
