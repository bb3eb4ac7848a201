/*
 * Defines the input shapes for a bulk price update. The first shape is the initial request: it
 * picks target variants either by product or by a list of variant codes and carries optional new
 * values. The second shape is the confirm callback, which carries the same values back. Both are
 * plain property bags with no behavior of their own.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Optimizely.Commerce.Mark.Core;
using Optimizely.Commerce.Mark.Core.Model.Pricing;
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools.Pricing;

/// <summary>
/// Parameters for bulk updating prices with multiple selection modes:
/// - Product mode: Select all variants of a product via ProductCode
/// - Manual mode: Provide comma-separated variant codes via ItemCodes
/// </summary>
public class PriceBulkUpdateParameters
{
    /// <summary>
    /// ProductCode and ItemCodes are alternative ways of choosing targets, and SelectionMode
    /// decides which one applies.
    /// </summary>
    [Description("Product code — required for Product mode, targets all variants of this product")]
    public string? ProductCode { get; set; }

    /// <summary>
    /// The codes arrive as a single comma-separated string.
    /// </summary>
    [Description("Variant codes — required for Manual mode, comma-separated (e.g., 'SKU-001,SKU-002,SKU-003'). All codes must belong to the same product.")]
    public string? ItemCodes { get; set; }

    /// <summary>
    /// Unlike the other properties it has no Description attribute, and SelectionMode describes
    /// import mode as unavailable.
    /// </summary>
    public string? CsvData { get; set; }
    
    /// <summary>
    /// MarketId and Currency are nullable even though they are described as required, so whatever
    /// consumes them has to check they are present.
    /// </summary>
    [Description("Target market — REQUIRED. If missing, ask user to provide it.")]
    public string? MarketId { get; set; }
    
    [Description("Target currency — REQUIRED. If missing, ask user to provide it.")]
    public string? Currency { get; set; }
    
    /// <summary>
    /// Nullable value types let null mean "not provided", which is distinct from an explicit 0.
    /// </summary>
    [Description("New price amount (optional — only updated when provided). For Product/Manual modes only")]
    public decimal? Price { get; set; }
    
    [Description("New valid from date (optional — only updated when provided, ISO 8601 format 'yyyy-MM-dd'). For Product/Manual modes only")]
    public string? ValidFrom { get; set; }
    
    [Description("New valid until date (optional — only updated when provided, ISO 8601 format 'yyyy-MM-dd'). For Product/Manual modes only")]
    public string? ValidUntil { get; set; }
    
    [Description("New sale type (optional — only updated when provided: 'AllCustomers', 'Customer', or 'Customer Price Group'). For Product/Manual modes only")]
    public string? CustomerPricing { get; set; }
    
    [Description("New sale code (optional — only updated when provided). For Product/Manual modes only")]
    public string? SaleCode { get; set; }
    
    [Description("New minimum quantity (optional — only updated when provided). For Product/Manual modes only")]
    public decimal? MinQuantity { get; set; }
    
    /// <summary>
    /// Defaults to "Manual" when the caller does not supply a mode.
    /// </summary>
    [Description("Selection mode: 'Product' (all variants of a product) or 'Manual' (specific variant codes). Import mode is temporarily unavailable.")]
    public string SelectionMode { get; set; } = "Manual";
}

/// <summary>
/// Callback request parameters for confirm-before-act bulk price update
/// </summary>
public class PriceBulkUpdateCallbackRequest
{
    public string? ProductCode { get; set; }
    /// <summary>
    /// The variant list travels under a JSON-named property here rather than as the comma-separated
    /// ItemCodes string.
    /// </summary>
    public string? ItemCodesJson { get; set; }
    public string? CsvData { get; set; }
    public string? MarketId { get; set; }
    public string? Currency { get; set; }
    public decimal? Price { get; set; }
    public string? ValidFrom { get; set; }
    public string? ValidUntil { get; set; }
    public string? CustomerPricing { get; set; }
    public string? SaleCode { get; set; }
    public decimal? MinQuantity { get; set; }
    /// <summary>
    /// Defaults to an empty string rather than "Manual", so a callback that omits the mode does not
    /// fall back to one.
    /// </summary>
    public string SelectionMode { get; set; } = string.Empty;
}
