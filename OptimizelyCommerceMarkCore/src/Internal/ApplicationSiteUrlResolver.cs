/*
 * Finds the site's base address from the application that owns the start page. It returns null
 * when that application is not routable or has no URL.
 */
using System;
using EPiServer.Applications;
using EPiServer.Core;
using EPiServer.ServiceLocation;

namespace Optimizely.Commerce.Mark.Core.Internal;

[ServiceConfiguration(typeof(ISiteUrlResolver), Lifecycle = ServiceInstanceScope.Transient)]
internal class ApplicationSiteUrlResolver(IApplicationResolver applicationResolver) : ISiteUrlResolver
{
    public string GetSiteUrl()
    {
        var application = applicationResolver.GetByContent(ContentReference.StartPage, false) as IRoutableApplication;
        // The trailing slash is cut, so an address ending in "/" comes back without it.
        return application?.Url != null ? application.Url.ToString().TrimEnd('/') : null;
    }
}
