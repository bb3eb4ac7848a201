/*
 * The example site's own campaign type, as a commerce site adds one: a sales campaign tied to a
 * season. The platform makes its content type from this class.
 */
using EPiServer.Commerce.Marketing;
using EPiServer.DataAnnotations;

namespace Site.Models;

[ContentType(DisplayName = "Seasonal campaign", GUID = "a1d0c6e2-0101-4b7e-8f00-00000000f101")]
public class SeasonalCampaign : SalesCampaign
{
    public virtual string Season { get; set; } = string.Empty;
}
