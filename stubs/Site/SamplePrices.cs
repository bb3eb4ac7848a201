/*
 * Seeds the price records the pricing jobs need beyond the catalog's list prices, through the
 * platform's price service: a dated sale price (from next week, for a month) beside the linen
 * shirt's list price in the US market, and euro prices in Sweden for both trail runner variants.
 */
using Mediachase.Commerce;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Pricing;

internal static partial class SampleData
{
    private static void SeedPrices(IServiceProvider services)
    {
        var prices = services.GetRequiredService<PriceServiceStandIn>();
        var today = DateTime.UtcNow.Date;
        void Price(string code, string market, string currency, decimal amount, DateTime validFrom, DateTime? validUntil = null) =>
            prices.Add(new PriceValue
            {
                CatalogKey = new CatalogKey(code),
                MarketId = new MarketId(market),
                UnitPrice = new Money(amount, new Currency(currency)),
                ValidFrom = validFrom,
                ValidUntil = validUntil,
                CustomerPricing = CustomerPricing.AllCustomers,
            });
        Price("SKU-LINEN-BEIGE-M", "US", "USD", 29.00m, today.AddDays(7), today.AddDays(37));
        Price("SKU-TRAIL-38", "SE", "EUR", 109.00m, today.AddDays(-30));
        Price("SKU-TRAIL-40", "SE", "EUR", 109.00m, today.AddDays(-30));
    }
}
