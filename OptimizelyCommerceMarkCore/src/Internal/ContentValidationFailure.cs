/*
 * Records one content-rule failure and decides whether two failures are the same by value.
 */
using System;
using System.Collections.Generic;
using EPiServer.Validation;

namespace Optimizely.Commerce.Mark.Core.Internal;

/// <summary>
/// One content-rule failure, plus the resolved inputs needed to recognise the same failure
/// again. The rule is held by its name.
/// </summary>
internal sealed record ContentValidationFailure(
    ValidationError Error,
    string Rule,
    IReadOnlyDictionary<string, object?> Inputs)
{
    public bool IsSameFailureAs(ContentValidationFailure other)
    {
        // Only the property name is compared from the error, so errors whose message or other
        // fields differ can still match.
        if (!string.Equals(Error.PropertyName, other.Error.PropertyName, StringComparison.Ordinal))
        {
            return false;
        }

        if (!string.Equals(Rule, other.Rule, StringComparison.Ordinal)
            || Inputs.Count != other.Inputs.Count)
        {
            return false;
        }

        foreach (var input in Inputs)
        {
            // Together with the equal counts, finding every key in other means both hold the same
            // keys. Values are compared with object.Equals, so a boxed int 10 and a long 10 do not
            // match.
            if (!other.Inputs.TryGetValue(input.Key, out var value) || !Equals(input.Value, value))
            {
                return false;
            }
        }

        return true;
    }
}
