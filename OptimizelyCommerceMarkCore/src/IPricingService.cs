using System.Collections.Generic;
using System.Threading.Tasks;
using Optimizely.Commerce.Mark.Core.Model.Pricing;

namespace Optimizely.Commerce.Mark.Core;

/// <summary>
/// Asynchronous contract for price work, grouped into reads, validation, writes, bulk updates and
/// supporting lookups. The lookups cover markets, currencies per market, customer pricing types and
/// parsing CSV text for import. Validation returns the same PriceActionResult type as the writes.
/// </summary>
public interface IPricingService
{
    // Reads
    Task<PaginatedPriceResult> GetPricesByFilterAsync(PriceFilterModel filter);
    Task<ItemPriceDetailModel> GetItemPricesAsync(string itemCode);

    // Validation
    Task<PriceActionResult> ValidateCreatePriceAsync(CreatePriceModel model);
    /// <summary>
    /// Update and delete access checks take only an item code, while create validation gets the
    /// full model.
    /// </summary>
    Task<PriceActionResult> ValidateUpdatePriceAccessAsync(string itemCode);
    Task<PriceActionResult> ValidateDeletePriceAccessAsync(string itemCode);

    // Writes
    Task<PriceActionResult> CreatePriceAsync(CreatePriceModel model);
    Task<PriceActionResult> UpdatePriceAsync(UpdatePriceModel model);
    Task<PriceActionResult> DeletePriceAsync(DeletePriceModel model);

    // Bulk
    Task<IEnumerable<string>> PrepareBulkUpdateAsync(BulkPriceUpdateModel model);
    /// <summary>
    /// Takes the same model as PrepareBulkUpdateAsync, which returns only a list of strings.
    /// </summary>
    Task<BulkPriceUpdateResult> ExecuteBulkUpdateAsync(BulkPriceUpdateModel model);

    // Supporting
    Task<IEnumerable<MarketInfo>> GetMarketsAsync();
    Task<IEnumerable<string>> GetMarketCurrenciesAsync(string marketId);
    Task<IEnumerable<string>> GetCustomerPricingTypesAsync();
    Task<BulkImportParseResult> ParseCsvImportAsync(string csvData);
}
