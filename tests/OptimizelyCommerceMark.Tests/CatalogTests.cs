/*
 * Exercises the catalog tools end to end through the shared SiteFixture: each test calls a tool by
 * name with an anonymous object of arguments and a user, then reads the HTTP status and JSON body.
 * Tools that change content answer first with an island, a form of fields plus an action endpoint,
 * and the Islands helpers post that form back to the endpoint to carry out the change. The classes
 * sit in the xUnit collection "site", so they run one after another against the same site, and
 * what one test creates, moves or drafts is still there for later tests. For that reason, tests
 * that remove or create content make their own items and check relative facts.
 */
using System.Text.Json;

namespace OptimizelyCommerceMark.Tests;

/// <summary>Confirms an island the way its button does: posts its fields to its action's endpoint.</summary>
internal static class Islands
{
    /// <summary>
    /// Uses only the first island and its first action. Its fields become a name-to-value
    /// dictionary of JsonElement values, so numbers, strings and arrays reach the endpoint in their
    /// original JSON kinds. The endpoint is passed as CallAsync's fourth argument, the callback.
    /// Two fields with the same name would make ToDictionary throw.
    /// </summary>
    public static Task<(int Status, JsonElement Body)> ConfirmAsync(this SiteFixture site, string tool, JsonElement island, string user = "admin")
    {
        var form = island.GetProperty("configuration").GetProperty("islands")[0];
        var fields = form.GetProperty("fields").EnumerateArray().ToDictionary(f => f.GetProperty("name").GetString()!, f => f.GetProperty("value"));
        return site.CallAsync(tool, fields, user, form.GetProperty("actions")[0].GetProperty("endpoint").GetString());
    }

    /// <summary>
    /// Single throws when the named field is missing or repeated. ToString gives the bare text of a
    /// JSON string and the raw JSON of any other kind.
    /// </summary>
    public static string Field(this JsonElement island, string name) =>
        island.GetProperty("configuration").GetProperty("islands")[0].GetProperty("fields").EnumerateArray()
            .Single(f => f.GetProperty("name").GetString() == name).GetProperty("value").ToString();
}

[Collection("site")]
public class CatalogJobTests(SiteFixture site)
{
    /// <summary>
    /// Returns the whole body, not only contentDetail, because tests also read its versions list.
    /// </summary>
    private async Task<JsonElement> DetailAsync(string code, string user = "admin")
    {
        var (status, body) = await site.CallAsync("catalog_content_detail", new { code }, user);
        Assert.Equal(200, status);
        return body;
    }

    [Fact]
    public async Task TypesAreListedByBaseType()
    {
        // Only Entry types are listed here, so the node type must be absent.
        var (_, entries) = await site.CallAsync("catalog_content_types_list", new { baseType = "Entry" });
        var names = entries.GetProperty("types").EnumerateArray().Select(t => t.GetProperty("name").GetString()).ToList();
        Assert.Contains("FashionVariant", names);
        Assert.DoesNotContain("FashionNode", names);

        var (_, nodes) = await site.CallAsync("catalog_content_types_list", new { baseType = "Node" });
        Assert.Equal("FashionNode", Assert.Single(nodes.GetProperty("types").EnumerateArray()).GetProperty("name").GetString());

        // The lowercase base type is refused with 400, so base type names are matched
        // case-sensitively.
        var (status, _) = await site.CallAsync("catalog_content_types_list", new { baseType = "entry" });
        Assert.Equal(400, status);
    }

    [Fact]
    public async Task SearchFiltersByTypeMarketParentAndLanguage()
    {
        // The text query, the variant filter and the SE market narrow the results together. The
        // expected order is white M before blue L, and price and stock are taken from the SE
        // market's records.
        var (_, variants) = await site.CallAsync("catalog_content_search", new { query = "oxford", itemTypeFilter = "variant", marketId = "SE" });
        var items = variants.GetProperty("items").EnumerateArray().ToList();
        Assert.Equal(["SKU-OXFORD-WHITE-M", "SKU-OXFORD-BLUE-L"], items.Select(i => i.GetProperty("code").GetString()));
        Assert.Equal(499m, items[0].GetProperty("price").GetDecimal());
        Assert.Equal("InStock", items[0].GetProperty("inventoryStatus").GetString());
        Assert.Equal(30m, items[0].GetProperty("inStockQuantity").GetDecimal());
        Assert.Equal("Backorderable", items[1].GetProperty("inventoryStatus").GetString());

        // With parentCode and language "sv", only the child nodes of womens come back, and they
        // carry their Swedish display names.
        var (_, nodes) = await site.CallAsync("catalog_content_search", new { contentType = "Node", parentCode = "womens", language = "sv" });
        Assert.Equal(["Blusar", "Skor"], nodes.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("displayName").GetString()));
    }

    [Fact]
    public async Task DetailReadsAnEntryByCodeWithVersionsAndAssociations()
    {
        // Looks the product up by code. Brand arrives under additionalProperties, and versions
        // holds one entry per language.
        var body = await DetailAsync("P-OXFORD");
        var detail = body.GetProperty("contentDetail");
        Assert.Equal("Classic Oxford Shirt", detail.GetProperty("name").GetString());
        Assert.Equal("Northwind", detail.GetProperty("additionalProperties").GetProperty("Brand").GetString());
        Assert.Equal("P-LINEN", detail.GetProperty("associations")[0].GetProperty("code").GetString());
        Assert.Equal(["en", "sv"], body.GetProperty("versions").EnumerateArray().Select(v => v.GetProperty("language").GetString()));
    }

    [Fact]
    public async Task LinkOpensTheItemInTheCatalogUi()
    {
        // The link tool's URL must end with the same content link that the detail reports, placed
        // after the catalog UI's context fragment.
        var link = (await DetailAsync("P-TRAIL")).GetProperty("contentDetail").GetProperty("contentLink").GetString();
        var (status, body) = await site.CallAsync("catalog_content_link", new { code = "P-TRAIL" });
        Assert.Equal(200, status);
        Assert.Equal($"http://127.0.0.1:5080/EPiServer/Commerce/Catalog#context=epi.cms.contentdata:///{link}", body.GetProperty("linkUrl").GetString());
    }

    [Fact]
    public async Task CreateANodeThenAProductUnderItAndReadItBackByCode()
    {
        // The create call alone saves nothing. Only the confirm returns contents, whose
        // contentLink then serves as parentLink for the product.
        var (_, island) = await site.CallAsync("catalog_content_create", new { parentCode = "mens", contentType = "FashionNode", name = "Knitwear" });
        var (status, node) = await site.ConfirmAsync("catalog_content_create", island);
        Assert.Equal(200, status);
        var nodeLink = node.GetProperty("contents")[0].GetProperty("contentLink").GetString();

        (_, island) = await site.CallAsync("catalog_content_create", new { parentLink = nodeLink, contentType = "FashionProduct", name = "Wool Sweater" });
        (status, var product) = await site.ConfirmAsync("catalog_content_create", island);
        Assert.Equal(200, status);
        var code = product.GetProperty("contents")[0].GetProperty("code").GetString()!;

        var detail = (await DetailAsync(code)).GetProperty("contentDetail");
        Assert.Equal("Wool Sweater", detail.GetProperty("name").GetString());
        // Compares only the text before the first underscore of each link, so the two links may
        // differ after it.
        Assert.Equal(nodeLink!.Split('_')[0], detail.GetProperty("parentLink").GetString()!.Split('_')[0]);
    }

    [Fact]
    public async Task UpdateInALanguageSavesANewDraftVersion()
    {
        // Replace mode in language "sv" with only a display name produces exactly one property
        // result.
        var (_, island) = await site.CallAsync("catalog_content_update", new { code = "P-TRAIL", langCode = "sv", mode = "Replace", displayName = "Löparsko" });
        var (status, body) = await site.ConfirmAsync("catalog_content_update", island);
        Assert.Equal(200, status);
        Assert.Equal("Updated", Assert.Single(body.GetProperty("propertyResults").EnumerateArray()).GetProperty("outcome").GetString());

        // Saving does not publish: a checked-out common draft in sv must exist beside the
        // still-published sv version.
        var versions = (await DetailAsync("P-TRAIL")).GetProperty("versions").EnumerateArray().ToList();
        Assert.Contains(versions, v => v.GetProperty("language").GetString() == "sv" && v.GetProperty("status").GetString() == "Checked Out" && v.GetProperty("isCommonDraft").GetBoolean());
        Assert.Contains(versions, v => v.GetProperty("language").GetString() == "sv" && v.GetProperty("status").GetString() == "Published");

        // A lone value for a list property is one entry; a meta field holds one value, so Remove is refused.
        (_, island) = await site.CallAsync("catalog_content_update", new { code = "P-LINEN", mode = "Replace", additionalProperties = new { Tags = "summer" } });
        await site.ConfirmAsync("catalog_content_update", island);
        // The draft's own content link is taken from the first Checked Out version, so the next
        // detail call reads the draft and not the published content.
        var draft = (await DetailAsync("P-LINEN")).GetProperty("versions").EnumerateArray().First(v => v.GetProperty("status").GetString() == "Checked Out").GetProperty("contentLink").GetString();
        (_, body) = await site.CallAsync("catalog_content_detail", new { contentLink = draft });
        // The raw JSON text is compared, so a plain string here would fail even though it reads as
        // "summer".
        Assert.Equal("[\"summer\"]", body.GetProperty("contentDetail").GetProperty("additionalProperties").GetProperty("Tags").GetRawText());
        (_, island) = await site.CallAsync("catalog_content_update", new { code = "P-LINEN", mode = "Remove", additionalProperties = new { brand = "Contoso" } });
        (_, body) = await site.ConfirmAsync("catalog_content_update", island);
        Assert.Equal("Failed", Assert.Single(body.GetProperty("propertyResults").EnumerateArray()).GetProperty("outcome").GetString());
    }

    [Fact]
    public async Task MoveAnEntryToAnotherNode()
    {
        var (_, island) = await site.CallAsync("catalog_content_move", new { code = "P-LINEN", newParentCode = "womens-shirts" });
        Assert.Equal("Shirts (womens-shirts)", island.Field("newParent"));
        var (status, _) = await site.ConfirmAsync("catalog_content_move", island);
        Assert.Equal(200, status);

        var womensShirts = (await DetailAsync("womens-shirts")).GetProperty("contentDetail").GetProperty("contentLink").GetString();
        Assert.Equal(womensShirts, (await DetailAsync("P-LINEN")).GetProperty("contentDetail").GetProperty("parentLink").GetString());
    }

    [Fact]
    public async Task RemoveArchivesAnEntryOutOfSearchAndLookups()
    {
        var (_, created) = await site.CallAsync("catalog_content_create", new { parentCode = "womens", contentType = "FashionProduct", name = "Silk Scarf" });
        var (_, product) = await site.ConfirmAsync("catalog_content_create", created);
        var code = product.GetProperty("contents")[0].GetProperty("code").GetString()!;
        async Task<IEnumerable<string?>> SearchAsync() =>
            (await site.CallAsync("catalog_content_search", new { query = "silk" })).Body.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("code").GetString());
        Assert.Contains(code, await SearchAsync());

        var (_, island) = await site.CallAsync("catalog_content_remove", new { code });
        Assert.Equal("ARCHIVE", island.Field("actionType"));
        var (status, body) = await site.ConfirmAsync("catalog_content_remove", island);
        Assert.Equal(200, status);
        Assert.False(body.GetProperty("isPermanentDelete").GetBoolean());

        Assert.DoesNotContain(code, await SearchAsync());
        (status, _) = await site.CallAsync("catalog_content_detail", new { code });
        Assert.Equal(404, status);
    }
}

/// <summary>
/// Checks how identifiers are resolved, and the language, validation and access rules that content
/// changes must obey.
/// </summary>
[Collection("site")]
public class CatalogRuleTests(SiteFixture site)
{
    [Fact]
    public async Task IdentifiersResolveByCodeLinkOrUniqueNameAndRefuseUnknownOrAmbiguousOnes()
    {
        // Only the island is requested, so nothing is saved. Its currentCode field shows which
        // item the unique name resolved to.
        var (_, byName) = await site.CallAsync("catalog_content_update", new { currentName = "Gift Package", mode = "Replace", displayName = "x" });
        Assert.Equal("PKG-GIFT", byName.Field("currentCode"));

        var (status, _) = await site.CallAsync("catalog_content_detail", new { code = "NO-SUCH-CODE" });
        Assert.Equal(404, status);
        (status, _) = await site.CallAsync("catalog_content_link", new { code = "NO-SUCH-CODE" });
        Assert.Equal(404, status);
        var (_, unknown) = await site.CallAsync("catalog_content_move", new { code = "NO-SUCH-CODE", newParentCode = "mens" });
        // Move answers unknown codes with a statusCode inside the body, while detail and link use
        // the HTTP status itself.
        Assert.Equal(404, unknown.GetProperty("statusCode").GetInt32());

        var (_, ambiguous) = await site.CallAsync("catalog_content_update", new { currentName = "Shirts", mode = "Replace", displayName = "x" });
        // Two nodes are named Shirts, so the name is refused with 400, and the message lists both
        // codes for the caller to choose from.
        Assert.Equal(400, ambiguous.GetProperty("statusCode").GetInt32());
        Assert.Contains("mens-shirts", ambiguous.GetProperty("message").GetString());
        Assert.Contains("womens-shirts", ambiguous.GetProperty("message").GetString());
    }

    [Fact]
    public async Task SharedPropertiesAreEditableOnlyInTheMasterLanguageAndLanguagesMustExist()
    {
        var (_, island) = await site.CallAsync("catalog_content_update", new { code = "P-TRAIL", langCode = "sv", mode = "Replace", additionalProperties = new { Brand = "Other" } });
        var (_, body) = await site.ConfirmAsync("catalog_content_update", island);
        // Brand is shared across languages, so in sv it is reported as NotEditableInLanguage
        // rather than saved.
        Assert.Equal("NotEditableInLanguage", body.GetProperty("propertyResults")[0].GetProperty("outcome").GetString());

        var (_, missing) = await site.CallAsync("catalog_content_update", new { code = "P-BLOUSE", langCode = "sv", mode = "Replace", displayName = "Blus" });
        // P-BLOUSE has no sv version, and the refusal names the master language, 'en'.
        Assert.Equal(400, missing.GetProperty("statusCode").GetInt32());
        Assert.Contains("master language 'en'", missing.GetProperty("message").GetString());
    }

    [Fact]
    public async Task ValuesThatBreakTheModelRulesAreRefusedAndNothingIsSaved()
    {
        var (_, refused) = await site.CallAsync("catalog_content_update", new { code = "SKU-TRAIL-40", mode = "Replace", additionalProperties = new { Size = "EXTRA-LARGE" } });
        Assert.Equal(400, refused.GetProperty("statusCode").GetInt32());
        // The message must name the offending property.
        Assert.Contains("Size", refused.GetProperty("message").GetString());

        var (_, detail) = await site.CallAsync("catalog_content_detail", new { code = "SKU-TRAIL-40" });
        // A single version after the refused update shows that no draft was saved.
        Assert.Single(detail.GetProperty("versions").EnumerateArray());
    }

    [Fact]
    public async Task ACatalogTheUserMayNotReadIsHiddenAndClosed()
    {
        var (status, _) = await site.CallAsync("catalog_content_detail", new { code = "P-JACKET-OLD" });
        // The default user, admin, can read the item. The cataloger gets 404 rather than 403, so
        // the item's existence is hidden from them.
        Assert.Equal(200, status);
        (status, _) = await site.CallAsync("catalog_content_detail", new { code = "P-JACKET-OLD" }, "cataloger");
        Assert.Equal(404, status);

        var (_, search) = await site.CallAsync("catalog_content_search", new { query = "jacket" }, "cataloger");
        Assert.Equal(0, search.GetProperty("totalCount").GetInt32());

        // The island is built as admin but confirmed as the cataloger. The 403 shows that the
        // confirm step checks access again instead of trusting the island.
        var (_, island) = await site.CallAsync("catalog_content_create", new { parentCode = "clearance", contentType = "FashionNode", name = "Coats" });
        (status, _) = await site.ConfirmAsync("catalog_content_create", island, "cataloger");
        Assert.Equal(403, status);
    }
}
