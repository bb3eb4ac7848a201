/*
 * Runs each readable public property of a content item through its data-annotation rules, apart
 * from required-field rules, and collects one failure for each rule that does not pass. Each
 * failure carries a localized message, the rule's type name and the values the rule looked at. For
 * each type, reflection finds the checkable properties and the sibling properties each rule names;
 * this happens once and the result is cached. FindFailures reads values through TryRead, so a
 * getter that throws skips only its own property, and Translate turns the rule's message into text
 * with the property name filled in.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAnnotations;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using EPiServer.Validation;

namespace Optimizely.Commerce.Mark.Core.Internal;

[ServiceConfiguration(typeof(ICatalogContentDataValidator))]
internal sealed class CatalogContentDataValidator : ICatalogContentDataValidator
{
    /// <summary>
    /// Keyed by the type GetOriginalType returns; entries are built once and never removed, so the
    /// rules found for a type stay fixed while the process runs.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, ValidatedProperty[]> PropertyCache = new();

    private readonly LocalizationService _localizationService;

    public CatalogContentDataValidator(LocalizationService localizationService)
    {
        _localizationService = localizationService;
    }

    public IReadOnlyList<ContentValidationFailure> FindFailures(IContentData content)
    {
        ArgumentNullException.ThrowIfNull(content);

        var failures = new List<ContentValidationFailure>();

        foreach (var property in PropertiesOf(content.GetOriginalType()))
        {
            if (!TryRead(property.Info, content, out var value))
            {
                continue;
            }

            // A fresh context per property keeps MemberName and DisplayName matched to the
            // property being judged, while ObjectInstance is the whole content item, which rules
            // that compare against siblings need.
            var context = new ValidationContext(content)
            {
                MemberName = property.Info.Name,
                DisplayName = property.Info.Name
            };

            foreach (var rule in property.Rules)
            {
                var result = rule.Attribute.GetValidationResult(value, context);
                // A passing rule can come back as either null or the Success instance; either form
                // counts as a pass.
                if (result is null || ReferenceEquals(result, ValidationResult.Success))
                {
                    continue;
                }

                var error = new ValidationError
                {
                    PropertyName = property.Info.Name,
                    ErrorMessage = Translate(result.ErrorMessage, property.Info.Name),
                    Severity = ValidationErrorSeverity.Error,
                    ValidationType = ValidationErrorType.AttributeMatched
                };

                // Each failing rule adds its own entry, so a property that breaks two rules yields
                // two failures; the rule name falls back to the short type name when FullName is
                // null.
                failures.Add(new ContentValidationFailure(
                    error,
                    rule.Attribute.GetType().FullName ?? rule.Attribute.GetType().Name,
                    InputsOf(content, property.Info, value, rule)));
            }
        }

        return failures;
    }

    /// <summary>
    /// Example: a rule on Max that names Min yields { "Max": 5, "Min": 10 }. A sibling whose getter
    /// throws still appears, with null, rather than being left out.
    /// </summary>
    private static Dictionary<string, object?> InputsOf(IContentData content, PropertyInfo property, object? value, ValidatedRule rule)
    {
        var inputs = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            [property.Name] = value
        };

        foreach (var related in rule.RelatedProperties)
        {
            inputs[related.Name] = TryRead(related, content, out var relatedValue) ? relatedValue : null;
        }

        return inputs;
    }

    private static ValidatedProperty[] PropertiesOf(Type type) =>
        PropertyCache.GetOrAdd(type, static t =>
        {
            // Indexers are excluded because GetValue without index arguments cannot read them.
            var readable = t.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .ToArray();

            // Properties marked Ignore or Obsolete are skipped, required-field rules are dropped,
            // and a property left with no rules is omitted entirely, so FindFailures never reads
            // it.
            return readable
                .Where(IsValidatable)
                .Select(p => new ValidatedProperty(
                    p,
                    Attribute.GetCustomAttributes(p, typeof(ValidationAttribute), inherit: true)
                        .OfType<ValidationAttribute>()
                        .Where(a => a is not RequiredAttribute)
                        .Select(a => new ValidatedRule(a, PropertiesNamedBy(a, p, readable)))
                        .ToArray()))
                .Where(static p => p.Rules.Length > 0)
                .ToArray();
        });

    // A rule may name sibling properties through its own string-valued properties;
    // only names given that way are resolved.
    private static PropertyInfo[] PropertiesNamedBy(
        ValidationAttribute attribute,
        PropertyInfo declaredOn,
        IReadOnlyList<PropertyInfo> candidates)
    {
        // Reads every public string property on the attribute itself; any non-empty value that
        // equals a sibling's name makes that sibling related. Example: a rule whose string
        // property holds "StartDate" makes StartDate related.
        var named = attribute.GetType()
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.PropertyType == typeof(string) && p.CanRead && p.GetIndexParameters().Length == 0)
            .Select(p => TryReadText(p, attribute))
            .Where(static text => !string.IsNullOrEmpty(text))
            .ToHashSet(StringComparer.Ordinal);

        // Name matching is ordinal and case-sensitive, and a property is never its own sibling. If
        // two candidates share a name, as when a derived type hides a base property, GroupBy keeps
        // only the first.
        return candidates
            .Where(c => c.Name != declaredOn.Name && named.Contains(c.Name))
            .GroupBy(static c => c.Name, StringComparer.Ordinal)
            .Select(static g => g.First())
            .ToArray();
    }

    private static string? TryReadText(PropertyInfo property, object instance)
    {
        try
        {
            return property.GetValue(instance) as string;
        }
        catch (Exception)
        {
            // A getter that throws is treated as naming no sibling.
            return null;
        }
    }

    private static bool IsValidatable(PropertyInfo property) =>
        !Attribute.IsDefined(property, typeof(IgnoreAttribute), inherit: true) &&
        !Attribute.IsDefined(property, typeof(ObsoleteAttribute), inherit: true);

    // A getter that throws skips that one property; it must not blank the remaining
    // failures on the document.
    private static bool TryRead(PropertyInfo property, IContentData content, out object? value)
    {
        try
        {
            value = property.GetValue(content);
            return true;
        }
        catch (Exception)
        {
            value = null;
            return false;
        }
    }

    /// <summary>
    /// An empty or whitespace message becomes a generic sentence. Otherwise the message is used as
    /// a localization key, and adding Echo makes an unknown key come back as written. Example: "{0}
    /// is too long" for Title gives "Title is too long"; text whose braces make Format throw is
    /// returned unformatted.
    /// </summary>
    private string Translate(string? message, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return propertyName + " is not valid.";
        }

        var localized = _localizationService.GetString(
            message,
            _localizationService.FallbackBehavior | FallbackBehaviors.Echo);

        try
        {
            return string.Format(CultureInfo.InvariantCulture, localized, propertyName);
        }
        catch (FormatException)
        {
            return localized;
        }
    }

    private sealed record ValidatedProperty(PropertyInfo Info, ValidatedRule[] Rules);

    private sealed record ValidatedRule(ValidationAttribute Attribute, PropertyInfo[] RelatedProperties);
}
