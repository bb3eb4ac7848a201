/*
 * Checks the markets tool, the discovery listing of all tools, and the guard in front of the
 * tools. The guard refuses calls with no token or a token that fails verification, lets any
 * signed-in user reach the tools exempt from role checks, and requires the role a gated tool
 * names.
 */
using System.Text.Json;

namespace OptimizelyCommerceMark.Tests;

[Collection("site")]
public class GuardAndMarketsTests(SiteFixture site)
{
    [Fact]
    public async Task ListMarketsReturnsSeededMarketsNarrowedByFilters()
    {
        var (status, body) = await site.CallAsync("commerce_list_market", new { });
        Assert.Equal(200, status);
        // The unfiltered list returns all four seeded markets.
        Assert.Equal(4, body.GetProperty("markets").GetArrayLength());

        (status, body) = await site.CallAsync("commerce_list_market", new { isEnabledOnly = true, language = "sv", currency = "sek" });
        Assert.Equal(200, status);
        Assert.Equal("SE", body.GetProperty("markets")[0].GetProperty("marketId").GetString());
        Assert.Equal(1, body.GetProperty("markets").GetArrayLength());

        (status, _) = await site.CallAsync("commerce_list_market", new { marketId = "nowhere" });
        Assert.Equal(404, status);
    }

    [Fact]
    public async Task RegistrationServesEveryToolWithItsParameters()
    {
        var discovery = JsonSerializer.Deserialize<JsonElement>(await site.CreateClient().GetStringAsync("/discovery"));
        // Expects exactly 42 functions, so the count must be updated whenever a tool is added or
        // removed.
        Assert.Equal(42, discovery.GetProperty("functions").GetArrayLength());
        var markets = discovery.GetProperty("functions").EnumerateArray().Single(f => f.GetProperty("name").GetString() == "commerce_list_market");
        Assert.Contains(markets.GetProperty("parameters").EnumerateArray(), p => p.GetProperty("name").GetString() == "currency");
    }

    [Fact]
    public async Task GuardRefusesMissingOrTamperedTokens()
    {
        var (status, _) = await site.CallAsync("commerce_list_market", new { }, user: null);
        Assert.Equal(401, status);

        var token = await site.TokenAsync("admin");
        // Rewrites the last four characters, which lie in the signature. Picking BBBB when the
        // fourth-last is 'A' and AAAA otherwise guarantees that the token really changes.
        var tampered = token[..^4] + (token[^4] == 'A' ? "BBBB" : "AAAA");
        (status, _) = await site.CallAsync("commerce_list_market", new { }, token: tampered);
        Assert.Equal(401, status);
    }

    [Fact]
    public async Task ExemptToolAllowsASignedInUserWithoutCommerceRoles()
    {
        // visitor holds no commerce roles but still passes, because the markets tool is exempt
        // from role checks.
        var (status, _) = await site.CallAsync("commerce_list_market", new { }, user: "visitor");
        Assert.Equal(200, status);
    }
}

/// <summary>
/// Checks role gating on a tool that requires the catalog role.
/// </summary>
[Collection("site")]
public class GuardRoleTests(SiteFixture site)
{
    [Fact]
    public async Task GatedToolRefusesAUserWithoutItsRole()
    {
        var (status, body) = await site.CallAsync("com_graph_query_executor", new { graphQLQuery = "{ __typename }" }, user: "visitor");
        Assert.Equal(403, status);
        // The refusal's detail names the required role, which contains "Catalog".
        Assert.Contains("Catalog", body.GetProperty("detail").GetString());
    }

    [Fact]
    public async Task GatedToolAcceptsARoleHeldUnderItsSpaceStrippedSpelling()
    {
        // cataloger holds "CatalogManagers"; the policy names "Catalog Managers".
        var (status, _) = await site.CallAsync("com_graph_query_executor", new { graphQLQuery = "{ __typename }" }, user: "cataloger");
        // Asserts only that the guard let the call through; the query's own result is not checked.
        Assert.NotEqual(403, status);
        Assert.NotEqual(401, status);
    }
}
