/*
 * Stand-in for the sign-in service, served under the authority address the setting
 * OptimizelyIdentity:Authority gives: POST {authority}/v1/token (form field username, a user from
 * SignIn:Users) returns a signed JWT, GET {authority}/v1/keys the signing keys, and
 * GET {authority}/v1/users/{name}/permissions that user's roles for the instance SignIn:InstanceId.
 * It checks nothing more than that the user is listed.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;

internal static class SignInService
{
    private static readonly RsaSecurityKey SigningKey = new(RSA.Create(2048)) { KeyId = "site-signing-key" };

    public static void MapSignInService(this WebApplication app)
    {
        var authority = app.Configuration["OptimizelyIdentity:Authority"]!.TrimEnd('/');
        var path = new Uri(authority).AbsolutePath.TrimEnd('/');
        var users = app.Configuration.GetSection("SignIn:Users");
        string[]? RolesOf(string? user) => string.IsNullOrEmpty(user) ? null : users.GetSection(user).Get<string[]>();

        app.MapPost(path + "/v1/token", async (HttpRequest request) =>
        {
            // Only the username field is read here: grant_type and any password are ignored,
            // whereas an OAuth 2.0 token endpoint requires grant_type and checks the credentials
            // it names before it issues a token.
            var form = await request.ReadFormAsync();
            var user = form["username"].ToString();
            if (RolesOf(user) is null)
            {
                return Results.Json(new { error = "invalid_grant" }, statusCode: StatusCodes.Status400BadRequest);
            }

            var token = new JwtSecurityTokenHandler().CreateEncodedJwt(new SecurityTokenDescriptor
            {
                Issuer = authority,
                Subject = new ClaimsIdentity([
                    new Claim(ClaimTypes.NameIdentifier, user),
                    new Claim(ClaimTypes.Name, user),
                    new Claim("instance_permissions", $"{authority}/v1/users/{user}/permissions"),
                ]),
                Expires = DateTime.UtcNow.AddHours(1),
                SigningCredentials = new SigningCredentials(SigningKey, SecurityAlgorithms.RsaSha256),
            });
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
        });

        app.MapGet(path + "/v1/keys", () =>
        {
            var key = JsonWebKeyConverter.ConvertFromRSASecurityKey(new RsaSecurityKey(SigningKey.Rsa.ExportParameters(false)) { KeyId = SigningKey.KeyId });
            return Results.Json(new { keys = new[] { new { kty = key.Kty, kid = key.Kid, use = "sig", alg = "RS256", n = key.N, e = key.E } } });
        });

        app.MapGet(path + "/v1/users/{user}/permissions", (string user) =>
        {
            var roles = RolesOf(user) ?? [];
            var items = new[]
            {
                new
                {
                    InstanceId = app.Configuration["SignIn:InstanceId"],
                    ProductName = "Commerce",
                    Roles = roles.Select(role => new { Id = role, Name = role }),
                },
            };
            return Results.Json(new { items }, (System.Text.Json.JsonSerializerOptions?)null);
        });
    }
}
