/*
 * Carries a request to move one or more shipments of an order to a new status in a single call.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Optimizely.Opal.Tools;
using System.Text.Json.Serialization;

namespace Optimizely.Commerce.Mark.Core.Model.Orders;

public class ShipmentStatusUpdateModel
{
    [Required]
    [Description("Required. The parent order number (e.g. 'PO-2024-001').")]
    public string OrderNumber { get; set; } = string.Empty;

    /// <summary>
    /// The ids arrive as one text value such as '12,13'; this class neither splits nor checks them.
    /// </summary>
    [Description(
        "Optional. The shipments to update, as comma-separated identifiers: '12' for ONE, '12,13' for SEVERAL in ONE request (so the user confirms once instead of once per shipment). "
        + "Omit to update EVERY shipment in the order.")]
    public string? ShipmentIds { get; set; }

    [Required]
    [Description("Required. The target shipment status. Sequence: 'InventoryAssigned' -> 'Released' -> 'Packing' -> 'Shipped', or 'Cancelled'.")]
    public string NewStatus { get; set; } = string.Empty;

    /// <summary>
    /// Excluded from JSON, so only code sets it.
    /// </summary>
    [JsonIgnore]
    public string? RequestedBy { get; set; }
}
