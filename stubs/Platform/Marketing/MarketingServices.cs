/*
 * Stand-in: registers the platform's marketing services as the commerce site would, and makes the
 * campaign root along with the content store, as the platform does at start. Called from
 * AddCommercePlatform after the content core.
 */
using EPiServer.Commerce.Marketing;
using EPiServer.Commerce.Marketing.Internal;
using EPiServer.Core;
using EPiServer.DataAbstraction.RuntimeModel;
using EPiServer.Framework.TypeScanner;

namespace Microsoft.Extensions.DependencyInjection;

public static class MarketingServiceCollectionExtensions
{
    public static IServiceCollection AddCommerceMarketing(this IServiceCollection services)
    {
        // Replaces the content core's registration of the store, so the campaign root exists as
        // soon as the store does (the tools read it statically).
        services.AddSingleton(sp =>
        {
            var store = ActivatorUtilities.CreateInstance<ContentStore>(sp);
            SalesCampaignFolder.CampaignRoot = store.EnsureRoot("CampaignRoot", "Campaigns");
            return store;
        });
        services.AddSingleton<MarketingStatisticRepository>();
        services.AddSingleton<ITypeScannerLookup, TypeScannerLookup>();
        services.AddSingleton<IContentTypeBaseResolver, ContentTypeBaseResolver>();
        return services;
    }
}
