/*
 * Decides whether a property may be written when a draft is edited in a given language. For fixes
 * the master and target language names. Refuses then allows everything in the master language and,
 * in any other language, only properties judged language-specific; each refusal is recorded in the
 * caller's outcome list. A property counts as language-specific by checking fixed name lists
 * first, then the draft's own property data, then CultureSpecific attributes found by reflection
 * and cached per type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Reflection;
using EPiServer.Core;
using EPiServer.DataAnnotations;
using Optimizely.Commerce.Mark.Core.Model;

namespace Optimizely.Commerce.Mark.Core.Internal;

internal sealed class CatalogLanguageEditability
{
    /// <summary>
    /// Checked before anything else, so these names are refused in every non-master language even
    /// if the property data marks them language-specific.
    /// </summary>
    private static readonly HashSet<string> MasterLanguageOnly = new(StringComparer.OrdinalIgnoreCase)
    {
        "Name",
        "Code",
        "StartPublish",
        "StopPublish"
    };

    /// <summary>
    /// Allowed in any language without consulting the draft.
    /// </summary>
    private static readonly HashSet<string> AlwaysLanguageSpecific = new(StringComparer.OrdinalIgnoreCase)
    {
        "DisplayName",
        "SeoUri",
        "RouteSegment"
    };

    /// <summary>
    /// Keyed by the draft's runtime type; each set is built once and never cleared.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, HashSet<string>> CultureSpecificCache = new();

    private readonly IContentData _draft;
    private readonly string _masterLanguage;
    private readonly string _targetLanguage;
    private readonly bool _targetsMasterLanguage;

    private CatalogLanguageEditability(IContentData draft, string masterLanguage, string targetLanguage, bool targetsMasterLanguage)
    {
        _draft = draft;
        _masterLanguage = masterLanguage;
        _targetLanguage = targetLanguage;
        _targetsMasterLanguage = targetsMasterLanguage;
    }

    /// <summary>
    /// Names compare case-insensitively, so "en-US" and "en-us" both count as the master language.
    /// </summary>
    public static CatalogLanguageEditability For(IContentData draft, CultureInfo masterLanguage, CultureInfo targetLanguage) =>
        new(
            draft,
            masterLanguage.Name,
            targetLanguage.Name,
            string.Equals(masterLanguage.Name, targetLanguage.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns true when the write must be skipped. Each refusing call adds one
    /// NotEditableInLanguage entry naming the target and master languages.
    /// </summary>
    public bool Refuses(string propertyName, List<PropertyUpdateResult> outcomes)
    {
        if (_targetsMasterLanguage || IsLanguageSpecific(propertyName))
        {
            return false;
        }

        outcomes.Add(PropertyUpdateResult.NotEditableInLanguage(propertyName, _targetLanguage, _masterLanguage));
        return true;
    }

    private bool IsLanguageSpecific(string propertyName)
    {
        if (MasterLanguageOnly.Contains(propertyName))
        {
            return false;
        }

        if (AlwaysLanguageSpecific.Contains(propertyName))
        {
            return true;
        }

        // When the draft has property data under this name, its flag decides and the attribute
        // scan is never reached.
        var property = PropertyOrNull(propertyName);
        if (property is not null)
        {
            return property.IsLanguageSpecific;
        }

        return CultureSpecificCache.GetOrAdd(_draft.GetType(), CultureSpecificPropertiesOf).Contains(propertyName);
    }

    private PropertyData? PropertyOrNull(string propertyName)
    {
        try
        {
            // A missing property collection yields null, and an indexer that throws is treated the
            // same way, which hands the decision to the attribute lookup.
            return _draft.Property?[propertyName];
        }
        catch
        {
            return null;
        }
    }

    private static HashSet<string> CultureSpecificPropertiesOf(Type type)
    {
        var specific = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        foreach (var property in properties)
        {
            var attribute = Attribute.GetCustomAttributes(property, typeof(CultureSpecificAttribute), inherit: true)
                .OfType<CultureSpecificAttribute>()
                .FirstOrDefault();
            // An attribute that is present but reports IsCultureSpecific false does not count;
            // Attribute.GetCustomAttributes with inherit: true also picks up attributes declared on
            // the base declaration of an overridden property.
            if (attribute is not null && attribute.IsCultureSpecific)
            {
                specific.Add(property.Name);
            }
        }

        return specific;
    }
}
