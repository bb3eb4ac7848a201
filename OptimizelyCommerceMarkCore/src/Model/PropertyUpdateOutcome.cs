/*
 * Result of one property update, written to JSON as its name rather than its number.
 */
using System.Text.Json.Serialization;

namespace Optimizely.Commerce.Mark.Core.Model;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PropertyUpdateOutcome
{
    Updated = 0,
    NotApplicable = 1,
    NotFound = 2,
    NotEditableInLanguage = 3,
    Failed = 4
}
