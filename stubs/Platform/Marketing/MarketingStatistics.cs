/*
 * Stand-in for the platform's marketing statistics (EPiServer.Commerce.Marketing.Internal): how many
 * orders each promotion took part in, held in memory per promotion and counted up as orders are
 * recorded.
 */
using System.Collections.Concurrent;
using EPiServer.Core;

namespace EPiServer.Commerce.Marketing.Internal;

/// <summary>The order count of one promotion.</summary>
public class MarketingStatistic
{
    public MarketingStatistic(ContentReference contentLink, int value)
    {
        ContentLink = contentLink;
        Value = value;
    }

    public ContentReference ContentLink { get; }

    /// <summary>Orders placed with the promotion.</summary>
    public int Value { get; }
}

public class MarketingStatisticRepository
{
    private readonly ConcurrentDictionary<int, int> _orderCounts = new();

    /// <summary>The promotion's order count; a promotion no order has used counts zero.</summary>
    public virtual MarketingStatistic GetStatistic(ContentReference promotionLink) =>
        new(promotionLink.ToReferenceWithoutVersion(), _orderCounts.TryGetValue(promotionLink.ID, out var count) ? count : 0);

    /// <summary>Records orders placed with the promotion.</summary>
    public virtual void IncrementStatistic(ContentReference promotionLink, int orders = 1) =>
        _orderCounts.AddOrUpdate(promotionLink.ID, orders, (_, count) => count + orders);
}
