/*
 * Stand-in for the platform's inventory (Mediachase.Commerce.InventoryService): stock records per
 * entry code and warehouse held in memory, and the serializer for the inventory operation keys an
 * order's shipments keep for the requests made on their lines.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace Mediachase.Commerce.InventoryService
{
    public class InventoryRecord
    {
        public string CatalogEntryCode { get; set; } = string.Empty;
        public string WarehouseCode { get; set; } = string.Empty;
        public bool IsTracked { get; set; } = true;
        public decimal PurchaseAvailableQuantity { get; set; }
        public decimal AdditionalQuantity { get; set; }
        public decimal BackorderAvailableQuantity { get; set; }
        public decimal PreorderAvailableQuantity { get; set; }

        internal InventoryRecord Copy() => (InventoryRecord)MemberwiseClone();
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

    public interface IInventoryService
    {
        InventoryRecord? Get(string catalogEntryCode, string? warehouseCode);
        IList<InventoryRecord> QueryByEntry(IEnumerable<string> catalogEntryCodes);
        void Save(IEnumerable<InventoryRecord> records);
    }

    /// <summary>Holds one record per code and warehouse; readers get copies, Save replaces.</summary>
    public class InventoryServiceStandIn : IInventoryService
    {
        private readonly ConcurrentDictionary<(string, string), InventoryRecord> _records = new();

        private static (string, string) Key(string code, string? warehouse) =>
            (code.ToUpperInvariant(), (warehouse ?? string.Empty).ToUpperInvariant());

        public InventoryRecord? Get(string catalogEntryCode, string? warehouseCode) =>
            _records.TryGetValue(Key(catalogEntryCode, warehouseCode), out var record) ? record.Copy() : null;

        public IList<InventoryRecord> QueryByEntry(IEnumerable<string> catalogEntryCodes)
        {
            var codes = new HashSet<string>(catalogEntryCodes, StringComparer.OrdinalIgnoreCase);
            return _records.Values.Where(r => codes.Contains(r.CatalogEntryCode)).Select(r => r.Copy()).ToList();
        }

        public void Save(IEnumerable<InventoryRecord> records)
        {
            foreach (var record in records)
            {
                _records[Key(record.CatalogEntryCode, record.WarehouseCode)] = record.Copy();
            }
        }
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
