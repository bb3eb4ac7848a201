/*
 * Reports a shipment status change: one overall outcome with the order's own status transition,
 * plus one ShipmentUpdateOutcome per shipment touched, each saying whether its change was applied.
 * ShipmentId is nullable, so a result may name no single shipment.
 */
using System.Collections.Generic;

namespace Optimizely.Commerce.Mark.Core.Model.Orders;

public class ShipmentActionResult
{
    public bool Success { get; set; }
    public string? OrderNumber { get; set; }
    public int? ShipmentId { get; set; }
    public string? PreviousStatus { get; set; }
    public string? NewStatus { get; set; }
    public bool OrderAutoCompleted { get; set; }
    public string? OrderPreviousStatus { get; set; }
    public string? OrderNewStatus { get; set; }
    public string? Message { get; set; }
    public IList<ShipmentUpdateOutcome> Shipments { get; set; } = new List<ShipmentUpdateOutcome>();
}

public class ShipmentUpdateOutcome
{
    public int ShipmentId { get; set; }
    public bool Applied { get; set; }
    public string? PreviousStatus { get; set; }
    public string? NewStatus { get; set; }
    public string? Message { get; set; }
}
