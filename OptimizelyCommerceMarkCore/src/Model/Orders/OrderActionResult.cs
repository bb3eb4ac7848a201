/*
 * Reports the outcome of an action on a whole order (cancel, hold, resume): whether it was applied,
 * the order it concerned, its status before and after, a message for the user and the order's
 * Order Management link. On a refusal both statuses carry the unchanged status.
 */
namespace Optimizely.Commerce.Mark.Core.Model.Orders;

public class OrderActionResult
{
    public bool Success { get; set; }
    public int OrderGroupId { get; set; }
    public string? OrderNumber { get; set; }
    public string? PreviousStatus { get; set; }
    public string? NewStatus { get; set; }
    public string? Message { get; set; }
    public string? AddressUrl { get; set; }
}
