/*
 * Runs the site on an in-memory test server and calls its tool endpoints as named users, fetching
 * each user's token once and sending it in an auth object; one fixture is shared by a test
 * collection.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace OptimizelyCommerceMark.Tests;

/// <summary>The Site in memory; its own outgoing calls (sign-in, Graph) go to the same in-memory server.</summary>
public sealed class SiteFixture : WebApplicationFactory<Program>
{
    /// <summary>
    /// Keyed by user name, so each user's token is requested once per fixture.
    /// </summary>
    private readonly Dictionary<string, string> _tokens = new();

    /// <summary>
    /// Sends the site's own outgoing HttpClient calls into the in-memory server.
    /// </summary>
    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder) =>
        builder.ConfigureServices(services =>
            services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => Server.CreateHandler())));

    public async Task<string> TokenAsync(string user)
    {
        if (!_tokens.TryGetValue(user, out var token))
        {
            var response = await CreateClient().PostAsync("/oauth2/default/v1/token", new FormUrlEncodedContent([new("username", user)]));
            token = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString()!;
            _tokens[user] = token;
        }
        return token;
    }

    /// <summary>Calls a tool (or, with a callback name, its second step) as the given user.</summary>
    public async Task<(int Status, JsonElement Body)> CallAsync(string tool, object parameters, string? user = "admin", string? callback = null, string? token = null)
    {
        // An explicit token wins; a null user with no token sends no auth.
        token ??= user is null ? null : await TokenAsync(user);
        var auth = token is null ? null : new { provider = "OptiID", credentials = new { instance_id = "commerce-instance", access_token = token } };
        var path = callback is null ? $"/tools/{tool}" : $"/tools/{tool}/callbacks/{callback}";
        var response = await CreateClient().PostAsJsonAsync(path, new { parameters, auth });
        var text = await response.Content.ReadAsStringAsync();
        // An empty body gives a default JsonElement rather than a parse error.
        return ((int)response.StatusCode, text.Length == 0 ? default : JsonSerializer.Deserialize<JsonElement>(text));
    }
}

/// <summary>
/// Test classes in the "site" collection share one SiteFixture.
/// </summary>
[CollectionDefinition("site")]
public sealed class SiteCollection : ICollectionFixture<SiteFixture>;
