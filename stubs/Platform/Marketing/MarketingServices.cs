/*
 * Stand-in: registers the platform's marketing services as the commerce site would; called from
 * AddCommercePlatform.
 */
using EPiServer.Commerce.Marketing.Internal;
using EPiServer.Framework.TypeScanner;

namespace Microsoft.Extensions.DependencyInjection;

public static class MarketingServiceCollectionExtensions
{
    public static IServiceCollection AddCommerceMarketing(this IServiceCollection services)
    {
        services.AddSingleton<MarketingStatisticRepository>();
        services.AddSingleton<ITypeScannerLookup, TypeScannerLookup>();
        return services;
    }
}
