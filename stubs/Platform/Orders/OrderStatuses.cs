/*
 * Stand-in for the platform's order vocabulary (Mediachase.Commerce.Orders, Mediachase.Commerce.Inventory):
 * order and shipment statuses as named values with TryParse, return form statuses, payment types
 * and the line item's inventory tracking status.
 */
namespace Mediachase.Commerce.Orders
{
    /// <summary>An order status; values compare by name, ignoring case.</summary>
    public sealed class OrderStatus : IEquatable<OrderStatus>
    {
        private static readonly List<OrderStatus> All = new();

        public static readonly OrderStatus AwaitingExchange = new("AwaitingExchange");
        public static readonly OrderStatus Cancelled = new("Cancelled");
        public static readonly OrderStatus Completed = new("Completed");
        public static readonly OrderStatus InProgress = new("InProgress");
        public static readonly OrderStatus OnHold = new("OnHold");
        public static readonly OrderStatus PartiallyShipped = new("PartiallyShipped");

        private OrderStatus(string name)
        {
            Name = name;
            All.Add(this);
        }

        public string Name { get; }

        /// <summary>
        /// The platform's OrderStatus is an enum; this stub makes it a class instead. TryParse here
        /// matches the six names ignoring case. When nothing matches, null included, it sets status
        /// to null and returns false.
        /// </summary>
        public static bool TryParse(string? name, out OrderStatus status)
        {
            status = All.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))!;
            return status is not null;
        }

        public bool Equals(OrderStatus? other) => other is not null && string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object? obj) => Equals(obj as OrderStatus);

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Name);

        public override string ToString() => Name;
    }

    /// <summary>A shipment status, with the numeric id the order screens show beside the name.</summary>
    public sealed class OrderShipmentStatus : IEquatable<OrderShipmentStatus>
    {
        private static readonly List<OrderShipmentStatus> All = new();

        public static readonly OrderShipmentStatus AwaitingInventory = new(1, "AwaitingInventory");
        public static readonly OrderShipmentStatus InventoryAssigned = new(2, "InventoryAssigned");
        public static readonly OrderShipmentStatus Released = new(3, "Released");
        public static readonly OrderShipmentStatus Packing = new(4, "Packing");
        public static readonly OrderShipmentStatus Shipped = new(5, "Shipped");
        public static readonly OrderShipmentStatus OnHold = new(6, "OnHold");
        public static readonly OrderShipmentStatus Cancelled = new(7, "Cancelled");

        private OrderShipmentStatus(int id, string name)
        {
            Id = id;
            Name = name;
            All.Add(this);
        }

        public int Id { get; }

        public string Name { get; }

        public static IReadOnlyList<OrderShipmentStatus> RegisteredStatuses => All;

        public bool Equals(OrderShipmentStatus? other) => other is not null && Id == other.Id;

        public override bool Equals(object? obj) => Equals(obj as OrderShipmentStatus);

        public override int GetHashCode() => Id;

        public override string ToString() => Name;
    }

    public enum ReturnFormStatus
    {
        Pending,
        AwaitingStockReturn,
        AwaitingCompletion,
        Complete,
        Canceled,
    }

    public enum PaymentType
    {
        CreditCard,
        CashCard,
        Invoice,
        GiftCard,
        Other,
    }
}

namespace Mediachase.Commerce.Inventory
{
    public enum InventoryTrackingStatus
    {
        Enabled,
        Disabled,
        Ignored,
    }
}
