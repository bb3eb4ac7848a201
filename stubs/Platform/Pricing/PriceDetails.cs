/*
 * Stand-in for the platform's price records with ids and the write side of prices
 * (Mediachase.Commerce.Pricing), extending the price service of Commerce/PricesAndStock.cs. Each
 * stored record has a PriceValueId, handed out in the order the records were stored and kept for as
 * long as the record is. SetCatalogEntryPrices replaces an entry's whole list: a record passed back
 * with its id keeps it, any other value is stored as a new record with a new id, and a record left
 * out is gone. IPriceDetailService lists an entry's stored records, whatever their dates.
 */
using EPiServer.Core;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Pricing;

namespace Mediachase.Commerce.Pricing
{
    public interface IPriceDetailValue : IPriceValue
    {
        long PriceValueId { get; }
    }

    public class PriceDetailValue : PriceValue, IPriceDetailValue
    {
        public long PriceValueId { get; set; }
    }

    public interface IPriceDetailService
    {
        IList<IPriceDetailValue> List(ContentReference catalogContentReference);
    }

    public partial interface IPriceService
    {
        IEnumerable<IPriceValue> GetPrices(MarketId market, DateTime validOn, CatalogKey catalogKey, PriceFilter filter);

        void SetCatalogEntryPrices(CatalogKey catalogKey, IEnumerable<IPriceValue> priceValues);
    }

    public partial class PriceServiceStandIn
    {
        private readonly Dictionary<IPriceValue, long> _ids = new(ReferenceEqualityComparer.Instance);
        private long _lastId;

        public IEnumerable<IPriceValue> GetPrices(MarketId market, DateTime validOn, CatalogKey catalogKey, PriceFilter filter) =>
            GetPrices(market, validOn, [catalogKey], filter);

        public void SetCatalogEntryPrices(CatalogKey catalogKey, IEnumerable<IPriceValue> priceValues)
        {
            lock (_prices)
            {
                var current = _prices.Where(p => catalogKey.Equals(p.CatalogKey)).ToDictionary(IdOf);
                _prices.RemoveAll(p => catalogKey.Equals(p.CatalogKey));
                foreach (var value in priceValues.Where(v => v is not null))
                {
                    var stored = new PriceValue
                    {
                        CatalogKey = catalogKey,
                        MarketId = value.MarketId,
                        CustomerPricing = value.CustomerPricing,
                        MinQuantity = value.MinQuantity,
                        UnitPrice = value.UnitPrice,
                        ValidFrom = value.ValidFrom,
                        ValidUntil = value.ValidUntil,
                    };
                    _prices.Add(stored);
                    // An id is kept once, for a record of this entry that is passed back.
                    _ids[stored] = value is IPriceDetailValue detail && current.Remove(detail.PriceValueId) ? detail.PriceValueId : ++_lastId;
                }

                foreach (var removed in current.Values)
                {
                    _ids.Remove(removed);
                }
            }
        }

        /// <summary>The entry's stored records, as copies carrying their ids.</summary>
        internal IList<IPriceDetailValue> ListDetails(CatalogKey catalogKey)
        {
            lock (_prices)
            {
                return _prices.Where(p => catalogKey.Equals(p.CatalogKey))
                    .Select(p => (IPriceDetailValue)new PriceDetailValue
                    {
                        PriceValueId = IdOf(p),
                        CatalogKey = p.CatalogKey,
                        MarketId = p.MarketId,
                        CustomerPricing = p.CustomerPricing,
                        MinQuantity = p.MinQuantity,
                        UnitPrice = p.UnitPrice,
                        ValidFrom = p.ValidFrom,
                        ValidUntil = p.ValidUntil,
                    })
                    .ToList();
            }
        }

        /// <summary>Records added without an id get theirs here, all pending ones in stored order.</summary>
        private long IdOf(IPriceValue price)
        {
            if (!_ids.ContainsKey(price))
            {
                foreach (var pending in _prices.Where(p => !_ids.ContainsKey(p)))
                {
                    _ids[pending] = ++_lastId;
                }
            }

            return _ids[price];
        }
    }

    /// <summary>Lists an entry's records by its content link, through its code.</summary>
    public class PriceDetailServiceStandIn(PriceServiceStandIn prices, ReferenceConverter referenceConverter) : IPriceDetailService
    {
        public IList<IPriceDetailValue> List(ContentReference catalogContentReference)
        {
            var code = ContentReference.IsNullOrEmpty(catalogContentReference) ? string.Empty : referenceConverter.GetCode(catalogContentReference);
            return string.IsNullOrEmpty(code) ? new List<IPriceDetailValue>() : prices.ListDetails(new CatalogKey(code));
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class PricingPlatformServiceCollectionExtensions
    {
        public static IServiceCollection AddPricingPlatform(this IServiceCollection services)
        {
            services.AddSingleton<IPriceDetailService, PriceDetailServiceStandIn>();
            services.AddSingleton<EPiServer.Framework.Cache.ISynchronizedObjectInstanceCache, EPiServer.Framework.Cache.ObjectInstanceCacheStandIn>();
            return services;
        }
    }
}
