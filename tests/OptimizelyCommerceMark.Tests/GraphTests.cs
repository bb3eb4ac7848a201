using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

namespace OptimizelyCommerceMark.Tests;

[Collection("site")]
public class GraphTests(SiteFixture site)
{
    [Fact]
    public async Task SchemaToolReturnsTheIndexSchemaAndServesTheCachedCopyAfterwards()
    {
        var cache = site.Services.GetRequiredService<IMemoryCache>();
        cache.Remove("GraphQLSchema");
        var (status, body) = await site.CallAsync("com_graph_schema", new { });
        Assert.Equal(200, status);
        Assert.Contains("ContentWhereInput", body.GetString());

        // A second call inside the cache time answers from the cache, without asking the index.
        cache.Set("GraphQLSchema", "cached schema");
        (_, body) = await site.CallAsync("com_graph_schema", new { });
        Assert.Equal("cached schema", body.GetString());
        cache.Remove("GraphQLSchema");
    }

    [Theory]
    [InlineData("com_graph_query_executor", "graphQLQuery")]
    [InlineData("commerce_search_graph", "query")]
    public async Task QueryToolsRunAHandWrittenQueryAndTurnAMalformedOneIntoA500(string tool, string parameter)
    {
        var (status, body) = await site.CallAsync(tool, new Dictionary<string, string> { [parameter] = "{ Content(limit: 1) { total } }" });
        Assert.Equal(200, status);
        Assert.Contains("\"total\"", body.GetString());

        (status, _) = await site.CallAsync(tool, new Dictionary<string, string> { [parameter] = "{ Content( {" });
        Assert.Equal(500, status);
    }
}
