/*
 * Stand-in for the smaller platform members the pricing service uses besides prices: the dynamic
 * package entry type (EPiServer.Commerce.Catalog.ContentTypes), comparing content references
 * without their version and the "current language, else master" loader option (EPiServer.Core),
 * the server-local object cache (EPiServer.Framework.Cache) and a warning with its exception
 * (EPiServer.Logging).
 */
using System.Collections.Concurrent;
using EPiServer.Core;

namespace EPiServer.Commerce.Catalog.ContentTypes
{
    /// <summary>A package whose contents the buyer picks; priced like a package.</summary>
    public partial class DynamicPackageContent : PackageContent
    {
    }
}

namespace EPiServer.Core
{
    public static class ContentReferenceComparer
    {
        /// <summary>Equal when id and provider are; the version (WorkID) is not compared.</summary>
        public static IEqualityComparer<ContentReference> IgnoreVersion { get; } = new IgnoreVersionComparer();

        private sealed class IgnoreVersionComparer : IEqualityComparer<ContentReference>
        {
            public bool Equals(ContentReference? x, ContentReference? y) =>
                ReferenceEquals(x, y) || (x is not null && y is not null && x.ID == y.ID && string.Equals(x.ProviderName, y.ProviderName, StringComparison.Ordinal));

            public int GetHashCode(ContentReference obj) => HashCode.Combine(obj.ID, obj.ProviderName);
        }
    }

    public static class LanguageLoaderOptionExtensions
    {
        extension(LanguageLoaderOption)
        {
            /// <summary>The current content language, else the master language.</summary>
            public static LanguageLoaderOption FallbackWithMaster() => LanguageLoaderOption.Fallback();
        }
    }
}

namespace EPiServer.Framework.Cache
{
    public interface ISynchronizedObjectInstanceCache
    {
        /// <summary>Removes the item from this server's cache only.</summary>
        void RemoveLocal(string key);
    }

    /// <summary>Objects by key, in this process's memory.</summary>
    public class ObjectInstanceCacheStandIn : ISynchronizedObjectInstanceCache
    {
        private readonly ConcurrentDictionary<string, object> _items = new();

        public void RemoveLocal(string key) => _items.TryRemove(key, out _);
    }
}

namespace EPiServer.Logging
{
    public static class LoggerWarningExtensions
    {
        public static void Warning(this ILogger logger, string message, Exception exception) => logger.Log(Level.Warning, message, exception);
    }
}
