/*
 * Stand-in for the platform's inventory as orders use it (Mediachase.Commerce.InventoryService):
 * reading and saving one stock record, the quantity sellable beyond stock, and the serializer for
 * the inventory operation keys an order's shipments keep for the requests made on their lines.
 */
using System.Globalization;

namespace Mediachase.Commerce.InventoryService
{
    public partial class InventoryRecord
    {
        /// <summary>Stock that may be sold beyond the purchase-available quantity.</summary>
        public decimal AdditionalQuantity { get; set; }

        internal InventoryRecord Copy() => (InventoryRecord)MemberwiseClone();
    }

    public partial interface IInventoryService
    {
        InventoryRecord? Get(string catalogEntryCode, string? warehouseCode);
        void Save(InventoryRecord record);
    }

    public partial class InventoryServiceStandIn
    {
        /// <summary>A copy of the record for the code in the warehouse; Save stores a change.</summary>
        public InventoryRecord? Get(string catalogEntryCode, string? warehouseCode)
        {
            lock (_records)
            {
                var record = _records.FirstOrDefault(r => string.Equals(r.CatalogEntryCode, catalogEntryCode, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(r.WarehouseCode, warehouseCode, StringComparison.OrdinalIgnoreCase));
                return record is null ? null : record.Copy();
            }
        }
    }

    public enum InventoryRequestType
    {
        Purchase,
        Backorder,
        Preorder,
        Cancel,
        Complete,
    }

    /// <summary>What one inventory request changed.</summary>
    public class InventoryChange
    {
        public string CatalogEntryCode { get; set; } = string.Empty;
        public string WarehouseCode { get; set; } = string.Empty;
        public decimal PurchaseRequestedChange { get; set; }
        public decimal BackorderRequestedChange { get; set; }
    }
}

namespace Mediachase.Commerce.InventoryService.BusinessLogic
{
    /// <summary>Writes an inventory request as "type;code;warehouse;purchase;backorder" and reads it back.</summary>
    public class OperationKeySerializer
    {
        public string Serialize(InventoryRequestType requestType, InventoryChange change) =>
            string.Join(';', requestType, change.CatalogEntryCode, change.WarehouseCode,
                change.PurchaseRequestedChange.ToString(CultureInfo.InvariantCulture),
                change.BackorderRequestedChange.ToString(CultureInfo.InvariantCulture));

        public bool TryDeserialize(string operationKey, out InventoryRequestType requestType, out InventoryChange change)
        {
            change = new InventoryChange();
            requestType = default;
            var parts = (operationKey ?? string.Empty).Split(';');
            if (parts.Length != 5
                || !Enum.TryParse(parts[0], ignoreCase: true, out requestType)
                || !decimal.TryParse(parts[3], NumberStyles.Number, CultureInfo.InvariantCulture, out var purchase)
                || !decimal.TryParse(parts[4], NumberStyles.Number, CultureInfo.InvariantCulture, out var backorder))
            {
                return false;
            }

            change = new InventoryChange
            {
                CatalogEntryCode = parts[1],
                WarehouseCode = parts[2],
                PurchaseRequestedChange = purchase,
                BackorderRequestedChange = backorder,
            };
            return true;
        }
    }
}
