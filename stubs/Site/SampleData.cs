/*
 * Seeds the site's sample data through the platform stand-ins' own APIs.
 */
using System.Globalization;
using Mediachase.Commerce;
using Mediachase.Commerce.Markets;

internal static partial class SampleData
{
    public static void Seed(IServiceProvider services)
    {
        var markets = services.GetRequiredService<MarketServiceStandIn>();
        markets.Add(Market("DEFAULT", "Default Market", "USD", ["en", "sv"], ["USA", "SWE"], enabled: true));
        markets.Add(Market("US", "United States", "USD", ["en"], ["USA", "CAN"], enabled: true));
        markets.Add(Market("SE", "Sweden", "SEK", ["sv", "en"], ["SWE"], enabled: true, extraCurrencies: ["EUR"]));
        markets.Add(Market("UK", "United Kingdom", "GBP", ["en"], ["GBR"], enabled: false));
        SeedCatalog(services);
        SeedPrices(services);
        SeedMarketing(services);
        SampleOrders.Seed(services);
    }

    private static MarketImpl Market(string id, string name, string currency, string[] languages, string[] countries, bool enabled, string[]? extraCurrencies = null) => new(new MarketId(id))
    {
        MarketName = name,
        MarketDescription = $"{name} market",
        IsEnabled = enabled,
        DefaultCurrency = new Currency(currency),
        Currencies = new[] { currency }.Concat(extraCurrencies ?? []).Select(code => new Currency(code)).ToList(),
        DefaultLanguage = CultureInfo.GetCultureInfo(languages[0]),
        Languages = languages.Select(CultureInfo.GetCultureInfo).ToList(),
        Countries = countries,
    };
}
