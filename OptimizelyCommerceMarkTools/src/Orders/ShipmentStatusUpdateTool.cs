/*
 * A two-step Opal tool that moves shipments forward through fulfillment or cancels them.
 * ExecuteAsync authorizes the caller, reads the order through IOrderService and builds a
 * confirmation dialog. The dialog describes which shipments are targeted, their current statuses
 * and any intermediate statuses a forward move will pass through. The helper methods share one
 * parsed view of the ShipmentIds text, in which an empty list means every shipment. Confirming
 * calls ConfirmUpdateAsync, which authorizes again, attaches the requesting user and lets
 * UpdateShipmentStatusAsync apply the change; the dialog step never writes to the order.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Internal;
using Optimizely.Commerce.Mark.Core.Model.Orders;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Orders;

[Description("Parameters for updating shipment status within an order.")]
internal class ShipmentStatusUpdateParameters
{
    [Description("Required. The parent order number (e.g. 'PO-2024-001').")]
    [Required]
    public string OrderNumber { get; set; } = string.Empty;

    /// <summary>
    /// ParseShipmentIds reads this value. Blank or missing means every shipment in the order.
    /// </summary>
    [Description("Optional. The shipments to update, as comma-separated identifiers: '12' for ONE, '12,13' for SEVERAL in ONE request (so the user confirms once instead of once per shipment). Omit to update EVERY shipment in the order.")]
    public string? ShipmentIds { get; set; }

    /// <summary>
    /// It is compared with 'Cancelled' after trimming, ignoring case. Any other value is treated as
    /// a forward target and handed to ShipmentProgressionHelper as given.
    /// </summary>
    [Description("Required. The target shipment status. Sequence: 'InventoryAssigned' -> 'Released' -> 'Packing' -> 'Shipped', or 'Cancelled'.")]
    [Required]
    public string NewStatus { get; set; } = string.Empty;
}

[CommerceToolPermission(CommerceToolScope.Orders)]
internal class ShipmentStatusUpdateTool
{
    private readonly CommerceToolGuard _guard;
    private readonly IOrderService _orderService;
    private readonly IHttpContextAccessor _httpContextAccessor;

    /// <summary>
    /// How many named shipments the confirmation dialog lists before summarising the rest as
    /// "and N more".
    /// </summary>
    private const int MaxNamedShipmentsShown = 5;

    /// <summary>
    /// The Commerce terminal cancellation status.
    /// </summary>
    private const string CancelledStatusName = "Cancelled";

    public ShipmentStatusUpdateTool(
        CommerceToolGuard guard,
        IOrderService orderService,
        IHttpContextAccessor httpContextAccessor)
    {
        _guard = guard;
        _orderService = orderService;
        _httpContextAccessor = httpContextAccessor;
    }

    [OpalTool(Name = "order_shipment_update")]
    [OpalAuthorization("OptiID")]
    [Description("Progresses shipments through the fulfillment workflow, or cancels them. USE THIS TOOL for requests like 'complete order PO-2024-001', 'complete shipment 5', 'release shipment 5', 'mark shipment 5 as packing', 'mark shipment 5 as shipped', or 'cancel shipment 5'. An order can have MULTIPLE shipments, and shipmentIds names the ones to update: '12' for ONE, '12,13' for SEVERAL; OMIT it to update EVERY shipment in the order — that is what a request naming only the order (e.g. 'complete order PO-2024-001') means. CALL THIS TOOL ONCE for the whole request, never once per shipment: one call produces one confirmation dialog, so calling it per shipment would make the user confirm the same instruction over and over. If the user names several shipments, put them all in shipmentIds in a SINGLE call. Status moves FORWARD only, in the sequence InventoryAssigned → Released → Packing → Shipped; set newStatus to 'Cancelled' to cancel instead. A target further ahead than the shipment's current status is applied one step at a time through every intermediate status, so 'ship shipment 5' works on a shipment that has not been released yet. Each shipment is checked against Commerce's own rules for the requested transition, and shipments that cannot make it are reported individually while the rest still change. The ORDER status then follows its shipments: it is automatically completed when every live (non-cancelled) shipment has shipped, set to PartiallyShipped when only some have, and cancelled when no live shipments remain. An order that is OnHold, Cancelled or already Completed is left alone. This tool does NOT update immediately: it returns a confirmation dialog (Island) with a 'Confirm shipment update' button, and the shipments are only updated after the user clicks confirm. Identify the order by its orderNumber (e.g. 'PO-2024-001'); the shipment identifiers are returned by the 'order_detail' tool. This tool ONLY changes shipment status: it CANNOT change a shipment's address (address changes affect delivery charges and must be done in Order Management — use 'order_detail_link' to get the link). On confirmation it returns one outcome per shipment plus an 'orderAutoCompleted' flag and the order's new status when it moved.A shipment belongs to a parent order — you MUST specify the parent order's orderNumber (e.g. 'PO-2024-001') along with the shipment identifiers. First call 'order_detail' with the orderNumber to retrieve the order's shipments and their identifiers, then make ONE call to this tool with the orderNumber and every target shipment in shipmentIds. If user provide shipment name then use it to identify the shipment by first of containing it.")]
    public async Task<object> ExecuteAsync(ShipmentStatusUpdateParameters parameters, OpalToolContext context)
    {
        // ConfirmUpdateAsync authorizes again, so showing the dialog grants nothing by itself.
        var (principal, refusal) = await _guard.AuthorizeAsync<ShipmentStatusUpdateTool>(context);
        if (refusal is not null)
        {
            return refusal;
        }

        // Building this dialog reads the order, so it shows the shipments as they stand when the
        // dialog is built.
        return await BuildConfirmationIslandAsync(parameters);
    }

    [OpalToolCallback]
    public async Task<object> ConfirmUpdateAsync(ShipmentStatusUpdateModel parameters, OpalCallbackContext context)
    {
        var httpContext = _httpContextAccessor.HttpContext;

        var (principal, refusal) = await _guard.AuthorizeAsync<ShipmentStatusUpdateTool>(context);
        if (refusal is not null)
        {
            // A refusal on confirm becomes a callback failure with the same status code and
            // detail.
            return OrderCallbackResponses.Failure(httpContext, refusal.StatusCode, refusal.Detail, null);
        }

        try
        {
            // The requesting user comes from the authorized principal, not from the dialog's
            // fields.
            parameters.RequestedBy = principal.GetUser();
            var result = await _orderService.UpdateShipmentStatusAsync(parameters);
            if (!result.Success)
            {
                // A rejected update becomes a 400 failure, using the service's message when
                // present. No link is passed.
                return OrderCallbackResponses.Failure(httpContext, 400, result.Message ?? "Shipment status could not be updated.", null);
            }

            // The service's message is preferred; the fallback names only the requested status.
            return new ToolCallbackResponse { Message = result.Message ?? $"Shipment status changed to {parameters.NewStatus}." };
        }
        catch (Exception ex)
        {
            // Any exception becomes a 500 failure carrying its message instead of escaping to the
            // caller.
            return OrderCallbackResponses.Failure(httpContext, 500, "Shipment status update failed: " + ex.Message, null);
        }
    }

    internal async Task<IslandResponse> BuildConfirmationIslandAsync(ShipmentStatusUpdateParameters parameters)
    {
        // The order may be null, since the helpers accept OrderDetailModel?. Every helper then
        // sees no shipments: the current status reads 'unknown', and with no IDs the label reads
        // 'all 0 shipments in the order'.
        var order = await _orderService.GetOrderDetailAsync(parameters.OrderNumber);
        var shipmentLabel = ResolveShipmentLabel(order, parameters);

        // Characterise what the update will actually DO rather than asking the user to guess. Fields
        // are populated from the selected shipments' data.
        var namedIds = ParseShipmentIds(parameters);
        // IDs not present in the order drop out here but still count in shipmentLabel, which was
        // built from the parsed IDs directly. For example, with '12,99' and no shipment 99, the
        // label lists two shipments while the current status comes from shipment 12 alone.
        var targetedShipments = ResolveTargetedShipments(order, namedIds);
        var isCancellation = IsCancellation(parameters.NewStatus);
        var currentStatus = ResolveCurrentStatus(targetedShipments);
        // This list is non-empty only for a forward move where some shipment crosses an
        // intermediate status. Whether it is empty decides which heading form BuildHeading uses.
        var transitionFields = StatusTransitionFields(targetedShipments, parameters.NewStatus, isCancellation);
        var actionText = isCancellation ? "cancel" : "update";
        var actionLabel = isCancellation
            ? $"Confirm cancellation of {shipmentLabel}"
            : $"Confirm update of {shipmentLabel} to {parameters.NewStatus}";
        var heading = BuildHeading(actionText, shipmentLabel, parameters.OrderNumber, currentStatus, parameters.NewStatus, targetedShipments, transitionFields.Any(), isCancellation);

        // Field order matters: currentStatus comes before the transition fields, whose mixed-start
        // text refers to the per-shipment statuses above. shipmentIds keeps the raw text, not the
        // parsed list, so the confirm step receives exactly what the caller sent.
        var fields = new List<IslandField>
        {
            new() { Name = "key", Label = "Title", Type = "string", Value = heading, Hidden = true },
            new() { Name = "orderNumber", Label = "Order Number", Type = "string", Value = parameters.OrderNumber, Hidden = true },
            new() { Name = "shipmentIds", Label = "Shipment IDs", Type = "string", Value = parameters.ShipmentIds ?? string.Empty, Hidden = true },
            new() { Name = "shipmentScope", Label = "Shipments affected", Type = "string", Value = shipmentLabel },
            new() { Name = "currentStatus", Label = "Current status", Type = "string", Value = currentStatus }
        };

        // For a forward step that has to cross intermediate stages, expose the path and the
        // side-effect warning so the confirmation dialog names exactly what the user is
        // agreeing to.
        fields.AddRange(transitionFields);

        // The target is added last, so the dialog reads current status, then steps, then target.
        fields.Add(new IslandField { Name = "newStatus", Label = "Target status", Type = "string", Value = parameters.NewStatus });

        return new IslandResponse
        {
            Configuration = new IslandConfiguration
            {
                Islands =
                [
                    new Island
                    {
                        Fields = fields,
                        Actions =
                        [
                            new IslandAction
                            {
                                // Endpoint names ConfirmUpdateAsync, the callback that applies the
                                // change.
                                Name = "confirm",
                                Label = actionLabel,
                                Operation = "create",
                                Endpoint = "ConfirmUpdateAsync"
                            }
                        ]
                    }
                ]
            }
        };
    }

    /// <summary>
    /// Resolves the shipments the update will touch: an empty parameter means every shipment,
    /// otherwise only the named shipments.
    /// </summary>
    private static IReadOnlyList<ShipmentModel> ResolveTargetedShipments(OrderDetailModel? order, IList<int> namedIds)
    {
        // A null order or null shipment list becomes an empty list, so callers never receive null.
        var shipments = order?.Shipments ?? new List<ShipmentModel>();
        if (namedIds.Count == 0)
        {
            return shipments.ToList();
        }

        // The result keeps the order's shipment order, not the order of the requested IDs.
        return shipments.Where(s => namedIds.Contains(s.ShipmentId)).ToList();
    }

    /// <summary>
    /// Describes the current status of the selected shipment(s), computed from the shipment
    /// data. A single shipment's status is returned plain; several are summarised, collapsing
    /// to a single status when they all agree.
    /// </summary>
    internal static string ResolveCurrentStatus(IReadOnlyList<ShipmentModel> shipments)
    {
        if (shipments.Count == 0)
        {
            return "unknown";
        }
        if (shipments.Count == 1)
        {
            return shipments[0].Status ?? "unknown";
        }

        // Distinct ignores case and keeps the first spelling, so 'Released' and 'released'
        // collapse to 'Released (all 2 shipments)'.
        var distinctStatuses = shipments.Select(s => s.Status ?? "unknown")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (distinctStatuses.Count == 1)
        {
            return $"{distinctStatuses[0]} (all {shipments.Count} shipments)";
        }

        // The statuses differ, so each shipment is listed. With seven shipments, the first five
        // appear followed by ' and 2 more'.
        var entries = shipments.Select(s => $"Shipment {DescribeShipment(s)}: {s.Status ?? "unknown"}").ToList();
        var shown = entries.Take(MaxNamedShipmentsShown).ToList();
        var remaining = entries.Count - shown.Count;
        return string.Join(", ", shown) + (remaining > 0 ? $" and {remaining} more" : string.Empty);
    }

    /// <summary>
    /// The shipment's address name for display; falls back to its ID so the entry still
    /// identifies the shipment when the address has no name.
    /// </summary>
    private static string DescribeShipment(ShipmentModel shipment)
    {
        return string.IsNullOrWhiteSpace(shipment.ShippingAddressName)
            ? shipment.ShipmentId.ToString()
            : shipment.ShippingAddressName!;
    }

    /// <summary>
    /// Describes, from the chosen shipment(s)' own current statuses, the route the requested
    /// transition will take. When any shipment lies more than one Commerce status before the
    /// target, the fields name the intermediate steps and their fulfillment side effects.
    /// </summary>
    internal static IReadOnlyList<IslandField> StatusTransitionFields(IReadOnlyList<ShipmentModel> shipments, string targetStatus, bool isCancellation)
    {
        // A cancellation has no forward path, so it gets no transition fields and BuildHeading
        // uses its plain form.
        if (isCancellation)
        {
            return Array.Empty<IslandField>();
        }

        if (shipments.Count == 1)
        {
            var currentStatus = shipments[0].Status ?? "unknown";
            // Example: if the helper returns Released and Packing for InventoryAssigned to
            // Shipped, the path becomes 'InventoryAssigned → Released → Packing → Shipped' and the
            // warning names 'Released and Packing'.
            var intermediate = ShipmentProgressionHelper.ComputeIntermediateSteps(currentStatus, targetStatus);
            if (intermediate.Count == 0)
            {
                // No intermediate steps, so there is nothing extra for the dialog to warn about.
                return Array.Empty<IslandField>();
            }

            // Every intermediate status runs its fulfillment side effects on the way through,
            // so the dialog has to say what the user is agreeing to, not just the end status.
            var path = $"{currentStatus} → {string.Join(" → ", intermediate)} → {targetStatus}";
            var passDescription = intermediate.Count == 1 ? intermediate[0] : string.Join(" and ", intermediate);
            return
            [
                new IslandField { Name = "transitionPath", Label = "Steps that will be applied", Type = "string", Value = path },
                new IslandField
                {
                    Name = "transitionWarning",
                    Label = "Intermediate steps",
                    Type = "string",
                    Value = $"This will walk through {passDescription} before reaching {targetStatus}. Each step runs its fulfillment side effects (inventory release, picklist, completion)."
                }
            ];
        }

        // Targeting several shipments: summarise per start status rather than asserting one route.
        var starts = shipments.Select(s => s.Status ?? "unknown").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // One shipment with intermediate steps is enough to show the fields, even if the others
        // need none.
        var anyMoving = shipments.Any(s => ShipmentProgressionHelper.ComputeIntermediateSteps(s.Status, targetStatus).Count > 0);
        if (!anyMoving)
        {
            return Array.Empty<IslandField>();
        }

        // All the shipments share one start status (ignoring case), so a single route can be
        // stated, recomputed from that shared status.
        if (starts.Count == 1)
        {
            var passes = ShipmentProgressionHelper.ComputeIntermediateSteps(starts[0], targetStatus);
            var path = $"{starts[0]} → {string.Join(" → ", passes)} → {targetStatus}";
            var passDescription = passes.Count == 1 ? passes[0] : string.Join(" and ", passes);
            return
            [
                new IslandField { Name = "transitionPath", Label = "Steps that will be applied", Type = "string", Value = path },
                new IslandField { Name = "transitionWarning", Label = "Intermediate steps", Type = "string", Value = $"This will walk through {passDescription} before reaching {targetStatus}. Each step runs its fulfillment side effects (inventory release, picklist, completion)." }
            ];
        }

        // The start statuses are mixed, so fixed text replaces a route and points to the
        // per-shipment list in the currentStatus field.
        return
        [
            new IslandField { Name = "transitionPath", Label = "Steps that will be applied", Type = "string", Value = "Multiple transitions — see per-shipment statuses above" },
            new IslandField { Name = "transitionWarning", Label = "Intermediate steps", Type = "string", Value = $"Some shipments will walk through intermediate steps before reaching {targetStatus}." }
        ];
    }

    /// <summary>
    /// The result becomes the hidden title field. With intermediate steps it reads, for example,
    /// 'Confirm update shipment 12 from Released to Shipped (order PO-1)'. When the start statuses
    /// are mixed, the from part reads 'multiple statuses'.
    /// </summary>
    private static string BuildHeading(string actionText, string shipmentLabel, string orderNumber, string currentStatus, string targetStatus, IReadOnlyList<ShipmentModel> shipments, bool hasIntermediateSteps, bool isCancellation)
    {
        // Mention the starting status when intermediate steps apply, so the user sees the actual
        // transition rather than just the target.
        if (isCancellation || !hasIntermediateSteps)
        {
            // This plain form serves cancellations and moves without intermediate steps, for
            // example 'Confirm cancel 2 shipments (12, 13) (order PO-1)'.
            return $"Confirm {actionText} {shipmentLabel} (order {orderNumber})";
        }

        var starts = shipments.Select(s => s.Status ?? "unknown").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var startLabel = starts.Count == 1 ? starts[0] : "multiple statuses";
        return $"Confirm {actionText} {shipmentLabel} from {startLabel} to {targetStatus} (order {orderNumber})";
    }

    /// <summary>
    /// Describes the target shipment(s) for the dialog. The order's shipments are consulted to
    /// identify each named shipment by its address, falling back to its identifier.
    /// </summary>
    internal static string ResolveShipmentLabel(OrderDetailModel? order, ShipmentStatusUpdateParameters parameters)
    {
        var namedIds = ParseShipmentIds(parameters);
        if (namedIds.Count == 0)
        {
            // The service acts on every shipment when no identifier is supplied; say that
            // rather than implying a single one.
            var total = order?.Shipments?.Count ?? 0;
            // Exactly one shipment gets singular wording; any other count, including zero, uses
            // the plural form.
            return total == 1 ? "the order's 1 shipment" : $"all {total} shipments in the order";
        }

        // The label is built from the parsed IDs, not from matched shipments, so an ID the order
        // lacks still appears, shown by its number.
        var descriptions = namedIds.Select(id => DescribeShipmentById(order, id)).ToList();
        if (descriptions.Count == 1)
        {
            return "shipment " + descriptions[0];
        }

        var shown = descriptions.Take(MaxNamedShipmentsShown).ToList();
        var remaining = descriptions.Count - shown.Count;
        var entries = string.Join(", ", shown) + (remaining > 0 ? $" and {remaining} more" : string.Empty);
        // Example: IDs 12 and 13, with address name 'Home' on shipment 12, give '2 shipments
        // (Home, 13)'.
        return $"{descriptions.Count} shipments ({entries})";
    }

    private static string DescribeShipmentById(OrderDetailModel? order, int shipmentId)
    {
        // The first shipment with a matching ID is used. A missing shipment or a blank address
        // name falls back to the number.
        var address = order?.Shipments?.FirstOrDefault(s => s.ShipmentId == shipmentId)?.ShippingAddressName;
        return string.IsNullOrWhiteSpace(address) ? shipmentId.ToString() : address!;
    }

    private static IList<int> ParseShipmentIds(ShipmentStatusUpdateParameters parameters)
    {
        if (string.IsNullOrWhiteSpace(parameters.ShipmentIds))
        {
            return new List<int>();
        }

        // Example: ' 12, x,13,12 ' gives [12, 13], because entries are trimmed, non-integers
        // dropped and duplicates removed. If no entry parses, the list is empty, which callers
        // treat the same as every shipment.
        return parameters.ShipmentIds
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(entry => int.TryParse(entry, out var id) ? id : (int?)null)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();
    }

    private static bool IsCancellation(string? newStatus)
    {
        // The check trims and ignores case, so ' cancelled ' counts as a cancellation.
        return string.Equals(newStatus?.Trim(), CancelledStatusName, StringComparison.OrdinalIgnoreCase);
    }
}
