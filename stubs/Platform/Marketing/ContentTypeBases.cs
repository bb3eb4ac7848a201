/*
 * Stand-in for the platform's content type bases (EPiServer.DataAbstraction,
 * EPiServer.DataAbstraction.RuntimeModel): the kind of content a content type is, named after the
 * platform class its model derives from, and the resolver from a kind back to that class.
 */
using EPiServer.Commerce.Marketing;
using EPiServer.Core;
using EPiServer.DataAbstraction.RuntimeModel;

namespace EPiServer.DataAbstraction
{
    public sealed record ContentTypeBase(string Name)
    {
        public override string ToString() => Name;
    }

    public partial class ContentType
    {
        /// <summary>The kind of content, e.g. "PromotionData" for every promotion type.</summary>
        public ContentTypeBase Base => new(ContentTypeBaseResolver.BaseOf(ModelType)?.Name ?? string.Empty);
    }
}

namespace EPiServer.DataAbstraction.RuntimeModel
{
    public interface IContentTypeBaseResolver
    {
        Type? Resolve(ContentTypeBase contentTypeBase);
    }

    public class ContentTypeBaseResolver : IContentTypeBaseResolver
    {
        /// <summary>The platform classes content types derive from, most specific first.</summary>
        private static readonly Type[] Bases = [typeof(PromotionData), typeof(SalesCampaign), typeof(ContentFolder), typeof(BlockData), typeof(ContentItemBase)];

        public static Type? BaseOf(Type modelType) => Bases.FirstOrDefault(b => b.IsAssignableFrom(modelType));

        public Type? Resolve(ContentTypeBase contentTypeBase) => Bases.FirstOrDefault(b => b.Name == contentTypeBase.Name);
    }
}
