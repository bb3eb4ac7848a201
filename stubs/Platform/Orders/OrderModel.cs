/*
 * Stand-in for the platform's order model: the interfaces the add-on reads (EPiServer.Commerce.Order)
 * and in-memory classes behind them (Mediachase.Commerce.Orders): a purchase order with forms,
 * shipments, line items, payments, addresses, notes, extended properties and return forms. Ids are
 * handed out by the order repository when an order is saved.
 */
using System.Collections;
using EPiServer.Commerce.Marketing;
using EPiServer.Commerce.Order;
using Mediachase.Commerce;
using Mediachase.Commerce.Inventory;
using Mediachase.Commerce.Orders;

namespace EPiServer.Commerce.Order
{
    /// <summary>
    /// Unlike the platform's OrderReference, which also carries the order's name, customer id and
    /// order type, this one holds only the order group id.
    /// </summary>
    public sealed record OrderReference(int OrderGroupId);

    public interface IOrderGroup
    {
        OrderReference? OrderLink { get; }
        Guid CustomerId { get; set; }
        DateTime Created { get; }
        DateTime? Modified { get; }
        Currency Currency { get; set; }
        MarketId MarketId { get; set; }
        bool PricesIncludeTax { get; }
        OrderStatus OrderStatus { get; set; }
        ICollection<IOrderForm> Forms { get; }
        ICollection<IOrderNote> Notes { get; }
        Hashtable Properties { get; }
    }

    public interface IPurchaseOrder : IOrderGroup
    {
        string OrderNumber { get; set; }
        DateTime? ExpirationDate { get; set; }
        ICollection<IReturnOrderForm> ReturnForms { get; }
    }

    public interface IOrderForm
    {
        int OrderFormId { get; }
        string? Name { get; set; }
        decimal HandlingTotal { get; set; }
        /// <summary>
        /// The platform's IOrderForm lets these two payment totals be set. Here they are read-only,
        /// and OrderForm works them out on each read from its payments whose Status is "Processed".
        /// </summary>
        decimal AuthorizedPaymentTotal { get; }
        decimal CapturedPaymentTotal { get; }
        ICollection<IShipment> Shipments { get; }
        ICollection<IPayment> Payments { get; }
        IList<PromotionInformation> Promotions { get; }
        ICollection<string> CouponCodes { get; }
        Hashtable Properties { get; }
    }

    public interface IReturnOrderForm : IOrderForm
    {
        string? ReturnComment { get; set; }
        ReturnFormStatus Status { get; set; }
    }

    public interface IShipment
    {
        int ShipmentId { get; }
        OrderShipmentStatus OrderShipmentStatus { get; set; }
        ICollection<ILineItem> LineItems { get; }
        Guid ShippingMethodId { get; set; }
        string? ShippingMethodName { get; set; }
        IOrderAddress? ShippingAddress { get; set; }
        string? WarehouseCode { get; set; }
        string? ShipmentTrackingNumber { get; set; }
        int? PickListId { get; set; }
    }

    /// <summary>The inventory requests made for a shipment's lines, as serialized operation keys.</summary>
    public interface IShipmentInventory
    {
        IEnumerable<string> GetOperationKeys(ILineItem lineItem);
    }

    public interface ILineItem
    {
        int LineItemId { get; }
        string Code { get; set; }
        string? DisplayName { get; set; }
        decimal Quantity { get; set; }
        decimal PlacedPrice { get; set; }
        decimal ReturnQuantity { get; set; }
        InventoryTrackingStatus InventoryTrackingStatus { get; set; }
        bool IsInventoryAllocated { get; set; }
        bool IsGift { get; set; }
    }

    public interface IReturnLineItem : ILineItem
    {
        int? OriginalLineItemId { get; set; }
        string? ReturnReason { get; set; }
    }

    public interface IPayment
    {
        int PaymentId { get; }
        Guid PaymentMethodId { get; set; }
        string? PaymentMethodName { get; set; }
        PaymentType PaymentType { get; set; }
        string? TransactionID { get; set; }
        string? ProviderTransactionID { get; set; }
        string? Status { get; set; }
        decimal Amount { get; set; }
        string? TransactionType { get; set; }
        string? AuthorizationCode { get; set; }
        IOrderAddress? BillingAddress { get; set; }
        string? CustomerName { get; set; }
        string? ImplementationClass { get; set; }
        string? ValidationCode { get; set; }
    }

    public interface IOrderAddress
    {
        string? Id { get; set; }
        string? FirstName { get; set; }
        string? LastName { get; set; }
        string? Line1 { get; set; }
        string? Line2 { get; set; }
        string? City { get; set; }
        string? PostalCode { get; set; }
        string? RegionName { get; set; }
        string? CountryCode { get; set; }
        string? Email { get; set; }
        string? DaytimePhoneNumber { get; set; }
    }

    public interface IOrderNote
    {
        string? Title { get; set; }
        string? Detail { get; set; }
        string? Type { get; set; }
        DateTime Created { get; set; }
        Guid CustomerId { get; set; }
        int? LineItemId { get; set; }
    }
}

namespace Mediachase.Commerce.Orders
{
    public class PurchaseOrder : IPurchaseOrder
    {
        public int OrderGroupId { get; internal set; }
        public OrderReference? OrderLink => OrderGroupId > 0 ? new OrderReference(OrderGroupId) : null;
        public string OrderNumber { get; set; } = string.Empty;
        public OrderStatus OrderStatus { get; set; } = OrderStatus.InProgress;
        public Guid CustomerId { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerEmail { get; set; }
        public DateTime Created { get; set; } = DateTime.UtcNow;
        public DateTime? Modified { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public Currency Currency { get; set; }
        public MarketId MarketId { get; set; } = MarketId.Default;
        public bool PricesIncludeTax { get; set; }

        /// <summary>The order this one was created from (an exchange order's original); 0 for none.</summary>
        public int ParentOrderGroupId { get; set; }

        public ICollection<IOrderForm> Forms { get; private set; } = new List<IOrderForm>();
        public ICollection<IReturnOrderForm> ReturnForms { get; private set; } = new List<IReturnOrderForm>();
        public ICollection<IOrderNote> Notes { get; private set; } = new List<IOrderNote>();
        public Hashtable Properties { get; private set; } = new();

        /// <summary>A deep copy, so that a loaded order changes the stored one only when it is saved.</summary>
        internal PurchaseOrder Copy()
        {
            var copy = (PurchaseOrder)MemberwiseClone();
            copy.Forms = Forms.Select(f => (IOrderForm)((OrderForm)f).Copy()).ToList();
            copy.ReturnForms = ReturnForms.Select(f => (IReturnOrderForm)((OrderForm)f).Copy()).ToList();
            copy.Notes = Notes.Select(n => (IOrderNote)((OrderNote)n).Copy()).ToList();
            copy.Properties = new Hashtable(Properties);
            return copy;
        }
    }

    public class OrderForm : IOrderForm
    {
        public int OrderFormId { get; internal set; }
        public string? Name { get; set; }
        public decimal HandlingTotal { get; set; }

        /// <summary>Processed authorizations.</summary>
        public decimal AuthorizedPaymentTotal => ProcessedTotal("Authorization");

        /// <summary>Processed captures and sales.</summary>
        public decimal CapturedPaymentTotal => ProcessedTotal("Capture") + ProcessedTotal("Sale");

        public ICollection<IShipment> Shipments { get; private set; } = new List<IShipment>();
        public ICollection<IPayment> Payments { get; private set; } = new List<IPayment>();
        public IList<PromotionInformation> Promotions { get; private set; } = new List<PromotionInformation>();
        public ICollection<string> CouponCodes { get; private set; } = new List<string>();
        public Hashtable Properties { get; private set; } = new();

        private decimal ProcessedTotal(string transactionType) => Payments
            .Where(p => string.Equals(p.Status, "Processed", StringComparison.OrdinalIgnoreCase)
                && string.Equals(p.TransactionType, transactionType, StringComparison.OrdinalIgnoreCase))
            .Sum(p => p.Amount);

        internal OrderForm Copy()
        {
            var copy = (OrderForm)MemberwiseClone();
            copy.Shipments = Shipments.Select(s => (IShipment)((Shipment)s).Copy()).ToList();
            copy.Payments = Payments.Select(p => (IPayment)((Payment)p).Copy()).ToList();
            copy.Promotions = Promotions.ToList();
            copy.CouponCodes = CouponCodes.ToList();
            copy.Properties = new Hashtable(Properties);
            return copy;
        }
    }

    public class ReturnOrderForm : OrderForm, IReturnOrderForm
    {
        public string? ReturnComment { get; set; }
        public ReturnFormStatus Status { get; set; }
        public int? OriginalOrderFormId { get; set; }
    }

    public class Shipment : IShipment, IShipmentInventory
    {
        private Dictionary<int, List<string>> _operationKeys = new();

        public int ShipmentId { get; internal set; }
        public OrderShipmentStatus OrderShipmentStatus { get; set; } = OrderShipmentStatus.AwaitingInventory;
        public ICollection<ILineItem> LineItems { get; private set; } = new List<ILineItem>();
        public Guid ShippingMethodId { get; set; }
        public string? ShippingMethodName { get; set; }
        public IOrderAddress? ShippingAddress { get; set; }
        public string? WarehouseCode { get; set; }
        public string? ShipmentTrackingNumber { get; set; }
        public int? PickListId { get; set; }

        /// <summary>What shipping this shipment costs, and the tax on it.</summary>
        public decimal ShippingCost { get; set; }
        public decimal ShippingTax { get; set; }

        public IEnumerable<string> GetOperationKeys(ILineItem lineItem) =>
            _operationKeys.TryGetValue(lineItem.LineItemId, out var keys) ? keys.ToList() : [];

        public void AddOperationKeys(ILineItem lineItem, IEnumerable<string> operationKeys)
        {
            if (!_operationKeys.TryGetValue(lineItem.LineItemId, out var keys))
            {
                _operationKeys[lineItem.LineItemId] = keys = new List<string>();
            }
            keys.AddRange(operationKeys);
        }

        internal Shipment Copy()
        {
            var copy = (Shipment)MemberwiseClone();
            copy.LineItems = LineItems.Select(l => (ILineItem)((LineItem)l).Copy()).ToList();
            copy.ShippingAddress = (ShippingAddress as OrderAddress)?.Copy() ?? ShippingAddress;
            copy._operationKeys = _operationKeys.ToDictionary(e => e.Key, e => e.Value.ToList());
            return copy;
        }
    }

    public class LineItem : ILineItem
    {
        public int LineItemId { get; internal set; }
        public string Code { get; set; } = string.Empty;
        public string? DisplayName { get; set; }
        public decimal Quantity { get; set; }
        public decimal PlacedPrice { get; set; }
        public decimal ReturnQuantity { get; set; }
        public InventoryTrackingStatus InventoryTrackingStatus { get; set; } = InventoryTrackingStatus.Enabled;
        public bool IsInventoryAllocated { get; set; }
        public bool IsGift { get; set; }

        /// <summary>The entry-level discount given on this line, and the tax charged on it.</summary>
        public decimal EntryDiscountAmount { get; set; }
        public decimal TaxAmount { get; set; }

        /// <summary>A discount an operator gave on this line by hand; null when none was.</summary>
        public PromotionInformation? ManualDiscount { get; set; }

        /// <summary>The codes chosen for a dynamic package line; null when it is not one.</summary>
        public List<string>? DynamicPackageCodes { get; set; }

        internal LineItem Copy()
        {
            var copy = (LineItem)MemberwiseClone();
            copy.DynamicPackageCodes = DynamicPackageCodes?.ToList();
            return copy;
        }
    }

    public class ReturnLineItem : LineItem, IReturnLineItem
    {
        public int? OriginalLineItemId { get; set; }
        public string? ReturnReason { get; set; }
    }

    public class Payment : IPayment
    {
        public int PaymentId { get; internal set; }
        public Guid PaymentMethodId { get; set; }
        public string? PaymentMethodName { get; set; }
        public PaymentType PaymentType { get; set; }
        public string? TransactionID { get; set; }
        public string? ProviderTransactionID { get; set; }
        public string? Status { get; set; }
        public decimal Amount { get; set; }
        public string? TransactionType { get; set; }
        public string? AuthorizationCode { get; set; }
        public IOrderAddress? BillingAddress { get; set; }
        public string? CustomerName { get; set; }
        public string? ImplementationClass { get; set; }
        public string? ValidationCode { get; set; }

        internal Payment Copy()
        {
            var copy = (Payment)MemberwiseClone();
            copy.BillingAddress = (BillingAddress as OrderAddress)?.Copy() ?? BillingAddress;
            return copy;
        }
    }

    public class OrderAddress : IOrderAddress
    {
        public string? Id { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Line1 { get; set; }
        public string? Line2 { get; set; }
        public string? City { get; set; }
        public string? PostalCode { get; set; }
        public string? RegionName { get; set; }
        public string? CountryCode { get; set; }
        public string? Email { get; set; }
        public string? DaytimePhoneNumber { get; set; }

        internal OrderAddress Copy() => (OrderAddress)MemberwiseClone();
    }

    public class OrderNote : IOrderNote
    {
        public int? OrderNoteId { get; internal set; }
        public string? Title { get; set; }
        public string? Detail { get; set; }
        public string? Type { get; set; }
        public DateTime Created { get; set; }
        public Guid CustomerId { get; set; }
        public int? LineItemId { get; set; }

        internal OrderNote Copy() => (OrderNote)MemberwiseClone();
    }
}
