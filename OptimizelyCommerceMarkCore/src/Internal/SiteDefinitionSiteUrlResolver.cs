/*
 * Finds the site definition that owns the start page and returns its address with trailing slashes
 * removed, or null when none exists.
 */
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace Optimizely.Commerce.Mark.Core.Internal;

[ServiceConfiguration(typeof(ISiteUrlResolver))]
internal class SiteDefinitionSiteUrlResolver : ISiteUrlResolver
{
    private readonly ISiteDefinitionResolver _siteDefinitionResolver;

    public SiteDefinitionSiteUrlResolver(ISiteDefinitionResolver siteDefinitionResolver)
    {
        _siteDefinitionResolver = siteDefinitionResolver;
    }

    public string? GetSiteUrl()
    {
        var siteDefinition = _siteDefinitionResolver.GetByContent(EPiServer.Core.ContentReference.StartPage, inherit: false);
        // Yields null when no definition or SiteUrl is found; TrimEnd strips every trailing slash.
        return siteDefinition?.SiteUrl?.ToString().TrimEnd('/');
    }
}
