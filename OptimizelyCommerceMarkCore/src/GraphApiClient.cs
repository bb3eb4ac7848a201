/*
 * Sends a GraphQL query to the Graph index at the address the setting OptimizelyGraph:Endpoint
 * gives, and returns the response body; a non-success status throws.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;

namespace Optimizely.Commerce.Mark.Core
{
    internal class GraphApiClient
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IConfiguration _configuration;

        public GraphApiClient(IHttpClientFactory httpClientFactory, IConfiguration configuration)
        {
            _httpClientFactory = httpClientFactory;
            _configuration = configuration;
        }

        public async Task<string?> ExecuteGraphQueryAsync(string query, CancellationToken cancellationToken)
        {
            var endpoint = _configuration["OptimizelyGraph:Endpoint"]
                ?? throw new InvalidOperationException("The setting OptimizelyGraph:Endpoint is missing.");
            using var response = await _httpClientFactory.CreateClient().PostAsJsonAsync(endpoint, new { query }, cancellationToken);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync(cancellationToken);
        }
    }
}
