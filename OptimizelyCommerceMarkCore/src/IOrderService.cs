/*
 * Asynchronous contract for order work: searching orders, reading one by order number, cancelling,
 * and changing order and shipment status. It also starts returns and lists return reasons and
 * returnable items. The two link builders take a numeric order group id, while the detail and
 * returnable-item reads take an order number.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Optimizely.Commerce.Mark.Core.Model.Orders;

namespace Optimizely.Commerce.Mark.Core;

internal interface IOrderService
{
    Task<OrderSearchResultModel> FilterOrdersAsync(OrderFilterModel filter);
    Task<OrderDetailModel> GetOrderDetailAsync(string orderNumber);
    Task<OrderActionResult> CancelOrderAsync(OrderCancelModel model);
    Task<OrderActionResult> UpdateOrderStatusAsync(OrderStatusUpdateModel model);
    Task<ShipmentActionResult> UpdateShipmentStatusAsync(ShipmentStatusUpdateModel model);
    Task<ReturnInitResult> InitializeReturnAsync(ReturnInitModel model);
    Task<IReadOnlyList<string>> GetReturnReasonsAsync();
    Task<ReturnableItemsResult> GetReturnableItemsAsync(string orderNumber);
    Task<OrderManagementLinkModel> GenerateReturnLinkAsync(int orderGroupId);
    Task<OrderManagementLinkModel> GenerateOrderDetailLinkAsync(int orderGroupId);
}
