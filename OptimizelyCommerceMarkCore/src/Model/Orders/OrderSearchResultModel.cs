/*
 * Builds one page of order search results together with the paging facts around it. Create is the
 * only code that derives the fields. It clamps the start, reconciles the total with the rows
 * actually returned, works out whether more remain and where the next page begins, and then has
 * BuildMessage turn those same numbers into the sentence in Message, so the flags and the text
 * always agree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Optimizely.Commerce.Mark.Core.Model.Orders;

/// <summary>A page of order summaries together with the metadata an assistant needs to keep paging.</summary>
/// <remarks>
/// <para>
/// A search can match more orders than one page holds. The real order total is
/// <see cref="TotalCount"/> and it is always reported truthfully. Do <b>not</b> tell the user a
/// search "returned N of M" just because <see cref="Orders"/> holds fewer rows than
/// <see cref="TotalCount"/> - that only means more pages remain. Repeat the same filters and pass
/// <see cref="NextStartIndex"/> as 'startIndex' to retrieve them, and tell the user how many remain instead.
/// </para>
/// <para><see cref="Message"/> is a plain, deterministic statement of that paging state and can be
/// relayed to the user as is.</para>
/// </remarks>
public class OrderSearchResultModel
{
    public IReadOnlyList<OrderSummaryModel> Orders { get; set; } = Array.Empty<OrderSummaryModel>();

    /// <summary>How many orders matched the filters.</summary>
    public int TotalCount { get; set; }

    /// <summary>How many orders are in this page.</summary>
    public int ReturnedCount { get; set; }

    /// <summary>Zero-based position of the first order in this page.</summary>
    public int StartIndex { get; set; }

    /// <summary>The page size that was applied.</summary>
    public int PageSize { get; set; }

    /// <summary>True when more matching orders remain beyond this page.</summary>
    public bool HasMore { get; set; }

    /// <summary>
    /// Pass this to 'startIndex' to fetch the next page; <c>null</c> when there is nothing more.
    /// </summary>
    public int? NextStartIndex { get; set; }

    /// <summary>Ready-made progress/paging statement an assistant can relay verbatim.</summary>
    public string Message { get; set; } = string.Empty;

    public static OrderSearchResultModel Create(
        IReadOnlyList<OrderSummaryModel> orders,
        int totalCount,
        int startIndex,
        int pageSize)
    {
        // A null list becomes an empty page, and a negative start is treated as 0.
        var page = orders ?? Array.Empty<OrderSummaryModel>();
        var safeStart = startIndex < 0 ? 0 : startIndex;

        // A consistent search already satisfies safeStart + count <= totalCount. This only guards
        // against a backend that reports a total lower than the rows it just returned.
        var totalNormalized = page.Count == 0 ? Math.Max(totalCount, 0) : Math.Max(totalCount, safeStart + page.Count);
        // Example: start 50, 50 rows and a total of 120 give 100 < 120, so more remain and
        // NextStartIndex is 100.
        var hasMore = safeStart + page.Count < totalNormalized;

        return new OrderSearchResultModel
        {
            Orders = page,
            TotalCount = totalNormalized,
            ReturnedCount = page.Count,
            StartIndex = safeStart,
            PageSize = pageSize,
            HasMore = hasMore,
            NextStartIndex = hasMore ? safeStart + page.Count : null,
            Message = BuildMessage(page.Count, totalNormalized, safeStart, hasMore),
        };
    }

    private static string BuildMessage(int returnedCount, int totalCount, int startIndex, bool hasMore)
    {
        // The order of checks matters: a zero total is reported first, so an empty page with no
        // matches never reads as an out-of-range start.
        if (totalCount == 0)
        {
            return "No orders match the given filters.";
        }

        if (returnedCount == 0)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0} orders match the given filters, but startIndex {1} is past the end of the results.",
                totalCount,
                startIndex);
        }

        // first and last are 1-based and inclusive: start 50 with 50 rows reads as orders 51-100.
        var first = startIndex + 1;
        var last = startIndex + returnedCount;
        var progress = string.Format(
            CultureInfo.InvariantCulture,
            "Showing orders {0}-{1} of {2} matching the given filters.",
            first,
            last,
            totalCount);

        if (!hasMore)
        {
            return progress + " This is the last page.";
        }

        // Continuing that example with a total of 120: 20 more remain, and the next call uses
        // startIndex=100, the same value as NextStartIndex.
        return progress + string.Format(
            CultureInfo.InvariantCulture,
            " {0} more remain. To show the next batch, call order_filter again with the SAME filters plus startIndex={1}.",
            totalCount - last,
            startIndex + returnedCount);
    }
}
