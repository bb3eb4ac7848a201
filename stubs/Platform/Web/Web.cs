/*
 * Stand-in for the platform's site and routing services (EPiServer.Web, EPiServer.Web.Routing,
 * EPiServer.Applications, EPiServer.Shell): the site's address from the Site setting "SiteUrl",
 * content URLs made from the route segments of the item and its ancestors, and the path of an
 * edit-interface module.
 */
using EPiServer.Core;
using Microsoft.Extensions.Configuration;

namespace EPiServer.Web
{
    public class SiteDefinition
    {
        public string Name { get; set; } = string.Empty;
        public Uri? SiteUrl { get; set; }
        public ContentReference StartPage { get; set; } = ContentReference.EmptyReference;
    }

    public interface ISiteDefinitionResolver
    {
        SiteDefinition? GetByContent(ContentReference contentLink, bool inherit);
    }

    /// <summary>One site, starting at the start page, at the configured address.</summary>
    public class SiteDefinitionResolver(IConfiguration configuration, ContentStore store) : ISiteDefinitionResolver
    {
        public SiteDefinition? GetByContent(ContentReference contentLink, bool inherit)
        {
            var startPage = ContentReference.StartPage;
            var owned = contentLink.CompareToIgnoreWorkID(startPage)
                || (inherit && store.AncestorLinks(contentLink).Any(a => a.CompareToIgnoreWorkID(startPage)));
            return owned && Uri.TryCreate(configuration["SiteUrl"], UriKind.Absolute, out var url)
                ? new SiteDefinition { Name = "Site", SiteUrl = url, StartPage = startPage }
                : null;
        }
    }
}

namespace EPiServer.Applications
{
    public class Application
    {
        public string Name { get; set; } = string.Empty;
        public ContentReference EntryPoint { get; set; } = ContentReference.EmptyReference;
    }

    public interface IRoutableApplication
    {
        Uri? Url { get; }
    }

    public class Website : Application, IRoutableApplication
    {
        public Uri? Url { get; set; }
    }

    public interface IApplicationResolver
    {
        Application? GetByContent(ContentReference contentLink, bool inherit);
    }

    public class ApplicationResolver(EPiServer.Web.ISiteDefinitionResolver sites) : IApplicationResolver
    {
        public Application? GetByContent(ContentReference contentLink, bool inherit) =>
            sites.GetByContent(contentLink, inherit) is { } site
                ? new Website { Name = site.Name, EntryPoint = site.StartPage, Url = site.SiteUrl }
                : null;
    }
}

namespace EPiServer.Web.Routing
{
    public interface IUrlResolver
    {
        string? GetUrl(ContentReference contentLink);
    }

    /// <summary>"/catalog/node/entry/": the route segments below the roots, or null for missing content.</summary>
    public class UrlResolver(ContentStore store) : IUrlResolver
    {
        public virtual string? GetUrl(ContentReference contentLink)
        {
            if (!store.Exists(contentLink))
            {
                return null;
            }

            var segments = store.AncestorLinks(contentLink).Reverse().Append(contentLink)
                .Select(link => store.Load(link))
                .Where(content => content is not null and not ContentFolder)
                .Select(content => content!.RouteSegment)
                .ToList();
            return "/" + string.Concat(segments.Select(s => s + "/"));
        }
    }
}

namespace EPiServer.Shell
{
    public static class Paths
    {
        /// <summary>The path of a resource of an edit-interface module.</summary>
        public static string ToResource(string moduleName, string moduleRelativeResourcePath) =>
            $"/EPiServer/{moduleName}/{moduleRelativeResourcePath.TrimStart('/')}";
    }
}
