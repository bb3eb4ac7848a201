/*
 * Stand-in for the platform's markets (Mediachase.Commerce, Mediachase.Commerce.Markets): market
 * ids, currencies and an in-memory market service that the Site fills.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Mediachase.Commerce.Markets;

namespace Mediachase.Commerce
{
    public readonly record struct MarketId(string Value)
    {
        public static readonly MarketId Default = new("DEFAULT");
        public static readonly MarketId Empty = new(string.Empty);
        public bool Equals(MarketId other) => string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Value ?? string.Empty);
        public override string ToString() => Value;
        public static implicit operator MarketId(string value) => new(value);
    }

    public readonly record struct Currency(string CurrencyCode)
    {
        public static readonly Currency Empty = new(string.Empty);
        public bool Equals(Currency other) => string.Equals(CurrencyCode, other.CurrencyCode, StringComparison.OrdinalIgnoreCase);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(CurrencyCode ?? string.Empty);
        public override string ToString() => CurrencyCode;
        public static implicit operator Currency(string code) => new(code.ToUpperInvariant());
    }

    public interface IMarket
    {
        MarketId MarketId { get; }
        string MarketName { get; }
        string? MarketDescription { get; }
        bool IsEnabled { get; }
        bool PricesIncludeTax { get; }
        Currency DefaultCurrency { get; }
        IEnumerable<Currency> Currencies { get; }
        CultureInfo DefaultLanguage { get; }
        IEnumerable<CultureInfo> Languages { get; }
        IEnumerable<string> Countries { get; }
    }
}

namespace Mediachase.Commerce.Markets
{
    public class MarketImpl : IMarket
    {
        public MarketImpl(MarketId marketId) => MarketId = marketId;
        public MarketId MarketId { get; }
        public string MarketName { get; set; } = string.Empty;
        public string? MarketDescription { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool PricesIncludeTax { get; set; }
        public Currency DefaultCurrency { get; set; }
        public IEnumerable<Currency> Currencies { get; set; } = [];
        public CultureInfo DefaultLanguage { get; set; } = CultureInfo.InvariantCulture;
        public IEnumerable<CultureInfo> Languages { get; set; } = [];
        public IEnumerable<string> Countries { get; set; } = [];
    }

    public interface IMarketService
    {
        IEnumerable<IMarket> GetAllMarkets();
        IMarket? GetMarket(MarketId marketId);
    }

    /// <summary>Holds the markets in memory, in the order they were added.</summary>
    public class MarketServiceStandIn : IMarketService
    {
        private readonly ConcurrentDictionary<MarketId, IMarket> _markets = new();
        private readonly List<MarketId> _order = new();

        public void Add(IMarket market)
        {
            if (_markets.TryAdd(market.MarketId, market))
            {
                lock (_order) _order.Add(market.MarketId);
            }
        }

        public IEnumerable<IMarket> GetAllMarkets()
        {
            lock (_order) return _order.Select(id => _markets[id]).ToList();
        }

        public IMarket? GetMarket(MarketId marketId) => _markets.TryGetValue(marketId, out var market) ? market : null;
    }
}
