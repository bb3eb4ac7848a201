/*
 * Runs a GraphQL query written by the assistant against the Optimizely Graph index through
 * GraphApiClient, and returns whatever the client yields. Each call first goes through
 * CommerceToolGuard for the catalog scope. A refusal becomes the tool result, and any exception
 * from the query becomes an HTTP 500 problem result instead of propagating. The query is written
 * against the types that the schema tool supplies.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Graph;

[CommerceToolPermission(CommerceToolScope.Catalog)]

internal class GraphQueryTool
{

    private readonly CommerceToolGuard _guard;

    public GraphQueryTool(CommerceToolGuard guard, GraphApiClient graphApiClient)
    {
        _guard = guard;
        _graphApiClient = graphApiClient;
    }

    private readonly GraphApiClient _graphApiClient;

    [OpalTool(Name = "com_graph_query_executor")]
    [Description(
@"⚠️IMPORTANT: Use this tool together with the tool 'com_graph_schema' to get content from Commerce using GraphQL queries.
Executes a GraphQL query to get content from Commerce using the Optimizely Graph service.
ACCESS NOTE: results come from the Optimizely Graph index and are gated by the management-area role only.
They are NOT filtered by per-item access rights, and no AccessRights are reported. A user may therefore
see an item here that they cannot open, change, or delete. Use the catalog or marketing tools when
per-item rights matter."
    )]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(
        GraphQueryExecutorToolParameters parameters,
        OpalToolContext context)
    {
        // Raw Graph results carry no AccessRights/Classification, so there is nothing to filter them by.
        // The management-area role is the only gate; per-item rights need a catalog/marketing source.
        var refusal = (await _guard.AuthorizeAsync<GraphQueryTool>(context)).Refusal;
        // A non-null Refusal value returns before any Graph request is made, so a refused caller
        // never reaches the client.
        if (refusal is not null) return refusal;

        try
        {
            // The query text is forwarded exactly as the assistant wrote it, with no validation or
            // rewriting here.
            return await _graphApiClient.ExecuteGraphQueryAsync(parameters.GraphQLQuery, context.CancellationToken);
        }
        catch (Exception ex)
        {
            // Every exception ends up here, including cancellation through
            // context.CancellationToken, and comes back as a problem result carrying the exception
            // message.
            return Results.Problem(
                title: "Graph API search failed",
                detail: ex.Message,
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    internal class GraphQueryExecutorToolParameters
    {
        /// <summary>
        /// This is the tool's only input, and it is read without a null check.
        /// </summary>
        [Required]
        [Description("The GraphQL query to execute")]
        public string GraphQLQuery { get; set; } = default!;

    }
}
