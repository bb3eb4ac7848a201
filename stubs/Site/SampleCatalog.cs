/*
 * Seeds the sample catalog through the platform stand-ins' own APIs: the site's content types, a
 * "Fashion" catalog in English and Swedish (categories, products with variants, a bundle and a
 * package, their relations and an association) and an "Outlet Archive" catalog that only the
 * marketing role may read, then prices per market and stock per warehouse.
 */
using System.Globalization;
using EPiServer;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Commerce.Catalog.Linking;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using Mediachase.Commerce;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.InventoryService;
using Mediachase.Commerce.Pricing;
using Site.Models;

internal static partial class SampleData
{
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en");
    private static readonly CultureInfo Swedish = CultureInfo.GetCultureInfo("sv");

    private static void SeedCatalog(IServiceProvider services)
    {
        services.GetRequiredService<ContentTypeRepository>().Register(typeof(FashionProduct).Assembly);
        var repository = services.GetRequiredService<IContentRepository>();
        var store = services.GetRequiredService<ContentStore>();
        var root = services.GetRequiredService<ReferenceConverter>().GetRootLink();
        store.SetAccess(root, new AccessControlList(new Dictionary<string, AccessLevel>
        {
            ["CatalogManagers"] = AccessLevel.FullAccess,
            ["OrderManagers"] = AccessLevel.Read,
            ["MarketingManagers"] = AccessLevel.Read,
        }));

        T Create<T>(ContentReference parent, string name, Action<T>? fill = null, string? swedishName = null) where T : CatalogContentBase
        {
            var content = repository.GetDefault<T>(parent, English);
            content.Name = name;
            content.StartPublish = DateTime.UtcNow.AddDays(-30);
            if (content is NodeContent node) node.DisplayName = name;
            if (content is EntryContentBase entry) entry.DisplayName = name;
            fill?.Invoke(content);
            var link = repository.Save(content, SaveAction.Publish, AccessLevel.NoAccess).ToReferenceWithoutVersion();
            if (swedishName is not null)
            {
                var translated = repository.Get<T>(link, English).CreateWritableClone();
                translated.Language = Swedish;
                if (translated is NodeContent swedishNode) swedishNode.DisplayName = swedishName;
                if (translated is EntryContentBase swedishEntry) swedishEntry.DisplayName = swedishName;
                repository.Save(translated, SaveAction.Publish, AccessLevel.NoAccess);
            }

            return repository.Get<T>(link, English);
        }

        var fashion = Create<CatalogContent>(root, "Fashion", c =>
        {
            c.DefaultCurrency = "USD";
            c.CatalogLanguages = new List<string> { "en", "sv" };
            c.Owner = "Merchandising";
        }, swedishName: "Mode");
        var mens = Create<FashionNode>(fashion.ContentLink, "Mens", n => n.Code = "mens", "Herr");
        var womens = Create<FashionNode>(fashion.ContentLink, "Womens", n => n.Code = "womens", "Dam");
        var mensShirts = Create<FashionNode>(mens.ContentLink, "Shirts", n => n.Code = "mens-shirts", "Skjortor");
        var womensShirts = Create<FashionNode>(womens.ContentLink, "Shirts", n => n.Code = "womens-shirts", "Blusar");
        var shoes = Create<FashionNode>(womens.ContentLink, "Shoes", n =>
        {
            n.Code = "womens-shoes";
            n.Description = new XhtmlString("<p>Shoes for every day.</p>");
        }, "Skor");

        var oxford = Create<FashionProduct>(mensShirts.ContentLink, "Classic Oxford Shirt", p =>
        {
            p.Code = "P-OXFORD";
            p.Brand = "Northwind";
            p.Material = "Cotton";
            p.Tags = new() { "classic", "office" };
            p.Description = new XhtmlString("<p>A crisp cotton oxford.</p>");
        }, "Klassisk oxfordskjorta");
        var linen = Create<FashionProduct>(mensShirts.ContentLink, "Linen Shirt", p =>
        {
            p.Code = "P-LINEN";
            p.Brand = "Contoso";
            p.Material = "Linen";
        }, "Linneskjorta");
        var blouse = Create<FashionProduct>(womensShirts.ContentLink, "Silk Blouse", p =>
        {
            p.Code = "P-BLOUSE";
            p.Brand = "Northwind";
            p.Material = "Silk";
        });
        var trail = Create<FashionProduct>(shoes.ContentLink, "Trail Runner", p =>
        {
            p.Code = "P-TRAIL";
            p.Brand = "Fabrikam";
        }, "Terränglöpare");

        FashionVariant Variant(FashionProduct product, string code, string name, string color, string size) =>
            Create<FashionVariant>(product.ParentLink, name, v =>
            {
                v.Code = code;
                v.Color = color;
                v.Size = size;
            });

        var oxfordWhite = Variant(oxford, "SKU-OXFORD-WHITE-M", "Oxford Shirt White M", "White", "M");
        var oxfordBlue = Variant(oxford, "SKU-OXFORD-BLUE-L", "Oxford Shirt Blue L", "Blue", "L");
        var linenBeige = Variant(linen, "SKU-LINEN-BEIGE-M", "Linen Shirt Beige M", "Beige", "M");
        var blouseRed = Variant(blouse, "SKU-BLOUSE-RED-S", "Silk Blouse Red S", "Red", "S");
        var trail38 = Variant(trail, "SKU-TRAIL-38", "Trail Runner 38", "Grey", "38");
        var trail40 = Variant(trail, "SKU-TRAIL-40", "Trail Runner 40", "Grey", "40");

        var bundle = Create<FashionBundle>(mens.ContentLink, "Summer Bundle", b => b.Code = "B-SUMMER", "Sommarpaket");
        var package = Create<FashionPackage>(womens.ContentLink, "Gift Package", p => p.Code = "PKG-GIFT", "Presentpaket");

        var outlet = Create<CatalogContent>(root, "Outlet Archive", c => c.DefaultCurrency = "USD");
        store.SetAccess(outlet.ContentLink, new AccessControlList(new Dictionary<string, AccessLevel>
        {
            ["MarketingManagers"] = AccessLevel.FullAccess,
        }));
        var clearance = Create<FashionNode>(outlet.ContentLink, "Clearance", n => n.Code = "clearance");
        var jacket = Create<FashionProduct>(clearance.ContentLink, "Old Jacket", p =>
        {
            p.Code = "P-JACKET-OLD";
            p.Brand = "Northwind";
        });
        var jacketVariant = Create<FashionVariant>(clearance.ContentLink, "Old Jacket M", v =>
        {
            v.Code = "SKU-JACKET-OLD-M";
            v.Size = "M";
        });

        var relations = services.GetRequiredService<IRelationRepository>();
        relations.UpdateRelations(new Relation[]
        {
            new ProductVariation { Parent = oxford.ContentLink, Child = oxfordWhite.ContentLink, SortOrder = 0 },
            new ProductVariation { Parent = oxford.ContentLink, Child = oxfordBlue.ContentLink, SortOrder = 1 },
            new ProductVariation { Parent = linen.ContentLink, Child = linenBeige.ContentLink },
            new ProductVariation { Parent = blouse.ContentLink, Child = blouseRed.ContentLink },
            new ProductVariation { Parent = trail.ContentLink, Child = trail38.ContentLink, SortOrder = 0 },
            new ProductVariation { Parent = trail.ContentLink, Child = trail40.ContentLink, SortOrder = 1 },
            new ProductVariation { Parent = jacket.ContentLink, Child = jacketVariant.ContentLink },
            new BundleEntry { Parent = bundle.ContentLink, Child = oxfordWhite.ContentLink, SortOrder = 0 },
            new BundleEntry { Parent = bundle.ContentLink, Child = linenBeige.ContentLink, SortOrder = 1 },
            new PackageEntry { Parent = package.ContentLink, Child = trail38.ContentLink, Quantity = 1 },
        });
        services.GetRequiredService<IAssociationRepository>().UpdateAssociations(
        [
            new Association
            {
                Source = oxford.ContentLink,
                Target = linen.ContentLink,
                Group = new AssociationGroup { Name = "CrossSell" },
                Type = new AssociationType { Id = "Default" },
            },
        ]);

        var prices = services.GetRequiredService<PriceServiceStandIn>();
        void Price(EntryContentBase entry, string market, string currency, decimal amount, string? saleCode = null) =>
            prices.Add(new PriceValue
            {
                CatalogKey = new CatalogKey(entry.Code),
                MarketId = new MarketId(market),
                UnitPrice = new Money(amount, new Currency(currency)),
                ValidFrom = DateTime.UtcNow.AddDays(-30),
                CustomerPricing = saleCode is null ? CustomerPricing.AllCustomers : new CustomerPricing(CustomerPricing.PriceType.PriceGroup, saleCode),
            });
        foreach (var (entry, usd, sek) in new[]
        {
            (oxfordWhite, 49.00m, 499m), (oxfordBlue, 52.00m, 529m), (linenBeige, 39.50m, 399m), (blouseRed, 89.00m, 899m),
            (trail38, 120.00m, 1199m), (trail40, 120.00m, 1199m), (jacketVariant, 25.00m, 249m),
        })
        {
            Price(entry, "DEFAULT", "USD", usd);
            Price(entry, "US", "USD", usd);
            Price(entry, "SE", "SEK", sek);
        }

        Price(oxfordWhite, "US", "USD", 44.00m, saleCode: "VIP");
        Price(bundle, "DEFAULT", "USD", 79.00m);
        Price(package, "DEFAULT", "USD", 110.00m);

        var inventory = services.GetRequiredService<InventoryServiceStandIn>();
        void Stock(EntryContentBase entry, string warehouse, decimal inStock, decimal backorder = 0, decimal preorder = 0) =>
            inventory.Save(new InventoryRecord
            {
                CatalogEntryCode = entry.Code,
                WarehouseCode = warehouse,
                PurchaseAvailableQuantity = inStock,
                BackorderAvailableQuantity = backorder,
                PreorderAvailableQuantity = preorder,
            });
        Stock(oxfordWhite, "default", 25);
        Stock(oxfordWhite, "stockholm", 5);
        Stock(oxfordBlue, "default", 0, backorder: 10);
        Stock(linenBeige, "default", 12);
        Stock(blouseRed, "default", 0);
        Stock(trail38, "default", 3);
        Stock(trail40, "default", 0, preorder: 20);
        // SKU-JACKET-OLD-M has no stock record: its stock is not tracked.
    }
}
