/*
 * Stand-in for the platform's content reference (EPiServer.Core): an id, an optional version
 * (WorkID) and an optional provider, written and parsed as "5", "5__CatalogContent" or
 * "5_3__CatalogContent". JSON reads it from a string or a number and writes it as a string.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EPiServer.Core;

[JsonConverter(typeof(ContentReferenceJsonConverter))]
public class ContentReference : IEquatable<ContentReference>, IComparable
{
    /// <summary>
    /// This one shared instance has a settable ID, because this stub has no read-only state. In the
    /// platform the empty reference is read-only and refuses changes.
    /// </summary>
    public static readonly ContentReference EmptyReference = new(0);

    /// <summary>The site's start page; the stand-in site has a fixed one.</summary>
    public static ContentReference StartPage { get; set; } = new(1);

    /// <summary>
    /// This is fixed at 1, like StartPage, so both point at the same item until one of them is set.
    /// In the platform, the root page comes from the site definition.
    /// </summary>
    public static ContentReference RootPage { get; set; } = new(1);

    public ContentReference()
    {
    }

    public ContentReference(int id) : this(id, 0, null)
    {
    }

    public ContentReference(int id, string? providerName) : this(id, 0, providerName)
    {
    }

    public ContentReference(int id, int workId, string? providerName)
    {
        ID = id;
        WorkID = workId;
        ProviderName = string.IsNullOrEmpty(providerName) ? null : providerName;
    }

    public ContentReference(string complexReference)
    {
        if (!TryParse(complexReference, out var parsed))
        {
            throw new FormatException($"'{complexReference}' is not a content reference.");
        }

        (ID, WorkID, ProviderName) = (parsed.ID, parsed.WorkID, parsed.ProviderName);
    }

    public int ID { get; set; }

    public int WorkID { get; set; }

    public string? ProviderName { get; set; }

    public static bool IsNullOrEmpty(ContentReference? reference) => reference is null || reference.ID == 0;

    public static bool TryParse(string? text, out ContentReference result)
    {
        result = EmptyReference;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var parts = text.Trim().Split("__", 2);
        var numbers = parts[0].Split('_');
        if (numbers.Length > 2
            || !int.TryParse(numbers[0], NumberStyles.None, CultureInfo.InvariantCulture, out var id)
            || (numbers.Length == 2 && !int.TryParse(numbers[1], NumberStyles.None, CultureInfo.InvariantCulture, out _)))
        {
            return false;
        }

        var workId = numbers.Length == 2 ? int.Parse(numbers[1], CultureInfo.InvariantCulture) : 0;
        result = new ContentReference(id, workId, parts.Length == 2 ? parts[1] : null);
        return true;
    }

    public static ContentReference Parse(string text) => new(text);

    public ContentReference ToReferenceWithoutVersion() => new(ID, 0, ProviderName);

    public bool CompareToIgnoreWorkID(ContentReference? other) =>
        other is not null && other.ID == ID && string.Equals(other.ProviderName, ProviderName, StringComparison.OrdinalIgnoreCase);

    public virtual ContentReference CreateWritableClone() => new(ID, WorkID, ProviderName);

    public bool Equals(ContentReference? other) => CompareToIgnoreWorkID(other) && other!.WorkID == WorkID;

    public override bool Equals(object? obj) => Equals(obj as ContentReference);

    public override int GetHashCode() => HashCode.Combine(ID, WorkID, ProviderName?.ToUpperInvariant());

    public int CompareTo(object? obj) => obj is ContentReference other ? ID.CompareTo(other.ID) : 1;

    public static bool operator ==(ContentReference? left, ContentReference? right) => left is null ? right is null : left.Equals(right);

    public static bool operator !=(ContentReference? left, ContentReference? right) => !(left == right);

    public override string ToString() =>
        (WorkID > 0 ? $"{ID}_{WorkID}" : ID.ToString(CultureInfo.InvariantCulture))
        + (ProviderName is null ? string.Empty : "__" + ProviderName);
}

public sealed class ContentReferenceJsonConverter : JsonConverter<ContentReference>
{
    public override ContentReference? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.Null => null,
            JsonTokenType.Number => new ContentReference(reader.GetInt32()),
            JsonTokenType.String => ContentReference.TryParse(reader.GetString(), out var parsed) ? parsed : ContentReference.EmptyReference,
            _ => throw new JsonException("A content reference is a string or a number."),
        };

    public override void Write(Utf8JsonWriter writer, ContentReference value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}
