/*
 * Stand-in for the platform's sign-in and commerce policy options, bound from the Site's settings.
 */
namespace EPiServer.OptimizelyIdentity
{
    public class OptimizelyIdentityOptions
    {
        public string? Authority { get; set; }
    }
}

namespace EPiServer.Authorization
{
    public class CommercePolicyOptions
    {
        public IList<string> OrdersRoles { get; set; } = new List<string>();
        public IList<string> CatalogRoles { get; set; } = new List<string>();
        public IList<string> MarketingRoles { get; set; } = new List<string>();
    }
}
