/*
 * Drives the order tools through the shared site fixture's CallAsync, which takes a tool name, an
 * anonymous argument object and optionally a user and a confirm callback, and returns a status
 * with a JSON body. A changing tool runs in two steps. A first call without a callback returns an
 * island whose first action names the confirm endpoint, and as the status test shows, that call
 * leaves the order as it was. A second call with that callback makes the change. After each
 * change, DetailAsync reads back status, shipments and notes by order number to prove what was
 * stored.
 */
using System.Text.Json;

namespace OptimizelyCommerceMark.Tests;

/// <summary>The order jobs on the seeded orders; each test works on orders no other test changes.</summary>
[Collection("site")]
public class OrderTests(SiteFixture site)
{
    /// <summary>
    /// Reads a property as text whatever its JSON kind: strings come back unquoted and numbers as
    /// their raw text, so ids and statuses compare as plain strings. GetProperty throws when the
    /// name is absent, so a missing field fails the test instead of comparing as empty.
    /// </summary>
    private static string Text(JsonElement body, string name) => body.GetProperty(name).ToString();

    /// <summary>
    /// Keeps only the body of order_detail and drops the status, so the checks for a missing order
    /// call CallAsync directly to see the 404.
    /// </summary>
    private async Task<JsonElement> DetailAsync(string orderNumber) => (await site.CallAsync("order_detail", new { orderNumber })).Body;

    /// <summary>
    /// Turns an order number into its numeric group id by taking the first hit of order_filter;
    /// indexing [0] throws if the filter finds nothing.
    /// </summary>
    private async Task<int> GroupIdAsync(string orderNumber) =>
        (await site.CallAsync("order_filter", new { orderNumber })).Body.GetProperty("orders")[0].GetProperty("orderGroupId").GetInt32();

    [Fact]
    public async Task FilterFindsACustomersOrdersByStatusAndDateAndPagesThroughTheRest()
    {
        // Email and status together narrow the list to one customer's completed orders: five are
        // expected, and every row must carry the same customer name.
        var (status, body) = await site.CallAsync("order_filter", new { email = "carla@example.com", status = "Completed" });
        Assert.Equal(200, status);
        Assert.Equal(5, body.GetProperty("totalCount").GetInt32());
        Assert.All(body.GetProperty("orders").EnumerateArray(), o => Assert.Equal("Carla Cruz", Text(o, "customerName")));

        (_, body) = await site.CallAsync("order_filter", new { startDate = "2026-12-09", endDate = "2026-12-11" });
        // The expected list is ordered, so this checks how the date window sorts its orders as
        // well as which orders it returns.
        Assert.Equal(["PO1001", "PO1002", "PO1003"], body.GetProperty("orders").EnumerateArray().Select(o => Text(o, "orderNumber")));

        (_, body) = await site.CallAsync("order_filter", new { marketId = "SE", maxResults = 5 });
        // totalCount counts matches across all pages; it is read from the first page so the paging
        // loop below can be checked against it.
        var total = body.GetProperty("totalCount").GetInt32();
        Assert.True(body.GetProperty("hasMore").GetBoolean());
        var seen = new List<string>();
        // Starts at index 0 and follows nextStartIndex until the server sends it as JSON null.
        // Because body is reassigned inside the loop, the step reads the page just fetched. With 5
        // per page and, say, 12 orders, the starts are 0, 5 and 10, and the third page returns
        // null.
        for (int? next = 0; next is not null; next = body.GetProperty("nextStartIndex").ValueKind == JsonValueKind.Null ? null : body.GetProperty("nextStartIndex").GetInt32())
        {
            (_, body) = await site.CallAsync("order_filter", new { marketId = "SE", maxResults = 5, startIndex = next });
            seen.AddRange(body.GetProperty("orders").EnumerateArray().Select(o => Text(o, "orderNumber")));
        }
        // Counting distinct order numbers means an order repeated on two pages cannot make up for
        // one that no page returned.
        Assert.Equal(total, seen.Distinct().Count());
        // Once the loop ends, body holds the final page, and its message must say that no pages
        // follow.
        Assert.Contains("This is the last page.", Text(body, "message"));
    }

    [Fact]
    public async Task DetailShowsTheWholeOrderAndBothLinksLeadToOrderManagement()
    {
        var detail = await DetailAsync("PO1001");
        // The order's nested parts are checked one by one: the total, the line items with a manual
        // discount typed Percentage on the first, an applied coupon on the first order form, a
        // processed payment, a custom property, one note and an available entry.
        Assert.Equal(260.5m, detail.GetProperty("orderTotal").GetDecimal());
        Assert.Equal(3, detail.GetProperty("lineItems").GetArrayLength());
        Assert.Equal("Percentage", detail.GetProperty("lineItems")[0].GetProperty("manualDiscount").GetProperty("discountType").GetString());
        Assert.True(detail.GetProperty("orderForms")[0].GetProperty("coupons")[0].GetProperty("applied").GetBoolean());
        Assert.Equal("Processed", Text(detail.GetProperty("payments")[0], "status"));
        Assert.Equal("yes", Text(detail.GetProperty("properties"), "GiftWrap"));
        Assert.Single(detail.GetProperty("notes").EnumerateArray());
        Assert.True(detail.GetProperty("lineItems")[0].GetProperty("isEntryAvailable").GetBoolean());
        // The third line item's selectedOptions come back as formatted strings, each giving a
        // display name followed by "Code:" and the SKU.
        Assert.Equal(["Silk Blouse Red S Code: SKU-BLOUSE-RED-S", "Trail Runner 40 Code: SKU-TRAIL-40"],
            detail.GetProperty("lineItems")[2].GetProperty("selectedOptions").EnumerateArray().Select(o => o.GetString()));

        // The link tools are keyed by the order group id, not by the order number.
        var id = detail.GetProperty("orderGroupId").GetInt32();
        var (status, body) = await site.CallAsync("order_detail_link", new { orderGroupId = id });
        Assert.Equal(200, status);
        // The detail link must be absolute, starting with http, and must end in the Order
        // Management route for this id with the details tab.
        Assert.EndsWith($"/EPiServer/Commerce/OrderManagement#/orders/{id}?tab=details", Text(body, "addressUrl"));
        Assert.StartsWith("http", Text(body, "addressUrl"));
        (status, body) = await site.CallAsync("order_return_link", new { orderGroupId = id });
        // The return link uses the same route but opens the return tab.
        Assert.EndsWith($"#/orders/{id}?tab=return", Text(body, "returnUrl"));

        // An unknown order number or group id gives 404 here, whereas the confirm step of the
        // status update reports a missing order as 400.
        Assert.Equal(404, (await site.CallAsync("order_detail", new { orderNumber = "PO9999" })).Status);
        Assert.Equal(404, (await site.CallAsync("order_return_link", new { orderGroupId = 99999 })).Status);
    }

    [Fact]
    public async Task StatusUpdatePutsAnOrderOnHoldAndResumesItToItsPreHoldStatusOnly()
    {
        // This call only builds the confirmation island; the endpoint of its first action is the
        // callback name the confirm calls below send.
        var (status, island) = await site.CallAsync("order_status_update", new { orderNumber = "PO1002", newStatus = "OnHold" });
        Assert.Equal("ConfirmUpdateAsync", island.GetProperty("configuration").GetProperty("islands")[0].GetProperty("actions")[0].GetProperty("endpoint").GetString());
        // The status is still InProgress, which shows the unconfirmed call stored nothing.
        Assert.Equal("InProgress", Text(await DetailAsync("PO1002"), "status"));

        (status, var body) = await site.CallAsync("order_status_update", new { orderNumber = "PO1002", newStatus = "OnHold", note = "Waiting for the customer" }, callback: "ConfirmUpdateAsync");
        Assert.Equal(200, status);
        // On success the message names the old and new status.
        Assert.Equal("Order PO1002 status changed InProgress → OnHold.", Text(body, "message"));
        (status, _) = await site.CallAsync("order_status_update", new { orderNumber = "PO1002", newStatus = "PartiallyShipped" }, callback: "ConfirmUpdateAsync");
        // While PO1002 is on hold, moving it to a status other than the one it held before the
        // hold is refused with 400.
        Assert.Equal(400, status);
        (status, _) = await site.CallAsync("order_status_update", new { orderNumber = "PO1002", newStatus = "InProgress" }, callback: "ConfirmUpdateAsync");
        // Resuming to the pre-hold status, InProgress, succeeds.
        Assert.Equal(200, status);
        var detail = await DetailAsync("PO1002");
        Assert.Equal("InProgress", Text(detail, "status"));
        Assert.Contains(detail.GetProperty("notes").EnumerateArray(), n => Text(n, "detail") == "Waiting for the customer");
        // The note given with the hold stays on the order, and after the resume the detail lists
        // no note typed MarkPreHoldStatus.
        Assert.DoesNotContain(detail.GetProperty("notes").EnumerateArray(), n => Text(n, "type") == "MarkPreHoldStatus");

        (_, body) = await site.CallAsync("order_status_update", new { orderNumber = "PO1005", newStatus = "InProgress" }, callback: "ConfirmUpdateAsync");
        // PO1005 may only be resumed to PartiallyShipped, so asking for InProgress is refused with
        // a message naming the required status.
        Assert.Contains("must be resumed to PartiallyShipped", Text(body, "message"));
        (_, body) = await site.CallAsync("order_status_update", new { orderNumber = "PO1012", newStatus = "OnHold" }, callback: "ConfirmUpdateAsync");
        // A cancelled order is in a terminal state, so putting it on hold is refused.
        Assert.Contains("terminal state Cancelled", Text(body, "message"));
        (status, body) = await site.CallAsync("order_status_update", new { orderNumber = "PO9999", newStatus = "OnHold" }, callback: "ConfirmUpdateAsync");
        // On the confirm step an unknown order gives 400 with a message, not 404.
        Assert.Equal((400, "Order PO9999 was not found."), (status, Text(body, "message")));
    }

    [Fact]
    public async Task CancelCancelsAnOrderWithANoteButNotOneThatShippedOrIsAnExchange()
    {
        // As with the status update, the first call returns an island whose first action names the
        // cancel confirm callback.
        var (_, island) = await site.CallAsync("order_cancel", new { orderNumber = "PO1003" });
        Assert.Equal("ConfirmCancelAsync", island.GetProperty("configuration").GetProperty("islands")[0].GetProperty("actions")[0].GetProperty("endpoint").GetString());
        // The reason given on confirm is stored as the detail of the cancel note.
        var (status, body) = await site.CallAsync("order_cancel", new { orderNumber = "PO1003", reason = "Customer changed mind" }, callback: "ConfirmCancelAsync");
        Assert.Equal((200, "Order PO1003 cancelled successfully (status: Cancelled)."), (status, Text(body, "message")));
        var detail = await DetailAsync("PO1003");
        Assert.Equal("Cancelled", Text(detail, "status"));
        // Cancelling also cancels the order's first shipment.
        Assert.Equal("Cancelled", Text(detail.GetProperty("shipments")[0], "status"));
        Assert.Contains(detail.GetProperty("notes").EnumerateArray(), n => Text(n, "title") == "Order cancelled from Mark by admin" && Text(n, "detail") == "Customer changed mind");

        (status, body) = await site.CallAsync("order_cancel", new { orderNumber = "PO1004" }, callback: "ConfirmCancelAsync");
        Assert.Equal(400, status);
        // An order with a shipped shipment cannot be cancelled; a regex is used because the
        // shipment id in the message varies.
        Assert.Matches("Cannot cancel: shipment \\d+ is already Shipped.", Text(body, "message"));
        (_, body) = await site.CallAsync("order_cancel", new { orderNumber = "PO1006" }, callback: "ConfirmCancelAsync");
        // An exchange order is refused, and the body carries a link to PO1007's details tab, whose
        // group id is looked up through the filter.
        Assert.Contains("exchange order", Text(body, "message"));
        Assert.EndsWith($"#/orders/{await GroupIdAsync("PO1007")}?tab=details", Text(body, "link"));
        (status, _) = await site.CallAsync("order_cancel", new { orderNumber = "PO9999" }, callback: "ConfirmCancelAsync");
        // Cancelling an unknown order on confirm also gives 400.
        Assert.Equal(400, status);
    }

    [Fact]
    public async Task ShipmentUpdateWalksAShipmentToShippedAndCompletesTheOrder()
    {
        // The preview lists every shipment status the shipment will pass through on its way from
        // its current status to Shipped.
        var (_, island) = await site.CallAsync("order_shipment_update", new { orderNumber = "PO1008", newStatus = "Shipped" });
        Assert.Contains(island.GetProperty("configuration").GetProperty("islands")[0].GetProperty("fields").EnumerateArray(),
            f => Text(f, "value") == "InventoryAssigned → Released → Packing → Shipped");
        // The shipment tool's confirm callback has the same name as the status update's.
        var (status, body) = await site.CallAsync("order_shipment_update", new { orderNumber = "PO1008", newStatus = "Shipped" }, callback: "ConfirmUpdateAsync");
        Assert.Equal(200, status);
        // Shipping the shipment completes the order on its own, and the message says so.
        Assert.Contains("auto-completed to Completed", Text(body, "message"));
        var detail = await DetailAsync("PO1008");
        Assert.Equal(("Completed", "Shipped"), (Text(detail, "status"), Text(detail.GetProperty("shipments")[0], "status")));
        // After shipping, the shipment's pickListId reads 0.
        Assert.Equal(0, detail.GetProperty("shipments")[0].GetProperty("pickListId").GetInt32());
    }

    [Fact]
    public async Task ShipmentRulesRefuseBackwardMovesUnpaidOrdersHandoffAndMissingStock()
    {
        // Shipments are read before the update so the first shipment's id can be placed in the
        // expected message.
        var shipments = (await DetailAsync("PO1004")).GetProperty("shipments");
        var (status, body) = await site.CallAsync("order_shipment_update", new { orderNumber = "PO1004", newStatus = "Released" }, callback: "ConfirmUpdateAsync");
        Assert.Equal(200, status);
        // A partly shipped order still returns 200: the shipped first shipment is reported as
        // unable to move backwards, while the second is moved to Released.
        Assert.Contains($"Shipment {shipments[0].GetProperty("shipmentId")} is 'Shipped' and cannot move backwards", Text(body, "message"));
        Assert.Equal("Released", Text((await DetailAsync("PO1004")).GetProperty("shipments")[1], "status"));

        // Each order is refused for its own reason, and each pair holds an order number with the
        // message fragment expected for it.
        foreach (var (order, reason) in new[] { ("PO1009", "not fully paid"), ("PO1010", "handoff shipping method"), ("PO1011", "not enough inventory for SKU-OXFORD-BLUE-L") })
        {
            (status, body) = await site.CallAsync("order_shipment_update", new { orderNumber = order, newStatus = "Shipped" }, callback: "ConfirmUpdateAsync");
            Assert.Equal(400, status);
            Assert.Contains(reason, Text(body, "message"));
        }
        (_, body) = await site.CallAsync("order_shipment_update", new { orderNumber = "PO1009", shipmentIds = "abc", newStatus = "Shipped" }, callback: "ConfirmUpdateAsync");
        // A non-numeric shipmentIds value is named in the message as not a shipment identifier.
        Assert.Contains("is not a shipment identifier", Text(body, "message"));
    }

    [Fact]
    public async Task ReturnOpensOnAShippedLineUpToItsReturnableQuantity()
    {
        // The line item code is matched without regard to case: the lowercase code finds the line,
        // and the preview shows the upper-case code with its returnable quantity of 2.
        var (status, island) = await site.CallAsync("order_return_init", new { orderNumber = "PO1007", lineItemCodes = new[] { "sku-linen-beige-m" }, returnReason = "damaged" });
        // The preview's fields are read by position: the third holds the summary, the fourth the
        // reason and the fifth the line items JSON.
        var fields = island.GetProperty("configuration").GetProperty("islands")[0].GetProperty("fields");
        Assert.Equal("SKU-LINEN-BEIGE-M x 2", Text(fields[2], "value"));

        var tooMany = new { orderNumber = "PO1007", returnReason = "Damaged", lineItemsJson = "[{\"lineItemCode\":\"SKU-LINEN-BEIGE-M\",\"quantity\":3}]" };
        (status, var body) = await site.CallAsync("order_return_init", tooMany, callback: "ConfirmReturnAsync");
        Assert.Equal(400, status);
        // Asking for 3 of a line with 2 returnable is refused, and the message gives the available
        // quantity.
        Assert.Contains("exceeds the available return quantity 2", Text(body, "message"));
        var twice = new { orderNumber = "PO1007", returnReason = "Damaged", lineItemsJson = "[{\"lineItemCode\":\"SKU-LINEN-BEIGE-M\",\"quantity\":2},{\"lineItemCode\":\"SKU-LINEN-BEIGE-M\",\"quantity\":2}]" };
        (status, _) = await site.CallAsync("order_return_init", twice, callback: "ConfirmReturnAsync");
        // Two entries of 2 for the same line are refused, though either entry alone would fit.
        Assert.Equal(400, status);

        // The reason and line items JSON are sent back exactly as the preview built them, so the
        // preview's output serves as valid confirm input.
        var confirm = new { orderNumber = "PO1007", returnReason = Text(fields[3], "value"), lineItemsJson = Text(fields[4], "value") };
        (status, body) = await site.CallAsync("order_return_init", confirm, callback: "ConfirmReturnAsync");
        Assert.Equal((200, "Return initialized for order PO1007 with status AwaitingStockReturn. Returned SKU-LINEN-BEIGE-M x 2."), (status, Text(body, "message")));
        var detail = await DetailAsync("PO1007");
        // After the return, the line's returnable quantity drops to 0.
        Assert.Equal(0m, detail.GetProperty("lineItems")[0].GetProperty("returnableQuantity").GetDecimal());
        Assert.Contains(detail.GetProperty("notes").EnumerateArray(), n => Text(n, "title").StartsWith("Return initialized"));

        (_, body) = await site.CallAsync("order_return_init", new { orderNumber = "PO1007", lineItemCodes = new[] { "SKU-LINEN-BEIGE-M" } });
        // A line with nothing left to return gets a plain string body instead of an island.
        Assert.Contains("'SKU-LINEN-BEIGE-M' cannot be returned", body.GetString());
        (_, body) = await site.CallAsync("order_return_init", new { orderNumber = "PO1012" });
        // A cancelled order cannot be returned at all.
        Assert.Equal("Order PO1012 is Cancelled and cannot be returned.", body.GetString());
    }

    [Fact]
    public async Task OrderToolsRefuseACallerWithoutTheOrdersRole()
    {
        // A user without the orders role is refused with 403, even on a filter with no arguments.
        var (status, _) = await site.CallAsync("order_filter", new { }, user: "cataloger");
        Assert.Equal(403, status);
        (status, _) = await site.CallAsync("order_cancel", new { orderNumber = "PO1001" }, user: "visitor", callback: "ConfirmCancelAsync");
        Assert.Equal(403, status);
        // The status is still InProgress, which shows the refused cancel had no effect.
        Assert.Equal("InProgress", Text(await DetailAsync("PO1001"), "status"));
    }
}
