/*
 * Ranks discount promotions by orders placed, as seen by the signed-in user. ExecuteAsync first
 * passes the call through the guard. GetPromotionStatistics then takes the campaigns directly
 * under the campaign root and narrows them to one market when a market ID is given. It keeps the
 * readable campaigns, gathers their promotions, keeps the readable promotions and projects each
 * into an anonymous record carrying its order count and access rights. Records are sorted by that
 * count, highest first, and the number of unreadable promotions travels alongside so the response
 * can say the ranking is partial.
 */
using EPiServer;
using EPiServer.Commerce.Marketing;
using EPiServer.Commerce.Marketing.Internal;
using EPiServer.Core;
using Mediachase.Commerce.Customers;
using Microsoft.AspNetCore.Http;
using Optimizely.Commerce.Mark.Core.Model.Security;
using Optimizely.Commerce.Mark.Core.Security;
using Optimizely.Opal.Tools;
using System.ComponentModel;

namespace Optimizely.Commerce.Mark.Tools.Promotion
{
    /// <summary>
    /// Tool to list promotions ranked by sales volume.
    /// </summary>
    [CommerceToolPermission(CommerceToolScope.Marketing)]
    class ListPromotionBySalesTool
    {
        private readonly CommerceToolGuard _guard;
        private readonly IContentLoader _contentLoader;
        private readonly MarketingStatisticRepository _statisticRepository;
        private readonly ICommerceContentAccessEvaluator _accessEvaluator;

        /// <summary>
        /// Initializes a new instance of the <see cref="ListPromotionBySalesTool"/> class.
        /// </summary>
        /// <param name="guard">Commerce tool guard.</param>
        /// <param name="contentLoader">Optimizely content loader.</param>
        /// <param name="marketingStatisticRepository">Repository for marketing statistics.</param>
        /// <param name="accessEvaluator">Evaluates content/function permissions against the signed-in user.</param>
        public ListPromotionBySalesTool(
            CommerceToolGuard guard,
            IContentLoader contentLoader,
            MarketingStatisticRepository marketingStatisticRepository,
            ICommerceContentAccessEvaluator accessEvaluator)
        {
            _guard = guard;
            _contentLoader = contentLoader;
            _statisticRepository = marketingStatisticRepository;
            _accessEvaluator = accessEvaluator;
        }

        /// <summary>
        /// Executes the tool to retrieve a list of promotions ranked by sales based on the provided parameters.
        /// </summary>
        /// <param name="parameters">Parameters object filtering by market if provided.</param>
        /// <param name="context">Commerce Connect tool context.</param>
        /// <returns>A PromotionBySalesResponse containing the list of promotions with their statistics and status code.</returns>
        [
            OpalTool(Name = "promotion_list_by_sales"),
            Description("Retrieves a list of promotions from Commerce Connect, ordered by sales volume (orders placed). Useful for analyzing top-performing promotions and understanding which discounts drive the most conversions. Returns promotion details including name, description, coupon code, discount type, and order count. Promotions the signed-in user cannot read are omitted from the ranking and counted in WithheldCount, so the list may not be the whole picture; each returned promotion carries an AccessRights object saying what the user may do with it."),
            OpalAuthorization]
        public async Task<object> ExecuteAsync(PromotionBySalesParameters parameters, OpalToolContext context)
        {
            // The guard runs before any content is loaded; when it returns a denial, that result
            // is passed back unchanged and nothing else runs.
            var (_, denied) = await _guard.AuthorizeAsync<ListPromotionBySalesTool>(context);
            if (denied is not null)
            {
                return denied;
            }

            try
            {
                var result = GetPromotionStatistics(parameters);
                // A 404 is returned only when nothing was readable and nothing was withheld. If
                // every promotion was withheld, Items is empty but WithheldCount is positive, so
                // the caller gets a 200 with an empty list and a message saying how many were
                // hidden.
                if (result.Items.Count == 0 && result.WithheldCount == 0)
                {
                    return Results.Problem("No promotion statistics found", statusCode: StatusCodes.Status404NotFound);
                }

                // TotalCount is the list length, not including withheld ones. Example: 3 readable
                // and 2 withheld promotions give TotalCount 3, WithheldCount 2 and the message
                // "Ranked 3 promotion(s) by sales. 2 further promotion(s) were withheld ...".
                return new PromotionBySalesResponse
                {
                    StatusCode = StatusCodes.Status200OK,
                    Message = result.WithheldCount > 0
                        ? $"Ranked {result.Items.Count} promotion(s) by sales. {result.WithheldCount} further "
                          + "promotion(s) were withheld because you do not have read access to them, so the ranking may not reflect every promotion."
                        : $"Ranked {result.Items.Count} promotion(s) by sales.",
                    Promotions = result.Items.ToList(),
                    TotalCount = result.Items.Count,
                    WithheldCount = result.WithheldCount
                };
            }
            catch (Exception ex)
            {
                // Any exception from loading, filtering or the statistics lookup becomes a 500
                // problem whose detail is the exception message.
                return Results.Problem(ex.Message, statusCode: StatusCodes.Status500InternalServerError, title: "Retrieves a list of promotions from Commerce Connect for promotion statistics failed");
            }
        }


        /// <summary>
        /// Retrieves promotion statistics, optionally filtered by market, and returns the list of promotions with their associated data.
        /// </summary>
        /// <param name="parameters">Parameters object.</param>
        /// <returns>A filtered, access-scoped promotion list and the count withheld from it.</returns>
        private FilteredResult<object> GetPromotionStatistics(PromotionBySalesParameters parameters)
        {
            // GetChildren<SalesCampaign> yields only direct children of the campaign root that are
            // sales campaigns; the market Where below is deferred until FilterReadable enumerates
            // the sequence.
            var campaigns = _contentLoader.GetChildren<SalesCampaign>(GetCampaignFolderRoot());
            // A null or empty MarketId skips market filtering, so every campaign under the root is
            // considered.
            if (!string.IsNullOrEmpty(parameters.MarketId))
            {
                campaigns = campaigns.Where(c => IsValidMarket(c, parameters.MarketId));
            }

            var promotionDataList = new List<PromotionData>();
            // Campaigns the user cannot read are dropped here, so their promotions are never
            // loaded; this step's withheld count is not carried into the result, so the reported
            // WithheldCount counts only promotions inside readable campaigns.
            var readableCampaigns = _accessEvaluator.FilterReadable(campaigns);
            foreach (var campaign in readableCampaigns.Items)
            {
                promotionDataList.AddRange(_contentLoader.GetChildren<PromotionData>(campaign.ContentLink));
            }

            // Second access pass, over individual promotions; its WithheldCount is the one
            // reported to the caller.
            var readablePromotions = _accessEvaluator.FilterReadable(promotionDataList);

            // Each promotion costs one statistics lookup and one rights evaluation.
            // OrderByDescending is stable, so promotions with equal order counts keep their
            // campaign-then-child order. The records are cast to object so they fit
            // FilteredResult<object> while keeping their property names when serialized.
            var result = readablePromotions.Items
                .Select(p => new
                {
                    p.Description,
                    CouponCode = p.Coupon.Code,
                    p.DiscountType,
                    OrderPlaced = _statisticRepository.GetStatistic(p.ContentLink).Value,
                    PromotionGuid = p.ContentGuid,
                    PromotionName = p.Name,
                    AccessRights = _accessEvaluator.GetRights(p)
                })
                .OrderByDescending(p => p.OrderPlaced)
                .Select(p => (object)p)
                .ToList();

            return new FilteredResult<object>(result, readablePromotions.WithheldCount);
        }

        /// <summary>
        /// Retrieves the root content reference for sales campaign folders.
        /// </summary>
        /// <returns>Campaign root content reference.</returns>
        private static ContentReference GetCampaignFolderRoot()
        {
            return SalesCampaignFolder.CampaignRoot;
        }

        /// <summary>
        /// Validates whether a sales campaign targets the specified market.
        /// </summary>
        /// <param name="campaign">Sales campaign to check.</param>
        /// <param name="marketId">Market identifier to validate against.</param>
        /// <returns>True if the campaign targets the specified market; otherwise, false.</returns>
        private static bool IsValidMarket(SalesCampaign campaign, string marketId)
        {
            // A campaign with no target markets never matches and is excluded whenever MarketId is
            // set.
            var targetMarkets = campaign.TargetMarkets;
            if (targetMarkets == null)
            {
                return false;
            }

            // The comparison ignores case, so a campaign targeting "US" matches a MarketId of
            // "us".
            return targetMarkets.Contains(marketId, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Response containing promotions ranked by sales.
    /// </summary>
    [Description("Response containing promotions ranked by sales, plus how many were withheld from the ranking.")]
    class PromotionBySalesResponse
    {
        /// <summary>
        /// Status code.
        /// </summary>
        [Description("The HTTP status code. 200 = success.")]
        public int StatusCode { get; set; }

        /// <summary>
        /// Message describing outcome (e.g. whether any promotions were withheld).
        /// </summary>
        [Description("A message describing the result, including any promotions withheld from the ranking.")]
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Ranked promotions the user can read, ordered by orders placed (desc).
        /// </summary>
        [Description("Promotions the signed-in user has read access to, ordered by orders placed, highest first. Each carries an AccessRights object saying what the user may do with it.")]
        public List<object> Promotions { get; set; } = new List<object>();

        /// <summary>
        /// Promotions returned (after access filtering); withheld promotions are not counted here.
        /// </summary>
        [Description("How many promotions are in the Promotions list. Withheld promotions are not counted here.")]
        public int TotalCount { get; set; }

        /// <summary>
        /// Promotions withheld because the caller lacks read access to them.
        /// </summary>
        [Description("How many promotions were withheld because the signed-in user does not have read access to them. Greater than zero means the ranking is partial - a withheld promotion may outsell every promotion shown. The withheld promotions are not identified.")]
        public int WithheldCount { get; set; }
    }

    /// <summary>
    /// Optional parameters for filtering promotions by sales.
    /// </summary>
    [Description("Optional parameters for filtering promotions by sales statistics.")]
    class PromotionBySalesParameters
    {
        /// <summary>
        /// Optional market identifier to filter results.
        /// </summary>
        [Description("Optional. Filter by market identifier to see promotions for a specific market.")]
        public string? MarketId { get; set; }
    }
}
