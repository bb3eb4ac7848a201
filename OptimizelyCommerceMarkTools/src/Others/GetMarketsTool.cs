/*
 * Returns the shop's configured markets as flat MarketInfo records, optionally narrowed by enabled
 * state, default currency, supported language and market id. ExecuteAsync authorizes the caller
 * through the shared guard and reads every market from IMarketService. It then applies each
 * supplied filter in turn, so the filters combine as AND, and projects the remaining markets. An
 * empty result is a 404 problem rather than an empty list; the classes below are the parameter and
 * response shapes.
 */
using Mediachase.Commerce.Markets;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Opal.Tools;
using Microsoft.AspNetCore.Http;
using System.ComponentModel;

namespace Optimizely.Commerce.Mark.Tools.Others;

[NoCommercePermission("Lists configured markets; reads no access-controlled Commerce data.")]
internal class GetMarketsTool
{
    private readonly CommerceToolGuard _guard;
    private readonly IMarketService _marketService;

    public GetMarketsTool(IMarketService marketService, CommerceToolGuard guard)
    {
        _marketService = marketService;
        _guard = guard;
    }

    [OpalTool(Name = "commerce_list_market")]
    [Description("Lists all available markets in Commerce Connect. Returns market details including: ID, name, description, default currency, enabled status, default language, countries, and supported languages. Use market IDs from this tool when filtering campaigns or promotions by market.")]
    [OpalAuthorization("OptiID", "default")]
    public async Task<object> ExecuteAsync(MarketFilterParameters parameters, OpalToolContext context)
    {
        // The guard is consulted even though the class declares no Commerce permission, and a
        // refusal is returned unchanged.
        var refusal = (await _guard.AuthorizeAsync<GetMarketsTool>(context)).Refusal;
        if (refusal is not null)
            return refusal;

        // The filters are chained lazily on this sequence and only run when ToList is called
        // below.
        var filteredQuery = _marketService.GetAllMarkets().AsEnumerable();

        // When IsEnabledOnly is false no filter is added, so disabled markets are included by
        // default.
        if (parameters.IsEnabledOnly)
            filteredQuery = filteredQuery.Where(m => m.IsEnabled);

        // Only the market's default currency is compared, without regard to case. 'usd' finds a
        // market whose default is USD, but not a market with a different default currency.
        if (!string.IsNullOrWhiteSpace(parameters.Currency))
            filteredQuery = filteredQuery.Where(m => m.DefaultCurrency.CurrencyCode.Equals(parameters.Currency, StringComparison.OrdinalIgnoreCase));

        // Any of the market's languages can match by Name, not only its default language. For
        // example, 'sv' finds a market that lists sv among several languages.
        if (!string.IsNullOrWhiteSpace(parameters.Language))
            filteredQuery = filteredQuery.Where(m => m.Languages.Any(l => l.Name.Equals(parameters.Language, StringComparison.OrdinalIgnoreCase)));

        // Compares against the string value of the market id, without regard to case.
        if (!string.IsNullOrWhiteSpace(parameters.MarketId))
            filteredQuery = filteredQuery.Where(m => m.MarketId.Value.Equals(parameters.MarketId, StringComparison.OrdinalIgnoreCase));

        // Flattens the Commerce types into strings: the currency becomes its code, languages
        // become their Name, and countries are copied into a new list.
        var marketInfos = filteredQuery.Select(market => new MarketInfo
        {
            MarketId = market.MarketId.Value,
            MarketName = market.MarketName,
            MarketDescription = market.MarketDescription,
            DefaultCurrency = market.DefaultCurrency.CurrencyCode,
            IsEnabled = market.IsEnabled,
            DefaultLanguage = market.DefaultLanguage.Name,
            Countries = market.Countries.ToList(),
            Languages = market.Languages.Select(l => l.Name).ToList()
        }).ToList();

        // The check runs on the filtered, materialized list, so filters that exclude every market
        // also give a 404.
        if (marketInfos.Count == 0)
            return Results.Problem("No markets found matching the criteria", statusCode: StatusCodes.Status404NotFound);

        // StatusCode is always 200 here because the empty case has already returned.
        return new MarketsResponse
        {
            StatusCode = 200,
            Message = $"Found {marketInfos.Count} market(s).",
            Markets = marketInfos
        };
    }
}

[Description("Optional filter parameters for markets. All filters are optional and can be combined.")]
internal class MarketFilterParameters
{
    /// <summary>
    /// A flag with a false default, so omitting it never hides any market.
    /// </summary>
    [Description("Optional. Set to true to return only enabled markets. Default is false (returns all markets).")]
    public bool IsEnabledOnly { get; set; } = false;

    [Description("Optional. Filter by default currency code (e.g., 'USD', 'EUR', 'SEK').")]
    public string? Currency { get; set; }

    [Description("Optional. Filter by supported language (e.g., 'en', 'sv', 'de').")]
    public string? Language { get; set; }

    /// <summary>
    /// Compared with the market id's string value, without regard to case.
    /// </summary>
    [Description("Optional. Filter by specific market identifier (e.g., 'US', 'DEFAULT').")]
    public string? MarketId { get; set; }
}

[Description("Response containing the list of markets matching the filter criteria.")]
internal class MarketsResponse
{
    [Description("The HTTP status code. 200 = success, 404 = no markets found.")]
    public int StatusCode { get; set; }

    [Description("A message describing the result of the operation.")]
    public string Message { get; set; } = string.Empty;

    [Description("The list of markets matching the filter criteria.")]
    public List<MarketInfo> Markets { get; set; } = new();
}

[Description("Detailed information about a Commerce market including currencies, languages, and countries.")]
internal class MarketInfo
{
    [Description("The unique market identifier (e.g., 'US', 'DEFAULT'). Use this when filtering campaigns/promotions.")]
    public string MarketId { get; set; } = string.Empty;

    [Description("The display name of the market.")]
    public string MarketName { get; set; } = string.Empty;

    [Description("The description of the market.")]
    public string? MarketDescription { get; set; }

    [Description("The default currency code for the market (e.g., 'USD', 'EUR').")]
    public string DefaultCurrency { get; set; } = string.Empty;

    [Description("Whether the market is currently enabled and active.")]
    public bool IsEnabled { get; set; }

    [Description("The default language for the market (e.g., 'en', 'sv').")]
    public string DefaultLanguage { get; set; } = string.Empty;

    /// <summary>
    /// Filled from market.Countries as given, with no normalizing of the entries.
    /// </summary>
    [Description("The list of country codes associated with the market (e.g., 'US', 'CA').")]
    public List<string> Countries { get; set; } = new();

    /// <summary>
    /// Holds each supported language's Name, including the default language if the market lists it.
    /// </summary>
    [Description("The list of language codes supported by the market (e.g., 'en', 'es').")]
    public List<string> Languages { get; set; } = new();
}
