/*
 * Ways items are chosen for pricing bulk work; an unset value means Product.
 */
namespace Optimizely.Commerce.Mark.Core.Model.Pricing;

public enum BulkSelectionMode
{
    Product = 0,
    Manual = 1,
    Import = 2
}
