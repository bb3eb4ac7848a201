/*
 * Stand-in: registers the platform's services as the commerce site would.
 */
using EPiServer.Security;
using Mediachase.Commerce.Markets;

namespace Microsoft.Extensions.DependencyInjection;

public static class PlatformServiceCollectionExtensions
{
    public static IServiceCollection AddCommercePlatform(this IServiceCollection services)
    {
        services.AddSingleton<MarketServiceStandIn>();
        services.AddSingleton<IMarketService>(sp => sp.GetRequiredService<MarketServiceStandIn>());
        services.AddHttpContextAccessor();
        services.AddSingleton<IPrincipalAccessor, PrincipalAccessor>();
        services.AddCommerceOrders();
        services.AddContentPlatform();
        services.AddPricingPlatform();
        services.AddCommerceMarketing();
        return services;
    }
}
