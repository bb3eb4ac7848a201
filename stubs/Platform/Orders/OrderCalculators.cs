/*
 * Stand-in for the platform's order calculators (EPiServer.Commerce.Order): totals worked out from
 * the lines and shipments an order holds. A line costs its placed price times its quantity less its
 * entry discount; a form's sub total is its lines, its shipping the shipments' costs, its tax the
 * lines' and shipments' tax, and its total all of these plus handling, with tax added only when
 * prices exclude it. An order's totals are those of its forms; it is paid when its processed
 * payments cover its total.
 */
using EPiServer.Commerce.Marketing;
using Mediachase.Commerce;
using Mediachase.Commerce.Markets;
using Mediachase.Commerce.Orders;

namespace EPiServer.Commerce.Order
{
    public class ShippingTotals(Money itemsTotal, Money shippingCost, Money shippingTax)
    {
        public Money ItemsTotal { get; } = itemsTotal;
        public Money ShippingCost { get; } = shippingCost;
        public Money ShippingTax { get; } = shippingTax;
    }

    public interface IShippingCalculator
    {
        ShippingTotals GetShippingTotals(IShipment shipment, IMarket market, Currency currency);
    }

    public class ShippingCalculator : IShippingCalculator
    {
        public ShippingTotals GetShippingTotals(IShipment shipment, IMarket market, Currency currency) => new(
            new Money(OrderMath.Items(shipment), currency),
            new Money((shipment as Shipment)?.ShippingCost ?? 0m, currency),
            new Money((shipment as Shipment)?.ShippingTax ?? 0m, currency));
    }

    public interface IOrderFormCalculator
    {
        Money GetSubTotal(IOrderForm form, Currency currency);
        Money GetShippingSubTotal(IOrderForm form, IMarket market, Currency currency);
        Money GetTotal(IOrderForm form, IMarket market, Currency currency);
    }

    public class OrderFormCalculator : IOrderFormCalculator
    {
        public Money GetSubTotal(IOrderForm form, Currency currency) => new(OrderMath.SubTotal(form), currency);

        public Money GetShippingSubTotal(IOrderForm form, IMarket market, Currency currency) => new(OrderMath.Shipping(form), currency);

        public Money GetTotal(IOrderForm form, IMarket market, Currency currency) => new(OrderMath.Total(form, market.PricesIncludeTax), currency);
    }

    internal static class OrderMath
    {
        public static decimal Line(ILineItem lineItem) =>
            lineItem.PlacedPrice * lineItem.Quantity - ((lineItem as LineItem)?.EntryDiscountAmount ?? 0m);

        public static decimal Items(IShipment shipment) => shipment.LineItems.Sum(Line);

        public static decimal SubTotal(IOrderForm form) => form.Shipments.Sum(Items);

        public static decimal Shipping(IOrderForm form) => form.Shipments.OfType<Shipment>().Sum(s => s.ShippingCost);

        public static decimal Tax(IOrderForm form) =>
            form.Shipments.OfType<Shipment>().Sum(s => s.ShippingTax + s.LineItems.OfType<LineItem>().Sum(l => l.TaxAmount));

        public static decimal Total(IOrderForm form, bool pricesIncludeTax) =>
            SubTotal(form) + Shipping(form) + form.HandlingTotal + (pricesIncludeTax ? 0m : Tax(form));
    }

    public static class OrderTotalsExtensions
    {
        public static Money GetSubTotal(this IOrderGroup order) => Sum(order, OrderMath.SubTotal);

        public static Money GetShippingTotal(this IOrderGroup order) => Sum(order, OrderMath.Shipping);

        public static Money GetHandlingTotal(this IOrderGroup order) => Sum(order, f => f.HandlingTotal);

        public static Money GetTaxTotal(this IOrderGroup order) => Sum(order, OrderMath.Tax);

        public static Money GetTotal(this IOrderGroup order) => Sum(order, f => OrderMath.Total(f, order.PricesIncludeTax));

        /// <summary>Whether the processed authorizations, or the processed captures and sales, cover the total.</summary>
        public static bool IsPaid(this IOrderGroup order) =>
            Math.Max(order.Forms.Sum(f => f.AuthorizedPaymentTotal), order.Forms.Sum(f => f.CapturedPaymentTotal)) >= order.GetTotal().Round().Amount;

        public static Money GetSubTotal(this IOrderForm form, Currency currency, IOrderFormCalculator calculator) =>
            calculator.GetSubTotal(form, currency);

        public static Money GetTotal(this IOrderForm form, IMarket market, Currency currency, IOrderFormCalculator calculator) =>
            calculator.GetTotal(form, market, currency);

        /// <summary>The discount given by hand on the form's line with this code; null when there is none.</summary>
        public static PromotionInformation? GetManualDiscount(this IOrderForm form, string code) =>
            form.Shipments.SelectMany(s => s.LineItems).OfType<LineItem>()
                .FirstOrDefault(l => l.ManualDiscount is not null && string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase))?.ManualDiscount;

        public static decimal GetEntryDiscountValue(this ILineItem lineItem) => (lineItem as LineItem)?.EntryDiscountAmount ?? 0m;

        public static Money GetDiscountedPrice(this ILineItem lineItem, Currency currency) => new(OrderMath.Line(lineItem), currency);

        /// <summary>The codes chosen for a dynamic package line; null when the line is not one.</summary>
        public static IList<string>? GetDynamicPackageInfo(this ILineItem lineItem) => (lineItem as LineItem)?.DynamicPackageCodes;

        public static void SetDynamicPackageInfo(this ILineItem lineItem, IEnumerable<string> codes)
        {
            if (lineItem is LineItem line) line.DynamicPackageCodes = codes.ToList();
        }

        private static Money Sum(IOrderGroup order, Func<IOrderForm, decimal> amount) => new(order.Forms.Sum(amount), order.Currency);
    }
}
