/*
 * Adapts Optimizely Commerce purchase orders to an assistant's order tools: search, order detail,
 * hold and resume, cancellation, moving shipments forward, returns and Order Management links.
 * Every public operation first finds the order, either by keyword search plus an exact
 * order-number check or directly by group id. It then validates the request and reports a refusal
 * as a result object with a message rather than by throwing. Changing operations edit the loaded
 * order, append an order note naming the resolved actor, and call the repository save only on
 * their success path. Hold and resume share a pre-hold marker that is kept both as an extended
 * property and as a hidden note.
 */
using System.Globalization;
using System.IO;
using System.Collections;
using System.Security.Claims;
using EPiServer.Commerce.Catalog.Linking;
using EPiServer.Commerce.Catalog;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Commerce.Marketing;
using EPiServer.Commerce.Order;
using EPiServer.Commerce.Order.Internal;
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.Shell;
using EPiServer.Web.Routing;
using Optimizely.Commerce.Mark.Core.Model.Orders;
using Mediachase.Commerce;
using Mediachase.Commerce.Inventory;
using Mediachase.Commerce.InventoryService;
using Mediachase.Commerce.Orders;
using Mediachase.Commerce.Orders.Dto;
using Mediachase.Commerce.Orders.Managers;
using Mediachase.Commerce.Customers;
using Mediachase.Commerce.Pricing;

namespace Optimizely.Commerce.Mark.Core.Internal;

/// <summary>
/// Default in-process order service backed by Optimizely Commerce services:
/// EPiServer.Commerce.Order.Internal.IOrderSearchAsyncService (paged order search),
/// IOrderRepository (order lookup/save), IPurchaseOrderProcessor (cancel),
/// IOrderGroupFactory (notes), and Mediachase.Commerce.Markets.IMarketService
/// (market lookup). Find-order search backs filtered_orders, Commerce
/// repositories back order_detail and order_cancel, and Order Management URLs
/// back order_management_link.
/// </summary>
[EPiServer.ServiceLocation.ServiceConfigurationAttribute(
    ServiceType = typeof(IOrderService),
    Lifecycle = EPiServer.ServiceLocation.ServiceInstanceScope.Transient)]
internal class DefaultOrderService : IOrderService
{
    /// <summary>
    /// Page size used when the caller gives no size, zero or a negative number; see
    /// NormalizeMaxResults.
    /// </summary>
    private const int DefaultMaxResults = 50;
    /// <summary>
    /// Upper bound on page size, so a request for 250 results is cut to 100. AddOrderNote also uses
    /// this value as the maximum length of a note title.
    /// </summary>
    private const int MaxAllowedResults = 100;
    /// <summary>
    /// Pick-list id passed when a shipment is moved to Packing; every shipment gets this same
    /// value.
    /// </summary>
    private const int DefaultPickListId = 0;
    /// <summary>
    /// Last fallback actor for notes: the current principal's identity name, or the literal Mark
    /// when that name is null. ResolveActor reaches it only after both the authenticated name and
    /// the requested actor turn out blank.
    /// </summary>
    private static string User => PrincipalInfo.CurrentPrincipal.Identity?.Name ?? "Mark";

    // Property key and note type that record an order's status before it was put on hold,
    // so that a later resume can be checked against it.
    private const string PreHoldStatusPropertyKey = "MarkPreHoldStatus";
    /// <summary>
    /// The same string serves as the property key and as the marker note type. It is also listed in
    /// SystemPropertyKeys, so order detail never shows it as a custom property, and MapOrderNotes
    /// drops notes of this type.
    /// </summary>
    private const string PreHoldStatusNoteType = "MarkPreHoldStatus";

    /// <summary>
    /// Resolves the actor recorded on note entries. Prefers the current authenticated user
    /// from <see cref="PrincipalInfo"/> (a <see cref="ClaimsIdentity"/>), then an explicitly
    /// requested audit actor when no user is authenticated, falling back to "Mark".
    /// </summary>
    private static string ResolveActor(string requestedBy)
    {
        // An authenticated user with a non-blank name always wins, so requestedBy is ignored
        // whenever such a user is present.
        var identity = PrincipalInfo.CurrentPrincipal?.Identity;
        if (identity is { IsAuthenticated: true } && !string.IsNullOrWhiteSpace(identity.Name))
            return identity.Name;

        // Consulted only when there is no authenticated named user; blank or whitespace values
        // fall through to User.
        if (!string.IsNullOrWhiteSpace(requestedBy))
            return requestedBy;

        return User;
    }

        /// <summary>
        /// Every dependency is assigned once in the constructor and never reassigned. The class is
        /// registered with a transient lifecycle, so each resolution gets its own instance holding
        /// these references.
        /// </summary>
        private readonly EPiServer.Commerce.Order.Internal.IOrderSearchAsyncService _orderSearchService;
    private readonly EPiServer.Commerce.Order.IOrderRepository _orderRepository;
    private readonly EPiServer.Commerce.Order.IPurchaseOrderProcessor _purchaseOrderProcessor;
    private readonly EPiServer.Commerce.Order.IShipmentProcessor _shipmentProcessor;
    private readonly EPiServer.Commerce.Order.IOrderGroupFactory _orderGroupFactory;
    private readonly EPiServer.Commerce.Order.IPurchaseOrderFactory _purchaseOrderFactory;
    private readonly EPiServer.Commerce.Order.IReturnOrderService _returnOrderService;
    private readonly EPiServer.Applications.IApplicationResolver _applicationResolver;
    private readonly Mediachase.Commerce.Markets.IMarketService _marketService;
    private readonly Mediachase.Commerce.InventoryService.IInventoryService _inventoryService;
    /// <summary>
    /// Decodes the inventory operation keys stored on a shipment; HasInventoryToRelease uses it to
    /// add up backorder requests.
    /// </summary>
    private readonly Mediachase.Commerce.InventoryService.BusinessLogic.OperationKeySerializer _operationKeySerializer;
    /// <summary>
    /// The form calculator and the shipping calculator are used only to build the totals shown in
    /// order detail.
    /// </summary>
    private readonly EPiServer.Commerce.Order.IOrderFormCalculator _orderFormCalculator;
    private readonly EPiServer.Commerce.Order.IShippingCalculator _shippingCalculator;
    private readonly EPiServer.IContentLoader _contentLoader;
    /// <summary>
    /// The reference converter, content loader and thumbnail resolver turn a line item's code into
    /// its catalog entry, for the thumbnail, availability and selected options in MapLineItem.
    /// </summary>
    private readonly Mediachase.Commerce.Catalog.ReferenceConverter _referenceConverter;
    private readonly EPiServer.Commerce.Catalog.ThumbnailUrlResolver _thumbnailUrlResolver;

    public DefaultOrderService(
        EPiServer.Commerce.Order.Internal.IOrderSearchAsyncService orderSearchService,
        EPiServer.Commerce.Order.IOrderRepository orderRepository,
        EPiServer.Commerce.Order.IPurchaseOrderProcessor purchaseOrderProcessor,
        EPiServer.Commerce.Order.IShipmentProcessor shipmentProcessor,
        EPiServer.Commerce.Order.IOrderGroupFactory orderGroupFactory,
        EPiServer.Commerce.Order.IPurchaseOrderFactory purchaseOrderFactory,
        EPiServer.Commerce.Order.IReturnOrderService returnOrderService,
        EPiServer.Applications.IApplicationResolver applicationResolver,
        Mediachase.Commerce.Markets.IMarketService marketService,
        Mediachase.Commerce.InventoryService.IInventoryService inventoryService,
        Mediachase.Commerce.InventoryService.BusinessLogic.OperationKeySerializer operationKeySerializer,
        EPiServer.Commerce.Order.IOrderFormCalculator orderFormCalculator,
        EPiServer.Commerce.Order.IShippingCalculator shippingCalculator,
        EPiServer.IContentLoader contentLoader,
        Mediachase.Commerce.Catalog.ReferenceConverter referenceConverter,
        EPiServer.Commerce.Catalog.ThumbnailUrlResolver thumbnailUrlResolver)
    {
        _orderSearchService = orderSearchService;
        _orderRepository = orderRepository;
        _purchaseOrderProcessor = purchaseOrderProcessor;
        _shipmentProcessor = shipmentProcessor;
        _orderGroupFactory = orderGroupFactory;
        _purchaseOrderFactory = purchaseOrderFactory;
        _returnOrderService = returnOrderService;
        _applicationResolver = applicationResolver;
        _marketService = marketService;
        _inventoryService = inventoryService;
        _operationKeySerializer = operationKeySerializer;
        _orderFormCalculator = orderFormCalculator;
        _shippingCalculator = shippingCalculator;
        _contentLoader = contentLoader;
        _referenceConverter = referenceConverter;
        _thumbnailUrlResolver = thumbnailUrlResolver;
    }

    /// <inheritdoc />
    public async Task<Model.Orders.OrderSearchResultModel> FilterOrdersAsync(Model.Orders.OrderFilterModel filter)
    {
        // Paging is normalised first so that the same start index and page size go to the search
        // and back into the result model. For example, a start of -5 with a maximum of 0 searches
        // from 0 with a page of 50.
        var startIndex = NormalizeStartIndex(filter.StartIndex);
        var pageSize = NormalizeMaxResults(filter.MaxResults);
        var orderSearchFilter = new EPiServer.Commerce.Order.OrderSearchFilter
        {
            StartingIndex = startIndex,
            RecordsToRetrieve = pageSize,
            ReturnTotalCount = true
        };

        // An unparseable status is ignored rather than refused, so the search then covers all
        // statuses. The same holds for an unparseable customer id and for dates that TryParseDate
        // rejects.
        if (!string.IsNullOrWhiteSpace(filter.Status)
            && OrderStatus.TryParse(filter.Status, out var orderStatus))
        {
            orderSearchFilter.Statuses = new[] { orderStatus };
        }

        // The market id is passed through unchecked as the only allowed market.
        if (!string.IsNullOrWhiteSpace(filter.MarketId))
            orderSearchFilter.MarketIds = new[] { filter.MarketId };

        // Start dates are moved back to midnight and end dates forward to the last tick of their
        // day, so an end date includes orders created at any time on that day.
        if (TryParseDate(filter.StartDate, isEndDate: false, out var createdFrom))
            orderSearchFilter.CreatedFrom = createdFrom;

        if (TryParseDate(filter.EndDate, isEndDate: true, out var createdTo))
            orderSearchFilter.CreatedTo = createdTo;

        if (!string.IsNullOrWhiteSpace(filter.SiteId))
            orderSearchFilter.SiteId = filter.SiteId;

        if (!string.IsNullOrWhiteSpace(filter.CustomerId)
            && Guid.TryParse(filter.CustomerId, out var customerId))
        {
            orderSearchFilter.CustomerId = customerId;
        }

        // Only one text term reaches the search: the order number if given, otherwise the customer
        // name, otherwise the email. A request with both an order number and an email therefore
        // searches on the number alone.
        var keyword = FirstNonEmpty(filter.OrderNumber, filter.CustomerName, filter.Email) ?? string.Empty;
        // The result carries a total count because ReturnTotalCount is set on the filter above.
        var searchResults = await _orderSearchService
            .SearchAsync<EPiServer.Commerce.Order.IPurchaseOrder>(keyword, orderSearchFilter, CancellationToken.None)
            .ConfigureAwait(false);

        // Resolved once per search and reused for every summary, so each row can carry its Order
        // Management link.
        var baseUrl = GetSiteBaseUrl();

        // The model receives the total from the search rather than the page length, so callers can
        // page through the rest.
        return Model.Orders.OrderSearchResultModel.Create(
            searchResults.Orders.Select(order => MapSummary(order, baseUrl)).ToList(),
            searchResults.TotalRecords,
            startIndex,
            pageSize);
    }

    /// <inheritdoc />
    public async Task<Model.Orders.OrderDetailModel?> GetOrderDetailAsync(string orderNumber)
    {
        // Returns null both for a blank number and for a number with no exact match among the
        // search hits.
        var order = await LoadPurchaseOrderByNumberAsync(orderNumber).ConfigureAwait(false);
        return order is null ? null : MapDetail(order);
    }

    /// <inheritdoc />
    public async Task<Model.Orders.OrderActionResult> CancelOrderAsync(Model.Orders.OrderCancelModel model)
    {
        var order = await LoadPurchaseOrderByNumberAsync(model.OrderNumber).ConfigureAwait(false);

        // This guard covers both a number that was not found and an order without a group id. Both
        // report the same message, and the status fields are null when no order was loaded.
        if (order?.OrderLink?.OrderGroupId is null)
        {
            return new Model.Orders.OrderActionResult
            {
                Success = false,
                OrderGroupId = 0,
                OrderNumber = order?.OrderNumber,
                PreviousStatus = order?.OrderStatus?.Name,
                NewStatus = order?.OrderStatus?.Name,
                Message = "Order group ID is missing; cannot cancel."
            };
        }

        var baseUrl = GetSiteBaseUrl();
        var orderGroupId = order.OrderLink?.OrderGroupId ?? 0;
        var previousStatus = order.OrderStatus;
        // The detail link is built only when a base URL was resolved and the id is positive;
        // otherwise results carry an empty AddressUrl.
        var url = string.Empty;
        if (!string.IsNullOrEmpty(baseUrl) && orderGroupId > 0)
        {
            url = $"{baseUrl}#/orders/{orderGroupId}?tab=details";
        }

        // Block the cancel once any shipment has shipped.
        var blockingShipment = order.Forms
            .SelectMany(f => f.Shipments)
            .FirstOrDefault(s => s.OrderShipmentStatus == OrderShipmentStatus.Shipped);
        // A shipped shipment refuses the cancel before the Commerce rule runs, and the message
        // names that shipment, for example 'Cannot cancel: shipment 12 is already Shipped.'
        if (blockingShipment is not null)
        {
            return new Model.Orders.OrderActionResult
            {
                Success = false,
                OrderGroupId = orderGroupId,
                OrderNumber = order.OrderNumber,
                PreviousStatus = previousStatus?.Name,
                NewStatus = previousStatus?.Name,
                Message = $"Cannot cancel: shipment {blockingShipment.ShipmentId} is already Shipped.",
                AddressUrl = url
            };
        }

        // When the Commerce rule refuses, the order is also checked for an exchange parent, so the
        // message and the link can send the admin to the original order.
        if (!order.CanBeCancelled())
        {
            var isExchange = TryGetExchangeParentId(order, out var exchangeParentId);

            return new Model.Orders.OrderActionResult
            {
                Success = false,
                OrderGroupId = orderGroupId,
                OrderNumber = order.OrderNumber,
                PreviousStatus = previousStatus?.Name,
                NewStatus = previousStatus?.Name,
                Message = DescribeCancelRefusal(previousStatus?.Name, isExchange),

                // A refused exchange order must send the admin to the order the return lives on, not the exchange they are already on.
                AddressUrl = isExchange && !string.IsNullOrEmpty(baseUrl)
                    ? $"{baseUrl}#/orders/{exchangeParentId}?tab=details"
                    : url
            };
        }

        // The note is added after the cancel and before the save, so the saved order carries both
        // the cancellation and the note.
        _purchaseOrderProcessor.CancelOrder(order);

        var actor = ResolveActor(model.RequestedBy);
        // A blank reason becomes 'Order cancelled', so the note always has detail text.
        var reasonNote = string.IsNullOrWhiteSpace(model.Reason) ? "Order cancelled" : model.Reason;
        AddOrderNote(order, actor, title: "Order cancelled from Mark by " + actor, detail: reasonNote);

        await _orderRepository.SaveAsync(order, CancellationToken.None).ConfigureAwait(false);

        // NewStatus is read from the order after the cancel and falls back to the Cancelled name
        // if the status is null.
        return new Model.Orders.OrderActionResult
        {
            Success = true,
            OrderGroupId = orderGroupId,
            OrderNumber = order.OrderNumber,
            PreviousStatus = previousStatus?.Name,
            NewStatus = (order.OrderStatus ?? OrderStatus.Cancelled).Name,
            Message = "Order cancelled successfully",
            AddressUrl = url
        };
    }

    /// <summary>
    /// Resolves the order a refused cancel should point the admin at when this order is an
    /// exchange order created from a return. Returns false for an order without a parent
    /// (ParentOrderGroupId of 0) and when the parent order cannot be loaded, so those fall
    /// through to the current order's own link.
    /// </summary>
    private bool TryGetExchangeParentId(IPurchaseOrder order, out int parentOrderGroupId)
    {
        // The out value stays 0 on every path that returns false.
        parentOrderGroupId = 0;

        // Only the concrete PurchaseOrder exposes ParentOrderGroupId; any other IPurchaseOrder
        // implementation is treated as not being an exchange.
        var purchaseOrder = order as PurchaseOrder;
        if (purchaseOrder is null || purchaseOrder.ParentOrderGroupId <= 0)
            return false;

        // A parent id that does not load is not reported, so the refusal falls back to the link of
        // this order.
        if (_orderRepository.Load<EPiServer.Commerce.Order.IPurchaseOrder>(purchaseOrder.ParentOrderGroupId) is null)
            return false;

        parentOrderGroupId = purchaseOrder.ParentOrderGroupId;
        return true;
    }

    /// <summary>
    /// Describes why an order cannot be cancelled, leading with the order state and, for an
    /// exchange order, pointing at the return on the original order.
    /// </summary>
    internal static string DescribeCancelRefusal(string? currentStatus, bool isExchangeOrder)
    {
        // For example, status Completed gives 'Order is already Completed and cannot be
        // cancelled.', and a blank status gives the generic sentence.
        var reason = string.IsNullOrWhiteSpace(currentStatus)
            ? "Order is in a state that cannot be cancelled."
            : $"Order is already {currentStatus} and cannot be cancelled.";

        if (!isExchangeOrder)
            return reason;

        // Exchange orders get one more sentence appended that points at the return on the original
        // order.
        return $"{reason} This is an exchange order created from a return on another order, so cancel that return on the original order instead.";
    }

    private async Task<EPiServer.Commerce.Order.IPurchaseOrder?> LoadPurchaseOrderByNumberAsync(string orderNumber)
    {
        // A blank number returns null without querying the search service.
        if (string.IsNullOrWhiteSpace(orderNumber))
            return null;

        // At most ten hits are examined and no total is counted, so an exact match ranked beyond
        // the tenth hit is not found.
        var filter = new EPiServer.Commerce.Order.OrderSearchFilter
        {
            StartingIndex = 0,
            RecordsToRetrieve = 10,
            ReturnTotalCount = false
        };

        // The filter result yields group ids only, so each hit is loaded in turn below.
        var result = await _orderSearchService
            .FilterAsync<EPiServer.Commerce.Order.IPurchaseOrder>(orderNumber, filter, CancellationToken.None)
            .ConfigureAwait(false);

        foreach (var orderGroupId in result.OrderIds)
        {
            var order = await _orderRepository
                .LoadAsync<EPiServer.Commerce.Order.IPurchaseOrder>(orderGroupId, CancellationToken.None)
                .ConfigureAwait(false);

            // Search hits are not taken as exact matches. A hit is accepted only when its order
            // number equals the requested one, ignoring case, and the first such hit wins.
            if (order is not null && string.Equals(order.OrderNumber, orderNumber, StringComparison.OrdinalIgnoreCase))
                return order;
        }

        return null;
    }

    /// <inheritdoc />
    public async Task<Model.Orders.OrderActionResult> UpdateOrderStatusAsync(Model.Orders.OrderStatusUpdateModel model)
    {
        var order = await LoadPurchaseOrderByNumberAsync(model.OrderNumber).ConfigureAwait(false);
        if (order is null)
        {
            return new Model.Orders.OrderActionResult
            {
                Success = false,
                OrderNumber = model.OrderNumber,
                Message = $"Order {model.OrderNumber} was not found."
            };
        }

        var baseUrl = GetSiteBaseUrl();
        var orderGroupId = order.OrderLink?.OrderGroupId ?? 0;
        var previousStatus = order.OrderStatus;
        var url = string.Empty;
        if (!string.IsNullOrEmpty(baseUrl) && orderGroupId > 0)
        {
            url = $"{baseUrl}#/orders/{orderGroupId}?tab=details";
        }

        // Terminal states cannot be transitioned via the CMS status tool.
        if (Equals(previousStatus, OrderStatus.Cancelled) || Equals(previousStatus, OrderStatus.Completed))
        {
            return new Model.Orders.OrderActionResult
            {
                Success = false,
                OrderGroupId = orderGroupId,
                OrderNumber = order.OrderNumber,
                PreviousStatus = previousStatus?.Name,
                NewStatus = previousStatus?.Name,
                Message = $"Order is in terminal state {previousStatus?.Name} and cannot change status.",
                AddressUrl = url
            };
        }

        // The target name is trimmed and parsed by OrderStatus.TryParse; a blank or unparseable
        // name produces the 'Unknown status' refusal.
        var target = ResolveOrderStatus(model.NewStatus);
        if (target is null)
        {
            return new Model.Orders.OrderActionResult
            {
                Success = false,
                OrderGroupId = orderGroupId,
                OrderNumber = order.OrderNumber,
                PreviousStatus = previousStatus?.Name,
                NewStatus = previousStatus?.Name,
                Message = $"Unknown status '{model.NewStatus}'. Supported statuses: OnHold, InProgress, PartiallyShipped.",
                AddressUrl = url
            };
        }

        // An order on hold may only be resumed to InProgress or PartiallyShipped.
        if (Equals(previousStatus, OrderStatus.OnHold) && !IsValidResumeTarget(target))
        {
            // Reached when an on-hold order is asked to move anywhere other than InProgress or
            // PartiallyShipped, including OnHold itself. Holding an order that is already held is
            // therefore refused here, before CanBePutOnHold is ever asked.
            return new Model.Orders.OrderActionResult
            {
                Success = false,
                OrderGroupId = orderGroupId,
                OrderNumber = order.OrderNumber,
                PreviousStatus = previousStatus?.Name,
                NewStatus = previousStatus?.Name,
                Message = $"Transition the order status from OnHold to {target?.Name} is not allowed.",
                AddressUrl = url
            };
        }

        // Completed is refused before the general support check, so the message can explain that
        // completion comes from shipping every shipment (see SynchronizeOrderStatusWithShipments).
        if (target.Equals(OrderStatus.Completed))
        {
            return new Model.Orders.OrderActionResult
            {
                Success = false,
                OrderGroupId = orderGroupId,
                OrderNumber = order.OrderNumber,
                PreviousStatus = previousStatus?.Name,
                NewStatus = previousStatus?.Name,
                Message = $"Cannot transition from {previousStatus?.Name} to Completed: an order cannot be moved to Completed via order_status_update (it completes automatically when all shipments ship).",
                AddressUrl = url
            };
        }

        // Any remaining target that is neither OnHold nor a resume target is refused here.
        if (!IsSupportedOrderTarget(target))
        {
            return new Model.Orders.OrderActionResult
            {
                Success = false,
                OrderGroupId = orderGroupId,
                OrderNumber = order.OrderNumber,
                PreviousStatus = previousStatus?.Name,
                NewStatus = previousStatus?.Name,
                Message = $"Unsupported target status '{model.NewStatus}'. This tool only supports OnHold (hold) and InProgress or PartiallyShipped (resume).",
                AddressUrl = url
            };
        }

        // Set by whichever branch runs, then used for the note title and the result.
        OrderStatus resultStatus;

        if (target.Equals(OrderStatus.OnHold))
        {
            // Hold: only orders that can actually be put on hold (InProgress/PartiallyShipped).
            if (!order.CanBePutOnHold())
            {
                return new Model.Orders.OrderActionResult
                {
                    Success = false,
                    OrderGroupId = orderGroupId,
                    OrderNumber = order.OrderNumber,
                    PreviousStatus = previousStatus?.Name,
                    NewStatus = previousStatus?.Name,
                    Message = $"Cannot place order OnHold from {previousStatus?.Name}: only InProgress or PartiallyShipped orders can be held.",
                    AddressUrl = url
                };
            }

            // Record the pre-hold status before the hold so a later resume can be
            // validated against it.
            RecordPreHoldStatus(order, previousStatus, ResolveActor(model.RequestedBy));

            // The result status is read back from the order after the hold, falling back to OnHold
            // if it is null.
            _purchaseOrderProcessor.HoldOrder(order);
            resultStatus = order.OrderStatus ?? OrderStatus.OnHold;
        }
        else
        {
            // Resume: only an order that is currently on hold can be resumed.
            if (!Equals(previousStatus, OrderStatus.OnHold))
            {
                return new Model.Orders.OrderActionResult
                {
                    Success = false,
                    OrderGroupId = orderGroupId,
                    OrderNumber = order.OrderNumber,
                    PreviousStatus = previousStatus?.Name,
                    NewStatus = previousStatus?.Name,
                    Message = $"Cannot transition from {previousStatus?.Name} to {target.Name}: an order can only be resumed from OnHold.",
                    AddressUrl = url
                };
            }

            // Resume to the order's recorded pre-hold status when one exists.
            var preHoldStatus = ReadPreHoldStatus(order);
            // When a marker exists, the resume must match it: an order held from PartiallyShipped
            // can only resume to PartiallyShipped. Without a marker, or when the marker does not
            // parse, any resume target accepted above is allowed.
            if (preHoldStatus is not null && !preHoldStatus.Equals(target))
            {
                return new Model.Orders.OrderActionResult
                {
                    Success = false,
                    OrderGroupId = orderGroupId,
                    OrderNumber = order.OrderNumber,
                    PreviousStatus = previousStatus?.Name,
                    NewStatus = previousStatus?.Name,
                    Message = $"Cannot resume to {target.Name}: this order was placed OnHold from {preHoldStatus.Name}, so it must be resumed to {preHoldStatus.Name}.",
                    AddressUrl = url
                };
            }

            // The status that ReleaseOrder leaves is overwritten with the requested target when
            // the two differ, so the order always ends at the validated target.
            _purchaseOrderProcessor.ReleaseOrder(order);

            if (!Equals(order.OrderStatus, target))
            {
                order.OrderStatus = target;
            }

            // Clear the pre-hold marker now the order is released; it is re-recorded on
            // the next hold if needed.
            ClearPreHoldStatus(order);

            resultStatus = order.OrderStatus ?? target;
        }

        // On the hold path the actor was already resolved once for the marker note, from the same
        // inputs.
        var actor = ResolveActor(model.RequestedBy);
        // A caller's note replaces the default text in both the note detail and the result
        // message. The note title always records the transition, for example 'Order status changed
        // OnHold → InProgress from Mark by' followed by the actor.
        var note = string.IsNullOrWhiteSpace(model.Note)
            ? $"Order status changed {previousStatus?.Name} → {resultStatus.Name}"
            : model.Note;
        AddOrderNote(order, actor, title: $"Order status changed {previousStatus?.Name} → {resultStatus.Name} from Mark by {actor}", detail: note);

        // One save stores the status change, the pre-hold marker or its removal, and the new note
        // together.
        await _orderRepository.SaveAsync(order, CancellationToken.None).ConfigureAwait(false);

        return new Model.Orders.OrderActionResult
        {
            Success = true,
            OrderGroupId = orderGroupId,
            OrderNumber = order.OrderNumber,
            PreviousStatus = previousStatus?.Name,
            NewStatus = resultStatus.Name,
            Message = note,
            AddressUrl = url
        };
    }

    /// <summary>
    /// Records an order's pre-hold status so a later OnHold→resume transition can be
    /// validated against it: as an extended property and as a marker note.
    /// </summary>
    private void RecordPreHoldStatus(EPiServer.Commerce.Order.IOrderGroup order, OrderStatus? preHoldStatus, string actor)
    {
        // An order without a status is recorded as having been InProgress.
        var preHoldName = preHoldStatus?.Name ?? OrderStatus.InProgress.Name;

        // Written both to the property and, below, as a note, so ReadPreHoldStatus can still find
        // it through the note when the property is absent.
        order.Properties[PreHoldStatusPropertyKey] = preHoldName;

        AddOrderNote(order, actor, title: "Mark pre-hold status recorded by " + actor, detail: preHoldName, type: PreHoldStatusNoteType);
    }

    /// <summary>
    /// Reads the order's recorded pre-hold status: the extended property first, falling back
    /// to the latest marker note. Returns null when no marker exists.
    /// </summary>
    private static OrderStatus? ReadPreHoldStatus(EPiServer.Commerce.Order.IOrderGroup order)
    {
        // A property value that is not a string is treated as missing, and the notes are consulted
        // instead.
        var propertyValue = order.Properties[PreHoldStatusPropertyKey] as string;
        if (propertyValue is not null && !string.IsNullOrWhiteSpace(propertyValue))
            return ResolveOrderStatus(propertyValue);

        // When several marker notes exist, the last one in the collection is used, matched by type
        // ignoring case; its Detail holds the status name.
        var marker = order.Notes?.LastOrDefault(n => string.Equals(n.Type, PreHoldStatusNoteType, StringComparison.OrdinalIgnoreCase));
        if (marker is not null)
            return ResolveOrderStatus(marker.Detail);

        return null;
    }

    private static void ClearPreHoldStatus(EPiServer.Commerce.Order.IOrderGroup order)
    {
        // The property is removed even when it was never set.
        order.Properties.Remove(PreHoldStatusPropertyKey);

        if (order.Notes is null)
            return;
        // Matches are copied to a list first, so removing them does not change the collection
        // being enumerated.
        foreach (var note in order.Notes.Where(n => string.Equals(n.Type, PreHoldStatusNoteType, StringComparison.OrdinalIgnoreCase)).ToList())
            order.Notes.Remove(note);
    }

    private static OrderStatus? ResolveOrderStatus(string? name)
    {
        // Blank input gives null, and the name is trimmed before parsing, so ' OnHold ' resolves.
        if (string.IsNullOrWhiteSpace(name))
            return null;

        return OrderStatus.TryParse(name.Trim(), out var status) ? status : null;
    }

    /// <summary>
    /// Allowed targets are OnHold to hold an order, or InProgress and PartiallyShipped to resume
    /// one.
    /// </summary>
    private static bool IsSupportedOrderTarget(OrderStatus target) =>
        target.Equals(OrderStatus.OnHold) || IsValidResumeTarget(target);

    internal static bool IsValidResumeTarget(OrderStatus target) =>
        target.Equals(OrderStatus.InProgress) || target.Equals(OrderStatus.PartiallyShipped);

    /// <summary>
    /// Moves the selected shipments of an order to the requested status, forward only, then
    /// brings the order status in line with its shipments and saves the order.
    /// Skips shipments already at the requested status.
    /// </summary>
    public async Task<ShipmentActionResult> UpdateShipmentStatusAsync(ShipmentStatusUpdateModel model)
    {
        var order = await LoadPurchaseOrderByNumberAsync(model.OrderNumber).ConfigureAwait(false);
        if (order is null)
        {
            return new ShipmentActionResult
            {
                Success = false,
                OrderNumber = model.OrderNumber,
                ShipmentId = NamedShipmentId(model),
                Message = $"Order {model.OrderNumber} was not found."
            };
        }

        // The parent order's prior status, preserved before synchronization so a single-shipment
        // update can report where it came from.
        var orderPreviousStatus = order.OrderStatus;

        // Accepted targets are Released, Packing, Shipped and Cancelled. A name that matches no
        // registered shipment status, or matches one outside that set, is refused before any
        // shipment is looked at.
        var target = ResolveShipmentStatus(model.NewStatus);
        if (target is null || !IsSupportedTarget(target))
        {
            return new ShipmentActionResult
            {
                Success = false,
                OrderNumber = order.OrderNumber,
                ShipmentId = NamedShipmentId(model),
                OrderPreviousStatus = orderPreviousStatus?.Name,
                Message = $"Unknown or unsupported target status '{model.NewStatus}'. Supported statuses: {SupportedShipmentTargetsText}."
            };
        }

        // A selection error changes nothing, and its result names a shipment id only when exactly
        // one numeric id was requested.
        var selection = SelectTargetShipments(order, model);
        if (selection.Error is not null)
        {
            return new ShipmentActionResult
            {
                Success = false,
                OrderNumber = order.OrderNumber,
                ShipmentId = selection.SingleShipmentId,
                OrderPreviousStatus = orderPreviousStatus?.Name,
                Message = selection.Error
            };
        }

        var targetShipments = selection.Shipments;
        var isSingle = selection.IsSingleShipmentRequest;

        // Apply to each shipment, collecting a per-shipment outcome. Partial progressions
        // (some steps applied before one fails) are persisted and the outcome reports exactly
        // what did and did not move.
        var outcomes = targetShipments
            .Select(shipment => ApplyShipmentTarget(order, shipment, target))
            .ToList();

        // Success needs at least one shipment that moved. For example, with one shipment at
        // Packing and one at Shipped and the target Shipped, only the first counts, and the order
        // is then synchronised and saved.
        var appliedCount = outcomes.Where(o => o.Applied).ToList().Count;
        if (appliedCount == 0)
        {
            // Nothing is saved on this path. A single-shipment request reports that shipment's own
            // refusal, while a request for several shipments combines every shipment's message.
            return new ShipmentActionResult
            {
                Success = false,
                OrderNumber = order.OrderNumber,
                ShipmentId = selection.SingleShipmentId,
                PreviousStatus = isSingle ? outcomes[0].PreviousStatus : null,
                NewStatus = isSingle ? outcomes[0].NewStatus : null,
                Shipments = outcomes,
                OrderPreviousStatus = orderPreviousStatus?.Name,
                Message = isSingle
                    ? outcomes[0].Message
                    : $"No shipment in order {order.OrderNumber} could be moved to '{target.Name}'. {DescribeOutcomes(outcomes)}"
            };
        }

        // Synchronisation runs only after some shipment has moved, and it may change the order to
        // Completed, PartiallyShipped or Cancelled; its result feeds the note summary and the
        // response.
        var synchronization = SynchronizeOrderStatusWithShipments(order);
        var orderAutoCompleted = synchronization.NewStatus is not null
            && synchronization.NewStatus.Equals(OrderStatus.Completed);

        var actor = ResolveActor(model.RequestedBy);
        // The same summary serves as the note detail and as the response message.
        var summary = BuildShipmentUpdateSummary(order.OrderNumber, target, outcomes, synchronization);
        AddOrderNote(order, actor, title: $"Shipment status changed to {target.Name} from Mark by {actor}", detail: summary);

        // Shipment moves, any order status change and the note are saved together. Shipments that
        // were refused in a mixed request keep their status and are still listed in Shipments.
        await _orderRepository.SaveAsync(order, CancellationToken.None).ConfigureAwait(false);

        return new ShipmentActionResult
        {
            Success = true,
            OrderNumber = order.OrderNumber,
            ShipmentId = selection.SingleShipmentId,
            PreviousStatus = isSingle ? outcomes[0].PreviousStatus : null,
            NewStatus = isSingle ? outcomes[0].NewStatus : null,
            Shipments = outcomes,
            OrderAutoCompleted = orderAutoCompleted,
            OrderPreviousStatus = orderPreviousStatus?.Name,
            OrderNewStatus = synchronization.NewStatus?.Name,
            Message = summary
        };
    }

    /// <summary>
    /// When a single shipment is named by its numeric identifier the result echoes it back as a
    /// number; anything else is reported as null.
    /// </summary>
    private static int? NamedShipmentId(ShipmentStatusUpdateModel model)
    {
        // For example, '12' yields 12, while '12,13' or 'A12' yield null.
        var parts = SplitShipmentIds(model.ShipmentIds);
        return parts.Count == 1 && int.TryParse(parts[0], out var id) ? id : null;
    }

    private static IList<string> SplitShipmentIds(string? shipmentIds)
    {
        // Entries are trimmed and empty ones dropped, so ' 12, ,13 ' becomes two entries; null or
        // blank input gives an empty list.
        return string.IsNullOrWhiteSpace(shipmentIds)
            ? new List<string>()
            : shipmentIds.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>
    /// Resolves which shipments to update from the caller's <c>ShipmentIds</c>:
    /// - empty: every shipment in the order.
    /// - a non-numeric entry: refused outright — a shipment must be named by its numeric
    ///   identifier, which order detail returns.
    /// - numeric identifiers: exactly those shipments (deduplicated); any not found are an
    ///   error rather than a silent subset.
    /// A result carries a non-null <see cref="ShipmentSelection.SingleShipmentId"/>
    /// only when the request named exactly one shipment identifier.
    /// </summary>
    internal static ShipmentSelection SelectTargetShipments(IPurchaseOrder order, ShipmentStatusUpdateModel model)
    {
        // Shipments of every form are pooled, so identifiers are resolved across the whole order.
        var allShipments = order.Forms
            .SelectMany(f => f.Shipments)
            .ToList();

        var shipmentIds = SplitShipmentIds(model.ShipmentIds);

        // No identifiers means all shipments, but an order without any shipments is an error even
        // then.
        if (shipmentIds.Count == 0)
        {
            return allShipments.Count == 0
                ? new ShipmentSelection(new List<IShipment>(), null, $"Order {order.OrderNumber} has no shipments to update.")
                : new ShipmentSelection(allShipments, null, null);
        }

        // A single non-numeric entry refuses the whole request, and any valid numbers given with
        // it are ignored.
        var nonNumeric = shipmentIds.Where(entry => !int.TryParse(entry, out _)).ToList();
        if (nonNumeric.Count > 0)
        {
            return new ShipmentSelection(
                new List<IShipment>(),
                null,
                $"'{string.Join("', '", nonNumeric)}' {(nonNumeric.Count == 1 ? "is not a" : "are not")} shipment identifier{(nonNumeric.Count == 1 ? string.Empty : "s")}. Supply ShipmentIds as comma-separated numbers (e.g. '12,13'), which the 'order_detail' tool returns.");
        }

        // Duplicates collapse, so '12,12' counts as a single-shipment request for shipment 12.
        var ids = shipmentIds.Select(int.Parse).Distinct().ToList();
        // Every identifier must exist. If one of '12,99' is missing, nothing is updated and 99 is
        // reported.
        var unresolved = ids.Where(id => allShipments.All(s => s.ShipmentId != id)).ToList();
        if (unresolved.Count > 0)
        {
            return new ShipmentSelection(
                new List<IShipment>(),
                ids.Count == 1 ? ids[0] : (int?)null,
                $"Shipment{(unresolved.Count == 1 ? string.Empty : "s")} {string.Join(", ", unresolved)} {(unresolved.Count == 1 ? "was" : "were")} not found in order {order.OrderNumber}. Nothing was changed.");
        }

        // Selected shipments keep the order's own sequence, not the sequence in which the
        // identifiers were given.
        var selected = allShipments.Where(s => ids.Contains(s.ShipmentId)).ToList();
        return new ShipmentSelection(selected, ids.Count == 1 ? ids[0] : (int?)null, null);
    }

    /// <summary>
    /// The forward-progression chain a shipment may move through. Backward and no-op
    /// progressions are refused.
    /// </summary>
    private static readonly OrderShipmentStatus[] ProgressionSteps =
    {
        OrderShipmentStatus.Released,
        OrderShipmentStatus.Packing,
        OrderShipmentStatus.Shipped
    };

    /// <summary>
    /// The <see cref="ProgressionSteps"/> index of <paramref name="status"/>, or <c>-1</c>
    /// when it is not one of the progression steps.
    /// </summary>
    private static int ProgressionIndexOf(OrderShipmentStatus status)
    {
        // A null status counts as coming before the first step.
        if (status is null)
        {
            return -1;
        }

        // Released is index 0, Packing 1 and Shipped 2. Statuses outside the chain return -1 and
        // are treated as coming before Released.
        for (var i = 0; i < ProgressionSteps.Length; i++)
        {
            if (ProgressionSteps[i].Equals(status))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Applies the target status to one shipment, forward-only. Progression to
    /// <see cref="OrderShipmentStatus.Released"/>, <see cref="OrderShipmentStatus.Packing"/>,
    /// or <see cref="OrderShipmentStatus.Shipped"/> walks every intermediate step the
    /// shipment is behind, applying each in turn. Cancellation is allowed whenever
    /// <c>CanCancelShipment</c> permits it.
    /// </summary>
    private ShipmentUpdateOutcome ApplyShipmentTarget(IPurchaseOrder order, EPiServer.Commerce.Order.IShipment shipment, OrderShipmentStatus target)
    {
        // PreviousStatus and NewStatus start out equal, so every refusal below reports an
        // unchanged status with Applied still false.
        var previous = shipment.OrderShipmentStatus;
        var result = new ShipmentUpdateOutcome
        {
            ShipmentId = shipment.ShipmentId,
            PreviousStatus = previous?.Name,
            NewStatus = previous?.Name
        };

        // Being at the target already counts as a refusal that changes nothing, not as a success.
        if (previous is not null && previous.Equals(target))
        {
            result.Message = $"Shipment {shipment.ShipmentId} is already '{target.Name}'.";
            return result;
        }

        // Cancelled is a terminal escape hatch reachable from any non-terminal state — it is
        // not a forward step in the progression chain.
        if (target.Equals(OrderShipmentStatus.Cancelled))
        {
            // Cancellation is decided by CanCancelShipment alone; no progression index is checked
            // on this path.
            if (!order.CanCancelShipment(shipment))
            {
                result.Message = $"Shipment {shipment.ShipmentId} is '{previous?.Name ?? "unknown"}' and cannot be cancelled.";
                return result;
            }
            _shipmentProcessor.CancelShipment(order, shipment);
        }
        else
        {
            // Example: a shipment at Released (0) with target Shipped (2) runs Packing and then
            // Shipped; one at Packing (1) with target Released (0) is refused as a backward move;
            // one with a status outside the chain (-1) and target Packing runs Released and then
            // Packing.
            var currentIndex = ProgressionIndexOf(previous);
            var targetIndex = ProgressionIndexOf(target);
            if (targetIndex <= currentIndex)
            {
                result.Message = $"Shipment {shipment.ShipmentId} is '{previous?.Name ?? "unknown"}' and cannot move backwards to '{target.Name}'.";
                return result;
            }

            // Apply each intermediate step. Stop (preserving the progress so far) at the first
            // step the shipment cannot reach.
            for (var step = currentIndex + 1; step <= targetIndex; step++)
            {
                // Each step acts on the live shipment, so a later step sees the status left by the
                // one before it.
                var stepRefusal = ApplyProgressionStep(order, shipment, ProgressionSteps[step]);
                if (stepRefusal is not null)
                {
                    // Progress is measured by comparing the shipment's current status name with
                    // the name it started from. A move from Released to Packing that then fails at
                    // Shipped still counts as applied.
                    var actualName = shipment.OrderShipmentStatus?.Name;
                    var advanced = actualName is not null && !string.Equals(actualName, result.PreviousStatus, StringComparison.Ordinal);
                    result.Applied = advanced;
                    result.NewStatus = actualName ?? result.NewStatus;
                    result.Message = advanced
                        ? $"Shipment {shipment.ShipmentId} moved {previous?.Name ?? "unknown"} → {actualName} but stopped short of '{target.Name}': it {stepRefusal}"
                        : $"Shipment {shipment.ShipmentId} {stepRefusal}";
                    return result;
                }
            }
        }

        // Success reports the status the shipment actually has afterwards, falling back to the
        // target name if that status is null.
        result.Applied = true;
        result.NewStatus = shipment.OrderShipmentStatus?.Name ?? target.Name;
        result.Message = $"Shipment {shipment.ShipmentId} moved {previous?.Name ?? "unknown"} → {result.NewStatus}.";
        return result;
    }

    /// <summary>
    /// Applies a single forward progression step (<see cref="OrderShipmentStatus.Released"/>,
    /// <see cref="OrderShipmentStatus.Packing"/> or <see cref="OrderShipmentStatus.Shipped"/>).
    /// Returns null on success, or a short reason the step could not be applied.
    /// </summary>
    private string? ApplyProgressionStep(IPurchaseOrder order, EPiServer.Commerce.Order.IShipment shipment, OrderShipmentStatus step)
    {
        // Release only when it really is shippable — release needs the order paid, a
        // line item to ship, a shipping method and address, and usable stock.
        if (step.Equals(OrderShipmentStatus.Released))
        {
            // Release is first checked against this service's own rules, in the order
            // RefuseShipmentRelease applies them, and only then against the Commerce rule
            // CanReleaseShipment.
            var refusal = RefuseShipmentRelease(order, shipment, GatherReleaseChecks(order, shipment));
            if (refusal is not null)
            {
                return refusal;
            }

            if (!order.CanReleaseShipment(shipment))
            {
                return $"is '{shipment.OrderShipmentStatus?.Name ?? "unknown"}' and cannot be released.";
            }

            _shipmentProcessor.ReleaseShipment(order, new[] { shipment });
            return null;
        }

        // Released → Packing: add the shipment to a pick list.
        if (step.Equals(OrderShipmentStatus.Packing))
        {
            // Packing has no precondition check here; it returns success as soon as the pick-list
            // call returns.
            _shipmentProcessor.AddShipmentToPicklist(order, shipment, DefaultPickListId);
            return null;
        }

        // Packing → Shipped: complete the shipment.
        if (!order.CanCompleteShipment(shipment))
        {
            return $"is '{shipment.OrderShipmentStatus?.Name ?? "unknown"}' and cannot be completed.";
        }

        // Any step other than Released and Packing is handled as Shipped; ApplyShipmentTarget
        // passes only values from ProgressionSteps.
        _shipmentProcessor.CompleteShipment(order, new[] { shipment });
        return null;
    }

    /// <summary>
    /// Why a shipment cannot be moved to <see cref="OrderShipmentStatus.Released"/> right
    /// now, or <c>null</c> when it can. A shipment needs line items, a shipping method, a
    /// shipping address, a non-handoff delivery, a paid order and enough stock.
    /// </summary>
    internal static string? RefuseShipmentRelease(IPurchaseOrder order, EPiServer.Commerce.Order.IShipment shipment, ShipmentReleaseChecks checks)
    {
        // Checks run in a fixed order and only the first failure is reported. For example, a
        // shipment with no method and no address reports only the missing method.
        if (shipment.LineItems.Count == 0)
        {
            return "has no line items, so it cannot be released.";
        }

        if (string.IsNullOrEmpty(shipment.ShippingMethodName))
        {
            return "has no shipping method, so it cannot be released. Set one on the shipment in Order Management first.";
        }

        if (shipment.ShippingAddress is null)
        {
            return "has no shipping address, so it cannot be released. Set one on the shipment in Order Management first.";
        }

        // Collected in store, not shipped.
        if (checks.UsesHandoffShippingMethod)
        {
            return $"uses the handoff shipping method '{shipment.ShippingMethodName}', which is collected in store rather than" +
                   " shipped, so it cannot be released.";
        }

        if (checks.ShipsToHandoffLocation)
        {
            return "is addressed to a store handoff location, which is collected rather than shipped, so it cannot be released.";
        }

        // Payment is checked after the handoff checks, so an unpaid shipment that is collected in
        // store reports the handoff reason.
        if (!checks.OrderIsPaid)
        {
            return $"cannot be released because order {order.OrderNumber} is not fully paid.";
        }

        if (checks.OutOfStockCodes.Count > 0)
        {
            // At most five codes are listed: with seven codes short of stock, the message names
            // the first five and adds 'and 2 more'.
            const int listedOutOfStockCodes = 5;
            var listed = string.Join(", ", checks.OutOfStockCodes.Take(listedOutOfStockCodes));
            var remainder = checks.OutOfStockCodes.Count - Math.Min(checks.OutOfStockCodes.Count, listedOutOfStockCodes);
            var codes = remainder > 0 ? $"{listed} and {remainder} more" : listed;
            return $"cannot be released because there is not enough inventory for {codes}.";
        }

        return null;
    }

    /// <summary>
    /// What <see cref="RefuseShipmentRelease"/> needs to know about the order and shipment.
    /// </summary>
    internal readonly record struct ShipmentReleaseChecks(
        bool OrderIsPaid,
        bool UsesHandoffShippingMethod,
        bool ShipsToHandoffLocation,
        IReadOnlyList<string> OutOfStockCodes);

    /// <summary>
    /// The codes of the shipment's line items that lack the stock to be released, each listed once.
    /// </summary>
    private IReadOnlyList<string> OutOfStockCodesFor(EPiServer.Commerce.Order.IShipment shipment)
    {
        // Stock already assigned to this shipment is committed, so there is no shortfall to report.
        if (IsShipmentStatus(shipment, OrderShipmentStatus.InventoryAssigned))
        {
            return Array.Empty<string>();
        }

        // Each line without enough stock contributes its code once, ignoring case, so a code split
        // across two lines is listed a single time.
        return shipment.LineItems
            .Where(lineItem => !HasInventoryToRelease(lineItem, shipment))
            .Select(lineItem => lineItem.Code)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private ShipmentReleaseChecks GatherReleaseChecks(IPurchaseOrder order, EPiServer.Commerce.Order.IShipment shipment)
    {
        // The handoff lookups are skipped when the method name or the address id is empty, and
        // then read as not handoff. RefuseShipmentRelease reports a missing method or address
        // before it looks at these flags.
        var methodName = shipment.ShippingMethodName;
        var addressId = shipment.ShippingAddress?.Id;

        return new ShipmentReleaseChecks(
            order.IsPaid(),
            !string.IsNullOrEmpty(methodName) && ShippingManager.IsHandoffShippingMethod(methodName),
            !string.IsNullOrEmpty(addressId) && ShippingManager.AddressIsHandoffLocation(addressId),
            OutOfStockCodesFor(shipment));
    }

    /// <summary>
    /// Whether the warehouse holds enough stock to release this line. Untracked lines always
    /// pass; otherwise the line passes when its quantity fits the purchasable plus additional
    /// quantity, or when the backorder this shipment requested for it fits the purchasable
    /// quantity.
    /// </summary>
    private bool HasInventoryToRelease(EPiServer.Commerce.Order.ILineItem lineItem, EPiServer.Commerce.Order.IShipment shipment)
    {
        // Untracked lines are released regardless of stock.
        if (lineItem.InventoryTrackingStatus == InventoryTrackingStatus.Disabled)
        {
            return true;
        }

        // Stock is read for the line's code in the shipment's own warehouse, and a missing record
        // fails the line.
        var record = _inventoryService.Get(lineItem.Code, shipment.WarehouseCode);
        if (record is null)
        {
            return false;
        }

        // Example: a quantity of 3 with 2 purchasable and 1 additional passes here.
        if (lineItem.Quantity <= record.PurchaseAvailableQuantity + record.AdditionalQuantity)
        {
            return true;
        }

        // Sum the backorder this shipment has already requested for the line.
        if (shipment is not IShipmentInventory shipmentInventory)
        {
            // A shipment that does not implement IShipmentInventory has no operation keys to read,
            // so the line fails.
            return false;
        }

        // Only keys that deserialise to a backorder request count, and their requested changes are
        // added up. For example, backorder keys of 1 and 2 give 3, which passes only when the
        // purchasable quantity is at least 3.
        var asked = 0m;
        foreach (var operationKey in shipmentInventory.GetOperationKeys(lineItem))
        {
            if (_operationKeySerializer.TryDeserialize(operationKey, out var requestType, out var change) &&
                requestType == InventoryRequestType.Backorder)
            {
                asked += change.BackorderRequestedChange;
            }
        }

        return asked <= record.PurchaseAvailableQuantity;
    }

    /// <summary>
    /// Resolves the parent order's recomputed status after shipment updates. Cancels the
    /// whole order when every shipment is cancelled; completes the order
    /// (<see cref="OrderStatus.Completed"/>) when every live shipment is
    /// <see cref="OrderShipmentStatus.Shipped"/>; otherwise moves it to
    /// <see cref="OrderStatus.PartiallyShipped"/> while some have shipped and some not.
    /// An order that is not currently <see cref="OrderStatus.InProgress"/>
    /// or <see cref="OrderStatus.PartiallyShipped"/> (e.g. OnHold) is left untouched.
    /// </summary>
    internal static ShipmentSynchronizationResult SynchronizeOrderStatusWithShipments(IPurchaseOrder order)
    {
        // Cancelled shipments are left out entirely, so an order with one cancelled shipment and
        // two shipped ones counts as fully shipped.
        var liveShipments = order.Forms
            .SelectMany(form => form.Shipments)
            .Where(shipment => !IsShipmentStatus(shipment, OrderShipmentStatus.Cancelled))
            .ToList();

        var shippedCount = liveShipments.Count(shipment => IsShipmentStatus(shipment, OrderShipmentStatus.Shipped));

        // Only InProgress and PartiallyShipped orders are recalculated. For any other status, such
        // as OnHold, the counts are still returned with a null new status and the order is left
        // unchanged.
        bool orderStatusIsActive = Equals(order.OrderStatus, OrderStatus.InProgress)
            || Equals(order.OrderStatus, OrderStatus.PartiallyShipped);

        if (!orderStatusIsActive)
        {
            return new ShipmentSynchronizationResult(null, shippedCount, liveShipments.Count);
        }

        // When every shipment is cancelled, or there are none, the whole order is cancelled by
        // setting its status directly.
        if (liveShipments.Count == 0)
        {
            order.OrderStatus = OrderStatus.Cancelled;
            return new ShipmentSynchronizationResult(OrderStatus.Cancelled, 0, 0);
        }

        if (shippedCount == 0)
        {
            // No live shipment has shipped yet — the order still has in-flight work.
            return new ShipmentSynchronizationResult(null, shippedCount, liveShipments.Count);
        }

        // Example: 1 of 3 live shipments shipped gives PartiallyShipped, and 3 of 3 gives
        // Completed.
        var newStatus = shippedCount == liveShipments.Count
            ? OrderStatus.Completed
            : OrderStatus.PartiallyShipped;

        // An unchanged status is reported as null, so the caller neither announces a change nor
        // flags auto-completion.
        if (Equals(order.OrderStatus, newStatus))
        {
            return new ShipmentSynchronizationResult(null, shippedCount, liveShipments.Count);
        }

        order.OrderStatus = newStatus;
        return new ShipmentSynchronizationResult(newStatus, shippedCount, liveShipments.Count);
    }

    /// <summary>
    /// A deterministic summary of a shipment update that lists each shipment's outcome and
    /// says what happened to the parent order.
    /// </summary>
    internal static string BuildShipmentUpdateSummary(
        string orderNumber,
        OrderShipmentStatus target,
        IReadOnlyCollection<ShipmentUpdateOutcome> outcomes,
        ShipmentSynchronizationResult synchronization)
    {
        var perShipment = DescribeOutcomes(outcomes);

        // With no change to the order, the summary is just the per-shipment messages joined with
        // spaces.
        if (synchronization.NewStatus is null)
        {
            return perShipment;
        }

        if (synchronization.NewStatus.Equals(OrderStatus.Cancelled))
        {
            return $"{perShipment} No live shipments remain in order {orderNumber}, so the order was cancelled.";
        }

        // For example, 2 of 3 shipped gives a sentence ending 'so the order was moved to
        // PartiallyShipped.'
        return synchronization.NewStatus.Equals(OrderStatus.Completed)
            ? $"{perShipment} All {synchronization.LiveCount} shipment(s) in order {orderNumber} have shipped, so the order was auto-completed to {OrderStatus.Completed.Name}."
            : $"{perShipment} {synchronization.ShippedCount} of {synchronization.LiveCount} shipment(s) in order {orderNumber} have shipped, so the order was moved to {OrderStatus.PartiallyShipped.Name}.";
    }

    private static string DescribeOutcomes(IReadOnlyCollection<ShipmentUpdateOutcome> outcomes)
    {
        // Blank messages are skipped, so the joined text has no runs of spaces.
        return string.Join(" ", outcomes.Select(o => o.Message).Where(m => !string.IsNullOrWhiteSpace(m)));
    }

    private static bool IsShipmentStatus(EPiServer.Commerce.Order.IShipment shipment, OrderShipmentStatus status)
    {
        return shipment.OrderShipmentStatus is not null && shipment.OrderShipmentStatus.Equals(status);
    }

    private static OrderShipmentStatus? ResolveShipmentStatus(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        // Names match any registered shipment status, ignoring case and surrounding spaces, so '
        // shipped ' resolves to Shipped. IsSupportedTarget narrows the set afterwards.
        return OrderShipmentStatus.RegisteredStatuses
            .FirstOrDefault(s => string.Equals(s.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsSupportedTarget(OrderShipmentStatus target)
    {
        return target.Equals(OrderShipmentStatus.Released)
            || target.Equals(OrderShipmentStatus.Packing)
            || target.Equals(OrderShipmentStatus.Shipped)
            || target.Equals(OrderShipmentStatus.Cancelled);
    }

    /// <summary>
    /// The shipment statuses this service accepts as a target.
    /// </summary>
    private const string SupportedShipmentTargetsText = "Released, Packing, Shipped, Cancelled";

    /// <summary>
    /// The outcome of resolving a shipment update's target shipments.
    /// <see cref="Error"/> set means nothing should be updated (a refusal or unresolved
    /// identifier), otherwise <see cref="Shipments"/> is non-empty and the update proceeds.
    /// </summary>
    internal readonly record struct ShipmentSelection(
        IList<EPiServer.Commerce.Order.IShipment> Shipments,
        int? SingleShipmentId,
        string? Error)
    {
        /// <summary>True when the request named exactly one shipment with a bare numeric identifier.</summary>
        public bool IsSingleShipmentRequest => SingleShipmentId is not null;
    }

    /// <summary>
    /// The order status set by <see cref="SynchronizeOrderStatusWithShipments"/> (null when
    /// unchanged), with the shipped and live shipment counts.
    /// </summary>
    internal readonly record struct ShipmentSynchronizationResult(
        OrderStatus? NewStatus,
        int ShippedCount,
        int LiveCount);

    /// <summary>
    /// Validates the requested return quantities and creates a return order form attached to
    /// the original purchase order, with one return shipment per original shipment, then saves
    /// the order.
    /// </summary>
    public async Task<ReturnInitResult> InitializeReturnAsync(ReturnInitModel model)
    {
        var order = await LoadPurchaseOrderByNumberAsync(model.OrderNumber).ConfigureAwait(false);
        if (order is null)
        {
            return new ReturnInitResult { Success = false, Message = $"Order {model.OrderNumber} was not found." };
        }

        var baseUrl = GetSiteBaseUrl();
        var orderGroupId = order.OrderLink?.OrderGroupId ?? 0;
        var url = string.Empty;
        if (!string.IsNullOrEmpty(baseUrl) && orderGroupId > 0)
        {
            url = $"{baseUrl}#/orders/{orderGroupId}?tab=details";
        }

        // Eligibility comes first: a cancelled order, or one with no shipped shipment, is refused
        // before the request's items or reason are examined.
        var ineligibleReason = RefuseReturnIfIneligible(order);
        if (ineligibleReason is not null)
        {
            return new ReturnInitResult { Success = false, SourceOrderId = orderGroupId, Message = ineligibleReason, AddressUrl = url };
        }

        if (model.LineItems is null || model.LineItems.Count == 0)
        {
            return new ReturnInitResult { Success = false, SourceOrderId = orderGroupId, Message = "At least one line item is required to initialize a return.", AddressUrl = url };
        }

        // When return reasons are configured, the requested reason must match one of them,
        // ignoring case and surrounding spaces, and the configured spelling then replaces the
        // caller's. With none configured, the caller's reason is used as given, even if blank.
        var configuredReasons = GetConfiguredReturnReasons();
        var reason = model.ReturnReason;
        if (configuredReasons.Count > 0)
        {
            var matchedReason = configuredReasons.FirstOrDefault(r =>
                string.Equals(r, model.ReturnReason?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (matchedReason is null)
            {
                return new ReturnInitResult
                {
                    Success = false,
                    SourceOrderId = orderGroupId,
                    Message = $"Invalid return reason '{model.ReturnReason}'. Valid return reasons are: {string.Join(", ", configuredReasons)}.",
                    AddressUrl = url
                };
            }

            reason = matchedReason;
        }

        // Only lines in shipped shipments can be returned. Each entry keeps its shipment because
        // the same line code can appear in several shipments.
        var shipmentLineItems = order.Forms
            .SelectMany(f => f.Shipments)
            .Where(s => Equals(s.OrderShipmentStatus, OrderShipmentStatus.Shipped))
            .SelectMany(shipment => shipment.LineItems.Select(lineItem => (Shipment: shipment, LineItem: lineItem)))
            .ToList();

        // Refuses when active return forms have already covered the full quantity of every shipped
        // line.
        if (!shipmentLineItems.Any(x => GetAvailableReturnQuantity(order, x.Shipment, x.LineItem) > decimal.Zero))
        {
            return new ReturnInitResult { Success = false, SourceOrderId = orderGroupId, Message = $"All line items in order {order.OrderNumber} have already been returned and cannot be returned again.", AddressUrl = url };
        }

        var allocations = new List<(IShipment OriginalShipment, ILineItem LineItem, decimal Quantity, string Code)>();
        // What a line still has to give within this request: a code listed twice draws on one
        // availability, not on the full quantity each time.
        decimal StillAvailable(IShipment shipment, ILineItem lineItem) => GetAvailableReturnQuantity(order, shipment, lineItem)
            - allocations.Where(a => a.OriginalShipment == shipment && a.LineItem == lineItem).Sum(a => a.Quantity);
        foreach (var requested in model.LineItems)
        {
            // Requested codes match ignoring case, and the first match's spelling of the code is
            // used in messages and in the return summary.
            var matchingLines = shipmentLineItems.Where(x => string.Equals(x.LineItem.Code, requested.LineItemCode, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matchingLines.Count == 0)
            {
                return new ReturnInitResult
                {
                    Success = false,
                    SourceOrderId = orderGroupId,
                    Message = $"Line item '{requested.LineItemCode}' was not found in order {order.OrderNumber}.",
                    AddressUrl = url
                };
            }

            var code = matchingLines[0].LineItem.Code;
            // The available quantity for a code is the sum across every shipment that carries it.
            var availableQuantity = matchingLines.Sum(x => StillAvailable(x.Shipment, x.LineItem));
            if (availableQuantity <= decimal.Zero)
            {
                return new ReturnInitResult
                {
                    Success = false,
                    SourceOrderId = orderGroupId,
                    Message = $"Line item '{code}' has already been fully returned in order {order.OrderNumber} and cannot be returned again.",
                    AddressUrl = url
                };
            }

            // A missing quantity means everything still available. A quantity of zero or less is
            // refused, and so is one larger than what is available.
            var quantity = requested.Quantity ?? availableQuantity;
            if (quantity <= decimal.Zero)
            {
                return new ReturnInitResult
                {
                    Success = false,
                    SourceOrderId = orderGroupId,
                    Message = $"Return quantity for '{code}' must be greater than zero.",
                    AddressUrl = url
                };
            }

            if (quantity > availableQuantity)
            {
                return new ReturnInitResult
                {
                    Success = false,
                    SourceOrderId = orderGroupId,
                    Message = $"Return quantity {quantity} for '{code}' exceeds the available return quantity {availableQuantity} in order {order.OrderNumber}.",
                    AddressUrl = url
                };
            }

            // The quantity is spread over the matching lines in order, filling each up to its
            // available amount. Example: code A with 2 available in shipment 10 and 3 in shipment
            // 11, requested as 4, takes 2 from shipment 10 and 2 from shipment 11.
            var remainingQuantity = quantity;
            foreach (var source in matchingLines)
            {
                if (remainingQuantity <= decimal.Zero) break;
                var sourceAvailableQuantity = StillAvailable(source.Shipment, source.LineItem);
                if (sourceAvailableQuantity <= decimal.Zero) continue;

                var allocatedQuantity = Math.Min(sourceAvailableQuantity, remainingQuantity);
                allocations.Add((source.Shipment, source.LineItem, allocatedQuantity, code));
                remainingQuantity -= allocatedQuantity;
            }
        }

        // Allocations are totalled per original line item, so the check below can tell whether the
        // return covers everything returnable.
        var allocatedByLineItem = allocations
            .GroupBy(a => a.LineItem)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

        // The return covers the whole order when every line with quantity still available received
        // at least that much; this only changes the wording of the summary.
        var isWholeOrder = shipmentLineItems
            .Where(x => GetAvailableReturnQuantity(order, x.Shipment, x.LineItem) > decimal.Zero)
            .All(x => allocatedByLineItem.TryGetValue(x.LineItem, out var allocated)
                && allocated >= GetAvailableReturnQuantity(order, x.Shipment, x.LineItem));

        // The response lists one entry per code with its total quantity, merging allocations that
        // came from different shipments.
        var returnedItems = allocations
            .GroupBy(a => a.Code, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ReturnLineItemModel { LineItemCode = g.Key, Quantity = g.Sum(a => a.Quantity) })
            .ToList();
        var returnedItemsSummary = DescribeReturnedItems(returnedItems, isWholeOrder);

        // No order data changes before this point; every refusal above returns before the return
        // form is created.
        var returnForm = _purchaseOrderFactory.CreateReturnOrderForm(order);
        returnForm.ReturnComment = reason;
        order.ReturnForms.Add(returnForm);

        foreach (var allocation in allocations)
        {
            var originalShipment = allocation.OriginalShipment;
            // A return shipment is matched to its original shipment by a tracking number equal to
            // the original shipment id as text, the same link GetAvailableReturnQuantity relies
            // on. When no match is found, a new return shipment is created from the original and
            // added to the form.
            var returnShipment = returnForm.Shipments.FirstOrDefault(s => s.ShipmentTrackingNumber == originalShipment.ShipmentId.ToString());
            if (returnShipment is null)
            {
                returnShipment = _purchaseOrderFactory.CreateReturnShipment(originalShipment);
                returnForm.Shipments.Add(returnShipment);
            }

            var returnLineItem = _purchaseOrderFactory.CreateReturnLineItem(allocation.LineItem, allocation.Quantity, reason);
            // The original line's dynamic package information is copied to the return line when it
            // has any entries.
            var originalPackageInfo = allocation.LineItem.GetDynamicPackageInfo();
            if (originalPackageInfo is not null && originalPackageInfo.Any())
            {
                returnLineItem.SetDynamicPackageInfo(originalPackageInfo);
            }

            returnShipment.LineItems.Add(returnLineItem);
        }

        // Promotions are invalidated against the new return form before the form is marked
        // Pending, noted and saved.
        _returnOrderService.InvalidatePromotions(order, returnForm);
        returnForm.Status = ReturnFormStatus.Pending;
        var noteDetail = string.IsNullOrWhiteSpace(reason) ? "Return initialized" : reason;
        var actor = ResolveActor(model.RequestedBy);
        AddOrderNote(order, actor, title: $"Return initialized from Mark by {actor}", detail: $"{noteDetail}. Returned {returnedItemsSummary}.");
        await _orderRepository.SaveAsync(order, CancellationToken.None).ConfigureAwait(false);

        // The form status is read after the save and reported by its enum name.
        var formStatus = returnForm.Status.ToString();

        return new ReturnInitResult
        {
            Success = true,
            ReturnOrderId = returnForm.OrderFormId,
            Status = formStatus,
            SourceOrderId = orderGroupId,
            Reason = reason,
            ReturnedItems = returnedItems,
            Message = $"Return initialized for order {order.OrderNumber} with status {formStatus}. Returned {returnedItemsSummary}.",
            AddressUrl = url
        };
    }

    /// <summary>
    /// Describes what an initialized return covered — a specific list of items when
    /// the return was limited to some of them, "all returnable items in the order" when it took all
    /// of them. Lists at most five items and says how many more there are; the note must stay short.
    /// </summary>
    internal static string DescribeReturnedItems(IReadOnlyList<ReturnLineItemModel> items, bool coversWholeOrder)
    {
        // Example: A with quantity 2 and B with quantity 1.5 give 'A x 2, B x 1.5', and seven
        // codes list five and add 'and 2 more'. The format keeps at most four decimals with no
        // trailing zeros, and a null quantity prints as 0.
        const int listedReturnedItemCodes = 5;
        var listed = string.Join(", ", items.Take(listedReturnedItemCodes).Select(i => $"{i.LineItemCode} x {(i.Quantity ?? 0):0.####}"));
        var remainder = items.Count - Math.Min(items.Count, listedReturnedItemCodes);
        var itemList = remainder > 0 ? $"{listed} and {remainder} more" : listed;

        return coversWholeOrder
            ? $"all returnable items in the order ({itemList})"
            : itemList;
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<string>> GetReturnReasonsAsync()
    {
        // The configured reasons are read synchronously and wrapped in a completed task.
        return Task.FromResult(GetConfiguredReturnReasons());
    }

    /// <inheritdoc />
    public async Task<ReturnableItemsResult> GetReturnableItemsAsync(string orderNumber)
    {
        var order = await LoadPurchaseOrderByNumberAsync(orderNumber).ConfigureAwait(false);
        if (order is null)
        {
            return new ReturnableItemsResult { Success = false, OrderNumber = orderNumber, Message = $"Order {orderNumber} was not found." };
        }

        var orderGroupId = order.OrderLink?.OrderGroupId ?? 0;

        // Uses the same eligibility rule as InitializeReturnAsync, so discovery never offers items
        // from an order that initialization would refuse outright.
        var ineligibleReason = RefuseReturnIfIneligible(order);
        if (ineligibleReason is not null)
        {
            return new ReturnableItemsResult { Success = false, OrderNumber = order.OrderNumber, SourceOrderId = orderGroupId, Message = ineligibleReason };
        }

        // Lines from shipped shipments are grouped by code, ignoring case. For example, code A
        // ordered as 2 in one shipment and 3 in another, with 1 already returned, shows 5 ordered,
        // 1 returned and 4 returnable.
        var returnableItems = order.Forms
            .SelectMany(f => f.Shipments)
            .Where(s => Equals(s.OrderShipmentStatus, OrderShipmentStatus.Shipped))
            .SelectMany(shipment => shipment.LineItems.Select(lineItem => (Shipment: shipment, LineItem: lineItem)))
            .GroupBy(x => x.LineItem.Code, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ReturnableItemModel
            {
                LineItemCode = g.Key,
                DisplayName = g.Select(x => x.LineItem.DisplayName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)),
                OrderedQuantity = g.Sum(x => x.LineItem.Quantity),
                ReturnedQuantity = g.Sum(x => x.LineItem.Quantity) - g.Sum(x => GetAvailableReturnQuantity(order, x.Shipment, x.LineItem)),
                ReturnableQuantity = g.Sum(x => GetAvailableReturnQuantity(order, x.Shipment, x.LineItem))
            })
            .Where(i => i.ReturnableQuantity > decimal.Zero)
            .ToList();

        // Reasons are included both on success and on the fully-returned refusal, so the caller
        // can show the options either way.
        var configuredReasons = GetConfiguredReturnReasons();

        if (returnableItems.Count == 0)
        {
            return new ReturnableItemsResult
            {
                Success = false,
                OrderNumber = order.OrderNumber,
                SourceOrderId = orderGroupId,
                ReturnReasons = configuredReasons,
                Message = $"All line items in order {order.OrderNumber} have already been returned and cannot be returned again."
            };
        }

        return new ReturnableItemsResult
        {
            Success = true,
            OrderNumber = order.OrderNumber,
            SourceOrderId = orderGroupId,
            Items = returnableItems,
            ReturnReasons = configuredReasons,
            Message = $"Order {order.OrderNumber} has {returnableItems.Count} line item(s) that can be returned."
        };
    }

    /// <summary>
    /// Returns a human-readable reason when an order cannot support the generic return flow,
    /// or null when it is eligible. A cancelled order may not be returned, and an order is
    /// only returnable once at least one shipment has been shipped. Shared by both discovery
    /// (<see cref="GetReturnableItemsAsync"/>) and execution
    /// (<see cref="InitializeReturnAsync"/>).
    /// </summary>
    internal static string? RefuseReturnIfIneligible(IPurchaseOrder order)
    {
        if (Equals(order.OrderStatus, OrderStatus.Cancelled))
        {
            return $"Order {order.OrderNumber} is Cancelled and cannot be returned.";
        }

        var shipments = order.Forms.SelectMany(f => f.Shipments).ToList();
        // One shipped shipment is enough; shipments that have not shipped stay on the order but
        // contribute nothing returnable.
        if (!shipments.Any(s => Equals(s.OrderShipmentStatus, OrderShipmentStatus.Shipped)))
        {
            return $"Order {order.OrderNumber} has no shipped items that can be returned. Items can only be returned after their shipment has been shipped.";
        }

        return null;
    }

    /// <summary>
    /// The quantity of the source line still returnable — the line's full quantity minus what earlier
    /// return forms on this order have already returned. Non-positive when the item is fully
    /// returned.
    /// </summary>
    private static decimal GetAvailableReturnQuantity(IPurchaseOrder order, IShipment parentShipment, ILineItem lineItem)
    {
        // Only active return forms count. Their return shipments are tied to this shipment by
        // tracking number, and their return lines to this line by OriginalLineItemId. Example: a
        // line quantity of 5 with 2 already returned gives 3.
        var previouslyReturnedQuantity = order.GetActiveReturnForms()
            .SelectMany(rf => rf.Shipments)
            .Where(s => s.ShipmentTrackingNumber == parentShipment.ShipmentId.ToString())
            .SelectMany(s => s.LineItems)
            .OfType<IReturnLineItem>()
            .Where(rli => rli.OriginalLineItemId.HasValue && rli.OriginalLineItemId.Value == lineItem.LineItemId)
            .Sum(rli => rli.ReturnQuantity);

        return lineItem.Quantity - previouslyReturnedQuantity;
    }

    private static IReadOnlyList<string> GetConfiguredReturnReasons()
    {
        // Non-blank reason texts are kept in dictionary order; an empty list switches off reason
        // validation in InitializeReturnAsync.
        var reasons = new List<string>();
        foreach (var row in ReturnReasonsManager.GetReturnReasonsDto(false).ReturnReasonDictionary)
        {
            if (!string.IsNullOrWhiteSpace(row.ReturnReasonText))
            {
                reasons.Add(row.ReturnReasonText);
            }
        }

        return reasons;
    }

    /// <inheritdoc />
    public Task<OrderManagementLinkModel?> GenerateReturnLinkAsync(int orderGroupId)
    {
        // Loads by group id directly, without the order-number search, and returns null when no
        // order loads.
        var order = _orderRepository.Load<EPiServer.Commerce.Order.IPurchaseOrder>(orderGroupId);
        if (order is null)
        {
            return Task.FromResult<OrderManagementLinkModel?>(null);
        }

        // An order without forms gets a message and no URL.
        if (order.Forms.Count == 0)
        {
            return Task.FromResult<OrderManagementLinkModel?>(new OrderManagementLinkModel
            {
                OrderGroupId = orderGroupId,
                OrderNumber = order.OrderNumber,
                ReturnUrl = null,
                Message = "This order has no order forms. A refund link cannot be generated."
            });
        }

        var baseUrl = GetSiteBaseUrl();
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return Task.FromResult<OrderManagementLinkModel?>(new OrderManagementLinkModel
            {
                OrderGroupId = orderGroupId,
                OrderNumber = order.OrderNumber,
                ReturnUrl = null,
                Message = "Cannot generate a refund link because the site base URL could not be resolved."
            });
        }

        // Uses the return tab of the same Order Management route that the detail links use.
        return Task.FromResult<OrderManagementLinkModel?>(new OrderManagementLinkModel
        {
            OrderGroupId = orderGroupId,
            OrderNumber = order.OrderNumber,
            ReturnUrl = $"{baseUrl}#/orders/{orderGroupId}?tab=return",
            Message = "Open this link in Order Management to process the refund."
        });
    }

    /// <inheritdoc />
    public Task<OrderManagementLinkModel?> GenerateOrderDetailLinkAsync(int orderGroupId)
    {
        var order = _orderRepository.Load<EPiServer.Commerce.Order.IPurchaseOrder>(orderGroupId);
        if (order is null)
        {
            return Task.FromResult<OrderManagementLinkModel?>(null);
        }

        // Same steps as GenerateReturnLinkAsync, but without the forms check and pointing at the
        // details tab.
        var baseUrl = GetSiteBaseUrl();
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return Task.FromResult<OrderManagementLinkModel?>(new OrderManagementLinkModel
            {
                OrderGroupId = orderGroupId,
                OrderNumber = order.OrderNumber,
                ReturnUrl = null,
                Message = "Cannot generate an order-detail link because the site base URL could not be resolved."
            });
        }

        return Task.FromResult<OrderManagementLinkModel?>(new OrderManagementLinkModel
        {
            OrderGroupId = orderGroupId,
            OrderNumber = order.OrderNumber,
            ReturnUrl = $"{baseUrl}#/orders/{orderGroupId}?tab=details",
            Message = "Open this link in Order Management to change the address. Address changes affect delivery charges and must be completed there."
        });
    }

    private string GetSiteBaseUrl()
    {
        // The application is resolved from the start page. Its URL loses any trailing slash before
        // the Order Management resource path is appended, and every order link adds
        // '#/orders/{id}?tab=...' to this base.
        var application = _applicationResolver.GetByContent(EPiServer.Core.ContentReference.StartPage, false) as EPiServer.Applications.IRoutableApplication;
        if (application?.Url is not null)
        {
            var url = application.Url.ToString();
            return url.TrimEnd('/') + Paths.ToResource("Commerce", "OrderManagement");
        }

        // An empty string means no routable application with a URL was found; callers then leave
        // links empty or refuse to build them.
        return string.Empty;
    }

    private void AddOrderNote(EPiServer.Commerce.Order.IOrderGroup order, string actor, string title, string detail, string type = "Custom")
    {
        // The actor string is matched against customer contacts by email, full name or first name,
        // ignoring case, and the first match's key becomes the note's customer id.
        var userIdPk = CustomerContext.Current
            .GetContactsByPattern(actor)
            .Where(c => string.Equals(c.Email, actor, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.FullName, actor, StringComparison.OrdinalIgnoreCase)
                || string.Equals(c.FirstName, actor, StringComparison.OrdinalIgnoreCase))
            .Select(c => c.PrimaryKeyId)
            .FirstOrDefault();

        // Without a matching contact, the note is attributed to the order's own customer.
        var userId = userIdPk.HasValue && !string.IsNullOrEmpty(userIdPk.Value.ToString())
            ? Guid.Parse(userIdPk.Value.ToString())
            : Guid.Empty;

        var note = _orderGroupFactory.CreateOrderNote(order);
        // Titles longer than 100 characters are cut to their first 100; the detail is kept in
        // full.
        note.Title = title.Length > MaxAllowedResults ? title.Substring(0, MaxAllowedResults) : title;
        note.Detail = detail;
        note.Type = type;
        note.CustomerId = userId != Guid.Empty ? userId : order.CustomerId;

        order.Notes.Add(note);
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value;
        }

        return null;
    }

    // System properties stored on the order's extended properties — surfaced only in the
    // dedicated summary/header fields, so we don't repeat them in `Properties`.
    private static readonly HashSet<string> SystemPropertyKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "OrderGroupId",
        "OrderNumber",
        "Status",
        "Created",
        "Modified",
        "ExpirationDate",
        "Currency",
        "BillingCurrency",
        "CustomerId",
        "CustomerName",
        "SiteId",
        "MarketId",
        "AddressId",
        "HandlingTotal",
        "SubTotal",
        "Total",
        "TaxTotal",
        "ShippingTotal",
        "InstanceId",
        "ParentOrderGroupId",
        "ProviderId",
        "OwnerOrg",
        "Owner",
        "Name",
        "OrderFormId",
        PreHoldStatusPropertyKey
    };

    internal static Dictionary<string, object?>? ExtractCustomProperties(Hashtable? properties)
    {
        // Returns null rather than an empty dictionary when there are no properties or only system
        // keys, because the dictionary is created only for the first entry that is kept.
        if (properties is null || properties.Count == 0)
            return null;

        Dictionary<string, object?>? result = null;
        foreach (DictionaryEntry entry in properties)
        {
            var key = entry.Key?.ToString();
            if (string.IsNullOrEmpty(key) || SystemPropertyKeys.Contains(key))
                continue;
            try
            {
                // Keys compare ignoring case, so entries that differ only in case end up as one
                // key holding the last value seen.
                result ??= new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                result[key] = entry.Value;
            }
            catch
            {
                // Skip entries that cannot be copied.
            }
        }

        return result;
    }

    internal static List<OrderNoteModel>? MapOrderNotes(ICollection<EPiServer.Commerce.Order.IOrderNote>? notes)
    {
        // Marker notes (MarkPreHoldStatus) are internal markers for hold/resume
        // validation and must never surface in the note history.
        if (notes is null || notes.Count == 0)
            return null;

        // Marker notes are dropped and the rest sorted newest first; a line item id of zero or
        // less becomes null.
        var result = notes
            .Where(n => !string.Equals(n.Type, PreHoldStatusNoteType, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(n => n.Created)
            .Select(n => new OrderNoteModel
            {
                Title = n.Title,
                Detail = n.Detail,
                Type = n.Type,
                Created = n.Created,
                CustomerId = n.CustomerId.ToString(),
                LineItemId = n.LineItemId > 0 ? n.LineItemId : null
            })
            .ToList();

        // Null is also returned when every note was a marker.
        return result.Count > 0 ? result : null;
    }

    internal static bool TryParseDate(string? value, bool isEndDate, out DateTime result)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            result = default;
            return false;
        }

        // The exact yyyy-MM-dd form is tried first, then a general invariant-culture parse.
        if (!DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out result)
            && !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
        {
            return false;
        }

        // Start dates become midnight of their day. End dates become the next midnight minus one
        // tick, so the range includes the whole end day.
        result = isEndDate ? result.Date.AddDays(1).AddTicks(-1) : result.Date;
        return true;
    }

    private static int NormalizeMaxResults(int? requested)
    {
        // Examples: null, 0 or -3 give 50, 70 gives 70, and 250 gives 100.
        return requested is null or <= 0
            ? DefaultMaxResults
            : requested.Value > MaxAllowedResults
                ? MaxAllowedResults
                : requested.Value;
    }

    private static int NormalizeStartIndex(int? requested)
    {
        // A missing or negative start index becomes 0.
        return requested is not null and >= 0
            ? requested.Value
            : 0;
    }

    private static Model.Orders.OrderSummaryModel MapSummary(EPiServer.Commerce.Order.IPurchaseOrder order, string baseUrl)
    {
        var orderGroupId = order.OrderLink?.OrderGroupId ?? 0;
        var addressUrl = string.Empty;
        if (!string.IsNullOrEmpty(baseUrl) && orderGroupId > 0)
        {
            addressUrl = $"{baseUrl}#/orders/{orderGroupId}?tab=details";
        }
        // Summaries use the order's computed total and the name and email fallbacks of
        // ResolveCustomerName and ResolveCustomerEmail.
        return new Model.Orders.OrderSummaryModel
        {
            OrderGroupId = orderGroupId,
            OrderNumber = order.OrderNumber,
            Status = order.OrderStatus?.Name,
            Created = order.Created,
            Currency = order.Currency.CurrencyCode,
            Total = order.GetTotal().Amount,
            MarketId = order.MarketId.Value,
            CustomerName = ResolveCustomerName(order),
            CustomerEmail = ResolveCustomerEmail(order),
            AddressUrl = addressUrl
        };
    }

    private Model.Orders.OrderDetailModel MapDetail(EPiServer.Commerce.Order.IPurchaseOrder order)
    {
        var currency = order.Currency;
        // The market supplies the tax-mode label and the form and shipment totals below; a market
        // id M1 with prices including tax reads 'M1 (price includes tax).'
        var market = _marketService.GetMarket(order.MarketId);

        // The market id, noting whether the market's prices include tax.
        var marketDescription = market.PricesIncludeTax
            ? order.MarketId.Value + " (price includes tax)."
            : order.MarketId.Value + " (price excludes tax).";

        var baseUrl = GetSiteBaseUrl();
        var orderGroupId = order.OrderLink?.OrderGroupId ?? 0;
        var addressUrl = string.Empty;
        if (!string.IsNullOrEmpty(baseUrl) && orderGroupId > 0)
        {
            addressUrl = $"{baseUrl}#/orders/{orderGroupId}?tab=details";
        }
        // Order-level totals come from the order-group extension methods; the form-level totals
        // below use the form calculator with the order's market and currency.
        var result = new Model.Orders.OrderDetailModel
        {
            OrderGroupId = order.OrderLink?.OrderGroupId ?? 0,
            OrderNumber = order.OrderNumber,
            Status = order.OrderStatus?.Name,
            Created = order.Created,
            Modified = order.Modified ?? order.Created,
            ExpirationDate = order.ExpirationDate,
            Currency = currency.CurrencyCode,
            Market = marketDescription,
            CustomerId = order.CustomerId,
            CustomerName = ResolveCustomerName(order),
            CustomerEmail = ResolveCustomerEmail(order),
            SiteId = order.GetSiteId(),
            AddressUrl = addressUrl,
            TotalExcludingShippingAndTax = order.GetSubTotal().Amount,
            TaxTotal = order.GetTaxTotal().Amount,
            ShippingTotal = order.GetShippingTotal().Amount,
            HandlingTotal = order.GetHandlingTotal().Amount,
            OrderTotal = order.GetTotal().Amount
        };

        // Each form is mapped once, and its shipments, payments and discounts are also added to
        // the order-level lists, so the detail offers both a per-form view and a flat view.
        foreach (var form in order.Forms)
        {
            var formModel = new Model.Orders.OrderFormModel
            {
                OrderFormId = form.OrderFormId,
                Name = form.Name,
                ItemsTotal = form.GetSubTotal(currency, _orderFormCalculator).Amount,
                ShippingTotal = _orderFormCalculator.GetShippingSubTotal(form, market, currency).Amount,
                HandlingTotal = form.HandlingTotal,
                Total = form.GetTotal(market, currency, _orderFormCalculator).Round().Amount,
                AuthorizedPaymentTotal = form.AuthorizedPaymentTotal,
                CapturedPaymentTotal = form.CapturedPaymentTotal,
                Shipments = form.Shipments
                    .Select(shipment => MapShipment(shipment, order, form, market, currency))
                    .ToList(),
                Payments = form.Payments.Select(MapPayment).ToList(),
                Discounts = form.Promotions.Select(promotion => new Model.Orders.OrderDiscountModel(promotion)).ToList(),
                Coupons = MapCoupons(form)
            };

            formModel.Properties = ExtractCustomProperties(form.Properties);

            // Form line items are gathered from the mapped shipments, so each entry carries its
            // shipment number and returnable quantity.
            formModel.LineItems = formModel.Shipments
                .SelectMany(shipment => shipment.LineItems)
                .ToList();

            result.OrderForms.Add(formModel);
            result.LineItems.AddRange(formModel.LineItems);
            result.Shipments.AddRange(formModel.Shipments);
            result.Payments.AddRange(formModel.Payments);
            result.Discounts.AddRange(formModel.Discounts);
        }

        // Custom properties leave out the keys in SystemPropertyKeys, including the pre-hold
        // marker.
        result.Properties = ExtractCustomProperties(order.Properties);
        result.Notes = MapOrderNotes(order.Notes);

        return result;
    }

    private static List<Model.Orders.OrderCouponModel> MapCoupons(EPiServer.Commerce.Order.IOrderForm form)
    {
        // A coupon is marked applied when any promotion on the form carries the same code,
        // ignoring case.
        return form.CouponCodes
            .Select(code => new Model.Orders.OrderCouponModel
            {
                Code = code,
                Applied = form.Promotions.Any(promotion => string.Equals(code, promotion.CouponCode, StringComparison.OrdinalIgnoreCase))
            })
            .ToList();
    }

    private Model.Orders.OrderLineItemModel MapLineItem(EPiServer.Commerce.Order.ILineItem lineItem, EPiServer.Commerce.Order.IPurchaseOrder order, EPiServer.Commerce.Order.IOrderForm form, EPiServer.Commerce.Order.IShipment shipment, Currency currency)
    {
        // The line's code is resolved to a catalog content link, which may be empty when no entry
        // exists; the thumbnail and availability then read as null and false.
        var entryLink = _referenceConverter.GetContentLink(lineItem.Code);

        // The current catalog entry for the line's code supplies the thumbnail and availability.
        var mapped = new Model.Orders.OrderLineItemModel
        {
            LineItemId = lineItem.LineItemId,
            Code = lineItem.Code,
            DisplayName = lineItem.DisplayName,
            Quantity = lineItem.Quantity,
            PlacedPrice = lineItem.PlacedPrice,
            DiscountTotal = lineItem.GetEntryDiscountValue(),
            ItemTotal = lineItem.GetDiscountedPrice(currency).Amount,
            ReturnQuantity = lineItem.ReturnQuantity,
            ReturnableQuantity = Equals(shipment.OrderShipmentStatus, OrderShipmentStatus.Shipped)
                ? GetAvailableReturnQuantity(order, shipment, lineItem)
                : 0m,
            InventoryTrackingStatus = lineItem.InventoryTrackingStatus.ToString(),
            IsInventoryAllocated = lineItem.IsInventoryAllocated,
            IsGift = lineItem.IsGift,
            ThumbnailUrl = ResolveThumbnailUrl(entryLink),
            IsEntryAvailable = IsEntryAvailable(entryLink),
            SelectedOptions = ResolveSelectedOptions(lineItem),
            ShipmentNo = form.Shipments.ToList().IndexOf(shipment) + 1
        };

        // ReturnableQuantity above is non-zero only for shipped shipments, and ShipmentNo is the
        // 1-based position of the shipment within its form. A manual discount for the line's code
        // is added when the form has one.
        var manualDiscount = form.GetManualDiscount(lineItem.Code);
        if (manualDiscount is not null)
        {
            mapped.ManualDiscount = MapManualDiscount(manualDiscount, lineItem);
        }

        return mapped;
    }

    private bool IsEntryAvailable(ContentReference entryLink)
    {
        if (ContentReference.IsNullOrEmpty(entryLink))
            return false;

        // An entry counts as available only when it loads and is not marked deleted.
        return _contentLoader.TryGet<IContent>(entryLink, out var entry)
            && entry is not null
            && !entry.IsDeleted;
    }

    /// <summary>
    /// The absolute thumbnail URL of the catalog entry behind this line, resolved through
    /// <c>ThumbnailUrlResolver.GetAbsoluteThumbnailUrl</c>. Returns null when there is no entry
    /// or the URL cannot be resolved.
    /// </summary>
    private string? ResolveThumbnailUrl(ContentReference entryLink)
    {
        if (ContentReference.IsNullOrEmpty(entryLink))
        {
            return null;
        }

        // Any exception from the resolver yields null, so one failing entry does not fail the
        // whole order detail.
        try
        {
            return _thumbnailUrlResolver.GetAbsoluteThumbnailUrl(entryLink, "thumbnail");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The line's selected options: each code from <c>ILineItem.GetDynamicPackageInfo</c>
    /// resolved to its variation and formatted <c>"{DisplayName} Code: {Code}"</c>, or
    /// <c>"Code: {code}"</c> when the variation cannot be loaded.
    /// </summary>
    private List<string> ResolveSelectedOptions(EPiServer.Commerce.Order.ILineItem lineItem)
    {
        // No package information gives an empty list. Each package code is looked up as a
        // variation for its display name, falling back to the bare code.
        var packages = lineItem.GetDynamicPackageInfo();
        if (packages is null)
        {
            return new List<string>();
        }

        var options = new List<string>();
        foreach (var package in packages)
        {
            var contentLink = _referenceConverter.GetContentLink(package);
            options.Add(
                !ContentReference.IsNullOrEmpty(contentLink) && _contentLoader.TryGet<VariationContent>(contentLink, out var option) && option is not null
                    ? $"{option.DisplayName} Code: {option.Code}"
                    : $"Code: {package}");
        }

        return options;
    }

    private static Model.Orders.ManualDiscountModel MapManualDiscount(PromotionInformation promotion, EPiServer.Commerce.Order.ILineItem lineItem)
    {
        // The discount type comes from the promotion name: a name containing PercentageBased,
        // ignoring case, is treated as a percentage.
        var isPercentage = promotion.Name?.Contains("PercentageBased", StringComparison.OrdinalIgnoreCase) == true;
        // Example: 6 saved on 3 items with a placed price of 20 gives 2 per item, reported as 10
        // for a percentage discount or 2 for a value discount; a zero quantity or price gives 0.
        var discountPerItem = lineItem.Quantity == decimal.Zero ? decimal.Zero : promotion.SavedAmount / lineItem.Quantity;
        var discountValue = isPercentage
            ? (lineItem.PlacedPrice == decimal.Zero ? decimal.Zero : discountPerItem / lineItem.PlacedPrice * 100)
            : discountPerItem;

        return new Model.Orders.ManualDiscountModel
        {
            Name = promotion.Name,
            Description = promotion.Description,
            DiscountType = isPercentage ? "Percentage" : "Value",
            DiscountValue = discountValue,
            SavedAmount = promotion.SavedAmount
        };
    }

    private Model.Orders.ShipmentModel MapShipment(EPiServer.Commerce.Order.IShipment shipment, EPiServer.Commerce.Order.IPurchaseOrder order, EPiServer.Commerce.Order.IOrderForm form, IMarket market, Currency currency)
    {
        var shippingMethodName = shipment.ShippingMethodName;
        // The shipping method's display name replaces the shipment's stored method name when it is
        // not blank.
        var shippingMethod = ShippingManager
            .GetShippingMethod(shipment.ShippingMethodId)
            .ShippingMethod
            .FirstOrDefault();

        if (shippingMethod is not null && !string.IsNullOrWhiteSpace(shippingMethod.DisplayName))
        {
            shippingMethodName = shippingMethod.DisplayName;
        }

        var shippingTotals = _shippingCalculator.GetShippingTotals(shipment, market, currency);
        // The shipment total is items plus shipping, and shipping tax is added only when the
        // order's prices exclude tax. Example: items 50, shipping 5 and tax 1 give 56 when prices
        // exclude tax and 55 when they include it.
        var shipmentTotal = shippingTotals.ItemsTotal + shippingTotals.ShippingCost;
        if (!order.PricesIncludeTax)
        {
            shipmentTotal += shippingTotals.ShippingTax;
        }

        return new Model.Orders.ShipmentModel
        {
            ShipmentId = shipment.ShipmentId,
            Status = shipment.OrderShipmentStatus?.Name,
            StatusId = shipment.OrderShipmentStatus?.Id ?? 0,
            TrackingNumber = shipment.ShipmentTrackingNumber,
            ShippingMethodId = shipment.ShippingMethodId,
            ShippingMethodName = shippingMethodName,
            ShippingAddress = FormatAddress(shipment.ShippingAddress),
            ShippingAddressName = FormatAddressName(shipment.ShippingAddress),
            ShippingAddressDetails = shipment.ShippingAddress is null ? null : new Model.Orders.OrderAddressModel(shipment.ShippingAddress),
            PickListId = shipment.PickListId,
            WarehouseCode = shipment.WarehouseCode,
            LineItems = shipment.LineItems.Select(lineItem => MapLineItem(lineItem, order, form, shipment, currency)).ToList(),
            ItemsTotal = shippingTotals.ItemsTotal.Amount,
            ShippingCost = shippingTotals.ShippingCost.Amount,
            ShippingTax = shippingTotals.ShippingTax.Amount,
            ShipmentTotal = shipmentTotal.Amount
        };
    }

    private static Model.Orders.PaymentModel MapPayment(EPiServer.Commerce.Order.IPayment payment)
    {
        return new Model.Orders.PaymentModel
        {
            PaymentId = payment.PaymentId,
            PaymentMethodId = payment.PaymentMethodId,
            PaymentMethodName = payment.PaymentMethodName,
            PaymentType = payment.PaymentType.ToString(),
            TransactionId = payment.TransactionID,
            ProviderTransactionId = payment.ProviderTransactionID,
            Status = payment.Status,
            Amount = payment.Amount,
            TransactionType = payment.TransactionType,
            AuthorizationCode = payment.AuthorizationCode,
            BillingAddress = payment.BillingAddress is null ? null : new Model.Orders.OrderAddressModel(payment.BillingAddress),
            CustomerName = payment.CustomerName,
            ImplementationClass = payment.ImplementationClass,
            ValidationCode = payment.ValidationCode
        };
    }

    private static string? ResolveCustomerName(EPiServer.Commerce.Order.IOrderGroup order)
    {
        // Name fallbacks in order: the purchase order's customer name, then the first payment with
        // a customer name, then the first and last name on the first billing address found.
        if (order is PurchaseOrder purchase && !string.IsNullOrWhiteSpace(purchase.CustomerName))
            return purchase.CustomerName;

        var payments = order.Forms?.SelectMany(f => f.Payments).ToList() ?? new List<EPiServer.Commerce.Order.IPayment>();

        var namedPayment = payments.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.CustomerName));
        if (namedPayment is not null)
            return namedPayment.CustomerName;

        var address = payments.Select(p => p.BillingAddress).FirstOrDefault(a => a is not null);
        if (address is not null)
        {
            var full = (address.FirstName + " " + address.LastName).Trim();
            if (!string.IsNullOrWhiteSpace(full))
                return full;
        }

        return null;
    }

    private static string? ResolveCustomerEmail(EPiServer.Commerce.Order.IOrderGroup order)
    {
        // Email fallbacks: the purchase order's customer email, then the trimmed email of the
        // first billing address found, otherwise null.
        if (order is PurchaseOrder purchase && !string.IsNullOrWhiteSpace(purchase.CustomerEmail))
            return purchase.CustomerEmail;

        var payments = order.Forms?.SelectMany(f => f.Payments).ToList() ?? new List<EPiServer.Commerce.Order.IPayment>();

        var address = payments.Select(p => p.BillingAddress).FirstOrDefault(a => a is not null);
        if (address is not null)
        {
            var email = address.Email?.Trim();
            if (!string.IsNullOrWhiteSpace(email))
                return email;
        }

        return null;
    }

    private static string? FormatAddressName(EPiServer.Commerce.Order.IOrderAddress? address)
    {
        if (address is null)
            return null;

        var name = (address.FirstName + " " + address.LastName).Trim();

        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    private static string? FormatAddress(EPiServer.Commerce.Order.IOrderAddress? address)
    {
        if (address is null)
            return null;

        // Parts are joined with commas and blank ones skipped, so an address with only a city and
        // a country prints as those two values.
        var parts = new[]
        {
            (address.FirstName + " " + address.LastName).Trim(),
            address.Line1,
            address.City,
            address.PostalCode,
            address.CountryCode
        }.Where(p => !string.IsNullOrWhiteSpace(p));

        var joined = string.Join(", ", parts);
        return string.IsNullOrWhiteSpace(joined) ? null : joined;
    }
}
