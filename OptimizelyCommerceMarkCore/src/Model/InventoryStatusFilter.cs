/*
 * Inventory status choices for filtering; an unset value means InStock.
 */
namespace Optimizely.Commerce.Mark.Core.Model;

public enum InventoryStatusFilter
{
    InStock = 0,
    OutOfStock = 1,
    NotTracked = 2
}
