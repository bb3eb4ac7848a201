/*
 * Carries a request to open a return against a shipped order: the source order, the lines and
 * quantities to return, and a reason.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Optimizely.Opal.Tools;
using System.Text.Json.Serialization;

namespace Optimizely.Commerce.Mark.Core.Model.Orders;

public class ReturnInitModel
{
    [Description("Required. The source order number (e.g., 'PO-2024-001'). The order must have at least one shipped shipment.")]
    public string OrderNumber { get; set; } = string.Empty;

    [Description("Optional. The line items to return, each with a code and optional quantity.")]
    public List<ReturnLineItemModel> LineItems { get; set; } = new();

    [Description("Optional. The reason for the return.")]
    public string ReturnReason { get; set; } = string.Empty;

    /// <summary>
    /// JsonIgnore means the payload cannot set RequestedBy, so it is filled in by code.
    /// </summary>
    [JsonIgnore]
    public string? RequestedBy { get; set; }
}
