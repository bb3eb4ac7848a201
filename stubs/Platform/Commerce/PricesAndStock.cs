/*
 * Stand-in for the commerce platform's prices, stock and current market (Mediachase.Commerce,
 * Mediachase.Commerce.Pricing, Mediachase.Commerce.InventoryService): prices per entry code,
 * market, currency, customer pricing, minimum quantity and validity window; stock records per
 * entry and warehouse; the current market (the default market, else the first). Held in memory;
 * partial so other areas can add members in their own files.
 */
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.InventoryService;
using Mediachase.Commerce.Markets;
using Mediachase.Commerce.Pricing;

namespace Mediachase.Commerce
{
    public readonly partial struct Money
    {
        public Money(decimal amount, Currency currency)
        {
            Amount = amount;
            Currency = currency;
        }

        public decimal Amount { get; }

        public Currency Currency { get; }

        public override string ToString() => $"{Amount:0.00} {Currency}";
    }

    public interface ICurrentMarket
    {
        IMarket GetCurrentMarket();
    }

    public class CurrentMarket(IMarketService markets) : ICurrentMarket
    {
        /// <summary>
        /// Every caller gets the same market here: DEFAULT if it was added, otherwise the first
        /// market added, and First throws InvalidOperationException when no market has been added
        /// at all. In the platform, the current market is chosen for each visitor.
        /// </summary>
        public IMarket GetCurrentMarket() =>
            markets.GetMarket(MarketId.Default) ?? markets.GetAllMarkets().First();
    }
}

namespace Mediachase.Commerce.Pricing
{
    public partial class CustomerPricing
    {
        public enum PriceType
        {
            AllCustomers = 0,
            UserName = 1,
            PriceGroup = 2,
        }

        public static readonly CustomerPricing AllCustomers = new(PriceType.AllCustomers, string.Empty);

        public CustomerPricing(PriceType priceTypeId, string priceCode)
        {
            PriceTypeId = priceTypeId;
            PriceCode = priceCode ?? string.Empty;
        }

        public PriceType PriceTypeId { get; }

        public string PriceCode { get; }

        public override bool Equals(object? obj) =>
            obj is CustomerPricing other && other.PriceTypeId == PriceTypeId && string.Equals(other.PriceCode, PriceCode, StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() => HashCode.Combine(PriceTypeId, PriceCode.ToUpperInvariant());
    }

    public partial interface IPriceValue
    {
        CatalogKey CatalogKey { get; }
        MarketId MarketId { get; }
        CustomerPricing CustomerPricing { get; }
        DateTime ValidFrom { get; }
        DateTime? ValidUntil { get; }
        decimal MinQuantity { get; }
        Money UnitPrice { get; }
    }

    public partial class PriceValue : IPriceValue
    {
        public CatalogKey CatalogKey { get; set; } = new(string.Empty);
        public MarketId MarketId { get; set; }
        public CustomerPricing CustomerPricing { get; set; } = CustomerPricing.AllCustomers;
        public DateTime ValidFrom { get; set; }
        public DateTime? ValidUntil { get; set; }
        public decimal MinQuantity { get; set; }
        public Money UnitPrice { get; set; }
    }

    public class PriceFilter
    {
        public IEnumerable<Currency>? Currencies { get; set; }
        public decimal? Quantity { get; set; }
        public IEnumerable<CustomerPricing>? CustomerPricing { get; set; }
    }

    public partial interface IPriceService
    {
        IEnumerable<IPriceValue> GetPrices(MarketId market, DateTime validOn, IEnumerable<CatalogKey> catalogKeys, PriceFilter filter);
    }

    /// <summary>Every price in memory; GetPrices answers from them.</summary>
    public partial class PriceServiceStandIn : IPriceService
    {
        private readonly List<IPriceValue> _prices = new();

        public void Add(IPriceValue price)
        {
            lock (_prices) _prices.Add(price);
        }

        public IEnumerable<IPriceValue> GetPrices(MarketId market, DateTime validOn, IEnumerable<CatalogKey> catalogKeys, PriceFilter filter)
        {
            var keys = catalogKeys.ToHashSet();
            lock (_prices)
            {
                return _prices.Where(p => keys.Contains(p.CatalogKey)
                        && p.MarketId.Equals(market)
                        && p.ValidFrom <= validOn && (p.ValidUntil is null || p.ValidUntil > validOn)
                        && (filter?.Currencies is not { } currencies || !currencies.Any() || currencies.Contains(p.UnitPrice.Currency))
                        && (filter?.Quantity is not { } quantity || p.MinQuantity <= quantity)
                        && (filter?.CustomerPricing is not { } pricing || !pricing.Any() || pricing.Contains(p.CustomerPricing)))
                    .ToList();
            }
        }
    }
}

namespace Mediachase.Commerce.InventoryService
{
    public partial class InventoryRecord
    {
        public string CatalogEntryCode { get; set; } = string.Empty;
        public string WarehouseCode { get; set; } = string.Empty;
        public bool IsTracked { get; set; } = true;
        public decimal PurchaseAvailableQuantity { get; set; }
        public decimal BackorderAvailableQuantity { get; set; }
        public decimal PreorderAvailableQuantity { get; set; }
    }

    public partial interface IInventoryService
    {
        IList<InventoryRecord> QueryByEntry(IEnumerable<string> entryCodes);
    }

    /// <summary>Stock records per entry and warehouse.</summary>
    public partial class InventoryServiceStandIn : IInventoryService
    {
        private readonly List<InventoryRecord> _records = new();

        public void Save(InventoryRecord record)
        {
            lock (_records)
            {
                _records.RemoveAll(r => string.Equals(r.CatalogEntryCode, record.CatalogEntryCode, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(r.WarehouseCode, record.WarehouseCode, StringComparison.OrdinalIgnoreCase));
                _records.Add(record);
            }
        }

        public IList<InventoryRecord> QueryByEntry(IEnumerable<string> entryCodes)
        {
            var codes = entryCodes.ToHashSet(StringComparer.OrdinalIgnoreCase);
            lock (_records) return _records.Where(r => codes.Contains(r.CatalogEntryCode)).ToList();
        }
    }
}
