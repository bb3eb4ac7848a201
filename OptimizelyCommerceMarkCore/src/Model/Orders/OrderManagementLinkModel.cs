/*
 * Pairs an order's identifiers with a return URL and a message for the user.
 */
namespace Optimizely.Commerce.Mark.Core.Model.Orders;

public class OrderManagementLinkModel
{
    public int OrderGroupId { get; set; }
    public string OrderNumber { get; set; } = null!;
    public string ReturnUrl { get; set; } = null!;
    public string Message { get; set; } = null!;
}
