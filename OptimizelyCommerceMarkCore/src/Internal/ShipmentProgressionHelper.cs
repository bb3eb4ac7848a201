/*
 * Works out which shipment statuses lie strictly between a current and a requested status, in the
 * fixed order Released, Packing, Shipped. ComputeIntermediateSteps turns both names into positions
 * through IndexOf and returns the names between them. It returns an empty array when there is
 * nothing to pass through.
 */
using System;
using System.Collections.Generic;

namespace Optimizely.Commerce.Mark.Core.Internal;

/// <summary>
/// Computes the ordered intermediate shipment statuses a shipment must be walked through on the way to a requested
/// target status, excluding both the current and the target status. A shipment's status can only advance one
/// recognized step at a time, so a requested jump is preceded by exact saves of the statuses in between.
/// </summary>
internal static class ShipmentProgressionHelper
{
    // Shipments advance in this fixed order. Cancelled is a terminal sibling and is never part of the ordering.
    private static readonly string[] ProgressionStepNames = { "Released", "Packing", "Shipped" };

    /// <summary>
    /// Returns the ordered intermediate statuses strictly between <paramref name="currentStatus"/> and
    /// <paramref name="targetStatus"/>. The result includes neither of them, and is empty whenever the target is
    /// Cancelled or unrecognized, the target is not further along, or the target directly follows the current.
    /// An unrecognized current status is treated as lying before the first step.
    /// </summary>
    internal static IReadOnlyList<string> ComputeIntermediateSteps(string currentStatus, string targetStatus)
    {
        // A blank or Cancelled target never needs in-between saves, so this check runs before any
        // lookup. Cancelled matches after trimming and in any letter case.
        if (string.IsNullOrWhiteSpace(targetStatus)
            || string.Equals(targetStatus.Trim(), "Cancelled", StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<string>();
        }

        // An unknown or blank current status gives -1, so the loop below starts at Released.
        var currentIndex = IndexOf(currentStatus);
        var targetIndex = IndexOf(targetStatus);

        // This also covers a target behind the current one. For example, current Shipped (2) and
        // target Packing (1) give 1 <= 3, so the result is empty.
        if (targetIndex < 0 || targetIndex <= currentIndex + 1)
        {
            return Array.Empty<string>();
        }

        var steps = new List<string>();
        // Example: current Released (0) and target Shipped (2) visit only index 1 and return
        // Packing. An unknown current (-1) returns Released, then Packing.
        for (var index = currentIndex + 1; index < targetIndex; index++)
        {
            steps.Add(ProgressionStepNames[index]);
        }

        return steps;
    }

    /// <summary>
    /// Matches after trimming and ignoring case, so " packing " gives 1. Blank or unlisted names
    /// give -1.
    /// </summary>
    private static int IndexOf(string statusName)
    {
        if (string.IsNullOrWhiteSpace(statusName))
        {
            return -1;
        }

        var normalized = statusName.Trim();
        for (var index = 0; index < ProgressionStepNames.Length; index++)
        {
            if (string.Equals(ProgressionStepNames[index], normalized, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }
}
