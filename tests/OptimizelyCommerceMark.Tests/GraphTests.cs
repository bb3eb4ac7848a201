/*
 * Covers the GraphQL tools: the schema tool, which keeps its result in the site's IMemoryCache
 * under "GraphQLSchema", the two raw query tools, and catalog_query, which builds a query from
 * plain parameters. The query tools return the GraphQL response as a JSON string inside the body,
 * so the helpers parse that string before reading data.Content.
 */
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

namespace OptimizelyCommerceMark.Tests;

[Collection("site")]
public class GraphTests(SiteFixture site)
{
    [Fact]
    public async Task SchemaToolReturnsTheIndexSchemaAndServesTheCachedCopyAfterwards()
    {
        // Reaches into the site's own service container, so the test sees the same cache the tool
        // uses.
        var cache = site.Services.GetRequiredService<IMemoryCache>();
        // Clearing the key first forces this call to fetch the schema from the index and store it.
        cache.Remove("GraphQLSchema");
        var (status, body) = await site.CallAsync("com_graph_schema", new { });
        Assert.Equal(200, status);
        Assert.Contains("ContentWhereInput", body.GetString());
        Assert.Equal(body.GetString(), cache.Get<string>("GraphQLSchema"));

        // A second call inside the cache time answers from the cache, without asking the index.
        cache.Set("GraphQLSchema", "cached schema");
        (_, body) = await site.CallAsync("com_graph_schema", new { });
        Assert.Equal("cached schema", body.GetString());
        // Removes the fake entry so that later calls get the real schema again.
        cache.Remove("GraphQLSchema");
    }

    [Theory]
    [InlineData("com_graph_query_executor", "graphQLQuery")]
    [InlineData("commerce_search_graph", "query")]
    public async Task QueryToolsRunAHandWrittenQueryAndTurnAMalformedOneIntoA500(string tool, string parameter)
    {
        // The same small query is run through both tools, each under its own parameter name.
        var (status, body) = await site.CallAsync(tool, new Dictionary<string, string> { [parameter] = "{ Content(limit: 1) { total } }" });
        Assert.Equal(200, status);
        Assert.Contains("\"total\"", body.GetString());

        (status, _) = await site.CallAsync(tool, new Dictionary<string, string> { [parameter] = "{ Content( {" });
        // A malformed query surfaces as HTTP 500, not as a GraphQL error inside a 200 body.
        Assert.Equal(500, status);
    }

    private async Task<JsonElement> CatalogQueryAsync(object parameters, string user = "admin")
    {
        var (status, body) = await site.CallAsync("catalog_query", parameters, user);
        Assert.Equal(200, status);
        // The tool's body is a JSON string, which is parsed a second time to reach data.Content.
        return JsonSerializer.Deserialize<JsonElement>(body.GetString()!).GetProperty("data").GetProperty("Content");
    }

    /// <summary>
    /// Items without a Code field, such as content that has no code, map to null instead of
    /// throwing.
    /// </summary>
    private static List<string?> Codes(JsonElement content) =>
        content.GetProperty("items").EnumerateArray().Select(i => i.TryGetProperty("Code", out var code) ? code.GetString() : null).ToList();

    [Fact]
    public async Task CatalogQueryFindsItemsByTypeNameCodeAndParentWithALimit()
    {
        var variants = await CatalogQueryAsync(new { contentType = "VariationContent", code = "oxford", limit = 1 }, "cataloger");
        // The total counts every match while limit caps the items at one, so a total above one
        // shows the two are independent. The lowercase "oxford" still matches SKU-OXFORD codes.
        Assert.True(variants.GetProperty("total").GetInt32() > 1);
        Assert.StartsWith("SKU-OXFORD", Assert.Single(Codes(variants)));
        Assert.True(variants.GetProperty("items")[0].GetProperty("PricePerMarket").GetArrayLength() > 0);

        var node = (await CatalogQueryAsync(new { code = "mens-shirts", contentType = "NodeContent" })).GetProperty("items")[0];
        var nodeId = node.GetProperty("ContentLink").GetProperty("Id").GetInt32();
        // parentId is sent as a string, and every returned item must have that node as its parent.
        var children = await CatalogQueryAsync(new { parentId = nodeId.ToString() });
        Assert.Contains("P-OXFORD", Codes(children));
        Assert.All(children.GetProperty("items").EnumerateArray(), i => Assert.Equal(nodeId, i.GetProperty("ParentLink").GetProperty("Id").GetInt32()));

        // A quote in a value stays inside its string literal.
        Assert.Equal(0, (await CatalogQueryAsync(new { name = "say \"hi\"" })).GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task CatalogQueryAnswersFromTheContentAsItIsNow()
    {
        // Each step queries live content. The cardigan is absent before it is created, found after
        // the confirm, and shows a new parent after the move.
        Assert.Equal(0, (await CatalogQueryAsync(new { name = "Graph Cardigan" })).GetProperty("total").GetInt32());
        var (_, island) = await site.CallAsync("catalog_content_create", new { parentCode = "mens", contentType = "FashionProduct", name = "Graph Cardigan" });
        await site.ConfirmAsync("catalog_content_create", island);
        var created = (await CatalogQueryAsync(new { name = "Graph Cardigan" })).GetProperty("items")[0];

        (_, island) = await site.CallAsync("catalog_content_move", new { code = created.GetProperty("Code").GetString(), newParentCode = "womens" });
        await site.ConfirmAsync("catalog_content_move", island);
        var moved = (await CatalogQueryAsync(new { name = "Graph Cardigan" })).GetProperty("items")[0];
        Assert.NotEqual(created.GetProperty("ParentLink").GetProperty("Id").GetInt32(), moved.GetProperty("ParentLink").GetProperty("Id").GetInt32());
    }

    [Fact]
    public async Task CatalogQueryIsRefusedWithoutTheCatalogRole()
    {
        var (_, body) = await site.CallAsync("catalog_query", new { name = "oxford" }, "visitor");
        // The missing role is reported as statusCode 403 inside the body.
        Assert.Equal(403, body.GetProperty("statusCode").GetInt32());
    }
}
