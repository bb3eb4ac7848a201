/*
 * Stand-in for the platform's applications and UI paths (EPiServer.Applications, EPiServer.Shell):
 * the site's applications, each owning a start page and, when routable, reached at an address; and
 * the path of an add-on module's resource under the protected UI root.
 */
using System.Collections.Concurrent;
using EPiServer.Core;

namespace EPiServer.Applications
{
    public abstract class Application(string name, ContentReference entryPoint)
    {
        public string Name { get; } = name;
        public ContentReference EntryPoint { get; } = entryPoint;
    }

    public interface IRoutableApplication
    {
        Uri? Url { get; }
    }

    /// <summary>A website: an application reached at an address.</summary>
    public class Website(string name, ContentReference entryPoint, Uri url) : Application(name, entryPoint), IRoutableApplication
    {
        public Uri? Url { get; } = url;
    }

    public interface IApplicationResolver
    {
        /// <summary>The application whose start page is this content; null when none is.</summary>
        Application? GetByContent(ContentReference contentLink, bool inherit);
    }

    public class ApplicationResolverStandIn : IApplicationResolver
    {
        private readonly ConcurrentDictionary<string, Application> _applications = new(StringComparer.OrdinalIgnoreCase);

        public void Save(Application application) => _applications[application.Name] = application;

        public Application? GetByContent(ContentReference contentLink, bool inherit) =>
            _applications.Values.FirstOrDefault(a => a.EntryPoint.CompareToIgnoreWorkID(contentLink));
    }
}

namespace EPiServer.Shell
{
    public static class Paths
    {
        /// <summary>The root under which the protected UI and its modules are served.</summary>
        public static string ProtectedRootPath { get; set; } = "/EPiServer/";

        public static string ToResource(string moduleName, string resourcePath) =>
            ProtectedRootPath.TrimEnd('/') + "/" + moduleName.Trim('/') + "/" + resourcePath.TrimStart('/');
    }
}
