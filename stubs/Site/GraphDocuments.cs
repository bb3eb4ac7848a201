/*
 * Part of the Graph index stand-in: the documents it answers over, made at the time of each query
 * from the catalog content the platform stand-in holds, one per content item and language.
 */
using EPiServer;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Core;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.InventoryService;
using Mediachase.Commerce.Markets;
using Mediachase.Commerce.Pricing;

internal static class GraphDocuments
{
    private static readonly Type[] Kinds =
        [typeof(CatalogContent), typeof(NodeContent), typeof(ProductContent), typeof(VariationContent), typeof(BundleContent), typeof(PackageContent)];

    /// <summary>
    /// Each call rebuilds the documents from the content as it stands, so a change shows in the
    /// very next query. The Optimizely Graph service answers from its index instead, which changes
    /// only when content is synchronised to it.
    /// </summary>
    public static IEnumerable<GraphDocument> FromCatalog(IServiceProvider services)
    {
        var loader = services.GetRequiredService<IContentLoader>();
        foreach (var link in loader.GetDescendents(services.GetRequiredService<ReferenceConverter>().GetRootLink()))
        {
            if (!loader.TryGet<CatalogContentBase>(link, out var master))
            {
                continue;
            }

            foreach (var language in master.ExistingLanguages)
            {
                if (loader.TryGet<CatalogContentBase>(link, language, out var content))
                {
                    yield return Document(services, content);
                }
            }
        }
    }

    private static GraphDocument Document(IServiceProvider services, CatalogContentBase content)
    {
        var kind = Kinds.First(k => k.IsInstanceOfType(content)).Name;
        var fields = new Dictionary<string, object?>
        {
            ["Name"] = content.Name,
            ["ContentType"] = new[] { kind, content.GetType().Name, "Content" }.Distinct().ToList(),
            ["ContentLink"] = Link(content.ContentLink),
            ["ParentLink"] = Link(content.ParentLink),
            ["Language"] = new Dictionary<string, object?> { ["Name"] = content.Language.Name, ["DisplayName"] = content.Language.DisplayName },
            ["Created"] = content.Created,
            ["Changed"] = content.Changed,
        };
        switch (content)
        {
            case CatalogContent catalog:
                fields["DefaultCurrency"] = catalog.DefaultCurrency;
                fields["DefaultLanguage"] = catalog.DefaultLanguage;
                fields["WeightBase"] = catalog.WeightBase;
                fields["LengthBase"] = catalog.LengthBase;
                break;
            case NodeContent node:
                (fields["Code"], fields["DisplayName"], fields["SeoUri"]) = (node.Code, node.DisplayName, node.SeoUri);
                break;
            case EntryContentBase entry:
                (fields["Code"], fields["DisplayName"], fields["SeoUri"]) = (entry.Code, entry.DisplayName, entry.SeoUri);
                fields["IsAvailable"] = services.GetRequiredService<IInventoryService>().QueryByEntry([entry.Code]).Any(r => r.PurchaseAvailableQuantity > 0);
                if (entry is VariationContent)
                {
                    fields["PricePerMarket"] = PricesOf(services, entry.Code);
                }
                break;
        }
        return new GraphDocument(kind, fields);
    }

    private static Dictionary<string, object?> Link(ContentReference link) =>
        new() { ["Id"] = link.ID, ["ProviderName"] = link.ProviderName };

    private static List<Dictionary<string, object?>> PricesOf(IServiceProvider services, string code)
    {
        var prices = services.GetRequiredService<IPriceService>();
        return services.GetRequiredService<IMarketService>().GetAllMarkets()
            .SelectMany(market => prices.GetPrices(market.MarketId, DateTime.UtcNow, [new CatalogKey(code)], new PriceFilter()))
            .Select(price => new Dictionary<string, object?>
            {
                ["Currency"] = price.UnitPrice.Currency.CurrencyCode,
                ["MarketId"] = price.MarketId.Value,
                ["Price"] = price.UnitPrice.Amount,
            })
            .ToList();
    }
}
