/*
 * Reports which lines of an order may still be returned, together with the allowed return reasons,
 * so that a later return request can be built from it. The outer result names the order twice, by
 * number and by group id, and defaults to Success false with empty lists.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Optimizely.Commerce.Mark.Core.Model.Orders;

/// <summary>Result of looking up the returnable items of an order, ready to feed into <see cref="ReturnInitModel"/>.</summary>
public class ReturnableItemsResult
{
    [Description("Whether the order has line items that can still be returned.")]
    public bool Success { get; set; }

    [Description("The source order number.")]
    public string? OrderNumber { get; set; }

    [Description("The source order group identifier.")]
    public int SourceOrderId { get; set; }

    [Description("A human-readable message describing the result.")]
    public string? Message { get; set; }

    [Description("The line items that can still be returned.")]
    public List<ReturnableItemModel> Items { get; set; } = new();

    /// <summary>
    /// The property is declared as a read-only list, so consumers see the reasons without being
    /// able to add to them through this interface.
    /// </summary>
    [Description("The configured return reasons to choose from.")]
    public IReadOnlyList<string> ReturnReasons { get; set; } = new List<string>();
}

/// <summary>A line item of the source order that can still be returned.</summary>
public class ReturnableItemModel
{
    [Description("The catalog entry code of the line item.")]
    public string LineItemCode { get; set; } = string.Empty;

    [Description("The display name of the line item.")]
    public string? DisplayName { get; set; }

    [Description("The quantity originally ordered.")]
    public decimal OrderedQuantity { get; set; }

    [Description("The quantity already returned by previous returns.")]
    public decimal ReturnedQuantity { get; set; }

    /// <summary>
    /// Nothing here ties ReturnableQuantity to OrderedQuantity minus ReturnedQuantity; the three
    /// values are stored as given.
    /// </summary>
    [Description("The quantity that can still be returned.")]
    public decimal ReturnableQuantity { get; set; }
}
