/*
 * Details and results of the catalog work that Model.cs does not hold: node and entry details,
 * the outcome of a removal, an item's version listing, the outcome of one property update, and
 * the report of which search filters took part.
 */
namespace Optimizely.Commerce.Mark.Core.Model
{
    /// <summary>Details of a catalog node (category).</summary>
    public class NodeDetails : CatalogContentDetailsBase
    {
        public EPiServer.Core.ContentReference? ParentLink { get; set; }
        public string? DisplayName { get; set; }
        public string? ParentCatalogName { get; set; }
        public int ChildEntriesCount { get; set; }
    }

    /// <summary>Details of a catalog entry (product, variant, bundle or package).</summary>
    public class EntryDetails : CatalogContentDetailsBase
    {
        public EPiServer.Core.ContentReference? ParentLink { get; set; }
        public string? DisplayName { get; set; }

        /// <summary>The entry's kind: Product, Variation, Bundle or Package.</summary>
        public string? EntryType { get; set; }

        /// <summary>Null when the entry has no associations or they were not read.</summary>
        public IReadOnlyList<AssociationModel>? Associations { get; set; }
    }

    /// <summary>What a removal did: the item, its code, the message for the caller, and whether it is gone for good.</summary>
    public sealed class RemoveContentResult
    {
        public EPiServer.Core.ContentReference ContentLink { get; init; } = EPiServer.Core.ContentReference.EmptyReference;
        public string Code { get; init; } = string.Empty;
        public string Message { get; init; } = string.Empty;
        public bool IsPermanentDelete { get; init; }
    }

    /// <summary>One saved version of an item.</summary>
    public sealed class ContentVersionInfo
    {
        public string ContentLink { get; init; } = string.Empty;
        public int WorkId { get; init; }
        public string? Language { get; init; }
        public bool IsMasterLanguageBranch { get; init; }
        public string? Status { get; init; }
        public bool IsCommonDraft { get; init; }
        public string? Name { get; init; }
        public DateTime Saved { get; init; }
        public string? SavedBy { get; init; }
        public string? StatusChangedBy { get; init; }
    }

    /// <summary>An item's versions as listed, and how many it has in all.</summary>
    public sealed class ContentVersionsResult(IReadOnlyList<ContentVersionInfo> versions, int totalCount)
    {
        /// <summary>No versions: the item is missing or may not be read.</summary>
        public static ContentVersionsResult None { get; } = new([], 0);

        public IReadOnlyList<ContentVersionInfo> Versions { get; } = versions;

        public int TotalCount { get; } = totalCount;

        /// <summary>True when fewer versions are listed than the item has.</summary>
        public bool Truncated => TotalCount > Versions.Count;
    }

    /// <summary>The outcome of one property of an update, with the reason when it was not written.</summary>
    public sealed class PropertyUpdateResult
    {
        private PropertyUpdateResult(string name, PropertyUpdateOutcome outcome, string? message)
        {
            Name = name;
            Outcome = outcome;
            Message = message;
        }

        public string Name { get; }

        public PropertyUpdateOutcome Outcome { get; }

        public string? Message { get; }

        public static PropertyUpdateResult Updated(string name) => new(name, PropertyUpdateOutcome.Updated, null);

        public static PropertyUpdateResult Failed(string name, string reason) => new(name, PropertyUpdateOutcome.Failed, reason);

        public static PropertyUpdateResult NotFound(string name, string contentType) =>
            new(name, PropertyUpdateOutcome.NotFound, $"'{contentType}' has no property named '{name}'. Nothing was written.");

        public static PropertyUpdateResult NotApplicable(string name, string contentType, string appliesTo) =>
            new(name, PropertyUpdateOutcome.NotApplicable, $"'{name}' does not apply to a {contentType}; it applies to {appliesTo}. Nothing was written.");

        public static PropertyUpdateResult NotEditableInLanguage(string name, string language, string masterLanguage) =>
            new(name, PropertyUpdateOutcome.NotEditableInLanguage,
                $"'{name}' is shared by every language and can only be changed in the master language '{masterLanguage}', not in '{language}'. Nothing was written.");
    }

    /// <summary>Which search filters were applied, which did not apply to the kind searched, and which attribute names no item had.</summary>
    public sealed class FilterReport
    {
        public List<string> Applied { get; } = [];
        public List<string> NotApplicable { get; } = [];
        public List<string> UnrecognisedAttributes { get; } = [];
    }
}
