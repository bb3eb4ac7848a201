/*
 * Stand-in: registers the content core, the catalog services and the price, stock, site,
 * localization and logging stand-ins, as the commerce site would. Called by AddCommercePlatform.
 */
using EPiServer;
using EPiServer.Applications;
using EPiServer.Commerce.Catalog;
using EPiServer.Commerce.Catalog.Linking;
using EPiServer.Construction;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Logging;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Mediachase.Commerce;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.InventoryService;
using Mediachase.Commerce.Pricing;
using Microsoft.AspNetCore.Hosting;

namespace Microsoft.Extensions.DependencyInjection;

public static class ContentPlatformServiceCollectionExtensions
{
    public static IServiceCollection AddContentPlatform(this IServiceCollection services)
    {
        services.AddSingleton<ContentTypeRepository>();
        services.AddSingleton<IContentTypeRepository>(sp => sp.GetRequiredService<ContentTypeRepository>());
        services.AddSingleton<IContentLanguageAccessor, ContentLanguageAccessor>();
        services.AddSingleton<ContentStore>();
        services.AddSingleton<IContentFactory, ContentFactory>();
        services.AddSingleton<ContentRepository>();
        services.AddSingleton<IContentRepository>(sp => sp.GetRequiredService<ContentRepository>());
        services.AddSingleton<IContentLoader>(sp => sp.GetRequiredService<ContentRepository>());
        services.AddSingleton<IContentVersionRepository, ContentVersionRepository>();

        services.AddSingleton<ReferenceConverter>();
        services.AddSingleton<ICatalogArchive, CatalogArchive>();
        services.AddSingleton<CatalogLinkRepository>();
        services.AddSingleton<IRelationRepository>(sp => sp.GetRequiredService<CatalogLinkRepository>());
        services.AddSingleton<IAssociationRepository>(sp => sp.GetRequiredService<CatalogLinkRepository>());

        services.AddSingleton<PriceServiceStandIn>();
        services.AddSingleton<IPriceService>(sp => sp.GetRequiredService<PriceServiceStandIn>());
        services.AddSingleton<InventoryServiceStandIn>();
        services.AddSingleton<IInventoryService>(sp => sp.GetRequiredService<InventoryServiceStandIn>());
        services.AddSingleton<ICurrentMarket, CurrentMarket>();

        services.AddSingleton<ISiteDefinitionResolver, SiteDefinitionResolver>();
        services.AddSingleton<IApplicationResolver, ApplicationResolver>();
        services.AddSingleton<UrlResolver>();
        services.AddSingleton<IUrlResolver>(sp => sp.GetRequiredService<UrlResolver>());
        services.AddSingleton<LocalizationService, EchoLocalizationService>();
        services.AddSingleton<IStartupFilter, LogManagerStartup>();
        return services;
    }
}
