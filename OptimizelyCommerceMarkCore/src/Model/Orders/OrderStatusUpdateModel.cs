/*
 * Carries a request to move one order to a new status, with an optional audit note.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Core.Model.Orders;

public class OrderStatusUpdateModel
{
    /// <summary>
    /// Required has effect only where data-annotation validation runs; the string.Empty default
    /// makes an unset value empty, not null.
    /// </summary>
    [Required]
    [Description("Required. The order number of the order to update (e.g., 'PO-2024-001').")]
    public string OrderNumber { get; set; } = string.Empty;

    [Required]
    [Description(
        "Required. The target order status. Use 'OnHold' to place an InProgress or PartiallyShipped "
        + "order on hold; use the exact pre-hold status ('InProgress' or 'PartiallyShipped') to resume a held order.")]
    public string NewStatus { get; set; } = string.Empty;

    [Description("Optional. A note recorded with the status change in the order audit trail.")]
    public string? Note { get; set; }

    /// <summary>
    /// JsonIgnore keeps RequestedBy out of JSON in both directions, so a caller's payload cannot
    /// set it and code must fill it in.
    /// </summary>
    [JsonIgnore]
    public string? RequestedBy { get; set; }
}
