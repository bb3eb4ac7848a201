/*
 * Names one line to return by its catalog code; a null Quantity is kept distinct from an explicit
 * zero.
 */
using System.ComponentModel;

namespace Optimizely.Commerce.Mark.Core.Model.Orders;

public class ReturnLineItemModel
{
    [Description("Required. The catalog entry code (SKU) of the line item to return.")]
    public string LineItemCode { get; set; } = string.Empty;

    [Description("Optional. Quantity to return. Defaults to the full ordered quantity when omitted.")]
    public decimal? Quantity { get; set; }
}
