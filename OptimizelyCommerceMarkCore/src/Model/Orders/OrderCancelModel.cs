/*
 * Carries a confirmed request to cancel one order, with an optional reason for the audit trail.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Optimizely.Commerce.Mark.Core.Model.Orders;

public class OrderCancelModel
{
    [Required]
    [Description("Required. The order number of the order to cancel (e.g., 'PO-2024-001').")]
    public string OrderNumber { get; set; } = string.Empty;

    [Description("Optional. Cancellation reason recorded in the order audit trail.")]
    public string? Reason { get; set; }

    /// <summary>
    /// JsonIgnore keeps RequestedBy out of JSON in both directions, so code fills it in from the
    /// verified caller.
    /// </summary>
    [JsonIgnore]
    public string? RequestedBy { get; set; }
}
