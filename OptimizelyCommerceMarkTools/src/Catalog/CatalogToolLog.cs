/*
 * Formats catalog-tool events as single log lines and writes them through extension methods on the
 * EPiServer logger. Calls, successes and unapplied properties log at Information or Warning level,
 * errors log with their exception, and content dumps log only at Debug. Describe turns any object
 * into "Name=value" pairs by reading its public properties, and Render shortens each value. Any
 * failure while reading the object is caught and becomes text, so a logging call never fails
 * because of the object passed in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using EPiServer.Core;
using EPiServer.Logging;

namespace Optimizely.Commerce.Mark.Tools.Catalog;

/// <summary>
/// Structured logging helpers for catalog tools.
///
/// PropertyNotApplied exists so that a parameter a caller supplied but that
/// didn't reach the content model is logged rather than swallowed.
/// </summary>
internal static class CatalogToolLog
{
    /// <summary>
    /// Longest text kept by Truncate. A 250-character value becomes its first 200 characters
    /// followed by "… (+50 chars)".
    /// </summary>
    private const int MaxValueLength = 200;
    /// <summary>
    /// Number of items RenderItems shows. A 13-item list prints 10 items and then ", +3 more]".
    /// </summary>
    private const int MaxCollectionItems = 10;
    /// <summary>
    /// Stands in for a null source, an object with no non-empty properties, a null content type
    /// name or a null reason.
    /// </summary>
    private const string NoValues = "(none)";
    /// <summary>
    /// Shown for null items inside collections and dictionaries, because only top-level property
    /// values are filtered by HasNoValue.
    /// </summary>
    private const string NullValue = "(null)";

    public static void Invoked(
        this ILogger logger,
        string toolName,
        object? parameters)
    {
        logger.Information($"Catalog tool '{toolName}' invoked with {Describe(parameters)}");
    }

    /// <summary>
    /// One content's non-empty properties, logged only when Debug is enabled.
    /// </summary>
    public static void ContentProperties(
        this ILogger logger,
        string toolName,
        string what,
        object? content)
    {
        // Returning early skips the reflection in Describe when nothing would be written.
        if (!logger.IsDebugEnabled())
            return;

        var type = content?.GetType().Name ?? NoValues;
        logger.Debug($"Catalog tool '{toolName}' {what} {type}: {Describe(content)}");
    }

    public static void Succeeded(
        this ILogger logger,
        string toolName,
        string outcome)
    {
        logger.Information($"Catalog tool '{toolName}' succeeded: {outcome}");
    }

    public static void Rejected(
        this ILogger logger,
        string toolName,
        int statusCode,
        string reason)
    {
        logger.Warning($"Catalog tool '{toolName}' returned {statusCode}: {reason}");
    }

    /// <summary>
    /// A parameter the caller supplied that didn't end up on the content -
    /// see class remarks.
    /// </summary>
    public static void PropertyNotApplied(
        this ILogger logger,
        string toolName,
        string propertyName,
        string outcome,
        string? reason)
    {
        logger.Warning(
            $"Catalog tool '{toolName}' did not update property '{propertyName}' " +
            $"({outcome}): {reason ?? NoValues}");
    }

    /// <summary>
    /// An unhandled exception escaping the tool, logged together with the
    /// exception itself.
    /// </summary>
    public static void Failed(
        this ILogger logger,
        string toolName,
        Exception exception)
    {
        logger.Error($"Catalog tool '{toolName}' failed: {exception.Message}", exception);
    }

    /// <summary>
    /// Reads public instance properties, expands dictionaries into one pair per key, drops empty
    /// values and renders the rest. For example, Name="Shirt" and Code=null give "Name=Shirt".
    /// </summary>
    private static string Describe(object? source)
    {
        if (source == null)
            return NoValues;

        try
        {
            // Indexers are skipped because GetValue without index arguments cannot read them.
            // ToList runs the whole lazy chain inside the try, so a throwing getter is caught.
            var pairs = source.GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.GetIndexParameters().Length == 0)
                .Select(property => (Name: property.Name, Value: property.GetValue(source)))
                .SelectMany(property => property.Value is IDictionary bag
                    ? EntriesOf(property.Name, bag)
                    : HasNoValue(property.Value)
                        ? Enumerable.Empty<KeyValuePair<string, string>>()
                        : new[] { new KeyValuePair<string, string>(property.Name, Render(property.Value)) })
                .Select(pair => $"{pair.Key}={pair.Value}")
                .ToList();

            // All-empty objects log "(none)" instead of an empty string.
            return pairs.Count > 0 ? string.Join(", ", pairs) : NoValues;
        }
        catch (Exception ex)
        {
            // Returns the error message in place of the description, so the log line is still
            // written.
            return $"(could not be read: {ex.Message})";
        }
    }

    /// <summary>
    /// A property "Props" holding key "Color" with value "red" yields "Props[Color]=red". Entries
    /// are never filtered, so a null value shows as "(null)".
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> EntriesOf(string bagName, IDictionary bag)
    {
        foreach (DictionaryEntry entry in bag)
            yield return new KeyValuePair<string, string>(
                $"{bagName}[{entry.Key}]",
                Render(entry.Value));
    }

    /// <summary>
    /// Null, blank strings and empty content references are skipped rather
    /// than listed.
    /// </summary>
    private static bool HasNoValue(object? value) => value switch
    {
        null => true,
        string text => string.IsNullOrWhiteSpace(text),
        ContentReference reference => ContentReference.IsNullOrEmpty(reference),
        _ => false,
    };

    /// <summary>
    /// String must be matched before IEnumerable, since a string is also an enumerable of chars.
    /// Bool is lowercased, where ToString would give "True".
    /// </summary>
    private static string Render(object? value) => value switch
    {
        null => NullValue,
        string text => Truncate(text),
        ContentReference reference => reference.ToFormattedString(),
        bool flag => flag ? "true" : "false",

        // String elements are shown unquoted, everything else as raw JSON.
        JsonElement json => Truncate(json.ValueKind == JsonValueKind.String
            ? json.GetString() ?? string.Empty
            : json.ToString()),

        IEnumerable items => RenderItems(items),

        _ => Truncate(value.ToString() ?? string.Empty),
    };

    /// <summary>
    /// Walks the whole sequence so that items past the cap can still be counted. Each item goes
    /// back through Render, so nested collections get their own cap.
    /// </summary>
    private static string RenderItems(IEnumerable items)
    {
        var rendered = new System.Collections.Generic.List<string>();
        int remaining = 0;

        foreach (var item in items)
        {
            if (rendered.Count == MaxCollectionItems)
                remaining++;
            else
                rendered.Add(Render(item));
        }

        // The closing bracket is added only after deciding whether a "+N more" suffix is needed.
        var list = "[" + string.Join(", ", rendered);
        return remaining > 0
            ? $"{list}, +{remaining} more]"
            : $"{list}]";
    }

    /// <summary>
    /// Length and Substring count UTF-16 code units, not characters as displayed.
    /// </summary>
    private static string Truncate(string text) => text.Length <= MaxValueLength
        ? text
        : $"{text.Substring(0, MaxValueLength)}… (+{text.Length - MaxValueLength} chars)";
}
