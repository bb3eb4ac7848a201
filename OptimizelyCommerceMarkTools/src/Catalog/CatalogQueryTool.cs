using System.ComponentModel;
using System.Globalization;
using Optimizely.Opal.Tools;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core;
using EPiServer.Logging;

namespace Optimizely.Commerce.Mark.Tools.Catalog
{
    [CommerceToolPermission(CommerceToolScope.Catalog)]
    internal class CatalogQueryTool
    {
        private readonly GraphApiClient _graphApiClient;
        private readonly CommerceToolGuard _guard;

        public CatalogQueryTool(GraphApiClient graphApiClient, CommerceToolGuard guard)
        {
            _graphApiClient = graphApiClient;
            _guard = guard;
        }

        [OpalTool(Name = "catalog_query")]
        [Description("Queries Commerce catalog content using GraphQL. Supports filtering by content type (Catalog, NodeContent, ProductContent, VariationContent), name, code, and other catalog-specific properties. Returns catalog items with their details. ContentLink's format is ID__ProviderName. ACCESS NOTE: results come from the Content Graph index and are gated by the Catalog management-area role only - they are NOT filtered by per-item access rights, and no AccessRights are reported. A user may therefore see an item here that they cannot open, change, or delete. Use 'catalog_content_detail' or 'catalog_content_search' when per-item rights matter.")]
        [OpalAuthorization("OptiID", "default", true)]
        public async Task<object> ExecuteAsync(CatalogQueryParameters parameters, OpalToolContext context)
        {
            var (_, refusal) = await _guard.AuthorizeAsync<CatalogQueryTool>(context);
            if (refusal != null) return CommerceAccessRefusal.ForCatalog(refusal);

            CatalogToolLog.Invoked(_logger, "catalog_query", parameters);

            try
            {
                // Build GraphQL query
                var graphQuery = BuildQuery(parameters);
                CatalogToolLog.ContentProperties(_logger, "catalog_query", "queried with", new { Query = graphQuery });
                var jsonResponse = await _graphApiClient.ExecuteGraphQueryAsync(graphQuery, context.CancellationToken);

                if (jsonResponse is null)
                {
                    CatalogToolLog.Rejected(_logger, "catalog_query", 404, "No catalog content was returned");
                    return Results.Problem(detail: "No catalog content was returned", statusCode: 404);
                }

                CatalogToolLog.Succeeded(_logger, "catalog_query", "Content Graph returned a result");
                return jsonResponse;
            }
            catch (Exception ex)
            {
                CatalogToolLog.Failed(_logger, "catalog_query", ex);
                return Results.Problem(detail: ex.Message, statusCode: 500, title: "Graph API search for catalog failed");
            }
        }

        private static string BuildQuery(CatalogQueryParameters parameters)
        {
            var whereConditions = new List<string>();

            if (!string.IsNullOrWhiteSpace(parameters.ContentType))
                whereConditions.Add($"ContentType: {{ in: {Quote(parameters.ContentType)} }}");

            if (!string.IsNullOrWhiteSpace(parameters.Name))
                whereConditions.Add($"Name: {{ like: {Quote("%" + parameters.Name + "%")} }}");

            if (!string.IsNullOrWhiteSpace(parameters.Code))
                whereConditions.Add($"Code: {{ like: {Quote("%" + parameters.Code + "%")} }}");

            if (!string.IsNullOrWhiteSpace(parameters.ParentId))
            {
                var parentId = int.TryParse(parameters.ParentId, out var id) ? id.ToString(CultureInfo.InvariantCulture) : Quote(parameters.ParentId);
                whereConditions.Add($"ParentLink: {{ Id: {{ eq: {parentId} }} }}");
            }

            if (parameters.IsAvailable.HasValue)
                whereConditions.Add($"IsAvailable: {{ eq: {parameters.IsAvailable.Value.ToString().ToLower()} }}");

            var whereClause = whereConditions.Count > 0
                ? $"(where: {{ {string.Join(" ", whereConditions)} }}, limit: {parameters.Limit})"
                : $"(limit: {parameters.Limit})";

            return $@"
                query CatalogQuery {{
                    Content {whereClause} {{
                        total
                        items {{
                            Name
                            ContentType
                            ContentLink {{
                                Id
                                ProviderName
                            }}
                            ParentLink {{
                                Id
                                ProviderName
                            }}
                            ... on CatalogContent {{
                                DefaultCurrency
                                DefaultLanguage
                                WeightBase
                                LengthBase
                            }}
                            ... on NodeContent {{
                                Code
                                DisplayName
                                SeoUri
                            }}
                            ... on ProductContent {{
                                Code
                                DisplayName
                                SeoUri
                            }}
                            ... on VariationContent {{
                                Code
                                DisplayName
                                SeoUri
                                PricePerMarket {{
                                    Currency
                                    MarketId
                                    Price
                                }}
                            }}
                            Created
                            Changed
                            Language {{
                                Name
                                DisplayName
                            }}
                        }}
                    }}
                }}";
        }

        /// <summary>A value as a quoted GraphQL string, so quotes, backslashes or line breaks in it cannot end the literal early.</summary>
        private static string Quote(string value)
            => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";

        private static readonly ILogger _logger = LogManager.GetLogger(typeof(CatalogQueryTool));
    }

    [Description("Parameters for querying Commerce catalog content. All filters are optional.")]
    internal class CatalogQueryParameters
    {
        [Description("Optional. Filter by content type. Valid values: CatalogContent, NodeContent, ProductContent, VariationContent. Leave empty for all types.")]
        public string? ContentType { get; set; }

        [Description("Optional. Filter by name (partial match). Example: 'Fashion' will match 'Fashion Catalog', 'Women Fashion', etc.")]
        public string? Name { get; set; }

        [Description("Optional. Filter by catalog code (partial match). Example: 'SKU-' will match 'SKU-001', 'SKU-002', etc.")]
        public string? Code { get; set; }

        [Description("Optional. Filter by parent content ID. Use to get children of a specific catalog or category.")]
        public string? ParentId { get; set; }

        [Description("Optional. Filter by availability status (for products/variants). True = available, False = not available, null = all.")]
        public bool? IsAvailable { get; set; }

        [Description("Optional. Maximum number of results to return. Default is 50.")]
        public int Limit { get; set; } = 50;
    }
}
