/*
 * Validates an assistant user's bearer token and turns it into a claims principal that carries
 * role claims for one instance. The public Authorize takes the instance id and token from the tool
 * credentials and returns any result already stored for this HTTP request. Otherwise the private
 * Authorize checks the token's signature, issuer and lifetime against signing keys cached for an
 * hour. It then fetches the user's instance permissions with the same token and adds role claims
 * through AddRoleClaims. A rejected token yields a null principal and an error message rather than
 * an exception.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Optimizely.Commerce.Mark.Core.Security;
using Optimizely.Opal.Tools;
using EPiServer.OptimizelyIdentity;

namespace Optimizely.Commerce.Mark.Core
{
    internal class OptiIdTokenHelper
    {
        private readonly IMemoryCache _cache;
        private readonly ILogger<OptiIdTokenHelper> _logger;
        private readonly string _optiIdUrl;
        private readonly IConfiguration _configuration;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public OptiIdTokenHelper(IMemoryCache cache, ILogger<OptiIdTokenHelper> logger, IOptions<OptimizelyIdentityOptions> optimizelyIdentityOptions, IConfiguration configuration, IHttpClientFactory httpClientFactory, IHttpContextAccessor httpContextAccessor)
        {
            _cache = cache;
            _logger = logger;
            // The authority serves both as the issuer a token must carry and as the base of the
            // signing-key address; when the option is unset, a fixed default authority is used.
            _optiIdUrl = optimizelyIdentityOptions.Value.Authority ?? "https://login.optimizely.com/oauth2/default";
            _configuration = configuration;
            _httpClientFactory = httpClientFactory;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Returns (principal, null) on success and (null, message) on any failure; both
        /// instance_id and access_token must be in the credentials, otherwise the token is never
        /// inspected.
        /// </summary>
        public virtual async Task<(ClaimsPrincipal?, string?)> Authorize(OpalAuthorizationData authorizationData)
        {
            if (authorizationData is null)
            {
                return (null, "Authorization data is missing");
            }

            if (!authorizationData.Credentials.TryGetValue("instance_id", out var instanceId) ||
                !authorizationData.Credentials.TryGetValue("access_token", out var bearerToken))
            {
                return (null, "Authorization credentials are missing");
            }

            // Per-request memoization: the same instance and token are authorized only once
            // per HTTP request.
            var requestItems = _httpContextAccessor.HttpContext?.Items;
            // The key holds both the instance and the token, so a second token or a second
            // instance in the same request is authorized on its own. Failed results are stored
            // too, so a rejected token is not checked again within that request.
            var cacheKey = $"{nameof(OptiIdTokenHelper)}:{instanceId}:{bearerToken}";
            // The type pattern guards against an unrelated value stored in the request items under
            // the same key.
            if (requestItems != null && requestItems.TryGetValue(cacheKey, out var cached)
                && cached is ValueTuple<ClaimsPrincipal?, string?> cachedResult)
            {
                return cachedResult;
            }

            var (principal, error) = await Authorize(instanceId, bearerToken, _optiIdUrl);
            // Without an HTTP context there is nowhere to keep the result, so every call runs the
            // full check.
            if (requestItems != null)
            {
                requestItems[cacheKey] = (principal, error);
            }
            if (principal == null)
            {
                _logger.LogWarning("Authorization failed for instance '{InstanceId}': {Error}", instanceId, error);
            }
            return (principal, error);
        }

        /// <summary>
        /// Order matters: the token must pass signature validation before any claim in it is used,
        /// because the address of the permissions list itself comes from a claim.
        /// </summary>
        private async Task<(ClaimsPrincipal? principal, string? error)> Authorize(string instanceId, string bearerToken, string expectedIssuer)
        {
            var handler = new JwtSecurityTokenHandler();
            // Keys come from the shared one-hour cache, so most calls make no network request
            // here; this call sits outside the try block, so a failure to fetch or parse the keys
            // propagates to the caller instead of becoming an error message.
            var issuerSigningKeys = await GetSigningKeysFromJwks($"{expectedIssuer}/v1/keys");
            // Issuer, expiry and signature are enforced, and because RequireExpirationTime is set,
            // a token with no expiration time is rejected.
            var tokenValidationParams = new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidIssuer = expectedIssuer,
                ValidateAudience = false,
                ValidateLifetime = true,
                RequireExpirationTime = true,
                ValidateIssuerSigningKey = true,
                IssuerSigningKeys = issuerSigningKeys
            };

            try
            {
                // ValidateToken throws on a bad signature, a wrong issuer or an expired token; the
                // catch below turns that into (null, ex.Message).
                var principal = handler.ValidateToken(bearerToken, tokenValidationParams, out _);
                // The user is identified by the standard name-identifier claim; a validly signed
                // token without that claim is still refused.
                var userName = principal.Claims.FirstOrDefault(c =>
                    c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;

                if (string.IsNullOrEmpty(userName))
                {
                    return (null, "User name not found in token");
                }

                var instancePermissionsClaim = principal.Claims.FirstOrDefault(c => c.Type == "instance_permissions");
                if (instancePermissionsClaim is null)
                {
                    return (null, "Instance permissions claim not found in token");
                }

                // The claim's value is used as the address of the permissions list, which is
                // fetched with the user's own bearer token and a page size of 200 in the query
                // string.
                var request = new HttpRequestMessage(HttpMethod.Get, $"{instancePermissionsClaim.Value}?size=200");
                try
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                    // A non-success status is reported with its status code instead of being
                    // thrown.
                    var response = await _httpClientFactory.CreateClient().SendAsync(request);
                    if (!response.IsSuccessStatusCode)
                    {
                        return (null, $"Failed to fetch instance permissions: {response.StatusCode}");
                    }

                    // A null body leaves nothing to match, which ends in the no-access message
                    // below. Instance ids compare ordinally and ignore case, so ABC matches abc.
                    var permissionsCollection = await response.Content.ReadFromJsonAsync<InstancePermissionsCollection>();
                    var instancePermissions = permissionsCollection?.Items.FirstOrDefault(x =>
                        string.Equals(x.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
                    if (instancePermissions is null)
                    {
                        return (null, $"User doesn't have access to the instance '{instanceId}'.");
                    }

                    // Roles are added only when the identity is a ClaimsIdentity; otherwise the
                    // principal is returned with just the claims from the token.
                    if (principal.Identity is ClaimsIdentity claimsIdentity)
                    {
                        AddRoleClaims(claimsIdentity, instancePermissions.Roles);

                        // Also grant the roles the user holds in the configured product instance.
                        var productId = _configuration["Optimizely:OpalChat:ProductInstanceId"];
                        if (!string.IsNullOrEmpty(productId))
                        {
                            // The product instance is looked up in the same permissions list. A
                            // user with no entry for it keeps only the roles of the requested
                            // instance and is not refused.
                            var productPermissions = permissionsCollection?.Items.FirstOrDefault(x =>
                                string.Equals(x.InstanceId, productId, StringComparison.OrdinalIgnoreCase));
                            if (productPermissions != null)
                            {
                                AddRoleClaims(claimsIdentity, productPermissions.Roles);
                            }
                        }
                    }
                    return (principal, null);
                }
                finally
                {
                    // The request message is disposed on every path out of the inner block,
                    // including the early returns.
                    request.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Any exception from validation, the permissions call or JSON reading becomes the
                // error text, so from here the caller always gets a tuple.
                return (null, ex.Message);
            }
        }

        /// <summary>
        /// Adds a role claim for every form of each role name — the name itself plus its
        /// space-stripped form — skipping role claims the identity already holds.
        /// </summary>
        private static void AddRoleClaims(ClaimsIdentity identity, IEnumerable<UserRole> roles)
        {
            // Existing role claims seed the set, so a role already on the identity in any letter
            // case is not added twice. Example: the roles Catalog Manager and catalog manager give
            // the forms Catalog Manager, CatalogManager, catalog manager and catalogmanager, and
            // with the case-insensitive comparer only the first two become claims.
            var existingRoles = identity.Claims
                .Where(c => c.Type == ClaimTypes.Role)
                .Select(c => c.Value)
                .ToHashSet(CommerceRoleName.Comparer);

            var roleForms = roles.SelectMany(role => CommerceRoleName.Forms(role.Name));
            foreach (var roleForm in roleForms)
            {
                // Add returns false for a form already seen, which also drops forms repeated
                // between the instance roles and the product roles on the second call.
                if (existingRoles.Add(roleForm))
                {
                    identity.AddClaim(new Claim(ClaimTypes.Role, roleForm));
                }
            }
        }

        /// <summary>
        /// One key array is cached under a single entry for one hour from creation and shared by
        /// every request through IMemoryCache; the factory runs only when that entry is missing or
        /// expired.
        /// </summary>
        private async Task<SecurityKey[]> GetSigningKeysFromJwks(string jwksUri)
            => await _cache.GetOrCreateAsync("signing-keys", async entry =>
            {
                entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(1);

                var jwksJson = await _httpClientFactory.CreateClient().GetStringAsync(jwksUri);
                using var document = JsonDocument.Parse(jwksJson);
                // GetProperty throws if the key document has no keys member.
                var keys = document.RootElement.GetProperty("keys");

                // Each array element becomes a JsonWebKey built from its raw JSON text.
                return keys.EnumerateArray()
                    .Select(k => new JsonWebKey(k.GetRawText()))
                    .Cast<SecurityKey>()
                    .ToArray();
            });

        /// <summary>
        /// These types are the shapes of the permissions response, mapped by the JSON names given;
        /// a missing items or Roles member leaves an empty list instead of null.
        /// </summary>
        private sealed class InstancePermissionsCollection
        {
            [JsonPropertyName("items")]
            public IEnumerable<InstancePermissions> Items { get; set; } = new List<InstancePermissions>();
        }

        private sealed class InstancePermissions
        {
            [JsonPropertyName("InstanceId")]
            public string? InstanceId { get; set; }

            [JsonPropertyName("ProductName")]
            public string? ProductName { get; set; }

            [JsonPropertyName("Roles")]
            public IEnumerable<UserRole> Roles { get; set; } = new List<UserRole>();
        }

        private sealed class UserRole
        {
            [JsonPropertyName("Id")]
            public string? Id { get; set; }

            [JsonPropertyName("Name")]
            public string? Name { get; set; }
        }
    }
}
