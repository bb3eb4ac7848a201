/*
 * Contract for the site's base address; ApplicationSiteUrlResolver may return null.
 */
namespace Optimizely.Commerce.Mark.Core.Internal;

internal interface ISiteUrlResolver
{
    string GetSiteUrl();
}
