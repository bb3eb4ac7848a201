/*
 * Guards every tool: finds the tool's declaration in the registry, turns the caller's token into a
 * principal through OptiIdTokenHelper, checks the roles of a gated tool's scope, and hands the
 * verified principal on to the request so the platform sees the caller.
 */
using System.Security.Claims;
using EPiServer.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Security;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools;

internal sealed class CommerceToolGuard
{
    private readonly OptiIdTokenHelper _tokenHelper;
    private readonly CommercePolicyOptions _policy;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public CommerceToolGuard(OptiIdTokenHelper tokenHelper, IOptions<CommercePolicyOptions> policy, IHttpContextAccessor httpContextAccessor)
    {
        _tokenHelper = tokenHelper;
        _policy = policy.Value;
        _httpContextAccessor = httpContextAccessor;
    }

    public Task<CommerceToolAuthorization> AuthorizeAsync<TTool>(OpalToolContext context) =>
        AuthorizeAsync(typeof(TTool), context.AuthorizationData);

    public Task<CommerceToolAuthorization> AuthorizeAsync<TTool>(OpalCallbackContext context) =>
        AuthorizeAsync(typeof(TTool), context.AuthorizationData);

    private async Task<CommerceToolAuthorization> AuthorizeAsync(Type toolType, OpalAuthorizationData? authorizationData)
    {
        var declaration = CommerceToolRegistry.Default.For(toolType);
        if (declaration.Kind == CommerceToolDeclarationKind.Undeclared)
        {
            return Refuse(StatusCodes.Status403Forbidden, $"The tool {toolType.Name} declares no Commerce permission.");
        }

        ClaimsPrincipal? principal;
        string? error;
        try
        {
            (principal, error) = await _tokenHelper.Authorize(authorizationData!);
        }
        catch (Exception ex)
        {
            (principal, error) = (null, ex.Message);
        }

        if (principal is null)
        {
            return Refuse(StatusCodes.Status401Unauthorized, error ?? "Unauthorized", "Unauthorized");
        }

        if (declaration.Kind == CommerceToolDeclarationKind.Gated
            && !principal.CanManage(declaration.Scope!.Value.RolesIn(_policy)))
        {
            return Refuse(StatusCodes.Status403Forbidden, CommerceAccessDeniedException.ForArea(declaration.Scope.Value.ToString()).Message);
        }

        if (_httpContextAccessor.HttpContext is { } httpContext)
        {
            httpContext.User = principal;
        }

        return new CommerceToolAuthorization(principal, null);
    }

    private static CommerceToolAuthorization Refuse(int statusCode, string detail, string? title = "Forbidden") =>
        new(null, new CommerceToolRefusal(statusCode, detail, title));
}

/// <summary>The guard's answer: a verified principal, or a refusal.</summary>
internal sealed record CommerceToolAuthorization(ClaimsPrincipal? Principal, CommerceToolRefusal? Refusal);

/// <summary>A refusal, written as a problem response when a tool returns it as is.</summary>
internal sealed record CommerceToolRefusal(int StatusCode, string Detail, string? Title) : IResult
{
    public Task ExecuteAsync(HttpContext httpContext) =>
        Results.Problem(Detail, statusCode: StatusCode, title: Title).ExecuteAsync(httpContext);
}
