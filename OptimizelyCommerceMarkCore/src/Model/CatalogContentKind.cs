/*
 * Tells catalog entries from nodes; an unset value means Entry.
 */
namespace Optimizely.Commerce.Mark.Core.Model;

public enum CatalogContentKind
{
    Entry = 0,
    Node = 1
}
