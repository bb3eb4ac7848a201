/*
 * Exercises the price tools through the shared site fixture: price_filter and price_detail for
 * reading, and price_create, price_update, price_delete and price_bulk_update for changes. Each
 * change first returns an island. Its fields, turned into a name-to-value dictionary by Fields,
 * are sent back unchanged with a confirm callback, so the preview's output is the confirm call's
 * input. Results are read back through price_detail, which PricesAsync can keep to one market.
 * Refusals arrive either as a status with a detail string or, on confirm, as an island whose
 * fields hold error or key.
 */
using System.Text.Json;

namespace OptimizelyCommerceMark.Tests;

[Collection("site")]
public class PricingTests(SiteFixture site)
{
    /// <summary>
    /// Reads the first island's fields as name to value. ToDictionary throws on a repeated name,
    /// and the null-forgiving operators assume each name and value is a string. The result is sent
    /// back as the argument object of a confirm call.
    /// </summary>
    private static Dictionary<string, string> Fields(JsonElement island) =>
        island.GetProperty("configuration").GetProperty("islands")[0].GetProperty("fields").EnumerateArray()
            .ToDictionary(f => f.GetProperty("name").GetString()!, f => f.GetProperty("value").GetString()!);

    /// <summary>
    /// Returns the price records price_detail lists for a SKU, keeping only those of the given
    /// market when one is passed.
    /// </summary>
    private async Task<List<JsonElement>> PricesAsync(string code, string? market = null)
    {
        var (_, body) = await site.CallAsync("price_detail", new { itemCode = code });
        return body.GetProperty("prices").EnumerateArray().Where(p => market is null || p.GetProperty("marketId").GetString() == market).ToList();
    }

    /// <summary>
    /// Reads a record's price as a decimal, so amounts compare exactly, as 79.90 and 29.00 do
    /// below.
    /// </summary>
    private static decimal Amount(JsonElement price) => price.GetProperty("price").GetDecimal();

    [Fact]
    public async Task FilterPagesAndSortsAcrossItems()
    {
        // Sorts by price, descending, two items per page; hasNextPage on the first page shows more
        // items follow.
        var (status, page1) = await site.CallAsync("price_filter", new { marketId = "US", sortBy = "Price", sortOrder = "Descending", pageSize = 2 });
        Assert.Equal(200, status);
        Assert.True(page1.GetProperty("hasNextPage").GetBoolean());
        var (_, page2) = await site.CallAsync("price_filter", new { marketId = "US", sortBy = "Price", sortOrder = "Descending", pageSize = 2, page = 2 });
        // The check measures each item by the lowest of its listed prices, so it expects the
        // server's order across both pages to agree with that value.
        var lowest = (JsonElement item) => item.GetProperty("prices").EnumerateArray().Min(Amount);
        var items = page1.GetProperty("items").EnumerateArray().Concat(page2.GetProperty("items").EnumerateArray()).ToList();
        // The two pages together hold four distinct items, so no item appears on both pages.
        Assert.Equal(4, items.Select(i => i.GetProperty("itemCode").GetString()).Distinct().Count());
        Assert.Equal(items.Select(lowest).OrderDescending(), items.Select(lowest));

        (_, var byProduct) = await site.CallAsync("price_filter", new { productCode = "P-OXFORD", currency = "SEK" });
        // Filtering by product code returns that product's variants in SEK; the codes are sorted
        // before comparing because their order is not what is being tested.
        Assert.Equal(["SKU-OXFORD-BLUE-L", "SKU-OXFORD-WHITE-M"], byProduct.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("itemCode").GetString()).Order());
    }

    [Fact]
    public async Task DetailListsEveryRecordWhileFilterShowsThoseValidNow()
    {
        // The linen shirt's dated sale price starts next week.
        var all = await PricesAsync("SKU-LINEN-BEIGE-M", "US");
        // price_detail returns both US records: first the open-ended one, with validUntil null,
        // then the dated sale.
        Assert.Equal([JsonValueKind.Null, JsonValueKind.String], all.Select(p => p.GetProperty("validUntil").ValueKind));
        // Each listed record carries a positive priceValueId, the id the update and delete tools
        // use to pick a record.
        Assert.All(all, p => Assert.True(p.GetProperty("priceValueId").GetInt64() > 0));

        var (_, now) = await site.CallAsync("price_filter", new { itemCode = "SKU-LINEN-BEIGE-M", marketId = "US" });
        // price_filter keeps only the record valid now, so a single open-ended price remains.
        Assert.Equal(JsonValueKind.Null, Assert.Single(now.GetProperty("items")[0].GetProperty("prices").EnumerateArray()).GetProperty("validUntil").ValueKind);

        Assert.Equal(404, (await site.CallAsync("price_detail", new { itemCode = "NO-SUCH-SKU" })).Status);
        // The outlet catalog is closed to the catalog role.
        Assert.Equal(404, (await site.CallAsync("price_detail", new { itemCode = "SKU-JACKET-OLD-M" }, user: "cataloger")).Status);
        // A visitor without the pricing role gets 403 from the filter.
        Assert.Equal(403, (await site.CallAsync("price_filter", new { }, user: "visitor")).Status);
    }

    [Fact]
    public async Task CreateConfirmedPriceShowsInDetailAndASecondIsFlaggedDuplicate()
    {
        var request = new { itemCode = "SKU-BLOUSE-RED-S", marketId = "SE", currency = "EUR", price = 79.90m, validFrom = "2026-01-01", validUntil = "2027-01-01" };
        var (status, island) = await site.CallAsync("price_create", request);
        Assert.Equal(200, status);
        // No duplicateWarning field appears when nothing overlaps the new record.
        Assert.False(Fields(island).ContainsKey("duplicateWarning"));
        // The preview's fields go back unchanged as the confirm call's arguments.
        var (_, done) = await site.CallAsync("price_create", Fields(island), callback: "ConfirmCreateAsync");
        Assert.Contains("created successfully", done.GetProperty("message").GetString());
        Assert.Contains(await PricesAsync("SKU-BLOUSE-RED-S", "SE"), p => Amount(p) == 79.90m && p.GetProperty("currency").GetString() == "EUR");

        (_, island) = await site.CallAsync("price_create", request);
        // Sending the same request again now overlaps the record just created, and the warning
        // quotes its price.
        Assert.Contains("79.90", Fields(island)["duplicateWarning"]);
        (_, island) = await site.CallAsync("price_create", new { request.itemCode, request.marketId, request.currency, price = 1m, validFrom = "2027-01-01" });
        Assert.False(Fields(island).ContainsKey("duplicateWarning")); // starts where the other ends
    }

    /// <summary>
    /// Each row gives code, market, currency, validFrom, validUntil, expected status and a fragment
    /// of the detail; only the empty code gives 400, and the other refusals give 403.
    /// </summary>
    [Theory]
    [InlineData("", "US", "USD", "2026-01-01", null, 400, "ItemCode is required")]
    [InlineData("SKU-TRAIL-38", "UK", "GBP", "2026-01-01", null, 403, "does not exist or is disabled")]
    [InlineData("SKU-TRAIL-38", "US", "EUR", "2026-01-01", null, 403, "not supported in market")]
    [InlineData("P-TRAIL", "US", "USD", "2026-01-01", null, 403, "not priceable")]
    [InlineData("NO-SUCH-SKU", "US", "USD", "2026-01-01", null, 403, "not found")]
    [InlineData("SKU-TRAIL-38", "US", "USD", "01/02/2026", null, 403, "Invalid ValidFrom")]
    [InlineData("SKU-TRAIL-38", "US", "USD", "2026-02-01", "2026-02-01", 403, "ValidFrom must be before ValidUntil")]
    public async Task CreateRefusesBadRequests(string code, string market, string currency, string from, string? until, int expected, string detail)
    {
        // When a row has no validUntil, it is sent as null.
        var (status, body) = await site.CallAsync("price_create", new { itemCode = code, marketId = market, currency, price = 10m, validFrom = from, validUntil = until });
        Assert.Equal(expected, status);
        Assert.Contains(detail, body.GetProperty("detail").GetString());
    }

    [Fact]
    public async Task UpdateListsRecordsThenChangesTheOneChosenByNumber()
    {
        // recordNumber 0 asks for a listing, and the body is a plain string counting the market's
        // records.
        var (_, listing) = await site.CallAsync("price_update", new { itemCode = "SKU-LINEN-BEIGE-M", marketId = "US", recordNumber = 0 });
        Assert.Contains("Found 2 price record(s) in market US", listing.GetString());

        // Record 2 is picked by its place in that listing, and the preview shows the new price
        // with two decimals.
        var (status, island) = await site.CallAsync("price_update", new { itemCode = "SKU-LINEN-BEIGE-M", marketId = "US", recordNumber = 2, price = 27m });
        Assert.Equal(200, status);
        var fields = Fields(island);
        var sale = (await PricesAsync("SKU-LINEN-BEIGE-M", "US")).Single(p => Amount(p) == 29.00m);
        // The preview resolved record 2 to the dated sale record, the one at 29.00.
        Assert.Equal(sale.GetProperty("priceValueId").ToString(), fields["priceValueId"]);
        Assert.Equal("27.00", fields["price"]);

        var (_, done) = await site.CallAsync("price_update", fields, callback: "ConfirmUpdateAsync");
        Assert.Contains("updated successfully", done.GetProperty("message").GetString());
        var after = await PricesAsync("SKU-LINEN-BEIGE-M", "US");
        // The prices are now 27.00 and the untouched 39.50, and the old id is gone, so the update
        // stores the record under a new id.
        Assert.Equal([27.00m, 39.50m], after.Select(Amount).Order());
        Assert.DoesNotContain(after, p => p.GetProperty("priceValueId").ToString() == fields["priceValueId"]);

        // The same confirm again names a record that is gone.
        (_, done) = await site.CallAsync("price_update", fields, callback: "ConfirmUpdateAsync");
        // Stale confirms are reported in an island's error field, not through the status.
        Assert.Contains("no longer exists", Fields(done)["error"]);
    }

    [Fact]
    public async Task UpdateSelectsRecordsByIdFirstAndRefusesBadSelections()
    {
        var white = await PricesAsync("SKU-OXFORD-WHITE-M", "US");
        var second = white[1].GetProperty("priceValueId").GetInt64();
        // Given both recordNumber 1 and the second record's id, the preview picks the record by
        // the id.
        var (_, island) = await site.CallAsync("price_update", new { itemCode = "SKU-OXFORD-WHITE-M", marketId = "US", recordNumber = 1, priceValueId = second, minQuantity = 2m });
        Assert.Equal(second.ToString(), Fields(island)["priceValueId"]);

        // With one record in the market and the values given, the listing step goes straight to the dialog.
        (_, island) = await site.CallAsync("price_update", new { itemCode = "SKU-OXFORD-WHITE-M", marketId = "SE", recordNumber = 0, price = 450m });
        // The dialog reports the only record as number 1.
        Assert.Equal("1", Fields(island)["recordNumber"]);

        // A record number past the listing's end gives 400.
        Assert.Equal(400, (await site.CallAsync("price_update", new { itemCode = "SKU-OXFORD-WHITE-M", marketId = "US", recordNumber = 3, price = 1m })).Status);
        // Choosing a record by number without a market gives 400.
        Assert.Equal(400, (await site.CallAsync("price_update", new { itemCode = "SKU-OXFORD-WHITE-M", recordNumber = 1 })).Status);
        // An id from the US market is not found among the SE records, giving 404.
        Assert.Equal(404, (await site.CallAsync("price_update", new { itemCode = "SKU-OXFORD-WHITE-M", marketId = "SE", priceValueId = second, price = 1m })).Status);
        // A market with no records for the SKU gives 404.
        Assert.Equal(404, (await site.CallAsync("price_update", new { itemCode = "SKU-OXFORD-WHITE-M", marketId = "UK", recordNumber = 0 })).Status);

        // A hand-built confirm can change a single field: this validUntil falls before the
        // record's start.
        var fields = new Dictionary<string, string> { ["itemCode"] = "SKU-OXFORD-WHITE-M", ["priceValueId"] = second.ToString(), ["validUntil"] = "2000-01-01" };
        var (_, error) = await site.CallAsync("price_update", fields, callback: "ConfirmUpdateAsync");
        Assert.Equal("ValidFrom must be before ValidUntil", Fields(error)["error"]);
        (_, error) = await site.CallAsync("price_update", fields, user: "visitor", callback: "ConfirmUpdateAsync");
        // As a visitor, the confirm reports its failure in an island whose key field holds a
        // failure title.
        Assert.Equal("Price update failed", Fields(error)["key"]);
    }

    [Fact]
    public async Task DeleteConfirmedRecordIsGone()
    {
        // Creates an EUR record to delete, so the seeded records stay in place.
        var (_, island) = await site.CallAsync("price_create", new { itemCode = "SKU-OXFORD-BLUE-L", marketId = "SE", currency = "EUR", price = 55m, validFrom = "2026-03-01" });
        await site.CallAsync("price_create", Fields(island), callback: "ConfirmCreateAsync");
        var created = (await PricesAsync("SKU-OXFORD-BLUE-L", "SE")).Single(p => p.GetProperty("currency").GetString() == "EUR");

        var (_, listing) = await site.CallAsync("price_delete", new { itemCode = "SKU-OXFORD-BLUE-L", marketId = "SE" });
        // The listing names the market by its display name and shows the new record as number 2.
        Assert.Contains($"[2] Item Code: SKU-OXFORD-BLUE-L | Market: Sweden | Price: 55.00 EUR", listing.GetString());
        (_, island) = await site.CallAsync("price_delete", new { itemCode = "SKU-OXFORD-BLUE-L", marketId = "SE", recordNumber = 2 });
        var fields = Fields(island);
        // Record 2 resolves to the id of the record just created.
        Assert.Equal(created.GetProperty("priceValueId").ToString(), fields["priceValueId"]);

        var (_, done) = await site.CallAsync("price_delete", fields, callback: "ConfirmDeleteAsync");
        Assert.Contains("deleted successfully", done.GetProperty("message").GetString());
        var left = await PricesAsync("SKU-OXFORD-BLUE-L");
        // With no market filter, three records are left and none of them is in EUR.
        Assert.Equal(3, left.Count);
        Assert.DoesNotContain(left, p => p.GetProperty("currency").GetString() == "EUR");

        (_, done) = await site.CallAsync("price_delete", fields, callback: "ConfirmDeleteAsync");
        // Confirming the same delete again reports that the record no longer exists.
        Assert.Contains("no longer exists", Fields(done)["error"]);
        // Choosing a record by number without a market gives 400.
        Assert.Equal(400, (await site.CallAsync("price_delete", new { itemCode = "SKU-OXFORD-BLUE-L", recordNumber = 9 })).Status);
    }

    [Fact]
    public async Task BulkUpdateChangesEachVariantOfAProduct()
    {
        var (status, island) = await site.CallAsync("price_bulk_update", new { selectionMode = "Product", productCode = "P-TRAIL", marketId = "SE", currency = "EUR", price = 95m });
        Assert.Equal(200, status);
        var fields = Fields(island);
        // Product selection expands P-TRAIL into its two variants, sent on as a JSON array in
        // itemCodesJson.
        Assert.Equal("[\"SKU-TRAIL-38\",\"SKU-TRAIL-40\"]", fields["itemCodesJson"]);

        var (_, done) = await site.CallAsync("price_bulk_update", fields, callback: "ConfirmBulkUpdateAsync");
        Assert.StartsWith("Bulk update completed: 2 succeeded, 0 failed", done.GetProperty("message").GetString());
        foreach (var code in new[] { "SKU-TRAIL-38", "SKU-TRAIL-40" })
        {
            var prices = await PricesAsync(code, "SE");
            Assert.Equal(95m, Amount(prices.Single(p => p.GetProperty("currency").GetString() == "EUR")));
            // Only the EUR records change; each variant's SEK price stays at 1199.
            Assert.Equal(1199m, Amount(prices.Single(p => p.GetProperty("currency").GetString() == "SEK")));
        }
    }

    [Fact]
    public async Task BulkResolvesTargetsAndRefusesWhatItCannotUpdate()
    {
        // The codes are split on commas and trimmed. The unknown code and the product code are
        // dropped from itemCodesJson and listed in skippedItems with their reasons.
        var (_, island) = await site.CallAsync("price_bulk_update", new { itemCodes = "SKU-OXFORD-WHITE-M, NO-SUCH-SKU, P-OXFORD", marketId = "DEFAULT", currency = "USD", saleCode = "X" });
        var fields = Fields(island);
        Assert.Equal("[\"SKU-OXFORD-WHITE-M\"]", fields["itemCodesJson"]);
        Assert.Contains("'NO-SUCH-SKU' (not found), 'P-OXFORD' (not a variant)", fields["skippedItems"]);

        var (status, body) = await site.CallAsync("price_bulk_update", new { itemCodes = "SKU-OXFORD-WHITE-M,SKU-TRAIL-38", marketId = "US", currency = "USD", price = 1m });
        Assert.Equal(400, status);
        // Variants of different products cannot be updated together.
        Assert.Contains("same product", body.GetProperty("detail").GetString());
        (status, body) = await site.CallAsync("price_bulk_update", new { selectionMode = "Product", productCode = "P-TRAIL", marketId = "US", currency = "SEK", price = 1m });
        Assert.Equal(400, status);
        // No variant of P-TRAIL has a SEK price in the US market, so the update is refused.
        Assert.Contains("No variants of 'P-TRAIL' have existing prices", body.GetProperty("detail").GetString());
        (status, body) = await site.CallAsync("price_bulk_update", new { selectionMode = "Product", productCode = "P-TRAIL", marketId = "US", price = 1m });
        Assert.Equal(200, status);
        // A missing currency in the preview is not an error status: the body asks for the missing
        // field.
        Assert.Contains("required fields: Currency", body.GetProperty("message").GetString());
        // Import mode with unusable CSV data gives 400.
        Assert.Equal(400, (await site.CallAsync("price_bulk_update", new { selectionMode = "Import", csvData = "x" })).Status);

        // With no currency the market's records of every currency are updated.
        var (_, anyCurrency) = await site.CallAsync("price_bulk_update", new Dictionary<string, string>(fields) { ["currency"] = "" }, callback: "ConfirmBulkUpdateAsync");
        Assert.Contains("1 succeeded, 0 failed", anyCurrency.GetProperty("message").GetString());

        // Confirmed in a disabled market, each item fails on its own.
        fields["marketId"] = "UK";
        var (_, done) = await site.CallAsync("price_bulk_update", fields, callback: "ConfirmBulkUpdateAsync");
        Assert.Contains("0 succeeded, 1 failed", done.GetProperty("message").GetString());
    }
}
