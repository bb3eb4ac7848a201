/*
 * Stand-in for the platform's order services (EPiServer.Commerce.Order, .Internal): the order
 * repository (load by group id, save, handing out ids), the order search (keyword over order number,
 * customer, email and tracking number, with status, market, site, customer and date filters, newest
 * first, paged, with a total), the factories for notes and returns, the processors that hold,
 * release and cancel an order and release, pick, complete and cancel a shipment, and the rules
 * deciding which of those an order or shipment allows. Stock moves with the shipments.
 */
using System.Collections.Concurrent;
using System.Globalization;
using EPiServer.Commerce.Order.Internal;
using Mediachase.Commerce;
using Mediachase.Commerce.Inventory;
using Mediachase.Commerce.InventoryService;
using Mediachase.Commerce.Orders;

namespace EPiServer.Commerce.Order
{
    public class OrderSearchFilter
    {
        public int StartingIndex { get; set; }
        public int RecordsToRetrieve { get; set; } = 50;
        public bool ReturnTotalCount { get; set; }
        public IEnumerable<OrderStatus>? Statuses { get; set; }
        public IEnumerable<string>? MarketIds { get; set; }
        public DateTime? CreatedFrom { get; set; }
        public DateTime? CreatedTo { get; set; }
        public string? SiteId { get; set; }
        public Guid? CustomerId { get; set; }
    }

    public interface IOrderRepository
    {
        T? Load<T>(int orderGroupId) where T : class, IOrderGroup;
        Task<T?> LoadAsync<T>(int orderGroupId, CancellationToken cancellationToken) where T : class, IOrderGroup;
        OrderReference Save(IOrderGroup order);
        Task<OrderReference> SaveAsync(IOrderGroup order, CancellationToken cancellationToken);
    }

    /// <summary>Keeps saved orders in memory; a load hands out a copy, so only a save changes what is kept.</summary>
    public class OrderRepositoryStandIn : IOrderRepository
    {
        private readonly ConcurrentDictionary<int, PurchaseOrder> _orders = new();
        private readonly object _saving = new();
        private int _lastOrderGroupId, _lastFormId, _lastShipmentId, _lastLineItemId, _lastPaymentId, _lastNoteId;

        public T? Load<T>(int orderGroupId) where T : class, IOrderGroup =>
            _orders.TryGetValue(orderGroupId, out var order) ? order.Copy() as T : null;

        public Task<T?> LoadAsync<T>(int orderGroupId, CancellationToken cancellationToken) where T : class, IOrderGroup =>
            Task.FromResult(Load<T>(orderGroupId));

        public OrderReference Save(IOrderGroup order)
        {
            // This stub saves only purchase orders and throws an ArgumentException for any other
            // order group, whereas the platform's repository also saves carts and payment plans.
            var purchaseOrder = order as PurchaseOrder ?? throw new ArgumentException("Only purchase orders are kept.", nameof(order));
            lock (_saving)
            {
                if (purchaseOrder.OrderGroupId == 0) purchaseOrder.OrderGroupId = ++_lastOrderGroupId;
                foreach (var form in purchaseOrder.Forms.Concat(purchaseOrder.ReturnForms).Cast<OrderForm>())
                {
                    if (form.OrderFormId == 0) form.OrderFormId = ++_lastFormId;
                    foreach (var payment in form.Payments.Cast<Payment>().Where(p => p.PaymentId == 0)) payment.PaymentId = ++_lastPaymentId;
                    foreach (var shipment in form.Shipments.Cast<Shipment>())
                    {
                        if (shipment.ShipmentId == 0) shipment.ShipmentId = ++_lastShipmentId;
                        foreach (var lineItem in shipment.LineItems.Cast<LineItem>().Where(l => l.LineItemId == 0)) lineItem.LineItemId = ++_lastLineItemId;
                    }
                }
                foreach (var note in purchaseOrder.Notes.Cast<OrderNote>().Where(n => n.OrderNoteId is null)) note.OrderNoteId = ++_lastNoteId;
                // Saving runs the return workflow: a pending return goes on to await its stock.
                foreach (var returnForm in purchaseOrder.ReturnForms.Where(f => f.Status == ReturnFormStatus.Pending)) returnForm.Status = ReturnFormStatus.AwaitingStockReturn;
                purchaseOrder.Modified = DateTime.UtcNow;
                _orders[purchaseOrder.OrderGroupId] = purchaseOrder.Copy();
            }
            return purchaseOrder.OrderLink!;
        }

        public Task<OrderReference> SaveAsync(IOrderGroup order, CancellationToken cancellationToken) => Task.FromResult(Save(order));

        internal IEnumerable<PurchaseOrder> LoadAll() => _orders.Values.Select(o => o.Copy());
    }

    public interface IOrderGroupFactory
    {
        IOrderNote CreateOrderNote(IOrderGroup orderGroup);
    }

    public class OrderGroupFactory : IOrderGroupFactory
    {
        public IOrderNote CreateOrderNote(IOrderGroup orderGroup) => new OrderNote { Created = DateTime.UtcNow, CustomerId = orderGroup.CustomerId };
    }

    public interface IPurchaseOrderFactory
    {
        IReturnOrderForm CreateReturnOrderForm(IPurchaseOrder purchaseOrder);
        IShipment CreateReturnShipment(IShipment originalShipment);
        IReturnLineItem CreateReturnLineItem(ILineItem originalLineItem, decimal returnQuantity, string? reason);
    }

    /// <summary>
    /// A return shipment carries its original shipment's id as tracking number, and a return line
    /// its original line's id, which is how returns are tied back to what was shipped.
    /// </summary>
    public class PurchaseOrderFactory : IPurchaseOrderFactory
    {
        public IReturnOrderForm CreateReturnOrderForm(IPurchaseOrder purchaseOrder) => new ReturnOrderForm
        {
            Name = "Return",
            Status = ReturnFormStatus.AwaitingStockReturn,
            OriginalOrderFormId = purchaseOrder.Forms.FirstOrDefault()?.OrderFormId,
        };

        public IShipment CreateReturnShipment(IShipment originalShipment) => new Shipment
        {
            ShipmentTrackingNumber = originalShipment.ShipmentId.ToString(CultureInfo.InvariantCulture),
            ShippingMethodId = originalShipment.ShippingMethodId,
            ShippingMethodName = originalShipment.ShippingMethodName,
            ShippingAddress = originalShipment.ShippingAddress,
            WarehouseCode = originalShipment.WarehouseCode,
            OrderShipmentStatus = OrderShipmentStatus.AwaitingInventory,
        };

        public IReturnLineItem CreateReturnLineItem(ILineItem originalLineItem, decimal returnQuantity, string? reason) => new ReturnLineItem
        {
            OriginalLineItemId = originalLineItem.LineItemId,
            Code = originalLineItem.Code,
            DisplayName = originalLineItem.DisplayName,
            PlacedPrice = originalLineItem.PlacedPrice,
            Quantity = returnQuantity,
            ReturnQuantity = returnQuantity,
            ReturnReason = reason,
            InventoryTrackingStatus = originalLineItem.InventoryTrackingStatus,
        };
    }

    public interface IReturnOrderService
    {
        void InvalidatePromotions(IPurchaseOrder purchaseOrder, IReturnOrderForm returnOrderForm);
    }

    /// <summary>Gives each return line its share of the entry discount its original line had, so the refund does not repay it.</summary>
    public class ReturnOrderService : IReturnOrderService
    {
        public void InvalidatePromotions(IPurchaseOrder purchaseOrder, IReturnOrderForm returnOrderForm)
        {
            var originals = purchaseOrder.Forms.SelectMany(f => f.Shipments).SelectMany(s => s.LineItems).OfType<LineItem>().ToList();
            foreach (var returnLine in returnOrderForm.Shipments.SelectMany(s => s.LineItems).OfType<ReturnLineItem>())
            {
                var original = originals.FirstOrDefault(l => l.LineItemId == returnLine.OriginalLineItemId);
                returnLine.EntryDiscountAmount = original is null || original.Quantity == 0
                    ? 0m
                    : Math.Round(original.EntryDiscountAmount * returnLine.ReturnQuantity / original.Quantity, 2);
            }
        }
    }

    public interface IPurchaseOrderProcessor
    {
        void CancelOrder(IPurchaseOrder purchaseOrder);
        void HoldOrder(IPurchaseOrder purchaseOrder);
        void ReleaseOrder(IPurchaseOrder purchaseOrder);
    }

    public class PurchaseOrderProcessor(IInventoryService inventoryService) : IPurchaseOrderProcessor
    {
        /// <summary>Cancels every shipment not yet shipped, giving its stock back, then the order.</summary>
        public void CancelOrder(IPurchaseOrder purchaseOrder)
        {
            if (!purchaseOrder.CanBeCancelled())
                throw new InvalidOperationException($"Order {purchaseOrder.OrderNumber} is {purchaseOrder.OrderStatus.Name} and cannot be cancelled.");

            foreach (var shipment in purchaseOrder.Forms.SelectMany(f => f.Shipments)
                .Where(s => !Equals(s.OrderShipmentStatus, OrderShipmentStatus.Shipped) && !Equals(s.OrderShipmentStatus, OrderShipmentStatus.Cancelled)))
            {
                Stock.GiveBack(inventoryService, shipment);
                shipment.OrderShipmentStatus = OrderShipmentStatus.Cancelled;
            }
            purchaseOrder.OrderStatus = OrderStatus.Cancelled;
        }

        public void HoldOrder(IPurchaseOrder purchaseOrder)
        {
            if (!purchaseOrder.CanBePutOnHold())
                throw new InvalidOperationException($"Order {purchaseOrder.OrderNumber} is {purchaseOrder.OrderStatus.Name} and cannot be put on hold.");
            purchaseOrder.OrderStatus = OrderStatus.OnHold;
        }

        public void ReleaseOrder(IPurchaseOrder purchaseOrder)
        {
            if (!Equals(purchaseOrder.OrderStatus, OrderStatus.OnHold))
                throw new InvalidOperationException($"Order {purchaseOrder.OrderNumber} is not on hold.");
            purchaseOrder.OrderStatus = OrderStatus.InProgress;
        }
    }

    public interface IShipmentProcessor
    {
        void ReleaseShipment(IPurchaseOrder purchaseOrder, IEnumerable<IShipment> shipments);
        void AddShipmentToPicklist(IPurchaseOrder purchaseOrder, IShipment shipment, int pickListId);
        void CompleteShipment(IPurchaseOrder purchaseOrder, IEnumerable<IShipment> shipments);
        void CancelShipment(IPurchaseOrder purchaseOrder, IShipment shipment);
    }

    public class ShipmentProcessor(IInventoryService inventoryService) : IShipmentProcessor
    {
        /// <summary>Takes the stock of lines not yet allocated from the shipment's warehouse, then releases.</summary>
        public void ReleaseShipment(IPurchaseOrder purchaseOrder, IEnumerable<IShipment> shipments)
        {
            foreach (var shipment in shipments)
            {
                Require(purchaseOrder.CanReleaseShipment(shipment), shipment, "released");
                Stock.Take(inventoryService, shipment);
                shipment.OrderShipmentStatus = OrderShipmentStatus.Released;
            }
        }

        public void AddShipmentToPicklist(IPurchaseOrder purchaseOrder, IShipment shipment, int pickListId)
        {
            Require(Equals(shipment.OrderShipmentStatus, OrderShipmentStatus.Released), shipment, "added to a pick list");
            shipment.PickListId = pickListId;
            shipment.OrderShipmentStatus = OrderShipmentStatus.Packing;
        }

        public void CompleteShipment(IPurchaseOrder purchaseOrder, IEnumerable<IShipment> shipments)
        {
            foreach (var shipment in shipments)
            {
                Require(purchaseOrder.CanCompleteShipment(shipment), shipment, "completed");
                shipment.OrderShipmentStatus = OrderShipmentStatus.Shipped;
            }
        }

        public void CancelShipment(IPurchaseOrder purchaseOrder, IShipment shipment)
        {
            Require(purchaseOrder.CanCancelShipment(shipment), shipment, "cancelled");
            Stock.GiveBack(inventoryService, shipment);
            shipment.OrderShipmentStatus = OrderShipmentStatus.Cancelled;
        }

        private static void Require(bool allowed, IShipment shipment, string action)
        {
            if (!allowed)
                throw new InvalidOperationException($"Shipment {shipment.ShipmentId} is {shipment.OrderShipmentStatus.Name} and cannot be {action}.");
        }
    }

    /// <summary>Moves a shipment's tracked lines' stock out of and back into its warehouse.</summary>
    internal static class Stock
    {
        public static void Take(IInventoryService inventory, IShipment shipment) => Move(inventory, shipment, allocate: true);

        public static void GiveBack(IInventoryService inventory, IShipment shipment) => Move(inventory, shipment, allocate: false);

        private static void Move(IInventoryService inventory, IShipment shipment, bool allocate)
        {
            foreach (var lineItem in shipment.LineItems.Where(l => l.InventoryTrackingStatus == InventoryTrackingStatus.Enabled && l.IsInventoryAllocated != allocate))
            {
                if (inventory.Get(lineItem.Code, shipment.WarehouseCode) is { } record)
                {
                    record.PurchaseAvailableQuantity += allocate ? -lineItem.Quantity : lineItem.Quantity;
                    inventory.Save(record);
                }
                lineItem.IsInventoryAllocated = allocate;
            }
        }
    }

    /// <summary>What the platform allows an order and its shipments to do next.</summary>
    public static class OrderRules
    {
        private static bool IsActive(IOrderGroup order) =>
            Equals(order.OrderStatus, OrderStatus.InProgress) || Equals(order.OrderStatus, OrderStatus.PartiallyShipped);

        public static bool CanBeCancelled(this IPurchaseOrder order) =>
            IsActive(order) || Equals(order.OrderStatus, OrderStatus.OnHold);

        public static bool CanBePutOnHold(this IPurchaseOrder order) => IsActive(order);

        public static bool CanReleaseShipment(this IPurchaseOrder order, IShipment shipment) =>
            IsActive(order)
            && (Equals(shipment.OrderShipmentStatus, OrderShipmentStatus.InventoryAssigned)
                || Equals(shipment.OrderShipmentStatus, OrderShipmentStatus.AwaitingInventory));

        public static bool CanCompleteShipment(this IPurchaseOrder order, IShipment shipment) =>
            IsActive(order) && Equals(shipment.OrderShipmentStatus, OrderShipmentStatus.Packing);

        public static bool CanCancelShipment(this IPurchaseOrder order, IShipment shipment) =>
            (IsActive(order) || Equals(order.OrderStatus, OrderStatus.OnHold))
            && !Equals(shipment.OrderShipmentStatus, OrderShipmentStatus.Shipped)
            && !Equals(shipment.OrderShipmentStatus, OrderShipmentStatus.Cancelled);

        /// <summary>Return forms that have not been cancelled.</summary>
        public static IEnumerable<IReturnOrderForm> GetActiveReturnForms(this IPurchaseOrder order) =>
            order.ReturnForms.Where(f => f.Status != ReturnFormStatus.Canceled);

        /// <summary>The site the order was placed on, kept as the order's "SiteId" property.</summary>
        public static string? GetSiteId(this IOrderGroup order) => order.Properties["SiteId"] as string;
    }
}

namespace EPiServer.Commerce.Order.Internal
{
    public class OrderSearchResults<T>(IEnumerable<T> orders, int totalRecords)
    {
        public IEnumerable<T> Orders { get; } = orders;
        public int TotalRecords { get; } = totalRecords;
    }

    public class OrderFilterResults(IEnumerable<int> orderIds, int totalRecords)
    {
        public IEnumerable<int> OrderIds { get; } = orderIds;
        public int TotalRecords { get; } = totalRecords;
    }

    public interface IOrderSearchAsyncService
    {
        Task<OrderSearchResults<T>> SearchAsync<T>(string keyword, OrderSearchFilter filter, CancellationToken cancellationToken) where T : IOrderGroup;
        Task<OrderFilterResults> FilterAsync<T>(string keyword, OrderSearchFilter filter, CancellationToken cancellationToken) where T : IOrderGroup;
    }

    /// <summary>Searches the repository's orders; the total is counted only when the filter asks for it.</summary>
    public class OrderSearchServiceStandIn(OrderRepositoryStandIn repository) : IOrderSearchAsyncService
    {
        public Task<OrderSearchResults<T>> SearchAsync<T>(string keyword, OrderSearchFilter filter, CancellationToken cancellationToken) where T : IOrderGroup
        {
            var (page, total) = Find<T>(keyword, filter);
            return Task.FromResult(new OrderSearchResults<T>(page.Cast<T>().ToList(), total));
        }

        public Task<OrderFilterResults> FilterAsync<T>(string keyword, OrderSearchFilter filter, CancellationToken cancellationToken) where T : IOrderGroup
        {
            var (page, total) = Find<T>(keyword, filter);
            return Task.FromResult(new OrderFilterResults(page.Select(o => o.OrderGroupId).ToList(), total));
        }

        private (List<PurchaseOrder> Page, int Total) Find<T>(string keyword, OrderSearchFilter filter)
        {
            var statuses = filter.Statuses?.ToList();
            var markets = filter.MarketIds?.Select(m => new MarketId(m)).ToList();
            var matches = repository.LoadAll()
                .Where(o => o is T)
                .Where(o => string.IsNullOrWhiteSpace(keyword) || MatchesKeyword(o, keyword.Trim()))
                .Where(o => statuses is null || statuses.Contains(o.OrderStatus))
                .Where(o => markets is null || markets.Contains(o.MarketId))
                .Where(o => filter.CreatedFrom is null || o.Created >= filter.CreatedFrom)
                .Where(o => filter.CreatedTo is null || o.Created <= filter.CreatedTo)
                .Where(o => filter.SiteId is null || string.Equals(o.GetSiteId(), filter.SiteId, StringComparison.OrdinalIgnoreCase))
                .Where(o => filter.CustomerId is null || o.CustomerId == filter.CustomerId)
                .OrderByDescending(o => o.Created).ThenByDescending(o => o.OrderGroupId)
                .ToList();
            var page = matches.Skip(Math.Max(filter.StartingIndex, 0)).Take(Math.Max(filter.RecordsToRetrieve, 0)).ToList();
            return (page, filter.ReturnTotalCount ? matches.Count : 0);
        }

        private static bool MatchesKeyword(PurchaseOrder order, string keyword) =>
            new[] { order.OrderNumber, order.CustomerName, order.CustomerEmail }
                .Concat(order.Forms.SelectMany(f => f.Payments).Select(p => p.BillingAddress?.Email))
                .Concat(order.Forms.SelectMany(f => f.Shipments).Select(s => s.ShipmentTrackingNumber))
                .Any(text => text?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true);
    }
}
