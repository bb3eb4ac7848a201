/*
 * Exposes the commerce_search_graph tool, which passes a caller-supplied GraphQL query string to
 * GraphApiClient and returns the client's response unchanged. Every call first goes through
 * CommerceToolGuard with this tool's type, which carries the Catalog permission attribute. A
 * refusal is returned as-is and the query is never sent. Any exception from the client becomes a
 * 500 problem result carrying the exception message, so the caller always gets an object back
 * rather than a thrown error.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Others;

/// <summary>
/// Runs a raw GraphQL query against the Optimizely Graph service.
/// Obsoleted - use <see cref="GraphQueryTool"/> instead.
/// </summary>
[Obsolete("This tool is deprecated and will be removed in future versions. Use <see cref=\"GraphQueryTool\"/> instead.")]
[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class SearchGraphTool
{
    private readonly CommerceToolGuard _guard;
    private readonly GraphApiClient _graphApiClient;

    public SearchGraphTool(CommerceToolGuard guard, GraphApiClient graphApiClient)
    {
        _guard = guard;
        _graphApiClient = graphApiClient;
    }

    [OpalAuthorization("OptiID")]
    [OpalTool(Name = "commerce_search_graph")]
    [Description("""

        - Fulltext search in Commerce Connect using the Optimizely Graph service. Uses semantic search with keywords to find content.
        - Returns a JSON response, including the content key, display name, text and URL.
        - The '_fulltext' property that is returned contains text that matched the query.
        - ACCESS NOTE: results come from the Optimizely Graph index and are gated by the management-area role only. They are
          NOT filtered by per-item access rights, and no AccessRights are reported. A user may therefore see an item here that
          they cannot open, change, or delete. Use the catalog or marketing tools when per-item rights matter.
        """)]
    public async Task<object> ExecuteAsync(GraphQLQueryParameters parameters, OpalToolContext context)
    {
        // The tool's own type is the generic argument. The principal half of the tuple is
        // discarded here, and a non-null denied value is the response returned to the caller.
        var (_, denied) = await _guard.AuthorizeAsync<SearchGraphTool>(context);
        if (denied is not null) return denied;

        try
        {
            // The query text is used exactly as given. When the argument is not set, the property
            // initializer leaves it as the empty string rather than null.
            // The cancellation token from the tool context is forwarded to the Graph call.
            return await _graphApiClient.ExecuteGraphQueryAsync(parameters.Query, context.CancellationToken);
        }
        catch (Exception ex)
        {
            // Every exception becomes a 500 problem with the raw exception message as its detail,
            // including one raised because the token was cancelled.
            return Results.Problem(ex.Message, statusCode: 500, title: "Graph API search failed");
        }
    }

    private static string EscapeGraphQLString(string input)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;

        var sb = new System.Text.StringBuilder(input.Length);
        foreach (char c in input)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    private string GetContentTypeFilter(string? contentType)
    {
        if (string.IsNullOrEmpty(contentType))
            return "Content";

        var validContentTypes = new HashSet<string>
        {
            "ProductContent",
            "VariationContent",
            "CatalogContent",
            "BundleContent",
            "PackageContent",
            "DymamicPackageContent",
            "NodeContent"
        };

        return validContentTypes.Contains(contentType) ? contentType : "Content";
    }
}

/// <summary>
/// Input model bound from the tool call arguments; its one property holds the whole GraphQL
/// document to run.
/// </summary>
internal class GraphQLQueryParameters
{
    [Description("The GraphQL query to execute")]
    public string Query { get; set; } = string.Empty;
}
