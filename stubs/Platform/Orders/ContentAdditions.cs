/*
 * Stand-in additions the order side needs from the content core (Mediachase.Commerce,
 * EPiServer.Commerce.Catalog): rounding and adding money, and the absolute address of a catalog
 * item's thumbnail, taken from the first media asset the item carries.
 */
using EPiServer;
using EPiServer.Commerce.SpecializedProperties;
using EPiServer.Core;
using EPiServer.Web;
using EPiServer.Web.Routing;

namespace Mediachase.Commerce
{
    public readonly partial struct Money
    {
        /// <summary>Rounded to two decimals, half away from zero.</summary>
        public Money Round() => new(Math.Round(Amount, 2, MidpointRounding.AwayFromZero), Currency);

        public static Money operator +(Money left, Money right) => new(left.Amount + right.Amount, left.Currency);
    }
}

namespace EPiServer.Commerce.Catalog
{
    public class ThumbnailUrlResolver(IContentLoader contentLoader, IUrlResolver urlResolver, ISiteDefinitionResolver sites)
    {
        /// <summary>
        /// The site address of the named thumbnail of the item's first media asset (by sort order),
        /// or null when the item does not load, carries no media, or the asset has no address.
        /// </summary>
        public string? GetAbsoluteThumbnailUrl(ContentReference contentLink, string thumbnailName)
        {
            if (!contentLoader.TryGet<IContent>(contentLink, out var content))
                return null;

            var media = content.GetType().GetProperties()
                .Where(p => typeof(IEnumerable<CommerceMedia>).IsAssignableFrom(p.PropertyType))
                .SelectMany(p => p.GetValue(content) as IEnumerable<CommerceMedia> ?? [])
                .OrderBy(m => m.SortOrder)
                .FirstOrDefault(m => m.AssetLink is not null);
            var path = media is null ? null : urlResolver.GetUrl(media.AssetLink!);
            var site = sites.GetByContent(ContentReference.StartPage, false)?.SiteUrl;
            return path is null || site is null ? null : new Uri(site, path.TrimEnd('/') + "/" + thumbnailName).ToString();
        }
    }
}
