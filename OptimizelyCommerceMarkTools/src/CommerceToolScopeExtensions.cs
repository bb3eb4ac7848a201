/*
 * Maps a tool's permission scope to the role list the Commerce policy options hold for that scope.
 */
using System.Collections.Generic;
using EPiServer.Authorization;

namespace Optimizely.Commerce.Mark.Tools;

internal static class CommerceToolScopeExtensions
{
    /// <summary>
    /// Any scope without its own case gets a new empty list, so no user role can match it.
    /// </summary>
    public static IList<string> RolesIn(this CommerceToolScope scope, CommercePolicyOptions policy) =>
        scope switch
        {
            CommerceToolScope.Orders => policy.OrdersRoles,
            CommerceToolScope.Catalog => policy.CatalogRoles,
            CommerceToolScope.Marketing => policy.MarketingRoles,
            _ => new List<string>()
        };
}
