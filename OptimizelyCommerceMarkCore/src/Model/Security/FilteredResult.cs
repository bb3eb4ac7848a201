/*
 * A list cut down to what the caller may read, with the number of items left out, so an answer
 * can say that more exists than it shows.
 */
namespace Optimizely.Commerce.Mark.Core.Model.Security;

public sealed class FilteredResult<T>
{
    /// <summary>No items and nothing withheld.</summary>
    public static FilteredResult<T> Empty => new([], 0);

    public FilteredResult(IEnumerable<T> items, int withheldCount)
    {
        Items = items.ToList();
        WithheldCount = withheldCount;
    }

    /// <summary>The items the caller may read.</summary>
    public IReadOnlyList<T> Items { get; }

    /// <summary>How many matching items were left out because the caller may not read them.</summary>
    public int WithheldCount { get; }
}
