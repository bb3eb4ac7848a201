/*
 * Gives the assistant the GraphQL schema of the Optimizely Graph index so it can write queries for
 * the query executor tool. After the permission guard passes, it looks for the schema text in the
 * shared IMemoryCache. On a miss it sends a fixed introspection query through GraphApiClient,
 * writes how long that took to the console, and stores the result for four hours. Later calls in
 * that window are answered from the cache with no network request. A failed fetch returns a 500
 * problem result and stores nothing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Graph;

[CommerceToolPermission(CommerceToolScope.Catalog)]

internal class GraphSchemaTool
{

    private readonly CommerceToolGuard _guard;
    /// <summary>
    /// Injected cache that keeps the schema entry between calls and across callers.
    /// </summary>
    private readonly IMemoryCache _cache;

    public GraphSchemaTool(CommerceToolGuard guard, GraphApiClient graphApiClient, IMemoryCache cache)
    {
        _guard = guard;
        _graphApiClient = graphApiClient;
        _cache = cache;
    }

    private readonly GraphApiClient _graphApiClient;

    [OpalTool(Name = "com_graph_schema")]
    [Description(
@"⚠️IMPORTANT: Use this tool together with the tool 'com_graph_query_executor' to get content from Commerce using GraphQL queries.
Gets the GraphQL schema from the Optimizely Graph service.
Use 'where' when filtering content.
Use the operator 'match' for searches
Use the operator 'eq' for exact matches
Use '_fulltext' to search in all searchable fields
Create the GraphQL query with parameters, and remember them for similar requests in the future.
Use 'facets' for getting aggregated result for a field, together with name and count for the field.
Use 'filters' input for the field inside facets, to filter content outside the actual facet.
Use 'total(all:true)' to get the total items matching the query.
Use 'items' to get result for several items
Use 'item' instead of 'items' when you only expect one result back.
ACCESS NOTE: content fetched with the schema this tool describes comes from the Optimizely Graph index and is
gated by the management-area role only. It is NOT filtered by per-item access rights, and no AccessRights are
reported. A user may therefore see an item there that they cannot open, change, or delete. Use the catalog or
marketing tools when per-item rights matter.

Example query:
    query ExampleQuery($searchPhrase: String, $contentTypes: [String!]) {
      _Content(where: { _fulltext: { match: $searchPhrase } }) {
        total(all: true)
        facets {
          ContentType(filters: $contentTypes) {
            name
            count
          }
        }
        items {
          Name
          Language
          Status
          _fulltext
        }
      }
    }"
    )]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(
        GraphSchemaToolParameters parameters,
        OpalToolContext context)
    {
        // Raw Graph results carry no AccessRights/Classification, so there is nothing to filter them by.
        // The management-area role is the only gate; per-item rights need a catalog/marketing source.
        var refusal = (await _guard.AuthorizeAsync<GraphSchemaTool>(context)).Refusal;
        // Authorization runs before the cache lookup, so a cached schema is still never returned
        // to a caller the guard refuses.
        if (refusal is not null) return refusal;

        // The cache is keyed by one constant, so every authorized caller receives the same schema
        // text.
        string? schema = _cache.Get<string>(SchemaCacheKey);
        // Only a miss, meaning nothing stored or an expired entry, triggers a fetch. Two requests
        // that miss at the same time each fetch, and the copy from whichever Set runs last is
        // kept.
        if (schema is null)
        {
            try
            {
                // The stopwatch times only the Graph round trip, not the cache check or the Set.
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                schema = await _graphApiClient.ExecuteGraphQueryAsync(GetSchema(), context.CancellationToken);
                stopwatch.Stop();
                // Writes a line such as 'GraphQL schema request time: 850 ms' to console output.
                Console.WriteLine($"GraphQL schema request time: {stopwatch.ElapsedMilliseconds} ms");

                // Set with a TimeSpan uses an expiration relative to now. The entry drops four
                // hours after it was stored, however often it is read in between.
                _cache.Set(SchemaCacheKey, schema, SchemaCacheDuration);
            }
            catch (Exception ex)
            {
                // The Set sits after the awaited call inside the try, so a thrown fetch leaves the
                // cache empty and the next call tries again.
                return Results.Problem(
                    title: "Graph API search failed",
                    detail: ex.Message,
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        }

        return schema;
    }

    /// <summary>
    /// Builds the introspection query, which asks for every type with its fields, arguments, input
    /// fields, interfaces, enum values and possible types. Each type reference is unwrapped only
    /// one ofType level. For a non-null list of non-null strings, for example, only the outer
    /// NON_NULL kind and the LIST kind beneath it come back.
    /// </summary>
    private static string GetSchema()
    {
        return @"
        {
            __schema {
            types {
              name
              kind
              description
              fields {
                name
                description
                args {
                  name
                  description
                  type {
                    name
                    kind
                    ofType {
                      name
                      kind
                    }
                  }
                  defaultValue
                }
                type {
                  name
                  kind
                  ofType {
                    name
                    kind
                  }
                }
                isDeprecated
                deprecationReason
              }
              inputFields {
                name
                description
                type {
                  name
                  kind
                  ofType {
                    name
                    kind
                  }
                }
                defaultValue
              }
              interfaces {
                name
                kind
              }
              enumValues {
                name
                description
                isDeprecated
                deprecationReason
              }
              possibleTypes {
                name
                kind
              }
            }
          }
        }";
    }

    /// <summary>
    /// Four hours is the longest the returned schema can lag behind a change to the index's types.
    /// </summary>
    private static readonly TimeSpan SchemaCacheDuration = TimeSpan.FromHours(4);
    /// <summary>
    /// One fixed key means one cached schema per cache instance, shared by every caller.
    /// </summary>
    private const string SchemaCacheKey = "GraphQLSchema";

    /// <summary>
    /// Empty parameters type: the tool takes no input, but its method signature still expects a
    /// parameters object.
    /// </summary>
    internal class GraphSchemaToolParameters;
}
