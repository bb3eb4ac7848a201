/*
 * Input of the price create tool and of its confirm callback. Dates travel as text and are parsed
 * by the pricing service. CustomerPricing starts as 'AllCustomers', the default sale type, and
 * MinQuantity at 0. AllowDuplicates is set by the confirm step only, so it is kept out of JSON.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Optimizely.Commerce.Mark.Core.Model.Pricing;

public class CreatePriceModel
{
    [Required]
    [Description("Required. Item code (SKU) of a variant, package or dynamic package.")]
    public string ItemCode { get; set; } = string.Empty;

    [Required]
    [Description("Required. Market id as configured in the site (e.g. 'US').")]
    public string MarketId { get; set; } = string.Empty;

    [Required]
    [Description("Required. Currency code supported by the market (e.g. 'USD').")]
    public string Currency { get; set; } = string.Empty;

    [Required]
    [Description("Required. Price amount.")]
    public decimal Price { get; set; }

    [Required]
    [Description("Required. Start date, 'yyyy-MM-dd' or 'yyyy-MM-dd HH:mm'.")]
    public string ValidFrom { get; set; } = string.Empty;

    [Description("Optional. End date, 'yyyy-MM-dd' or 'yyyy-MM-dd HH:mm'.")]
    public string? ValidUntil { get; set; }

    [Description("Sale type: 'AllCustomers' (default), 'Customer' or 'Customer Price Group'.")]
    public string CustomerPricing { get; set; } = "AllCustomers";

    [Description("Optional. Sale code; for 'Customer Price Group' one of 'Customer', 'Partner', 'Distributor'.")]
    public string? SaleCode { get; set; }

    [Description("Minimum quantity (default: 0).")]
    public decimal MinQuantity { get; set; }

    [JsonIgnore]
    public bool AllowDuplicates { get; set; }
}
