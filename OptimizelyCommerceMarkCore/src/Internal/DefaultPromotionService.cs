/*
 * Manages sales campaigns and promotions stored as CMS content through IContentRepository, gating
 * each read with the access evaluator and each save with EnsureCanSave. Concrete campaign and
 * promotion classes are found by type scanning when the service is built, and a promotion type is
 * looked up by full name, short name, then content-type display or localized name. Create and
 * update copy request-model values onto content by matching property names through reflection and
 * convert them when types differ. Property descriptions come in two forms: from a live promotion
 * with current values, or from a type; both use underscore paths, which
 * UpdatePromotionDynamicAsync walks back to set nested values.
 */
using EPiServer;
using EPiServer.Commerce.Marketing;
using EPiServer.Construction;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAbstraction.RuntimeModel;
using EPiServer.DataAccess;
using EPiServer.Framework.TypeScanner;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Validation;
using EPiServer.Web;
using Optimizely.Commerce.Mark.Core.Model;
using Optimizely.Commerce.Mark.Core.Security;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Optimizely.Commerce.Mark.Core.Internal;

/// <summary>
/// Registers this class with the service locator as the IPromotionService implementation.
/// </summary>
[ServiceConfiguration(typeof(IPromotionService))]
internal class DefaultPromotionService : IPromotionService
{
    private readonly IContentRepository _contentRepository;
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly IContentFactory _contentFactory;
    private readonly IContentLanguageAccessor _languageAccessor;
    private readonly IContentTypeBaseResolver _contentTypeBaseResolver;
    private readonly ISiteDefinitionResolver _siteDefinitionResolver;
    /// <summary>
    /// EnsureAccess is used where a denial must stop the call; HasAccess is used where a denied
    /// item is treated the same as a missing one.
    /// </summary>
    private readonly ICommerceContentAccessEvaluator _accessEvaluator;

    /// <summary>
    /// Holds a deferred LINQ query, so AllTypes is filtered again each time it is enumerated; only
    /// concrete subclasses of PromotionData qualify, never PromotionData itself or abstract bases.
    /// </summary>
    private readonly IEnumerable<Type> _cachedPromotionTypes;
    private readonly IEnumerable<Type> _cachedCampaignTypes;
    public DefaultPromotionService(IContentRepository contentRepository,
    IContentTypeRepository contentTypeRepository,
    IContentFactory contentFactory,
    ITypeScannerLookup typeScannerLookup,
    IContentLanguageAccessor languageAccessor,
    IContentTypeBaseResolver contentTypeBaseResolver,
    ISiteDefinitionResolver siteDefinitionResolver,
    ICommerceContentAccessEvaluator accessEvaluator)
    {
        _siteDefinitionResolver = siteDefinitionResolver;
        _accessEvaluator = accessEvaluator;

        _contentRepository = contentRepository;
        _contentTypeRepository = contentTypeRepository;
        _contentFactory = contentFactory;
        // IsSubclassOf is false for PromotionData itself, and the IsAbstract test drops abstract
        // bases, leaving only types that can be instantiated.
        _cachedPromotionTypes = typeScannerLookup.AllTypes
        .Where(t => t.IsAbstract == false && t.IsSubclassOf(typeof(PromotionData)));

        _cachedCampaignTypes = typeScannerLookup.AllTypes
        .Where(t => t.IsAbstract == false && t.IsSubclassOf(typeof(SalesCampaign)));
        _languageAccessor = languageAccessor;
        _contentTypeBaseResolver = contentTypeBaseResolver;
    }

    /// <summary>
    /// Every save in this class also publishes, so both the given level and Publish are demanded;
    /// the first one that fails stops the call before anything is written.
    /// </summary>
    private void EnsureCanSave(IContent target, AccessLevel write)
    {
        _accessEvaluator.EnsureAccess(target, write);
        _accessEvaluator.EnsureAccess(target, AccessLevel.Publish);
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; each item costs one content-type load in
    /// ResolveDisplayName, and FullName falls back to Name when the runtime gives none.
    /// </summary>
    public Task<IEnumerable<CampaignTypeInfo>> GetCampaignTypesAsync()
    {
        return Task.FromResult(_cachedCampaignTypes.Select(t => new CampaignTypeInfo()
        {
            Name = t.Name,
            FullName = t.FullName ?? t.Name,
            DisplayName = ResolveDisplayName(t)
        }));
    }

    public Task<IEnumerable<PromotionTypeInfo>> GetPromotionTypesAsync()
    {
        return Task.FromResult(
        _cachedPromotionTypes.Select(t => new PromotionTypeInfo()
        {
            Name = t.Name,
            FullName = t.FullName ?? t.Name,
            DisplayName = ResolveDisplayName(t)
        }));
    }

    /// <summary>
    /// Prefers the content type's DisplayName, then LocalizedName, then the CLR name; any exception
    /// from Load is swallowed, so a class that isn't registered as a content type still gets its
    /// plain class name.
    /// </summary>
    public string ResolveDisplayName(Type type)
    {
        try
        {
            var contentType = _contentTypeRepository.Load(type);
            if (contentType != null)
            {
                if (!string.IsNullOrWhiteSpace(contentType.DisplayName))
                {
                    return contentType.DisplayName;
                }
                if (!string.IsNullOrWhiteSpace(contentType.LocalizedName))
                {
                    return contentType.LocalizedName;
                }
            }
        }
        catch
        {
            // ignore and fallback to type name
        }
        return type.Name;
    }

    /// <summary>
    /// Returns null, rather than throwing, when the id is empty or non-numeric or no promotion
    /// loads; otherwise copies it and returns the new reference from Copy.
    /// </summary>
    public async Task<ContentReference?> ClonePromotionAsync(string promotionId, string campaignId)
    {
        if (string.IsNullOrEmpty(promotionId))
        {
            return await Task.FromResult<ContentReference?>(null);
        }

        if (!int.TryParse(promotionId, out int id))
        {
            return await Task.FromResult<ContentReference?>(null);
        }

        var originalRef = new ContentReference(id);
        var original = _contentRepository.TryGet<PromotionData>(originalRef, out var promotion) ? promotion : null;
        // ParentLink is read through ?. before the null check, so a missing promotion doesn't
        // throw here and the target campaign defaults to the original's own parent.
        var campaignLink = original?.ParentLink;

        if (original == null)
        {
            return await Task.FromResult<ContentReference?>(null);
        }

        // Only a positive integer overrides the target: campaignId "7" copies into campaign 7,
        // while "0", "abc" or empty copies into the original campaign.
        if (!string.IsNullOrEmpty(campaignId) && int.TryParse(campaignId, out int cid) && cid > 0)
        {
            campaignLink = new ContentReference(cid);
        }

        // Read access on the source is checked first; the target campaign must then allow both
        // Create and Publish before Copy runs.
        _accessEvaluator.EnsureAccess(original, AccessLevel.Read);

        var campaign = _contentRepository.Get<SalesCampaign>(campaignLink);
        EnsureCanSave(campaign, AccessLevel.Create);
        return await Task.FromResult(_contentRepository.Copy(original.ContentLink, campaignLink));
    }

    /// <summary>
    /// Builds a new SalesCampaign under campaignRoot from the model, publishes it and returns its
    /// reference without a version part.
    /// </summary>
    public async Task<ContentReference> CreateCampaignAsync(ContentReference campaignRoot, CreateCampaignModel model)
    {
        if (campaignRoot == null)
        {
            throw new ArgumentException("Campaign root cannot be null.", nameof(campaignRoot));
        }

        if (model == null)
        {
            throw new ArgumentException("Campaign model cannot be null.", nameof(model));
        }

        if (string.IsNullOrEmpty(model.Name))
        {
            throw new ArgumentException("Campaign name is required.", nameof(model.Name));
        }

        // The access check runs on the root when it loads; the Save call at the end also names
        // Create and Publish as the access it requires.
        if (_contentRepository.TryGet(campaignRoot, out IContent campaignParent))
        {
            EnsureCanSave(campaignParent, AccessLevel.Create);
        }

        // GetDefault yields an unsaved campaign under the root with default values, which the
        // model then overwrites.
        var campaignData = _contentRepository.GetDefault<SalesCampaign>(campaignRoot);

        // Set available properties manually or via reflection if they overlap.
        var campaignPropertiesDict = campaignData.GetType().GetProperties().ToDictionary(p => p.Name);
        // Model properties with no same-named campaign property are ignored, so the model may
        // carry extra fields.
        foreach (var property in model.GetType().GetProperties())
        {
            if (campaignPropertiesDict.TryGetValue(property.Name, out var targetProp))
            {
                try
                {
                    var value = property.GetValue(model);

                    // Handle nullable types and type conversion
                    var targetType = targetProp.PropertyType;

                    // A null is written only where the target can hold it; a non-nullable
                    // value-type target keeps its default from GetDefault.
                    if (value == null)
                    {
                        // Only set null for reference types or nullable value types
                        if (!targetType.IsValueType || Nullable.GetUnderlyingType(targetType) != null)
                        {
                            targetProp.SetValue(campaignData, null);
                        }
                        continue;
                    }

                    var sourceType = value.GetType();

                    // If types are incompatible, try conversion
                    if (!targetType.IsAssignableFrom(sourceType))
                    {
                        var underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;

                        // Handle DateTime/DateTime? conversion explicitly by parsing the value's text
                        if (underlyingType == typeof(DateTime))
                        {
                            targetProp.SetValue(campaignData, DateTime.Parse(value.ToString()!));
                        }
                        else
                        {
                            var convertedValue = Convert.ChangeType(value, underlyingType);
                            targetProp.SetValue(campaignData, convertedValue);
                        }
                    }
                    else
                    {
                        targetProp.SetValue(campaignData, value);
                    }
                }
                catch (Exception ex)
                {
                    // Any set or conversion failure stops the whole create with the property name
                    // in the message and the original exception as the inner one; nothing has been
                    // saved yet.
                    throw new InvalidOperationException($"Failed to set property '{targetProp.Name}' on CampaignData.", ex);
                }
            }
        }

        // The returned reference has its work id stripped, so it points at the content item rather
        // than the version just created.
        return await Task.FromResult(_contentRepository.Save(campaignData, SaveAction.CheckIn | SaveAction.Publish, AccessLevel.Create | AccessLevel.Publish).ToReferenceWithoutVersion());
    }

    /// <summary>
    /// Creates a promotion of the named type inside a campaign and publishes it; a null
    /// campaignLink picks the first campaign that GetChildren returns under the campaign root, and
    /// throws when there is none.
    /// </summary>
    public async Task<ContentReference> CreatePromotionAsync(ContentReference campaignLink, CreatePromotionModel model)
    {
        SalesCampaign campaign;
        if (campaignLink == null)
        {
            campaign = _contentRepository.GetChildren<SalesCampaign>(SalesCampaignFolder.CampaignRoot).FirstOrDefault() ?? throw new InvalidOperationException("Campaign could not found.");
        }
        else
        {
            campaign = _contentRepository.Get<SalesCampaign>(campaignLink) ?? throw new ArgumentException("Campaign could not found.", nameof(campaignLink));
        }

        if (model == null)
        {
            throw new ArgumentException("Promotion properties cannot be null or empty.", nameof(model));
        }

        if (string.IsNullOrEmpty(model.Name))
        {
            throw new ArgumentException("Promotion name is require.", nameof(model));
        }

        if (string.IsNullOrEmpty(model.PromotionType))
        {
            throw new ArgumentException("Promotion type is require.", nameof(model));
        }

        // Create and Publish are checked on the parent campaign, because the new promotion is
        // saved beneath it.
        EnsureCanSave(campaign, AccessLevel.Create);


        if (string.IsNullOrEmpty(model.PromotionType))
        {
            throw new ArgumentException("Promotion type is require.", nameof(model.PromotionType));
        }


        try
        {
            // GetPromotionType throws ArgumentException for an unknown name; that exception is
            // wrapped by the generic catch below.
            var type = GetPromotionType(model.PromotionType);
            // CreateContent builds an instance with property defaults in the language chosen by
            // ResolveDefaultLanguage; a result that isn't PromotionData becomes an
            // ArgumentException.
            var promotionData = _contentFactory.CreateContent(type, new BuildingContext(type)
            {
                Parent = campaign,
                LanguageSelector = new LanguageSelector(ResolveDefaultLanguage(type.ID).ToString()),
                SetPropertyValues = true
            }) as PromotionData ?? throw new ArgumentException($"Promotion type '{model.PromotionType}' is not valid.", "promotionType");

            // The parent is set to the given link, or to the automatically chosen campaign when
            // none was passed.
            promotionData.ParentLink = campaignLink ?? campaign.ContentLink;
            // Set available properties manually or via reflection if they overlap
            var promotionProperties = promotionData.GetType().GetProperties().ToDictionary(p => p.Name);

            foreach (var property in model.GetType().GetProperties())
            {
                if (promotionProperties.TryGetValue(property.Name, out var targetProp))
                {
                    try
                    {
                        var value = property.GetValue(model);

                        // Handle nullable types and type conversion
                        var targetType = targetProp.PropertyType;

                        if (value == null)
                        {
                            // Only set null for reference types or nullable value types
                            if (!targetType.IsValueType || Nullable.GetUnderlyingType(targetType) != null)
                            {
                                targetProp.SetValue(promotionData, null);
                            }
                            continue;
                        }

                        var sourceType = value.GetType();

                        // If types are incompatible, try conversion
                        if (!targetType.IsAssignableFrom(sourceType))
                        {
                            var underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;
                            var convertedValue = Convert.ChangeType(value, underlyingType);
                            targetProp.SetValue(promotionData, convertedValue);
                        }
                        else
                        {
                            targetProp.SetValue(promotionData, value);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException($"Failed to set property '{targetProp.Name}' on PromotionData.", ex);
                    }
                }
            }

            // Besides check-in and publish, the save skips validation, so a promotion whose
            // validators would object is still stored, and it names Create and Publish as the
            // required access.
            return await Task.FromResult(_contentRepository.Save(promotionData, SaveAction.CheckIn | SaveAction.Publish | SaveAction.ForceCurrentVersion | SaveAction.SkipValidation | SaveAction.DelayedPublish, AccessLevel.Create | AccessLevel.Publish).ToReferenceWithoutVersion());
        }
        catch (CommerceAccessDeniedException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to create promotion.", ex);
        }
    }

    /// <summary>
    /// Here "required" means that an IValidate&lt;&gt; implementation exists for the property's
    /// type, its bases or its interfaces inside the assembly that declares that type; [Required]
    /// attributes play no part.
    /// </summary>
    public async Task<IEnumerable<PropertyInfo>> GetRequiredPropertiesAsync(string promotionType)
    {
        if (string.IsNullOrEmpty(promotionType))
        {
            throw new ArgumentException("Promotion type cannot be null or empty.", nameof(promotionType));
        }
        // The tool percent-escapes the name (a display name has spaces), so it is unescaped here.
        var properties = GetPromotionType(Uri.UnescapeDataString(promotionType)).ModelType.GetProperties();
        var requiredProperties = new List<PropertyInfo>();
        foreach (var property in properties)
        {
            if (HasValidatorForProperty(property))
            {
                requiredProperties.Add(property);
            }
        }
        return await Task.FromResult(requiredProperties);
    }

    /// <summary>
    /// Only direct children of the campaign root are searched, by case-insensitive name, and the
    /// first match wins; a campaign the user can't read is returned as null, the same as not found.
    /// </summary>
    public async Task<SalesCampaign?> GetCampaignAsync(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Campaign name cannot be null or empty.", nameof(name));
        }

        var result = _contentRepository.GetChildren<SalesCampaign>(SalesCampaignFolder.CampaignRoot).FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (result is not null && !_accessEvaluator.HasAccess(result, AccessLevel.Read))
        {
            return await Task.FromResult<SalesCampaign?>(null);
        }
        return await Task.FromResult(result);
    }

    /// <summary>
    /// Applies only the non-null payload values to a writable clone of the campaign and republishes
    /// it; a null in the payload leaves that field unchanged.
    /// </summary>
    public async Task<ContentReference> UpdateCampaignAsync(ContentReference campaignLink, UpdateCampaignModel payload)
    {
        if (campaignLink == null)
        {
            throw new ArgumentException("Campaign link cannot be null.", nameof(campaignLink));
        }

        if (payload == null)
        {
            throw new ArgumentException("Update payload cannot be null.", nameof(payload));
        }

        var campaign = _contentRepository.Get<SalesCampaign>(campaignLink) ?? throw new ArgumentException("Campaign could not be found.", nameof(campaignLink));
        EnsureCanSave(campaign, AccessLevel.Edit);
        // Loaded content is read-only, so changes are made on a writable clone; the cached
        // instance is left untouched until the save.
        var campaignToSave = campaign.CreateWritableClone() as SalesCampaign ?? throw new InvalidOperationException("Failed to create writable clone of campaign.");

        // Reflection to copy properties
        var campaignProperties = campaignToSave.GetType().GetProperties().ToDictionary(p => p.Name);

        foreach (var property in payload.GetType().GetProperties())
        {
            var value = property.GetValue(payload);
            if (value is not null && campaignProperties.TryGetValue(property.Name, out var targetProp))
            {
                try
                {
                    var targetType = targetProp.PropertyType;
                    var sourceType = value.GetType();

                    // Here a string for a DateTime target is not parsed separately;
                    // Convert.ChangeType parses it under the current culture.
                    if (!targetType.IsAssignableFrom(sourceType))
                    {
                        var underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;

                        if (underlyingType == typeof(DateTime) && value is DateTime dtVal)
                        {
                            targetProp.SetValue(campaignToSave, dtVal);
                        }
                        else
                        {
                            var convertedValue = Convert.ChangeType(value, underlyingType);
                            targetProp.SetValue(campaignToSave, convertedValue);
                        }
                    }
                    else
                    {
                        targetProp.SetValue(campaignToSave, value);
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to set property '{targetProp.Name}' on SalesCampaign.", ex);
                }
            }
        }

        // Requires Edit and Publish for the save, matching the EnsureCanSave call above.
        return await Task.FromResult(_contentRepository.Save(campaignToSave, SaveAction.CheckIn | SaveAction.Publish, AccessLevel.Edit | AccessLevel.Publish).ToReferenceWithoutVersion());
    }

    /// <summary>
    /// Walks campaigns under the root in the order they are returned, skipping unreadable ones, and
    /// returns the first readable promotion whose name matches case-insensitively; promotions
    /// nested deeper than one level below a campaign are not searched.
    /// </summary>
    public async Task<PromotionData?> GetPromotionDataAsync(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Promotion name cannot be null or empty.", nameof(name));
        }

        var campaigns = _contentRepository.GetChildren<SalesCampaign>(SalesCampaignFolder.CampaignRoot);
        foreach (var campaign in campaigns)
        {
            if (!_accessEvaluator.HasAccess(campaign, AccessLevel.Read)) continue;
            var promotionData = _contentRepository.GetChildren<PromotionData>(campaign.ContentLink).FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (promotionData is not null && _accessEvaluator.HasAccess(promotionData, AccessLevel.Read))
            {
                return await Task.FromResult(promotionData);
            }
        }
        return await Task.FromResult<PromotionData?>(null);
    }

    /// <summary>
    /// Same partial-update approach as UpdateCampaignAsync, with an extra rule for reference lists.
    /// </summary>
    public async Task<ContentReference> UpdatePromotionAsync(ContentReference promotionLink, UpdatePromotionModel payload)
    {
        if (promotionLink == null)
        {
            throw new ArgumentException("Promotion link cannot be null.", nameof(promotionLink));
        }

        if (payload == null)
        {
            throw new ArgumentException("Update payload cannot be null.", nameof(payload));
        }

        var promotion = _contentRepository.Get<PromotionData>(promotionLink) ?? throw new ArgumentException("Promotion could not be found.", nameof(promotionLink));
        EnsureCanSave(promotion, AccessLevel.Edit);
        var promotionToSave = promotion.CreateWritableClone() as PromotionData ?? throw new InvalidOperationException("Failed to create writable clone of promotion.");

        // Reflection to copy properties
        var promotionProperties = promotionToSave.GetType().GetProperties().ToDictionary(p => p.Name);

        foreach (var property in payload.GetType().GetProperties())
        {
            var value = property.GetValue(payload);
            if (value is not null && promotionProperties.TryGetValue(property.Name, out var targetProp))
            {
                try
                {
                    var targetType = targetProp.PropertyType;
                    var sourceType = value.GetType();

                    // Only an actual List<string> gets this treatment: empty entries are dropped
                    // and each remaining string is parsed by ContentReference, so ["12", "", "34"]
                    // becomes references 12 and 34.
                    if (value is List<string> stringList && typeof(IEnumerable<ContentReference>).IsAssignableFrom(targetType))
                    {
                        var list = stringList.Where(s => !string.IsNullOrEmpty(s)).Select(s => new ContentReference(s)).ToList();
                        targetProp.SetValue(promotionToSave, list);
                    }
                    else if (!targetType.IsAssignableFrom(sourceType))
                    {
                        var underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;
                        var convertedValue = Convert.ChangeType(value, underlyingType);
                        targetProp.SetValue(promotionToSave, convertedValue);
                    }
                    else
                    {
                        targetProp.SetValue(promotionToSave, value);
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to set property '{targetProp.Name}' on PromotionData.", ex);
                }
            }
        }

        // Saved with check-in and publish only, without the skip-validation flags used by
        // creation.
        return await Task.FromResult(_contentRepository.Save(promotionToSave, SaveAction.CheckIn | SaveAction.Publish, AccessLevel.Edit | AccessLevel.Publish).ToReferenceWithoutVersion());
    }

    /// <summary>
    /// Walks from the property type up through its base types; each step calls
    /// FindValidatorForTypeOrBase, which walks the same chain again, so the first hit on any level
    /// returns true.
    /// </summary>
    private static bool HasValidatorForProperty(PropertyInfo property)
    {
        var propertyType = property.PropertyType;
        // Validators are searched only in the assembly of the property's declared type, not in the
        // base types' assemblies.
        var assembly = propertyType.Assembly;

        for (var type = propertyType; type is not null; type = type.BaseType)
        {
            if (FindValidatorForTypeOrBase(type, assembly) is not null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Content whose model is ILocale but not ILocalizable is created in the invariant culture,
    /// because it has no language branches; everything else, including a content type that fails to
    /// load and leaves modelType null, uses the current content language.
    /// </summary>
    private CultureInfo ResolveDefaultLanguage(int contentTypeId)
    {
        var contentType = _contentTypeRepository.Load(contentTypeId);
        var modelType = contentType is not null
        ? contentType.ModelType ?? _contentTypeBaseResolver.Resolve(contentType.Base)
        : null;

        if (typeof(ILocale).IsAssignableFrom(modelType) &&
        !typeof(ILocalizable).IsAssignableFrom(modelType))
        {
            return CultureInfo.InvariantCulture;
        }
        else
        {
            return _languageAccessor.Language;
        }
    }

    /// <summary>
    /// Checks the type, then each base type, then every interface it implements, and returns the
    /// first concrete type in the assembly that implements IValidate&lt;&gt; for one of them, or
    /// null.
    /// </summary>
    private static Type? FindValidatorForTypeOrBase(Type targetType, Assembly assembly)
    {
        // 1. Build ordered list: most-derived first
        var typeChain = new List<Type>();
        for (var t = targetType; t is not null; t = t.BaseType)
        {
            typeChain.Add(t);
        }
        typeChain.AddRange(targetType.GetInterfaces());

        // 2. Scan assembly for a validator of each type
        foreach (var typeToCheck in typeChain)
        {
            Type validatorInterface = typeof(IValidate<>).MakeGenericType(typeToCheck);

            // GetTypes is called for every candidate, so an assembly is scanned once per type in
            // the chain.
            var validator = assembly.GetTypes()
            .FirstOrDefault(t =>
            t is
            {
                IsAbstract: false,
                IsInterface: false
            } &&
            t.GetInterfaces().Any(i => i == validatorInterface));

            if (validator is not null)
            {
                return validator;
            }
        }

        return null;
    }

    /// <summary>
    /// Matches by full name or short name first, then by content-type display name or localized
    /// name, all case-insensitive, and returns the registered ContentType; a name that matches
    /// nothing throws ArgumentException with the name as the parameter name.
    /// </summary>
    private EPiServer.DataAbstraction.ContentType GetPromotionType(string promotionTypeName)
    {
        var promotionType = _cachedPromotionTypes.FirstOrDefault(t =>
        string.Equals(t.FullName, promotionTypeName, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(t.Name, promotionTypeName, StringComparison.OrdinalIgnoreCase));

        if (promotionType == null)
        {
            promotionType = _cachedPromotionTypes.FirstOrDefault(t =>
            {
                // This fallback loads a content type for each candidate class until one matches,
                // so it costs more than the name match above.
                var ct = _contentTypeRepository.Load(t);
                return ct != null && (string.Equals(ct.DisplayName, promotionTypeName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ct.LocalizedName, promotionTypeName, StringComparison.OrdinalIgnoreCase));
            });
        }

        if (promotionType == null)
        {
            throw new ArgumentException("Promotion type could not found.", promotionTypeName);
        }

        return _contentTypeRepository.Load(promotionType);
    }

    /// <summary>
    /// Describes an existing promotion for an edit form: its id, names and a tree of editable
    /// properties with current values; it returns null when the id is empty, the content isn't a
    /// promotion or the user can't read it.
    /// </summary>
    public Task<PromotionEditableInfo?> GetPromotionEditableInfoAsync(string promotionId)
    {
        if (string.IsNullOrEmpty(promotionId))
        {
            return Task.FromResult<PromotionEditableInfo?>(null);
        }

        // The string goes through ContentReference's own parsing rather than int parsing, unlike
        // ClonePromotionAsync.
        var contentRef = new ContentReference(promotionId);
        if (!_contentRepository.TryGet<PromotionData>(contentRef, out var promotion) ||
        !_accessEvaluator.HasAccess(promotion, AccessLevel.Read))
        {
            return Task.FromResult<PromotionEditableInfo?>(null);
        }

        var promotionType = promotion.GetType();
        // An empty parent path makes top-level paths the bare property name.
        var properties = GetEditableProperties(promotion, promotionType, string.Empty);

        var result = new PromotionEditableInfo
        {
            Id = promotion.ContentLink.ID.ToString(),
            Name = promotion.Name,
            PromotionType = promotionType.Name,
            FullTypeName = promotionType.FullName ?? promotionType.Name,
            Properties = properties
        };

        return Task.FromResult<PromotionEditableInfo?>(result);
    }

    /// <summary>
    /// Builds one entry per public virtual property, skipping indexers and names in
    /// IsSystemProperty, and recurses into non-null block values to fill NestedProperties.
    /// </summary>
    private List<PromotionPropertyInfo> GetEditableProperties(object instance, Type type, string parentPath)
    {
        var properties = new List<PromotionPropertyInfo>();
        var allProps = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);

        foreach (var prop in allProps)
        {
            // Properties whose getter isn't virtual are skipped; a property with no public getter
            // gives null here and is not skipped by this test.
            if (prop.GetGetMethod()?.IsVirtual == false) continue; // Skip non-virtual properties
            if (prop.GetIndexParameters().Length > 0) continue; // Skip indexed properties

            var propName = prop.Name;

            // Skip system properties
            if (IsSystemProperty(propName)) continue;

            // Nested paths are joined with an underscore, for example Discount_Amount, as
            // CollectProperties writes them and SetPropertyByPath reads them.
            var fullPath = string.IsNullOrEmpty(parentPath) ? propName : $"{parentPath}_{propName}";
            var propType = prop.PropertyType;
            var value = prop.GetValue(instance);

            var propertyInfo = new PromotionPropertyInfo
            {
                Name = propName,
                Path = fullPath,
                TypeName = GetFriendlyTypeName(propType),
                DisplayName = GetDisplayName(prop),
                Description = GetDescription(prop),
                IsRequired = prop.GetCustomAttribute<System.ComponentModel.DataAnnotations.RequiredAttribute>() != null,
                IsCollection = IsCollectionType(propType),
                IsNestedType = IsBlockDataType(propType),
                CurrentValue = GetSerializableValue(value, propType)
            };

            // Recursively get nested properties
            if (propertyInfo.IsNestedType && value != null)
            {
                propertyInfo.NestedProperties = GetEditableProperties(value, propType, fullPath);
            }

            properties.Add(propertyInfo);
        }

        return properties;
    }

    /// <summary>
    /// Names excluded from the edit form because they describe the content item itself rather than
    /// promotion settings; the set is rebuilt on every call.
    /// </summary>
    private static bool IsSystemProperty(string propertyName)
    {
        var systemProperties = new HashSet<string>
        {
            "ContentLink", "ParentLink", "ContentGuid", "ContentTypeID",
            "IsDeleted", "Property", "StaticLinkURL", "MasterLanguage",
            "LanguageBranch", "Language", "ExistingLanguages",
            "IsMasterLanguageBranch", "LinkType", "StartPublish",
            "StopPublish", "Status", "Created", "Changed", "Saved",
            "CreatedBy", "ChangedBy", "DeletedBy", "DeletedDate",
            "IsPendingPublish", "Acl"
        };

        return systemProperties.Contains(propertyName);
    }

    /// <summary>
    /// Generic names lose their arity suffix and gain their arguments, for example List`1 of
    /// ContentReference becomes List&lt;ContentReference&gt;, and Dictionary`2 of string and int
    /// becomes Dictionary&lt;String, Int32&gt;.
    /// </summary>
    private static string GetFriendlyTypeName(Type type)
    {
        if (type.IsGenericType && Nullable.GetUnderlyingType(type) == null)
        {
            var typeName = type.Name.Split('`')[0];
            var genericArgs = string.Join(", ", type.GetGenericArguments().Select(GetFriendlyTypeName));
            return $"{typeName}<{genericArgs}>";
        }

        var underlyingType = Nullable.GetUnderlyingType(type);
        if (underlyingType != null)
        {
            return $"{GetFriendlyTypeName(underlyingType)}?";
        }

        return type.Name;
    }

    /// <summary>
    /// Name is the raw attribute text; GetName is tried when it's null; a missing attribute gives
    /// null.
    /// </summary>
    private static string? GetDisplayName(PropertyInfo prop)
    {
        var displayAttr = prop.GetCustomAttribute<System.ComponentModel.DataAnnotations.DisplayAttribute>();
        return displayAttr?.Name ?? displayAttr?.GetName();
    }

    /// <summary>
    /// A [Description] attribute takes precedence over Display's Description.
    /// </summary>
    private static string? GetDescription(PropertyInfo prop)
    {
        var descAttr = prop.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>();
        if (descAttr != null) return descAttr.Description;

        var displayAttr = prop.GetCustomAttribute<System.ComponentModel.DataAnnotations.DisplayAttribute>();
        return displayAttr?.Description ?? displayAttr?.GetDescription();
    }

    /// <summary>
    /// String is excluded because it implements IEnumerable through its characters.
    /// </summary>
    private static bool IsCollectionType(Type type)
    {
        if (type == typeof(string))
        {
            return false;
        }
        return typeof(IEnumerable).IsAssignableFrom(type) && type != typeof(string);
    }

    private static bool IsBlockDataType(Type type)
    {
        return typeof(BlockData).IsAssignableFrom(type);
    }

    /// <summary>
    /// Turns a value into something JSON-friendly, testing in order: null, primitives with string
    /// and decimal, DateTime, a single reference, collections, blocks, then ToString for anything
    /// left.
    /// </summary>
    private static object? GetSerializableValue(object? value, Type propertyType)
    {
        if (value == null)
        {
            return null;
        }

        // Handle primitive types, strings, and simple types
        if (propertyType.IsPrimitive ||
        propertyType == typeof(string) ||
        propertyType == typeof(decimal))
        {
            return value;
        }

        if (propertyType == typeof(DateTime) ||
        propertyType == typeof(DateTime?))
        {
            // Dates use the round-trip "O" format so the value parses back without loss.
            return value is DateTime dt ? dt.ToString("O") : value.ToString(); // ISO 8601
        }

        // Handle ContentReference
        if (typeof(ContentReference).IsAssignableFrom(propertyType))
        {
            if (value is ContentReference cr)
            {
                // Only the numeric ID is kept, so a reference such as 42_7 with a work id comes
                // out as "42".
                return cr.ID.ToString();
            }
            return null;
        }

        // Handle collections of ContentReference
        if (IsCollectionType(propertyType))
        {
            if (value is IEnumerable<ContentReference> contentRefs)
            {
                return contentRefs.Select(r => r.ID.ToString()).ToList();
            }

            // Generic enumerable
            if (value is IEnumerable enumerable)
            {
                // Any other enumerable becomes a list of item texts, with null items kept as null.
                var result = new List<object?>();
                foreach (var item in enumerable)
                {
                    result.Add(item?.ToString());
                }
                return result;
            }
        }

        // For BlockData and complex types, return a type indicator
        if (IsBlockDataType(propertyType))
        {
            // A block is represented only by its type name in brackets; its values appear in
            // NestedProperties instead.
            return $"[{propertyType.Name}]";
        }

        return value.ToString();
    }

    /// <summary>
    /// Applies a dictionary of underscore paths to values on a writable clone and publishes it with
    /// the same flags used on creation; any bad path or conversion throws before the save, so
    /// nothing is written.
    /// </summary>
    public async Task<ContentReference> UpdatePromotionDynamicAsync(ContentReference promotionLink, DynamicPromotionUpdateModel payload)
    {
        if (promotionLink == null)
        {
            throw new ArgumentException("Promotion link cannot be null.", nameof(promotionLink));
        }

        // A null payload, null dictionary or empty dictionary is rejected up front, so a save
        // never happens without changes.
        if (payload?.Properties == null || payload.Properties.Count == 0)
        {
            throw new ArgumentException("Update payload must contain properties.", nameof(payload));
        }

        var promotion = _contentRepository.Get<PromotionData>(promotionLink)
        ?? throw new ArgumentException("Promotion could not be found.", nameof(promotionLink));

        EnsureCanSave(promotion, AccessLevel.Edit);

        var promotionToSave = promotion.CreateWritableClone() as PromotionData
        ?? throw new InvalidOperationException("Failed to create writable clone of promotion.");

        // Apply properties
        foreach (var kvp in payload.Properties)
        {
            SetPropertyByPath(promotionToSave, kvp.Key, kvp.Value);
        }

        return await Task.FromResult(
            _contentRepository.Save(promotionToSave, SaveAction.CheckIn | SaveAction.Publish | SaveAction.ForceCurrentVersion | SaveAction.SkipValidation | SaveAction.DelayedPublish, AccessLevel.Edit | AccessLevel.Publish)
                .ToReferenceWithoutVersion());
    }

    /// <summary>
    /// The path is split on underscores, so property names that contain an underscore can't be
    /// addressed; every part except the last is read from the current object and must be non-null.
    /// </summary>
    private static void SetPropertyByPath(object target, string propertyPath, object? value)
    {
        var pathParts = propertyPath.Split('_');
        object current = target;

        for (int i = 0; i < pathParts.Length - 1; i++)
        {
            var propInfo = current.GetType().GetProperty(pathParts[i])
            ?? throw new ArgumentException($"Property '{pathParts[i]}' not found on type '{current.GetType().Name}'.");

            var nestedObj = propInfo.GetValue(current);
            if (nestedObj == null)
            {
                throw new InvalidOperationException($"Cannot set property on null nested object at '{pathParts[i]}'.");
            }

            // Clone BlockData instances to make them writable
            if (nestedObj is BlockData blockData)
            {
                var writableClone = blockData.CreateWritableClone();
                propInfo.SetValue(current, writableClone);
                current = writableClone;
            }
            else
            {
                current = nestedObj;
            }
        }

        // A path with no underscore sets the property directly on the promotion.
        var lastPath = pathParts[^1];
        var finalProp = current.GetType().GetProperty(lastPath)
        ?? throw new ArgumentException($"Property '{lastPath}' not found on type '{current.GetType().Name}'.");

        var convertedValue = ConvertValue(value, finalProp.PropertyType);
        finalProp.SetValue(current, convertedValue);
    }

    /// <summary>
    /// Converts an incoming value to the target property type: null becomes the value type's
    /// default (0 for int, null for int?), JsonElement is unpacked first, then list-to-reference,
    /// string-to-reference, direct assignment and Convert.ChangeType are tried in that order.
    /// </summary>
    private static object? ConvertValue(object? value, Type targetType)
    {
        if (value == null)
        {
            return targetType.IsValueType ? Activator.CreateInstance(targetType) : null;
        }

        var underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;

        // Handle JsonElement conversion
        if (value is JsonElement jsonElement)
        {
            // The JSON is unpacked against the underlying type, so a JSON 5 for a decimal? target
            // becomes 5m and is then assigned directly.
            value = ConvertJsonElement(jsonElement, underlyingType);
        }

        // Handle List<object?> or List<string> to IEnumerable<ContentReference>
        if (value is IList<object?> objectList && typeof(IEnumerable<ContentReference>).IsAssignableFrom(targetType))
        {
            // Arrays coming from JSON arrive as List<object?>; non-null items are parsed through
            // their text, so ["12", "34"] becomes two references.
            return objectList.Where(o => o != null).Select(o => new ContentReference(o!.ToString()!)).ToList();
        }
        if (value is IList<string> stringList && typeof(IEnumerable<ContentReference>).IsAssignableFrom(targetType))
        {
            return stringList.Where(s => !string.IsNullOrEmpty(s)).Select(s => new ContentReference(s)).ToList();
        }

        // Handle ContentReference
        if (targetType == typeof(ContentReference) && value is string strRef)
        {
            return new ContentReference(strRef);
        }

        // Handle direct assignment or conversion
        if (targetType.IsAssignableFrom(value.GetType()))
        {
            return value;
        }

        // Try conversion
        return Convert.ChangeType(value, underlyingType);
    }

    /// <summary>
    /// Numbers are read as int, decimal or double when the target is one of those, and as decimal
    /// otherwise, so a JSON 2.5 for an int target throws from GetInt32; array items are converted
    /// with an object target, which makes their numbers decimals, and objects and nulls fall
    /// through to ToString.
    /// </summary>
    private static object? ConvertJsonElement(JsonElement element, Type targetType)
    {
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => targetType == typeof(int) || targetType == typeof(int?)
            ? element.GetInt32()
            : targetType == typeof(decimal) || targetType == typeof(decimal?)
            ? element.GetDecimal()
            : targetType == typeof(double) || targetType == typeof(double?)
            ? element.GetDouble()
            : element.GetDecimal(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Array => element.EnumerateArray().Select(e => ConvertJsonElement(e, typeof(object))).ToList(),
            _ => element.ToString()
        };
    }

    /// <summary>
    /// Finds the site that owns the start page, without falling back to wildcard hosts, and trims
    /// the trailing slash so a path beginning with '/' can be appended; the result is empty when no
    /// site or URL is found.
    /// </summary>
    public Task<string> GetSiteBaseUrlAsync()
    {
        var siteDefinition = _siteDefinitionResolver.GetByContent(ContentReference.StartPage, false);
        if (siteDefinition is not null)
        {
            var baseUrl = siteDefinition.SiteUrl;
            if (baseUrl is not null)
            {
                return Task.FromResult(baseUrl.ToString().TrimEnd('/'));
            }
        }
        return Task.FromResult(string.Empty);
    }

    /// <summary>
    /// Describes the settings of a promotion type, with no instance involved; an empty or unknown
    /// name gives an empty list rather than an exception, unlike GetPromotionType.
    /// </summary>
    public Task<IEnumerable<PromotionPropertyInfo>> GetPromotionPropertiesAsync(string promotionType)
    {
        if (string.IsNullOrEmpty(promotionType))
        {
            return Task.FromResult(Enumerable.Empty<PromotionPropertyInfo>());
        }

        // Decode URL-encoded type name if necessary
        string decodedTypeName = Uri.UnescapeDataString(promotionType);

        // Try to resolve the promotion type
        var resolvedType = _cachedPromotionTypes.FirstOrDefault(t =>
        (t.FullName?.Equals(decodedTypeName, StringComparison.OrdinalIgnoreCase) ?? false) ||
        t.Name.Equals(decodedTypeName, StringComparison.OrdinalIgnoreCase));

        if (resolvedType == null)
        {
            resolvedType = _cachedPromotionTypes.FirstOrDefault(t =>
            {
                var ct = _contentTypeRepository.Load(t);
                return ct != null && (string.Equals(ct.DisplayName, decodedTypeName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ct.LocalizedName, decodedTypeName, StringComparison.OrdinalIgnoreCase));
            });
        }

        if (resolvedType == null)
        {
            return Task.FromResult(Enumerable.Empty<PromotionPropertyInfo>());
        }

        var properties = new List<PromotionPropertyInfo>();
        // A fresh visited set per call keeps cycle tracking from leaking between requests.
        CollectProperties(resolvedType, string.Empty, properties, new HashSet<Type>());

        return Task.FromResult<IEnumerable<PromotionPropertyInfo>>(properties);
    }

    /// <summary>
    /// Appends each readable and writable property to a flat list, parents before their children,
    /// with underscore-joined paths that SetPropertyByPath can follow, and recurses only into types
    /// that IsComplexNestedType accepts.
    /// </summary>
    private static void CollectProperties(
    Type type,
    string prefix,
    List<PromotionPropertyInfo> properties,
    HashSet<Type> visitedTypes)
    {
        // A type is marked on entry and unmarked on exit, so the same type may appear under
        // sibling properties but never inside its own ancestry; a class with a property of its own
        // type lists that property once and stops.
        if (visitedTypes.Contains(type))
        {
            return;
        }
        visitedTypes.Add(type);

        // Unlike GetEditableProperties, this keeps non-virtual properties and applies no
        // system-name filter; read-only and write-only properties are left out.
        var publicProperties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(p => p.CanRead && p.CanWrite);

        foreach (var prop in publicProperties)
        {
            var path = string.IsNullOrEmpty(prefix) ? prop.Name : $"{prefix}_{prop.Name}";
            var propType = prop.PropertyType;

            // Determine if this property should be treated as a nested/group type
            bool isNestedType = IsComplexNestedType(propType);

            // Get attributes
            var attributes = prop.GetCustomAttributes(true)
            .Select(a => a.GetType().Name.Replace("Attribute", ""))
            .Distinct()
            .ToList();

            var descriptionAttr = prop.GetCustomAttribute<DescriptionAttribute>();
            var displayAttr = prop.GetCustomAttribute<DisplayAttribute>();

            var displayName = displayAttr?.Name;
            var groupName = displayAttr?.GroupName;
            var order = displayAttr?.Order;
            var prompt = displayAttr?.Prompt;
            var description = descriptionAttr?.Description;
            if (string.IsNullOrEmpty(description))
            {
                description = displayAttr?.Description;
            }

            // IsRequired: presence of [Required] attribute
            bool isRequired = prop.GetCustomAttribute<RequiredAttribute>() != null;

            // IsCollection: implements IEnumerable<T> and is not a string
            bool isCollection = (typeof(IEnumerable<>).IsAssignableFrom(propType)
            || propType.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)))
            && propType != typeof(string);

            // Range validation attributes
            var rangeAttr = prop.GetCustomAttribute<RangeAttribute>();
            // Minimum and Maximum are passed through as the attribute holds them, without
            // conversion to the property's type.
            var minValue = rangeAttr?.Minimum;
            var maxValue = rangeAttr?.Maximum;

            // StringLength validation attributes
            var stringLengthAttr = prop.GetCustomAttribute<StringLengthAttribute>();
            // A StringLength maximum takes precedence over MaxLength.
            var maxLength = stringLengthAttr?.MaximumLength ?? prop.GetCustomAttribute<MaxLengthAttribute>()?.Length;

            // DefaultValue attribute
            var defaultValueAttr = prop.GetCustomAttribute<DefaultValueAttribute>();
            var defaultValue = defaultValueAttr?.Value;

            // UIHint attribute
            var uiHintAttr = prop.GetCustomAttribute<UIHintAttribute>();
            var uiHint = uiHintAttr?.UIHint;

            var propInfo = new PromotionPropertyInfo
            {
                Name = prop.Name,
                Path = path,
                TypeName = GetFriendlyTypeName(propType),
                FullTypeName = propType.FullName ?? propType.Name,
                DisplayName = displayName,
                Description = description,
                GroupName = groupName,
                Order = order,
                Prompt = prompt,
                IsRequired = isRequired,
                IsCollection = isCollection && propType != typeof(string),
                IsNestedType = isNestedType,
                MinValue = minValue,
                MaxValue = maxValue,
                MaxLength = maxLength,
                DefaultValue = defaultValue,
                UIHint = uiHint,
                Attributes = attributes
            };

            properties.Add(propInfo);

            // Only recurse into properties that represent true nested/group types
            if (isNestedType)
            {
                CollectProperties(propType, path, properties, visitedTypes);
            }
        }

        visitedTypes.Remove(type);
    }

    /// <summary>
    /// Decides whether a property's type is expanded into child entries: simple values, nullable
    /// types, generic enumerables and EPiServer types whose names contain Collection, List or
    /// Reference are not; otherwise only a concrete class whose namespace contains "Marketing" is,
    /// and structs never are.
    /// </summary>
    private static bool IsComplexNestedType(Type type)
    {
        if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
        type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) ||
        type == typeof(Guid) || type == typeof(ContentReference) || type == typeof(XhtmlString))
        {
            return false;
        }

        // Check if it's a nullable type
        if (Nullable.GetUnderlyingType(type) != null)
        {
            return false;
        }

        // Check if it's a collection or enumerable
        if (typeof(IEnumerable<>).IsAssignableFrom(type) || type.GetInterfaces()
        .Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)))
        {
            return false;
        }

        // Check if it's a BlockData or other complex content type - exclude EPiServer collection names
        if (type.Namespace?.StartsWith("EPiServer") == true)
        {
            // Exclude known EPiServer collection/data container types
            if (type.Name.Contains("Collection") || type.Name.Contains("List") || type.Name.Contains("Reference"))
            {
                return false;
            }
        }

        // Check if it's a class that's not abstract and might be a pricing/discount/cart configuration
        if (type.IsClass && !type.IsAbstract)
        {
            return type.Namespace?.Contains("Marketing") == true;
        }

        return false;
    }
}
