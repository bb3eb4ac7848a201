/*
 * How a property update applies its value; serialized by name in JSON.
 */
using System.Text.Json.Serialization;

namespace Optimizely.Commerce.Mark.Core.Model;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PropertyWriteMode
{
    Replace = 0,
    Append = 1,
    Remove = 2
}
