/*
 * Stand-in for the platform's access to the current user (EPiServer.Security): both read the
 * current request's user, which the add-on's guard sets once a token is verified.
 */
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;

namespace EPiServer.Security
{
    public interface IPrincipalAccessor
    {
        IPrincipal Principal { get; set; }
    }

    public class PrincipalAccessor(IHttpContextAccessor httpContextAccessor) : IPrincipalAccessor
    {
        public IPrincipal Principal
        {
            get => PrincipalInfo.CurrentPrincipal;
            set
            {
                if (httpContextAccessor.HttpContext is { } httpContext)
                {
                    httpContext.User = value as ClaimsPrincipal ?? new ClaimsPrincipal(value);
                }
            }
        }
    }

    public static class PrincipalInfo
    {
        private static readonly HttpContextAccessor HttpContextAccessor = new();

        /// <summary>The current request's user, or an anonymous principal outside a request.</summary>
        public static IPrincipal CurrentPrincipal =>
            HttpContextAccessor.HttpContext?.User ?? new ClaimsPrincipal(new ClaimsIdentity());
    }
}
