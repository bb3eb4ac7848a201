/*
 * Asynchronous contract for sales campaigns and promotions: listing their types, and creating,
 * cloning, reading and updating them. It also describes promotion properties and gives the site's
 * base address. Create, clone and update calls return the ContentReference of the saved item.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using EPiServer.Commerce.Marketing;
using EPiServer.Core;
using Optimizely.Commerce.Mark.Core.Model;

namespace Optimizely.Commerce.Mark.Core;

internal interface IPromotionService
{
    Task<IEnumerable<CampaignTypeInfo>> GetCampaignTypesAsync();
    Task<IEnumerable<PromotionTypeInfo>> GetPromotionTypesAsync();
    /// <summary>
    /// The only synchronous member; it maps a type to a display name.
    /// </summary>
    string ResolveDisplayName(System.Type type);
    Task<ContentReference> CreateCampaignAsync(ContentReference campaignRoot, CreateCampaignModel model);
    Task<ContentReference> CreatePromotionAsync(ContentReference campaignLink, CreatePromotionModel model);
    Task<IEnumerable<PropertyInfo>> GetRequiredPropertiesAsync(string promotionType);
    /// <summary>
    /// Takes string ids for both the promotion and the target campaign, unlike the update methods,
    /// which take ContentReference links.
    /// </summary>
    Task<ContentReference> ClonePromotionAsync(string promotionId, string campaignId);
    /// <summary>
    /// Finds a campaign by name, as GetPromotionDataAsync does for promotions.
    /// </summary>
    Task<SalesCampaign> GetCampaignAsync(string name);
    Task<ContentReference> UpdateCampaignAsync(ContentReference campaignLink, UpdateCampaignModel payload);
    Task<PromotionData> GetPromotionDataAsync(string name);
    Task<ContentReference> UpdatePromotionAsync(ContentReference promotionLink, UpdatePromotionModel payload);
    Task<PromotionEditableInfo> GetPromotionEditableInfoAsync(string promotionId);
    Task<ContentReference> UpdatePromotionDynamicAsync(ContentReference promotionLink, DynamicPromotionUpdateModel payload);
    Task<string> GetSiteBaseUrlAsync();
    Task<IEnumerable<PromotionPropertyInfo>> GetPromotionPropertiesAsync(string promotionType);
}
