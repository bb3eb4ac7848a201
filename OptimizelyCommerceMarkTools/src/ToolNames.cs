/*
 * Holds one string constant per commerce tool, grouped by area. The catalog types tool uses
 * CatalogContentTypesToolName both in its OpalTool attribute and in every log call, so renaming
 * the constant changes the exposed name and the log text together. Names are lowercase snake_case:
 * most start with their area, though several start with "commerce_" or name an action. A debug
 * flag and a "debug_" prefix string sit alongside the names.
 */
using Optimizely.Opal.Tools;

namespace Optimizely.Commerce.Mark.Tools;

/// <summary>
/// Stable discovery names for commerce tools exposed to Opal agents.
///
/// The Opal attributes on the tool classes are typed against these constants,
/// so every name has a single definition site.
/// </summary>
internal static class ToolNames
{
    /// <summary>
    /// C# constants are copied into referencing code at compile time. Changing this or any name
    /// below only takes effect in code that is rebuilt.
    /// </summary>
    public const bool IsDebug = true; // Set to true to keep the debug_ prefix

    // This is used to prefix all tool names when IsDebug is true
    public const string DebugMode = "debug_";

    // Core example
    public const string ExampleToolName = "example_tool";

    // Catalog
    public const string MarketToolName = "commerce_list_market";
    public const string GetValidatorPropertiesToolName = "get_validator_properties";

    // Campaign
    public const string CampaignTypesToolName = "campaign_types_list";
    public const string CampaignFilterToolName = "campaign_filter";
    public const string CampaignDetailToolName = "campaign_detail";
    public const string CampaignCreateToolName = "campaign_create";
    public const string CampaignUpdateToolName = "campaign_update";

    // Promotion
    public const string PromotionTypesToolName = "promotion_types_list";
    public const string PromotionFilterToolName = "promotion_filter";
    public const string PromotionDetailToolName = "promotion_detail";
    public const string PromotionCreateToolName = "promotion_create";
    public const string PromotionCloneToolName = "promotion_clone";
    public const string PromotionUpdateToolName = "promotion_update";
    public const string DynamicPromotionUpdateToolName = "promotion_dynamic_update";
    public const string PromotionListBySalesToolName = "promotion_list_by_sales";
    public const string PromotionPropertiesToolName = "promotion_properties";

    // Node/Catalog/Entry
    public const string CatalogQueryToolName = "catalog_query";
    public const string SearchGraphToolName = "commerce_search_graph";
    /// <summary>
    /// Assistants call the content types tool by this name. Its description hard-codes
    /// "catalog_content_create", the value of CatalogContentCreateToolName, so renaming that
    /// constant also means editing that text.
    /// </summary>
    public const string CatalogContentTypesToolName = "catalog_content_types_list";
    public const string CatalogContentDetailToolName = "catalog_content_detail";
    public const string CatalogContentCreateToolName = "catalog_content_create";
    public const string CatalogContentRemoveToolName = "catalog_content_remove";
    public const string CatalogContentUpdateToolName = "catalog_content_update";
    public const string CatalogContentMoveToolName = "catalog_content_move";
    public const string CatalogContentLinkToolName = "catalog_content_link";
    public const string CatalogContentSearchToolName = "catalog_content_search";

    // Order
    public const string OrderFilterToolName = "order_filter";
    public const string OrderDetailToolName = "order_detail";
    public const string OrderCancelToolName = "order_cancel";
    public const string OrderStatusUpdateToolName = "order_status_update";
    public const string OrderShipmentUpdateToolName = "order_shipment_update";
    public const string OrderReturnInitToolName = "order_return_init";
    public const string OrderReturnLinkToolName = "order_return_link";
    public const string OrderDetailLinkToolName = "order_detail_link";

    // Pricing
    public const string PriceFilterToolName = "price_filter";
    public const string PriceDetailToolName = "price_detail";
    public const string PriceCreateToolName = "price_create";
    public const string PriceUpdateToolName = "price_update";
    public const string PriceDeleteToolName = "price_delete";
    public const string PriceBulkUpdateToolName = "price_bulk_update";
}
