/*
 * Reads and writes catalogue content (catalogs, nodes and entries) for callers that work with
 * codes, ids or names. Create, update, move and remove each load the item, check the caller's
 * access, check parent and child shapes, and then save through the content repository. An update
 * is built on a writable draft: typed fields first, then free-form properties that are coerced
 * from JSON into the property's type, and every field gets its own outcome. Reads and searches
 * walk the catalog tree under a per-call inspection cap, and a catalog access gate decides what a
 * user may see. Reflection results are cached per runtime type in static dictionaries that all
 * instances share.
 */
using System.Collections.Concurrent;
using Mediachase.Commerce.Markets;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Text;
using EPiServer;
using EPiServer.Commerce.Catalog;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Commerce.Catalog.Linking;
using EPiServer.Commerce.SpecializedProperties;
using EPiServer.Construction;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Validation;
using EPiServer.Web.Routing;
using Mediachase.Commerce;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.InventoryService;
using Mediachase.Commerce.Pricing;
using Optimizely.Commerce.Mark.Core.Model;
using Optimizely.Commerce.Mark.Core.Model.Security;
using Optimizely.Commerce.Mark.Core.Security;

namespace Optimizely.Commerce.Mark.Core.Internal;

/// <summary>
/// A new instance is made for each resolution. It keeps no per-request state in fields; only the
/// static reflection caches below live beyond one call.
/// </summary>
[ServiceConfiguration(ServiceType = typeof(ICatalogContentService), Lifecycle = ServiceInstanceScope.Transient)]
internal class DefaultCatalogContentService(
    IContentRepository contentRepository,
    IContentVersionRepository contentVersionRepository,
    IContentTypeRepository contentTypeRepository,
    IContentFactory contentFactory,
    IContentLanguageAccessor languageAccessor,
    IContentLoader contentLoader,
    ReferenceConverter referenceConverter,
    IRelationRepository relationRepository,
    UrlResolver urlResolver,
    ICurrentMarket currentMarket,
    IMarketService marketService,
    IPriceService priceService,
    IInventoryService inventoryService,
    ICommerceContentAccessEvaluator accessEvaluator,
    ICatalogArchive catalogArchive,
    ISiteUrlResolver siteUrlResolver,
    IAssociationRepository associationRepository,
    ICatalogContentDataValidator dataValidator) : ICatalogContentService
{
    /// <summary>
    /// The most version rows read when looking for the newest version or a draft source.
    /// GetContentByName also uses it as its cap on matches.
    /// </summary>
    private const int MaxVersionsScanned = 100;

    /// <summary>
    /// The most version rows GetContentVersions returns; the total number of matching versions is
    /// reported separately.
    /// </summary>
    private const int MaxVersionsListed = 200;

    /// <summary>
    /// The most links one scan may inspect, counted across all catalogs in the call. It also caps
    /// the candidate buffer in RunCatalogScan.
    /// </summary>
    private const int MaxItemsToInspect = 5000;
    /// <summary>
    /// The upper bound for a search's page size; CreateScanContext clamps the requested size into
    /// 1..MaxSearchResults.
    /// </summary>
    private const int MaxSearchResults = 10000;

    /// <summary>
    /// How far ahead a scan may collect candidates when price or stock is filtered on. Neither is known
    /// until the candidates are projected, so reaching the page size says nothing about whether the page
    /// will be full; the scan keeps collecting, but only up to this multiple of the page size.
    /// </summary>
    private const int CandidateBufferMultiplier = 5;
    /// <summary>
    /// This module name and the resource path below are joined by Paths.ToResource into the path of
    /// the Catalog UI, which the edit link points at.
    /// </summary>
    private const string CommerceModuleName = "Commerce";
    private const string CatalogResourcePath = "Catalog";
    /// <summary>
    /// The text used in not-applicable outcomes for display names and SEO fields, naming the shapes
    /// that do accept them.
    /// </summary>
    private const string SeoAppliesTo = "Categories, Products and Variants";
    /// <summary>
    /// MaxPropertyDepth is checked only in ConvertBlock, so it limits how deeply blocks nest when
    /// properties are reported. Lists do raise the depth but are never cut off at this limit.
    /// </summary>
    private const int MaxPropertyDepth = 2;
    /// <summary>
    /// This cache is static and concurrent because every transient instance shares it and requests
    /// can fill it at the same time. It maps a runtime type to its reportable properties and is
    /// used for both content and blocks.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> PropertyCache = new();
    /// <summary>
    /// The readable string and XhtmlString properties of each type, which the text query searches,
    /// minus reference data.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> SearchableTextPropertyCache = new();
    /// <summary>
    /// A case-insensitive map from property name to property for each type, used by the attribute
    /// filters.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>> FilterablePropertyCache = new();
    /// <summary>
    /// The only weight units a catalog accepts. SetBaseUnit stores the spelling from this list, not
    /// the caller's spelling.
    /// </summary>
    private static readonly string[] WeightBases = ["kgs", "lbs"];
    private static readonly string[] LengthBases = ["cm", "in"];

    // Properties already served as named, typed members of the detail models, or infrastructure that says
    // nothing about the content. Everything outside this set is exposed as an additional property, so a
    // type's own fields surface without the server having to know they exist.
    private static readonly HashSet<string> AlreadyAnsweredProperties = new(StringComparer.Ordinal)
    {
        // Identity and placement.
        "ContentLink", "ParentLink", "ContentGuid", "Name", "Code", "DisplayName", "CatalogId",
        "ContentType", "ContentTypeID", "RouteSegment",
        // Language and versions.
        "Language", "MasterLanguage", "LanguageBranch", "MasterLanguageBranch", "ExistingLanguages",
        // Publication state.
        "Status", "IsPendingPublish", "PendingPublish", "StartPublish", "StopPublish",
        // Authorship and change history.
        "Created", "CreatedBy", "Changed", "ChangedBy", "Saved", "SavedBy",
        // Infrastructure on the object itself.
        "Property", "Item", "Binding", "BoundedState", "IsReadOnly", "IsModified", "IsNull",
        "SetChangedOnPublish",
        // Deletion state.
        "IsDeleted", "Deleted", "DeletedBy", "DeletedDate",
        // Backing fields that are never what an answer was asking for.
        "WorkID", "Category",
        "PermanentLinkMapper",
    };
    /// <summary>
    /// Each key is one of the names a caller may send as an additional property to reach an SEO
    /// text field. Lookup ignores case, so "seotitle" and "SEOINFORMATION.TITLE" both reach the
    /// title.
    /// </summary>
    private static readonly Dictionary<string, SeoField> SeoAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Title"] = SeoField.Title, ["SeoTitle"] = SeoField.Title, ["SeoInformation.Title"] = SeoField.Title,
        ["Description"] = SeoField.Description, ["SeoDescription"] = SeoField.Description, ["SeoInformation.Description"] = SeoField.Description,
        ["Keywords"] = SeoField.Keywords, ["SeoKeywords"] = SeoField.Keywords, ["SeoInformation.Keywords"] = SeoField.Keywords,
    };
    // Reference data, which a text query would otherwise match wholesale: user names and type ids
    // say nothing about what an item is.
    private static readonly HashSet<string> NonSearchableTextProperties = new(StringComparer.Ordinal)
    {
        "CreatedBy", "ChangedBy", "SavedBy", "DeletedBy", "ClassTypeId",
    };

    /// <summary>
    /// The entry point for creating content. It settles the real tree parent, checks access on the
    /// parent, checks the parent and child shapes, builds the item with schema defaults and saves
    /// it. When the given parent is an entry, the new entry is also linked to it through a
    /// relation.
    /// </summary>
    public ContentSaveResult CreateContent(
        ContentReference parentLink,
        string name,
        string type)
    {
        // Blank names and types are refused before any repository call is made.
        ValidateCreateContentDetails(name, type);

        ContentType contentType = GetContentType(type);
        // A catalog always sits under the catalog root, so any parent the caller passed is
        // replaced with the root before the parent is checked.
        if (typeof(CatalogContent).IsAssignableFrom(contentType.ModelType))
        {
            parentLink = referenceConverter.GetRootLink();
        }

        if (ContentReference.IsNullOrEmpty(parentLink))
        {
            throw new ArgumentException("Parent link must be provided.", nameof(parentLink));
        }

        // When an entry is created under another entry, the entry parent becomes a relation
        // target. The tree parent becomes that entry's own parent, and all later checks and the
        // save use that tree parent.
        IContent parentContent = GetParentContent(parentLink);
        EntryContentBase? entryParent = null;
        if (typeof(EntryContentBase).IsAssignableFrom(contentType.ModelType)
            && parentContent is EntryContentBase entry)
        {
            EnsureEntryParentIsAllowed(contentType.ModelType, entry);
            entryParent = entry;
            parentLink = entry.ParentLink;
            parentContent = GetParentContent(parentLink);
        }

        // Create rights are checked on the tree parent that will actually hold the content, not on
        // the entry the caller named.
        accessEvaluator.EnsureAccess(parentContent, AccessLevel.Create);
        if (entryParent is not null)
        {
            // Linking the new entry changes the parent entry's relations, so that entry must be editable too.
            accessEvaluator.EnsureAccess(entryParent, AccessLevel.Edit);
        }

        // The shape check runs before the instance is built, so an invalid parent never causes a
        // content object to be created.
        ValidateParentChildCompatibility(parentContent, contentType);
        IContent content = CreateContentInstance(contentType, parentContent, name);
        // This runs before saving, so a name that fails validation leaves nothing in the
        // repository.
        EnsureSuppliedValuesAreValid(content);

        if (entryParent is not null && content is EntryContentBase)
        {
            // The entry is saved before it is linked, because the relation needs the link the save
            // returns.
            ContentSaveResult entrySaveResult = SaveNewContent(content, parentContent);
            // Link the variation to its parent products and variants (e.g. to a bundle)
            try
            {
                CreateEntryRelation(entryParent, entrySaveResult.Link);
            }
            catch
            {
                // Don't leave an orphaned entry behind if the link can't be created
                contentRepository.Delete(entrySaveResult.Link, true, AccessLevel.NoAccess);
                throw;
            }

            return entrySaveResult;
        }

        return SaveNewContent(content, parentContent);
    }

    /// <summary>
    /// Loads the content type by name and answers whether its model is a catalog. It returns false
    /// for a blank name and for a name that no type has.
    /// </summary>
    public bool IsCatalogContentType(string contentType)
    {
        if (string.IsNullOrWhiteSpace(contentType))
        {
            return false;
        }

        ContentType? type = contentTypeRepository.Load(contentType);
        return type is not null && typeof(CatalogContent).IsAssignableFrom(type.ModelType);
    }

    /// <summary>
    /// The only values taken from the caller at creation are the name and the display name, which
    /// is set from it. Every other value comes from the schema defaults, so only failures on those
    /// two properties are reported.
    /// </summary>
    private void EnsureSuppliedValuesAreValid(IContent content)
    {
        // Failures on any other property are dropped here; the save that follows skips validation.
        List<ValidationError> relevant = dataValidator.FindFailures(content)
            .Select(f => f.Error)
            .Where(e => e.PropertyName is "Name" or "DisplayName")
            .ToList();

        if (relevant.Count > 0)
        {
            throw new CatalogContentValidationException(relevant);
        }
    }

    /// <summary>
    /// Picks the relation kind from the parent's shape. A bundle gets a BundleEntry, a package gets
    /// a PackageEntry, and any other entry gets a ProductVariation, all with sort order 0. The
    /// order of the cases matters, because bundles and packages are entries too and would otherwise
    /// match the default.
    /// </summary>
    private void CreateEntryRelation(EntryContentBase parent, ContentReference childLink)
    {
        switch (parent)
        {
            case BundleContent:
                relationRepository.UpdateRelations(new[]
                {
                    new BundleEntry { Parent = parent.ContentLink, Child = childLink, SortOrder = 0 }
                });
                break;

            case PackageContent:
                relationRepository.UpdateRelations(new[]
                {
                    new PackageEntry { Parent = parent.ContentLink, Child = childLink, SortOrder = 0 }
                });
                break;

            default:
                // Product and ProductVariation both expose the plain ProductVariation relation.
                relationRepository.UpdateRelations(new[]
                {
                    new ProductVariation { Parent = parent.ContentLink, Child = childLink, SortOrder = 0 }
                });
                break;
        }
    }

    /// <summary>
    /// A new gate is built for each call. It reads catalogs under the current root through the
    /// loader, so what it allows reflects the user and the catalogs at call time.
    /// </summary>
    private CatalogAccessGate NewCatalogGate()
    {
        return new CatalogAccessGate(contentLoader, referenceConverter.GetRootLink(), accessEvaluator);
    }

    /// <summary>
    /// Loads the item, requires Delete rights and then removes it. PerformRemoval decides whether
    /// that is a permanent delete or an archive. The returned link is the one the caller passed in.
    /// </summary>
    public RemoveContentResult RemoveContent(ContentReference contentReference)
    {
        ValidateRemoveParameters(contentReference);
        CatalogContentBase content = LoadContentForRemoval(contentReference);

        accessEvaluator.EnsureAccess(content, AccessLevel.Delete);

        (string code, bool isPermanentDelete, string? status) = PerformRemoval(content, contentReference);

        return new()
        {
            ContentLink = contentReference,
            Code = code,
            Message = status!,
            IsPermanentDelete = isPermanentDelete
        };
    }

    public string? GenerateContentEditLink(ContentReference contentLink)
    {
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            return null;
        }

        string? catalogUiBaseUrl = GetCatalogUiBaseUrl();
        if (string.IsNullOrWhiteSpace(catalogUiBaseUrl))
        {
            return null;
        }

        return $"{catalogUiBaseUrl}#context=epi.cms.contentdata:///{FormatContentLink(contentLink)}";
    }

    /// <summary>
    /// Returns an empty string rather than null when no site URL is configured;
    /// GenerateContentEditLink treats a blank result as "no link".
    /// </summary>
    private string GetCatalogUiBaseUrl()
    {
        string? siteUrl = siteUrlResolver.GetSiteUrl();
        if (string.IsNullOrWhiteSpace(siteUrl))
        {
            return string.Empty;
        }

        return $"{siteUrl}{Paths.ToResource(CommerceModuleName, CatalogResourcePath)}";
    }

    /// <summary>
    /// Renders the reference in the form the Catalog UI parses: the numeric id without a version, followed
    /// by the provider name when the reference carries one.
    /// </summary>
    private static string FormatContentLink(ContentReference contentLink)
    {
        // Example: a reference to item 42 at version 7 becomes "42". The same reference with
        // provider name P becomes "42__P".
        ContentReference workless = contentLink.ToReferenceWithoutVersion();
        return string.IsNullOrEmpty(workless.ProviderName)
            ? workless.ID.ToString(CultureInfo.InvariantCulture)
            : $"{workless.ID}__{workless.ProviderName}";
    }

    /// <summary>
    /// Builds an unsaved instance in the current content language, filled with schema defaults. It
    /// then sets the name and, for nodes and entries, makes the display name equal to it.
    /// </summary>
    private IContent CreateContentInstance(
        ContentType contentType,
        IContent parentContent,
        string name)
    {
        IContent content = contentFactory.CreateContent(contentType, new BuildingContext(contentType)
        {
            Parent = parentContent,
            LanguageSelector = new LanguageSelector(languageAccessor.Language.ToString()),
            // Build with the schema defaults so the created content is valid immediately.
            SetPropertyValues = true
        })
             ?? throw new InvalidOperationException($"Failed to create content instance of type '{contentType.Name}'.");
        content.Name = name;

        switch (content)
        {
            case CatalogContentBase catalogContent:
                // StartPublish is set to the current UTC time on every catalog item created here.
                catalogContent.StartPublish = DateTime.UtcNow;
                break;
        }

        // Catalogs do not match either case, so they get no display name.
        switch (content)
        {
            case EntryContentBase entryContent:
                entryContent.DisplayName = name;
                break;

            case NodeContent nodeContent:
                nodeContent.DisplayName = name;
                break;
        }

        return content;
    }

    /// <summary>
    /// Save only ever asks for Create rights. Publish is added to the requested access level only
    /// when the user holds Publish on the parent. The returned result reports whether publishing
    /// was possible.
    /// </summary>
    private ContentSaveResult SaveNewContent(IContent content, IContent parentContent)
    {
        bool canPublish = accessEvaluator.HasAccess(parentContent, AccessLevel.Publish);
        AccessLevel accessLevel = canPublish ? AccessLevel.Create | AccessLevel.Publish : AccessLevel.Create;
        ContentReference link = contentRepository.Save(
            content,
            SaveAction.Save | SaveAction.SkipValidation | SaveAction.DelayedPublish | SaveAction.SkipSetCommonDraft,
            accessLevel);
        return new(link, canPublish, null);
    }

    /// <summary>
    /// Handles Name, the publish window and RouteSegment. Each supplied field adds one outcome:
    /// Updated, Failed or refused. A blank or missing value leaves the field alone and adds no
    /// outcome.
    /// </summary>
    private void ApplyCommonUpdates(CatalogContentBase writableContent, UpdateCatalogContentModel model, CatalogLanguageEditability editability, List<Model.PropertyUpdateResult> outcomes)
    {
        // Name asks the language editability first. If it refuses, SetText never runs, so the
        // field gets at most one outcome.
        if (!string.IsNullOrEmpty(model.Name) && !editability.Refuses(nameof(model.Name), outcomes))
        {
            SetText(nameof(model.Name), model.Name, () => writableContent.Name, text => writableContent.Name = text, model, outcomes);
        }

        // The && order means that when the language editability refuses, RefuseUnlessReplace is never
        // asked. A refused date therefore gets exactly one outcome.
        if (model.StartPublish.HasValue && !editability.Refuses(nameof(model.StartPublish), outcomes) && !RefuseUnlessReplace(nameof(model.StartPublish), model, outcomes))
        {
            writableContent.StartPublish = model.StartPublish.Value;
            outcomes.Add(Model.PropertyUpdateResult.Updated(nameof(model.StartPublish)));
        }

        if (model.StopPublish.HasValue && !editability.Refuses(nameof(model.StopPublish), outcomes) && !RefuseUnlessReplace(nameof(model.StopPublish), model, outcomes))
        {
            writableContent.StopPublish = model.StopPublish.Value;
            outcomes.Add(Model.PropertyUpdateResult.Updated(nameof(model.StopPublish)));
        }

        if (!string.IsNullOrEmpty(model.RouteSegment))
        {
            SetText(nameof(model.RouteSegment), model.RouteSegment, () => writableContent.RouteSegment, text => writableContent.RouteSegment = text, model, outcomes);
        }
    }

    /// <summary>
    /// A text property is one string, with no list inside it for Remove to shorten selectively, so Remove is
    /// refused rather than taken as a replacement. Replace sets the value; Append adds to the end.
    /// </summary>
    private static void SetText(string name, string value, Func<string> read, Action<string> write, UpdateCatalogContentModel model, List<Model.PropertyUpdateResult> outcomes)
    {
        // Remove on a text value is refused before anything is read or written.
        if (model.ModeFor(name) == PropertyWriteMode.Remove)
        {
            outcomes.Add(Model.PropertyUpdateResult.Failed(
                name,
                $"'{name}' is a text property, so Remove cannot selectively take entries out of it. Ask for Replace to set the whole value, or Append to add to the end. Nothing was written."));
            return;
        }

        // Replace writes the value as given; Append joins it onto the current value through
        // Append.
        write(Combine(model.ModeFor(name), read(), value));
        outcomes.Add(Model.PropertyUpdateResult.Updated(name));
    }

    /// <summary>
    /// SetText and SetSeoField both turn Remove away before calling this, so any mode other than
    /// Append is handled as Replace.
    /// </summary>
    private static string Combine(PropertyWriteMode mode, string existing, string value)
    {
        return mode == PropertyWriteMode.Append ? Append(existing, value) : value;
    }

    /// <summary>
    /// Adds the text to the end of what is there, exactly as given, so the caller supplies any separator.
    /// On an empty value there is nothing to separate from, so the addition is trimmed and a leading comma
    /// is dropped.
    /// </summary>
    private static string Append(string? existing, string addition)
    {
        // Example: existing "blue" plus ", red" gives "blue, red". An empty existing value plus "
        // , red" is trimmed to ", red", then the comma is stripped, giving "red".
        return string.IsNullOrEmpty(existing) ? StripLeadingComma(addition.Trim()) : existing + addition;
    }

    private static string StripLeadingComma(string addition)
    {
        // Every leading comma is removed, then the whitespace after them. Example: ",, red"
        // becomes "red".
        return addition.StartsWith(',') ? addition.TrimStart(',').TrimStart() : addition;
    }

    /// <summary>
    /// Refuses an append or a removal against a property that holds one indivisible value — a number,
    /// a boolean, a date — and returns true when it has.
    /// </summary>
    private static bool RefuseUnlessReplace(string name, UpdateCatalogContentModel model, List<Model.PropertyUpdateResult> outcomes)
    {
        // Replace is the only mode accepted. Append and Remove each record a Failed outcome naming
        // the mode, and the method returns true so the caller writes nothing.
        PropertyWriteMode mode = model.ModeFor(name);
        if (mode == PropertyWriteMode.Replace)
        {
            return false;
        }

        string verb = mode == PropertyWriteMode.Append ? "add to" : "remove from";
        outcomes.Add(Model.PropertyUpdateResult.Failed(
            name,
            $"'{name}' holds one indivisible value, so there is nothing for {mode} to {verb}. " +
                "Ask for Replace on this property if the new value is meant to take its place. Nothing was written."));
        return true;
    }

    /// <summary>
    /// Checks the move against the new parent's shape. A catalog can never be moved, and nodes and
    /// entries may only go under a catalog or a node. The new parent is loaded first and returned,
    /// so MoveContent can report its name.
    /// </summary>
    private IContent EnsureMoveIsAllowed(CatalogContentBase content, ContentReference newParentLink)
    {
        IContent newParent = contentRepository.Get<IContent>(newParentLink)
            ?? throw new ArgumentException($"New parent content with link '{newParentLink}' could not be found.");

        if (content is CatalogContent)
        {
            throw new InvalidOperationException("Catalogs cannot be moved to a different parent.");
        }

        if (content is NodeContent && newParent is not (CatalogContent or NodeContent))
        {
            throw new ArgumentException("Nodes can only be moved to Catalogs or other Nodes.");
        }

        if (content is EntryContentBase && newParent is not (CatalogContent or NodeContent))
        {
            throw new ArgumentException("Entries (Products/Variants) can only be moved to Catalog/Nodes.");
        }

        return newParent;
    }

    /// <summary>
    /// Catalogs have no code, so they report an empty string here. GetCatalogCode, by contrast,
    /// uses the catalog's name.
    /// </summary>
    private static string CodeOf(CatalogContentBase content)
    {
        return content switch
        {
            EntryContentBase entry => entry.Code,
            NodeContent node => node.Code,
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Only nodes and entries have a display name. For a catalog the supplied value is reported as
    /// not applicable rather than written.
    /// </summary>
    private static void ApplyDisplayName(CatalogContentBase writableContent, UpdateCatalogContentModel model, List<Model.PropertyUpdateResult> outcomes)
    {
        if (string.IsNullOrEmpty(model.DisplayName))
        {
            return;
        }

        const string name = nameof(model.DisplayName);
        switch (writableContent)
        {
            case NodeContent node:
                SetText(name, model.DisplayName, () => node.DisplayName, text => node.DisplayName = text, model, outcomes);
                break;

            case EntryContentBase entry:
                SetText(name, model.DisplayName, () => entry.DisplayName, text => entry.DisplayName = text, model, outcomes);
                break;

            default:
                // A catalog has no display name to receive this.
                outcomes.Add(Model.PropertyUpdateResult.NotApplicable(name, TypeNameOf(writableContent), SeoAppliesTo));
                break;
        }
    }

    /// <summary>
    /// Currency, primary flag and unit bases exist only on catalogs. On any other shape, each value
    /// the caller supplied becomes a not-applicable outcome and nothing is written.
    /// </summary>
    private static void ApplyCatalogOnlyUpdates(CatalogContentBase writableContent, UpdateCatalogContentModel model, List<Model.PropertyUpdateResult> outcomes)
    {
        if (writableContent is not CatalogContent catalog)
        {
            // Each of these is a property of a catalog alone.
            ReportNotApplicable(model.DefaultCurrency, nameof(model.DefaultCurrency), writableContent, "Catalogs", outcomes);
            ReportNotApplicable(model.WeightBase, nameof(model.WeightBase), writableContent, "Catalogs", outcomes);
            ReportNotApplicable(model.LengthBase, nameof(model.LengthBase), writableContent, "Catalogs", outcomes);
            if (model.IsPrimary.HasValue)
            {
                outcomes.Add(Model.PropertyUpdateResult.NotApplicable(nameof(model.IsPrimary), TypeNameOf(writableContent), "Catalogs"));
            }

            return;
        }

        // A catalog's currency is a single value rather than a list, so it cannot be appended to.
        if (!string.IsNullOrEmpty(model.DefaultCurrency) && !RefuseUnlessReplace(nameof(model.DefaultCurrency), model, outcomes))
        {
            catalog.DefaultCurrency = model.DefaultCurrency;
            outcomes.Add(Model.PropertyUpdateResult.Updated(nameof(model.DefaultCurrency)));
        }

        // IsPrimary is a bool?, so an explicit false is written just as true is.
        if (model.IsPrimary.HasValue && !RefuseUnlessReplace(nameof(model.IsPrimary), model, outcomes))
        {
            catalog.IsPrimary = model.IsPrimary.Value;
            outcomes.Add(Model.PropertyUpdateResult.Updated(nameof(model.IsPrimary)));
        }

        // Weight and length bases change how a catalog's numbers are read, so the value is checked against
        // the known units rather than stored verbatim.
        SetBaseUnit(model.WeightBase, nameof(model.WeightBase), WeightBases, unit => catalog.WeightBase = unit, model, outcomes);
        SetBaseUnit(model.LengthBase, nameof(model.LengthBase), LengthBases, unit => catalog.LengthBase = unit, model, outcomes);
    }

    /// <summary>
    /// <see cref="RefuseUnlessReplace"/> runs first, so an appended or removed unit is refused for the right
    /// reason rather than failing the unit check.
    /// </summary>
    private static void SetBaseUnit(string? requested, string name, IReadOnlyList<string> allowed, Action<string> apply, UpdateCatalogContentModel model, List<Model.PropertyUpdateResult> outcomes)
    {
        if (string.IsNullOrWhiteSpace(requested))
        {
            return;
        }

        if (RefuseUnlessReplace(name, model, outcomes))
        {
            return;
        }

        string? match = allowed.FirstOrDefault(u => u.Equals(requested.Trim(), StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            outcomes.Add(Model.PropertyUpdateResult.Failed(name, $"'{requested}' is not a valid {name}. Use one of: {string.Join(", ", allowed)}."));
            return;
        }

        apply(match);
        outcomes.Add(Model.PropertyUpdateResult.Updated(name));
    }

    /// <summary>
    /// SeoUri goes through SetText like any text field. Title, description and keywords live inside
    /// the content's SEO block and go through SetSeoField, which rebuilds that block.
    /// </summary>
    private static void ApplySEOInformationUpdates(CatalogContentBase writableContent, UpdateCatalogContentModel model, List<Model.PropertyUpdateResult> outcomes)
    {
        // Categories, products and variants carry their SEO through ISearchEngineInformation; anything else
        // has none.
        if (writableContent is not ISearchEngineInformation target)
        {
            ReportNotApplicable(model.SeoUri, nameof(model.SeoUri), writableContent, SeoAppliesTo, outcomes);
            ReportNotApplicable(model.SeoTitle, nameof(model.SeoTitle), writableContent, SeoAppliesTo, outcomes);
            ReportNotApplicable(model.SeoDescription, nameof(model.SeoDescription), writableContent, SeoAppliesTo, outcomes);
            ReportNotApplicable(model.SeoKeywords, nameof(model.SeoKeywords), writableContent, SeoAppliesTo, outcomes);
            return;
        }

        if (!string.IsNullOrEmpty(model.SeoUri))
        {
            SetText(nameof(model.SeoUri), model.SeoUri, () => target.SeoUri, text => target.SeoUri = text, model, outcomes);
        }

        SetSeoField(target, SeoField.Title, model.SeoTitle, nameof(model.SeoTitle), model.ModeFor(nameof(model.SeoTitle)), outcomes);
        SetSeoField(target, SeoField.Description, model.SeoDescription, nameof(model.SeoDescription), model.ModeFor(nameof(model.SeoDescription)), outcomes);
        SetSeoField(target, SeoField.Keywords, model.SeoKeywords, nameof(model.SeoKeywords), model.ModeFor(nameof(model.SeoKeywords)), outcomes);
    }

    /// <summary>
    /// Works on a writable copy of the SEO block and assigns it back whole.
    /// </summary>
    private static void SetSeoField(ISearchEngineInformation target, SeoField field, string? value, string reportedAs, PropertyWriteMode mode, List<Model.PropertyUpdateResult> outcomes)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        if (mode == PropertyWriteMode.Remove)
        {
            outcomes.Add(Model.PropertyUpdateResult.Failed(reportedAs, $"'{reportedAs}' is a text property, so Remove cannot selectively take entries out of it. Ask for Replace to set the whole value, or Append to add to the end. Nothing was written."));
            return;
        }

        try
        {
            // When the existing block's clone is not a SeoInformation, the cast gives null and a
            // fresh block is used. In that case the other SEO fields start empty.
            SeoInformation seo = (target.SeoInformation?.CreateWritableClone() as SeoInformation) ?? new();
            switch (field)
            {
                case SeoField.Title:
                    seo.Title = Combine(mode, seo.Title, value);
                    break;

                case SeoField.Description:
                    seo.Description = Combine(mode, seo.Description, value);
                    break;

                case SeoField.Keywords:
                    seo.Keywords = Combine(mode, seo.Keywords, value);
                    break;
            }

            // The clone is assigned back on every write; only this assignment changes the content
            // itself.
            target.SeoInformation = seo;
            outcomes.Add(Model.PropertyUpdateResult.Updated(reportedAs));
        }
        catch (Exception ex)
        {
            outcomes.Add(Model.PropertyUpdateResult.Failed(reportedAs, ReasonFor(ex)));
        }
    }

    /// <summary>
    /// Reports a field the caller supplied but whose content shape has no use for it, rather than dropping
    /// it silently.
    /// </summary>
    private static void ReportNotApplicable(string? requestedValue, string name, IContent content, string appliesTo, List<Model.PropertyUpdateResult> outcomes)
    {
        if (string.IsNullOrEmpty(requestedValue))
        {
            return;
        }

        outcomes.Add(Model.PropertyUpdateResult.NotApplicable(name, TypeNameOf(content), appliesTo));
    }

    private static string TypeNameOf(IContent content)
    {
        // GetOriginalType names the content type the editor sees rather than the runtime proxy.
        return content.GetOriginalType().Name;
    }

    /// <summary>
    /// Setters called through reflection throw TargetInvocationException, which wraps the real
    /// error. The inner message is reported so the caller sees the property's own reason.
    /// </summary>
    private static string ReasonFor(Exception exception)
    {
        return (exception as TargetInvocationException)?.InnerException?.Message ?? exception.Message;
    }

    /// <summary>
    /// Makes no access check of its own; its callers gate the catalog first. ChildrenCount loads
    /// the catalog's direct children in the requested language to count them. ContentTypeName uses
    /// GetType, so it names the runtime type.
    /// </summary>
    public CatalogDetails GetCatalogDetails(ContentReference catalogLink, CultureInfo? language = null)
    {
        CatalogContent catalog = LoadContent<CatalogContent>(catalogLink, language);
        return new CatalogDetails
        {
            ContentLink = catalog.ContentLink,
            ContentGuid = catalog.ContentGuid,
            Name = catalog.Name,
            CatalogId = catalog.CatalogId,
            DefaultCurrency = catalog.DefaultCurrency,
            DefaultLanguage = catalog.DefaultLanguage,
            IsPrimary = catalog.IsPrimary,
            Owner = catalog.Owner,
            WeightBase = catalog.WeightBase,
            LengthBase = catalog.LengthBase,
            CatalogLanguages = catalog.CatalogLanguages is not null ? string.Join("; ", catalog.CatalogLanguages) : string.Empty,
            Sites = catalog.Sites?.ToList() ?? new List<string>(),
            StartPublish = catalog.StartPublish,
            StopPublish = catalog.StopPublish,
            Status = GetFriendlyStatusName(catalog.Status),
            ExistingLanguages = catalog.ExistingLanguages is not null ? string.Join("; ", catalog.ExistingLanguages.Select(c => c.Name)) : string.Empty,
            MasterLanguage = catalog.MasterLanguage.Name,
            Created = catalog.Created,
            CreatedBy = catalog.CreatedBy,
            Changed = catalog.Changed,
            ChangedBy = catalog.ChangedBy,
            Saved = catalog.Saved,
            RouteSegment = catalog.RouteSegment,
            ChildrenCount = LoadChildren<IContent>(catalogLink, language).Count(),
            ContentTypeName = catalog.GetType().Name,
            AdditionalProperties = ExtractAdditionalProperties(catalog),
            AccessRights = accessEvaluator.GetRights(catalog)
        };
    }

    /// <summary>
    /// The parent catalog is the first catalog among the node's ancestors and is null when none is
    /// found. ChildEntriesCount counts only the direct children that load as entries, so sub-nodes
    /// are not counted.
    /// </summary>
    public NodeDetails GetNodeDetails(ContentReference nodeLink, CultureInfo? language = null)
    {
        NodeContent node = LoadContent<NodeContent>(nodeLink, language);
        CatalogContent? parentCatalog = GetParentCatalog(nodeLink);
        return new NodeDetails
        {
            ContentLink = node.ContentLink,
            ContentGuid = node.ContentGuid,
            ParentLink = node.ParentLink,
            Name = node.Name,
            DisplayName = node.DisplayName,
            Code = node.Code,
            CatalogId = node.CatalogId,
            SeoUri = node.SeoUri ?? string.Empty,
            RouteSegment = node.RouteSegment,
            StartPublish = node.StartPublish,
            StopPublish = node.StopPublish,
            Status = GetFriendlyStatusName(node.Status),
            ExistingLanguages = node.ExistingLanguages is not null ? string.Join("; ", node.ExistingLanguages.Select(c => c.Name)) : string.Empty,
            MasterLanguage = node.MasterLanguage.Name,
            Created = node.Created,
            CreatedBy = node.CreatedBy,
            Changed = node.Changed,
            ChangedBy = node.ChangedBy,
            Saved = node.Saved,
            ParentCatalogName = parentCatalog?.Name,
            ChildEntriesCount = LoadChildren<EntryContentBase>(nodeLink, language).Count(),
            ContentTypeName = node.GetType().Name,
            AdditionalProperties = ExtractAdditionalProperties(node),
            AccessRights = accessEvaluator.GetRights(node)
        };
    }

    /// <summary>
    /// Associations are read only when includeAssociations is true. Name scans pass false, which
    /// saves a repository read for every matched entry.
    /// </summary>
    public EntryDetails GetEntryDetails(ContentReference entryLink, CultureInfo? language = null, bool includeAssociations = true)
    {
        EntryContentBase entry = LoadContent<EntryContentBase>(entryLink, language);
        return new EntryDetails
        {
            ContentLink = entry.ContentLink,
            ContentGuid = entry.ContentGuid,
            ParentLink = entry.ParentLink,
            Name = entry.Name,
            DisplayName = entry.DisplayName,
            Code = entry.Code,
            CatalogId = entry.CatalogId,
            EntryType = entry.ClassTypeId,
            SeoUri = entry.SeoUri ?? string.Empty,
            StartPublish = entry.StartPublish,
            StopPublish = entry.StopPublish,
            Status = GetFriendlyStatusName(entry.Status),
            ExistingLanguages = entry.ExistingLanguages is not null ? string.Join("; ", entry.ExistingLanguages.Select(c => c.Name)) : string.Empty,
            MasterLanguage = entry.MasterLanguage.Name,
            Created = entry.Created,
            CreatedBy = entry.CreatedBy,
            Changed = entry.Changed,
            ChangedBy = entry.ChangedBy,
            ContentTypeName = entry.GetType().Name,
            AdditionalProperties = ExtractAdditionalProperties(entry),
            AccessRights = accessEvaluator.GetRights(entry),
            Associations = includeAssociations ? GetAssociations(entry.ContentLink) : null
        };
    }

    /// <summary>
    /// Each association target is loaded as an entry, and targets that do not load are skipped. An
    /// empty result and any exception both give null, so "no associations" and "could not read
    /// them" look the same to the caller.
    /// </summary>
    private IReadOnlyList<AssociationModel>? GetAssociations(ContentReference entryLink)
    {
        try
        {
            IEnumerable<Association> associations = associationRepository.GetAssociations(entryLink);
            List<AssociationModel> models = new();
            foreach (Association association in associations)
            {
                if (contentLoader.TryGet(association.Target, out EntryContentBase target))
                {
                    models.Add(new AssociationModel
                    {
                        Code = target.Code,
                        Name = target.DisplayName ?? target.Name,
                        ContentType = target.GetType().Name,
                        Group = association.Group?.Name,
                        Type = association.Type?.Id,
                        SortOrder = association.SortOrder
                    });
                }
            }

            return models.Count > 0 ? models : null;
        }
        catch
        {
            return null;
        }
    }

    private CatalogContent? GetParentCatalog(ContentReference contentLink)
    {
        return contentLoader.GetAncestors(contentLink).OfType<CatalogContent>().FirstOrDefault();
    }

    /// <summary>
    /// Reflected public properties come first, then meta fields under names not already taken. A
    /// property whose getter throws is skipped, and the result is null when nothing was found.
    /// </summary>
    private static Dictionary<string, object?>? ExtractAdditionalProperties(IContent content)
    {
        Dictionary<string, object?> additionalProperties = new();

        // A content type's own fields are surfaced generically rather than by name, from the runtime type's
        // public surface.
        foreach (PropertyInfo property in PropertyCache.GetOrAdd(content.GetType(), ReportablePropertiesOf))
        {
            try
            {
                // A null value is left out, but a value that converts to null, such as an empty
                // list, is stored under its name with a null value.
                object? value = property.GetValue(content);
                if (value is not null)
                {
                    additionalProperties[property.Name] = ConvertPropertyValue(value, 0);
                }
            }
            catch
            {
            }
        }

        // Meta fields are added after the reflected properties, so when both have a name the
        // reflected value is kept.
        AddMetaFieldProperties(content, additionalProperties);

        return additionalProperties.Count > 0 ? additionalProperties : null;
    }

    /// <summary>
    /// Adds configured meta fields that are not already reported, under their own names. A field that cannot
    /// be read is skipped rather than failing the whole answer.
    /// </summary>
    private static void AddMetaFieldProperties(IContent content, Dictionary<string, object?> properties)
    {
        // Reading the property collection itself can throw; in that case only the reflected
        // properties are reported.
        PropertyDataCollection? fields;
        try
        {
            fields = content?.Property;
        }
        catch
        {
            return;
        }

        if (fields is null)
        {
            return;
        }

        foreach (PropertyData field in fields)
        {
            // A field is skipped when it is null, already reported by reflection or on the
            // exclusion list.
            if (!field.IsNull && !properties.ContainsKey(field.Name) && !AlreadyAnsweredProperties.Contains(field.Name))
            {
                try
                {
                    object? value = field.Value;
                    if (value is not null)
                    {
                        properties[field.Name] = ConvertPropertyValue(value, 0);
                    }
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Indexers are excluded, because GetValue on them needs arguments. The names in
    /// AlreadyAnsweredProperties are excluded too.
    /// </summary>
    private static PropertyInfo[] ReportablePropertiesOf(Type type)
    {
        return type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && !AlreadyAnsweredProperties.Contains(p.Name))
            .ToArray();
    }

    /// <summary>
    /// The order of the arms matters. A string is an IEnumerable of chars, so it must match before
    /// the enumerable arm, or text would become a list of characters. Types not listed, and enums,
    /// are reported as their ToString text.
    /// </summary>
    private static object? ConvertPropertyValue(object value, int depth)
    {
        return value switch
        {
            XhtmlString xhtml => xhtml.ToHtmlString(),
            ContentReference reference => reference.ToString(),
            string text => text,
            CultureInfo culture => culture.Name,
            Uri uri => uri.ToString(),
            CommerceMedia media => ConvertMedia(media),
            // A composite property is broken apart rather than lost.
            BlockData block => ConvertBlock(block, depth),
            IEnumerable enumerable => ConvertEnumerable(enumerable, depth),
            _ when value.GetType().IsPrimitive => value,
            _ when value.GetType() == typeof(decimal) => value,
            _ when value.GetType() == typeof(DateTime) => value,
            _ when value.GetType() == typeof(DateTimeOffset) => value,
            _ when value.GetType() == typeof(Guid) => value,
            _ when value.GetType().IsEnum => value.ToString(),
            _ => value.ToString(),
        };
    }

    /// <summary>
    /// Reports a block as its readable properties, nested up to <see cref="MaxPropertyDepth"/>; past that
    /// depth only the block's type name is given.
    /// </summary>
    private static object? ConvertBlock(BlockData block, int depth)
    {
        // Bounded: a block could in principle point back at its container.
        if (depth >= MaxPropertyDepth)
        {
            return block.GetOriginalType().Name;
        }

        Dictionary<string, object?> converted = new();
        foreach (PropertyInfo property in PropertyCache.GetOrAdd(block.GetType(), ReportablePropertiesOf))
        {
            try
            {
                object? value = property.GetValue(block);
                if (value is not null)
                {
                    converted[property.Name] = ConvertPropertyValue(value, depth + 1);
                }
            }
            catch
            {
            }
        }

        return converted.Count > 0 ? converted : null;
    }

    /// <summary>
    /// Media is reported as its asset link, type, group and sort order; the asset link is given as
    /// text.
    /// </summary>
    private static Dictionary<string, object?> ConvertMedia(CommerceMedia media)
    {
        return new()
        {
            [nameof(CommerceMedia.AssetLink)] = media.AssetLink?.ToString(),
            [nameof(CommerceMedia.AssetType)] = media.AssetType,
            [nameof(CommerceMedia.GroupName)] = media.GroupName,
            [nameof(CommerceMedia.SortOrder)] = media.SortOrder
        };
    }

    /// <summary>
    /// Null items are dropped both before and after conversion. The elements are converted one
    /// level deeper, and an empty result gives null.
    /// </summary>
    private static object? ConvertEnumerable(IEnumerable enumerable, int depth)
    {
        List<object> values = enumerable.Cast<object?>()
            .Where(item => item is not null)
            .Select(item => ConvertPropertyValue(item!, depth + 1))
            .Where(item => item is not null)
            .ToList()!;

        return values.Count > 0 ? values : null;
    }

    // Properties the typed update model does not name: written through the content's public properties,
    // then the SEO aliases, then the configured meta fields; anything else is reported as not found.
    private static void ApplyAdditionalProperties(IContent content, UpdateCatalogContentModel model, CatalogLanguageEditability editability, List<Model.PropertyUpdateResult> outcomes)
    {
        Dictionary<string, object?>? additionalProperties = model.AdditionalProperties;
        if (additionalProperties is null || additionalProperties.Count == 0)
        {
            return;
        }

        Type contentType = content.GetType();
        string shapeName = TypeNameOf(content);
        foreach ((string propertyName, object? propertyValue) in additionalProperties)
        {
            // GetProperty is called without IgnoreCase here, so "displayname" will not find
            // DisplayName. Such a name falls through to the alias and meta field lookups.
            PropertyInfo? property = contentType.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            if (property is null || !property.CanWrite)
            {
                if (!TryApplySeoAlias(content, propertyName, propertyValue, model, outcomes)
                    && !TryApplyMetaField(content, propertyName, propertyValue, model, editability, outcomes))
                {
                    outcomes.Add(Model.PropertyUpdateResult.NotFound(propertyName, shapeName));
                }

                continue;
            }

            // The language editability is asked only once a real writable property has been found.
            if (editability.Refuses(propertyName, outcomes))
            {
                continue;
            }

            try
            {
                PropertyWriteMode mode = model.ModeFor(propertyName);
                if (mode == PropertyWriteMode.Append)
                {
                    AppendToProperty(content, property, propertyName, propertyValue, outcomes);
                    continue;
                }

                if (mode == PropertyWriteMode.Remove)
                {
                    RemoveFromProperty(content, property, propertyName, propertyValue, outcomes);
                    continue;
                }

                // The getter for the current value is passed on, so a JSON object sent for a
                // composite property is written onto a copy of what is there now. Fields the
                // caller did not send keep their values.
                object? converted = ConvertValueToPropertyType(propertyValue, property.PropertyType, () => property.GetValue(content));
                property.SetValue(content, converted);
                outcomes.Add(Model.PropertyUpdateResult.Updated(propertyName));
            }
            catch (Exception ex)
            {
                outcomes.Add(Model.PropertyUpdateResult.Failed(propertyName, ReasonFor(ex)));
            }
        }
    }

    /// <summary>
    /// Writes a configured meta field through <see cref="PropertyData.Value"/>. Returns false when the
    /// content has no field of that name.
    /// </summary>
    private static bool TryApplyMetaField(IContent content, string name, object? value, UpdateCatalogContentModel model, CatalogLanguageEditability editability, List<Model.PropertyUpdateResult> outcomes)
    {
        PropertyData? field;
        try
        {
            field = content?.Property?[name];
        }
        catch
        {
            return false;
        }

        if (field is null)
        {
            return false;
        }

        if (editability.Refuses(name, outcomes))
        {
            return true;
        }

        try
        {
            // Append has its own path and Remove is refused, as a meta field holds one value.
            // Replace writes the converted value.
            if (model.ModeFor(name) == PropertyWriteMode.Append)
            {
                AppendToMetaField(field, name, value, outcomes);
                return true;
            }

            if (RefuseUnlessReplace(name, model, outcomes))
            {
                return true;
            }

            // No current-value getter is passed here, so a JSON object sent to a meta field is
            // built on a new instance rather than a copy of the current value.
            field.Value = ConvertValueToPropertyType(value, field.PropertyValueType);
            outcomes.Add(Model.PropertyUpdateResult.Updated(name));
        }
        catch (Exception ex)
        {
            outcomes.Add(Model.PropertyUpdateResult.Failed(name, ReasonFor(ex)));
        }

        return true;
    }

    /// <summary>
    /// Only a text meta field can be appended to; anything else holds one indivisible value and is refused.
    /// </summary>
    private static void AppendToMetaField(PropertyData property, string name, object? value, List<Model.PropertyUpdateResult> outcomes)
    {
        // Example: a text field holding "a" with "b" appended becomes "ab"; the caller supplies
        // any separator. An empty field receives the trimmed addition without a leading comma.
        if (property.PropertyValueType == typeof(string))
        {
            property.Value = Append(property.Value as string, TextOf(value));
            outcomes.Add(Model.PropertyUpdateResult.Updated(name));
            return;
        }

        outcomes.Add(Model.PropertyUpdateResult.Failed(name, $"'{name}' is a {property.PropertyValueType.Name}, which holds one indivisible value, so there is nothing for Append to add to. Ask for Replace on this property if the new value is meant to take its place. Nothing was written."));
    }

    /// <summary>
    /// Text joins onto what is there; an <see cref="ItemCollection{T}"/> merges its entries without
    /// duplicates; anything with no join is refused by name.
    /// </summary>
    private static void AppendToProperty(IContent content, PropertyInfo property, string name, object? value, List<Model.PropertyUpdateResult> outcomes)
    {
        Type targetType = property.PropertyType;
        if (targetType == typeof(string))
        {
            property.SetValue(content, Append(property.GetValue(content) as string, TextOf(value)));
            outcomes.Add(Model.PropertyUpdateResult.Updated(name));
            return;
        }

        if (targetType == typeof(XhtmlString))
        {
            string? existing = (property.GetValue(content) as XhtmlString)?.ToString();
            property.SetValue(content, new XhtmlString(Append(existing, TextOf(value))));
            outcomes.Add(Model.PropertyUpdateResult.Updated(name));
            return;
        }

        if (targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(ItemCollection<>))
        {
            // Both the existing entries and the additions are reduced to text first.
            // ConvertToItemCollection then converts each text back to the collection's element
            // type.
            List<object?> merged = MergedItems(property.GetValue(content), value);
            property.SetValue(content, ConvertToItemCollection(merged, targetType));
            outcomes.Add(Model.PropertyUpdateResult.Updated(name));
            return;
        }

        outcomes.Add(Model.PropertyUpdateResult.Failed(name, $"'{name}' is a {targetType.Name}, which holds one indivisible value, so there is nothing for Append to add to. Ask for Replace on this property if the new value is meant to take its place. Nothing was written."));
    }

    /// <summary>
    /// Existing entries keep their order; additions already present (compared case-insensitively) are not
    /// added again.
    /// </summary>
    private static List<object?> MergedItems(object? existing, object? addition)
    {
        List<object?> merged = new();
        HashSet<string?> seenEntries = new(StringComparer.OrdinalIgnoreCase);
        foreach (string? entry in EntriesOf(existing).Concat(EntriesOf(addition)))
        {
            if (seenEntries.Add(entry))
            {
                merged.Add(entry);
            }
        }

        return merged;
    }

    /// <summary>
    /// What Append and Remove both read a value as: one text entry per item. A JSON array becomes its
    /// elements, any other JSON value and any scalar becomes one entry.
    /// </summary>
    private static IEnumerable<string?> EntriesOf(object? value)
    {
        if (value is null)
        {
            yield break;
        }

        if (value is string text)
        {
            yield return text;
            yield break;
        }

        if (value is System.Text.Json.JsonElement json)
        {
            if (json.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (System.Text.Json.JsonElement element in json.EnumerateArray())
                {
                    yield return TextOf(element);
                }

                yield break;
            }

            yield return TextOf(json);
            yield break;
        }

        // Any other collection gives one text entry per non-null item.
        if (value is IEnumerable items)
        {
            foreach (object? item in items)
            {
                if (item is not null)
                {
                    yield return TextOf(item);
                }
            }

            yield break;
        }

        yield return TextOf(value);
    }

    /// <summary>
    /// Takes the given entries out of a list property. A text or scalar property holds one indivisible value,
    /// so Remove is refused for it.
    /// </summary>
    private static void RemoveFromProperty(IContent content, PropertyInfo property, string name, object? value, List<Model.PropertyUpdateResult> outcomes)
    {
        Type targetType = property.PropertyType;
        if (targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(ItemCollection<>))
        {
            List<object?> remaining = FilteredItems(property.GetValue(content), value);
            property.SetValue(content, ConvertToItemCollection(remaining, targetType));
            outcomes.Add(Model.PropertyUpdateResult.Updated(name));
            return;
        }

        string kind = targetType == typeof(string) || targetType == typeof(XhtmlString)
            ? "a text property"
            : $"a {targetType.Name}";
        outcomes.Add(Model.PropertyUpdateResult.Failed(
            name,
            $"'{name}' is {kind}, so Remove cannot selectively take entries out of it. Ask for Replace to set the whole value. Nothing was written."));
    }

    /// <summary>
    /// Exact, case-insensitive match on each entry's text, never a partial match.
    /// </summary>
    private static List<object?> FilteredItems(object? existing, object? removal)
    {
        HashSet<string?> unwanted = new(EntriesOf(removal), StringComparer.OrdinalIgnoreCase);
        List<object?> kept = new();
        foreach (string? entry in EntriesOf(existing))
        {
            if (!unwanted.Contains(entry))
            {
                kept.Add(entry);
            }
        }

        return kept;
    }

    /// <summary>
    /// The text an Append or Remove reads a value as.
    /// </summary>
    private static string TextOf(object? value)
    {
        return value switch
        {
            null => string.Empty,
            string text => text,
            System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.String } json => json.GetString() ?? string.Empty,
            System.Text.Json.JsonElement json => json.ToString(),
            _ => value.ToString() ?? string.Empty
        };
    }

    /// <summary>
    /// The additional-properties model accepts a few aliases for the SEO text fields, which the content exposes
    /// only as read-only properties; they are written the way the typed SEO fields are and reported under the
    /// name asked.
    /// </summary>
    private static bool TryApplySeoAlias(IContent content, string name, object? value, UpdateCatalogContentModel model, List<Model.PropertyUpdateResult> outcomes)
    {
        if (!SeoAliases.TryGetValue(name, out SeoField field))
        {
            return false;
        }

        if (content is not ISearchEngineInformation target)
        {
            outcomes.Add(Model.PropertyUpdateResult.NotApplicable(name, TypeNameOf(content), SeoAppliesTo));
            return true;
        }

        // Unlike typed properties, the alias path does not consult the language editability before
        // writing.
        SetSeoField(target, field, TextOf(value), name, model.ModeFor(name), outcomes);
        return true;
    }

    /// <summary>
    /// Coerces model-supplied values into CLR types that Episerver's typed properties actually expect.
    ///
    /// Without this, e.g. a <c>string</c> going into a <c>PropertyXhtmlString</c> would end up inside the
    /// XhtmlString as the raw string and later fail at render with <c>new XhtmlString(object)</c> being invalid.
    /// </summary>
    private static object? ConvertValueToPropertyType(object? value, Type targetType, Func<object?>? currentValue = null)
    {
        if (value is null)
        {
            return null;
        }

        // Models supply values as JSON, whose values arrive as System.Text.Json elements that no
        // conversion below recognises, so they are unpacked first.
        if (value is System.Text.Json.JsonElement json)
        {
            // A JSON object sent to a text property is not treated as a composite; FlattenJson
            // keeps it as its raw JSON text.
            if (json.ValueKind == System.Text.Json.JsonValueKind.Object && !HoldsText(targetType))
            {
                // An object is written field by field onto the destination's own type.
                return PopulateComposite(json, targetType, currentValue);
            }

            value = FlattenJson(json, targetType);
            if (value is null)
            {
                return null;
            }
        }

        if (targetType == typeof(XhtmlString))
        {
            return new XhtmlString(value.ToString()!);
        }

        if (targetType == typeof(ContentReference))
        {
            // Text that does not parse as a reference gives null, and the caller writes that null
            // to the property.
            return ContentReference.TryParse(value.ToString(), out ContentReference? link)
                ? link
                : null;
        }

        if (targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(ItemCollection<>))
        {
            return ConvertToItemCollection(value, targetType);
        }

        // A nullable target converts to its underlying type; the null case was already handled at
        // the top.
        if (targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(Nullable<>))
        {
            Type? underlying = Nullable.GetUnderlyingType(targetType);
            if (underlying is not null)
            {
                return ConvertValue(value, underlying);
            }
        }

        if (targetType.IsPrimitive || targetType == typeof(string) || targetType == typeof(decimal)
            || targetType == typeof(DateTime) || targetType == typeof(Guid))
        {
            return ConvertValue(value, targetType);
        }

        // A value already of the target type, such as a list element that is already a JsonElement
        // for an object target, passes through unchanged.
        if (targetType.IsInstanceOfType(value))
        {
            return value;
        }

        // A shape no branch above recognised is refused rather than handed to the framework unconverted.
        throw new InvalidOperationException(
            $"A {targetType.Name} cannot be built from the {DescribeKind(value)} sent. Nothing was written.");
    }

    /// <summary>
    /// Destinations that take any JSON as text rather than as a composite or a list.
    /// </summary>
    private static bool HoldsText(Type targetType)
    {
        return targetType == typeof(string) || targetType == typeof(XhtmlString);
    }

    /// <summary>
    /// A scalar becomes its CLR value; an array becomes a list of its elements unless the destination is text;
    /// anything else is kept as its raw JSON text.
    /// </summary>
    private static object? FlattenJson(System.Text.Json.JsonElement json, Type targetType)
    {
        switch (json.ValueKind)
        {
            case System.Text.Json.JsonValueKind.String:
                return json.GetString();

            case System.Text.Json.JsonValueKind.Number:
                return json.TryGetInt64(out long integer) ? integer : json.GetDecimal();

            case System.Text.Json.JsonValueKind.True:
                return true;

            case System.Text.Json.JsonValueKind.False:
                return false;

            case System.Text.Json.JsonValueKind.Null:
                return null;

            // For a text target an array is not split; it falls to the default arm and is kept as
            // its raw JSON text, brackets included.
            case System.Text.Json.JsonValueKind.Array when !HoldsText(targetType):
                return json.EnumerateArray().Select(element => (object)element).ToList();

            default:
                return json.GetRawText();
        }
    }

    /// <summary>
    /// Writes each named JSON value onto the writable property of that name (case-insensitive) on a copy of
    /// what is there now, so fields not supplied keep their values. A name with no writable property is
    /// refused.
    /// </summary>
    private static object? PopulateComposite(System.Text.Json.JsonElement json, Type targetType, Func<object?>? currentValue)
    {
        Type compositeType = Nullable.GetUnderlyingType(targetType) ?? targetType;
        object target = WritableCompositeOf(compositeType, currentValue?.Invoke());
        foreach (System.Text.Json.JsonProperty supplied in json.EnumerateObject())
        {
            PropertyInfo? field = compositeType.GetProperty(supplied.Name, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
            if (field is null || !field.CanWrite || field.GetIndexParameters().Length != 0)
            {
                throw new InvalidOperationException(
                    $"'{compositeType.Name}' has no field named '{supplied.Name}' that can be written. " +
                    $"Its fields are: {WritableFieldNamesOf(compositeType)}. Nothing was written.");
            }

            field.SetValue(target, ConvertValueToPropertyType(supplied.Value, field.PropertyType, () => field.GetValue(target)));
        }

        return target;
    }

    /// <summary>
    /// A writable clone of the current block when there is one of the right type, otherwise a new instance.
    /// </summary>
    private static object WritableCompositeOf(Type compositeType, object? currentValue)
    {
        if (currentValue is BlockData block)
        {
            BlockData copy = block.CreateWritableClone();
            if (compositeType.IsInstanceOfType(copy))
            {
                return copy;
            }
        }

        if (compositeType.IsAbstract || compositeType.GetConstructor(Type.EmptyTypes) is null)
        {
            throw new InvalidOperationException(
                $"A {compositeType.Name} cannot be built from the fields sent, because it has no parameterless constructor. Nothing was written.");
        }

        return Activator.CreateInstance(compositeType)!;
    }

    /// <summary>
    /// Lists the writable, non-indexer property names for the error message, or "(none)" when there
    /// are none.
    /// </summary>
    private static string WritableFieldNamesOf(Type compositeType)
    {
        List<string> fields = compositeType.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0)
            .Select(p => p.Name)
            .ToList();
        return fields.Count > 0 ? string.Join(", ", fields) : "(none)";
    }

    private static string DescribeKind(object value)
    {
        return value is IEnumerable and not string ? "list of values" : $"{value.GetType().Name} value";
    }

    /// <summary>
    /// A lone string is taken as a list of one entry. For a list, null items and items that
    /// convert to null are skipped, and every other item is converted to the element type and
    /// added.
    /// </summary>
    private static object ConvertToItemCollection(object value, Type targetType)
    {
        Type elementType = targetType.GetGenericArguments()[0];
        object collection = Activator.CreateInstance(targetType)!;
        if (value is string)
        {
            value = new[] { value };
        }

        if (value is IEnumerable enumerable)
        {
            foreach (object? item in enumerable)
            {
                if (item is null)
                {
                    continue;
                }

                object? converted = ConvertValueToPropertyType(item, elementType);
                if (converted is not null)
                {
                    ((IList)collection).Add(converted);
                }
            }
        }

        return collection;
    }

    /// <summary>
    /// Converts between CLR primitives that System.Convert.ChangeType can't bridge (decimal -> long, etc).
    /// </summary>
    private static object ConvertValue(object value, Type targetType)
    {
        if (value.GetType() == targetType)
        {
            return value;
        }

        string text = value.ToString()!;
        if (targetType == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
        if (targetType == typeof(long)) return long.Parse(text, CultureInfo.InvariantCulture);
        if (targetType == typeof(short)) return short.Parse(text, CultureInfo.InvariantCulture);
        if (targetType == typeof(byte)) return byte.Parse(text, CultureInfo.InvariantCulture);
        // bool.Parse accepts "True" and "true" alike, which covers the text form of a CLR bool.
        if (targetType == typeof(bool)) return bool.Parse(text);
        if (targetType == typeof(decimal)) return decimal.Parse(text, CultureInfo.InvariantCulture);
        if (targetType == typeof(double)) return double.Parse(text, CultureInfo.InvariantCulture);
        if (targetType == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
        if (targetType == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture);
        if (targetType == typeof(Guid)) return Guid.Parse(text);
        if (targetType == typeof(string)) return text;
        return Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Children are read through the loader with the catalog loader options for the given language;
    /// a null language is passed through to CatalogLoaderOptions.For.
    /// </summary>
    private IEnumerable<T> LoadChildren<T>(ContentReference parentLink, CultureInfo? language = null) where T : IContentData
    {
        return contentLoader.GetChildren<T>(parentLink, CatalogLoaderOptions.For(language));
    }

    private bool TryLoadContent<T>(ContentReference contentLink, CultureInfo? language, [NotNullWhen(true)] out T? content)
        where T : class, IContentData
    {
        return TryLoadContentThrough(contentLoader, contentLink, language, out content);
    }

    private T LoadContent<T>(ContentReference contentLink, CultureInfo? language = null) where T : class, IContentData
    {
        if (!TryLoadContent(contentLink, language, out T? content))
        {
            throw new ContentNotFoundException(contentLink);
        }

        return content;
    }

    /// <summary>
    /// Reads the content through the repository, which the write path saves through.
    /// </summary>
    private CatalogContentBase LoadContentForWriting(ContentReference contentLink)
    {
        if (!TryLoadContentThrough(contentRepository, contentLink, null, out CatalogContentBase? content))
        {
            throw new ContentNotFoundException(contentLink);
        }

        return content;
    }

    /// <summary>
    /// Default binding first, then the most recently saved version of the item.
    /// </summary>
    private bool TryLoadContentThrough<T>(IContentLoader loader, ContentReference contentLink, CultureInfo? language, [NotNullWhen(true)] out T? content)
        where T : class, IContentData
    {
        content = null;
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            return false;
        }

        if (loader.TryGet(contentLink, CatalogLoaderOptions.For(language), out content) && content is not null)
        {
            return true;
        }

        return TryLoadLatestVersion(loader, contentLink, out content);
    }

    private bool TryLoadLatestVersion<T>(IContentLoader loader, ContentReference contentLink, [NotNullWhen(true)] out T? content)
        where T : class, IContentData
    {
        content = null;

        var filter = new VersionFilter
        {
            ContentLink = contentLink,
            ExcludeDeleted = true,
            SortColumn = VersionSortColumn.Saved,
            SortDirection = VersionSortDirection.Descending
        };

        // Only the first MaxVersionsScanned rows are read. They are sorted again locally, so
        // versions saved at the same moment are ordered by WorkID, and the higher WorkID counts as
        // newer.
        ContentVersion? latest = (contentVersionRepository.List(filter, 0, MaxVersionsScanned, out _) ?? Array.Empty<ContentVersion>())
            .OrderByDescending(version => version.Saved)
            .ThenByDescending(version => version.ContentLink.WorkID)
            .FirstOrDefault();

        return latest is not null && loader.TryGet(latest.ContentLink, out content) && content is not null;
    }

    /// <summary>
    /// A catalog is deleted permanently, with its descendants forced, and needs Delete rights.
    /// Every other shape is archived, so it can be restored from the catalog archive. The status
    /// text is what RemoveContent reports to the caller.
    /// </summary>
    private (string code, bool isPermanentDelete, string status) PerformRemoval(CatalogContentBase content, ContentReference contentReference)
    {
        string code = CodeOf(content);

        if (content is CatalogContent)
        {
            contentRepository.Delete(contentReference, true, AccessLevel.Delete);
            return (code, true, $"Catalog '{content.Name}' has been permanently deleted.");
        }
        else
        {
            catalogArchive.ArchiveContent(contentReference);
            return (code, false, $"Content '{content.Name}' (Code: {code}) has been archived and can be restored from the catalog archive.");
        }
    }

    /// <summary>
    /// Reads the type flags off the item type filter. Matching is deliberately loose — "variant" also
    /// admits "variation" — and an empty string means "no narrowing", not "match nothing".
    /// </summary>
    private static (bool products, bool variants, bool bundles, bool packages) ParseItemTypeFilter(string? itemTypeFilter)
    {
        if (string.IsNullOrWhiteSpace(itemTypeFilter))
        {
            return (true, true, true, true);
        }

        string normalized = itemTypeFilter.ToLowerInvariant();
        return (normalized.Contains("product"),
                normalized.Contains("variant") || normalized.Contains("variation"),
                normalized.Contains("bundle"),
                normalized.Contains("package"));
    }

    /// <summary>
    /// Any value other than the four known words gives null. ValidateSearchCriteria turns a
    /// non-blank unknown value into an error, so inside a scan null always means "no status
    /// filter".
    /// </summary>
    private static string? NormalizeStatusFilter(string? statusFilter)
    {
        if (string.IsNullOrWhiteSpace(statusFilter))
        {
            return null;
        }

        string normalized = statusFilter.Trim().ToLowerInvariant();
        if (normalized is not ("active" or "inactive" or "published" or "unpublished"))
        {
            return null;
        }

        return normalized;
    }

    /// <summary>
    /// The checks run cheapest first; the attribute filters, which use reflection and record
    /// recognised names, run last. The type filter applies only to entries, so nodes pass it.
    /// </summary>
    private static bool MatchesInMemoryFilters(CatalogContentBase content, CatalogSearchScanContext context)
    {
        if (context.HasItemTypeFilter && content is EntryContentBase entry && !MatchesTypeFilter(entry, context))
        {
            return false;
        }

        if (!MatchesStatusFilter(content, context.StatusFilter, context.Now))
        {
            return false;
        }

        if (!MatchesQueryFilter(content, context))
        {
            return false;
        }

        return MatchesAttributeFilters(content, context);
    }

    /// <summary>
    /// Products and variants are told apart by model type, and bundles and packages by a substring
    /// of the type name. One entry can meet several flags, and matching any flag that is switched
    /// on is enough.
    /// </summary>
    private static bool MatchesTypeFilter(EntryContentBase entry, CatalogSearchScanContext context)
    {
        Type modelType = entry.GetType();
        bool isProduct = typeof(ProductContent).IsAssignableFrom(modelType) && !typeof(VariationContent).IsAssignableFrom(modelType);
        bool isVariant = typeof(VariationContent).IsAssignableFrom(modelType);
        bool isBundle = modelType.Name.Contains("Bundle", StringComparison.OrdinalIgnoreCase);
        bool isPackage = modelType.Name.Contains("Package", StringComparison.OrdinalIgnoreCase);

        return (isProduct && context.IncludeProducts)
            || (isVariant && context.IncludeVariants)
            || (isBundle && context.IncludeBundles)
            || (isPackage && context.IncludePackages);
    }

    private static bool MatchesStatusFilter(IContent content, string? statusFilter, DateTime now)
    {
        if (statusFilter is null)
        {
            return true;
        }

        (bool isPublished, bool isActive) = ResolvePublicationState(content, now);
        return statusFilter switch
        {
            "active" => isActive,
            "inactive" => !isActive,
            "published" => isPublished,
            "unpublished" => !isPublished,
            _ => true,
        };
    }

    /// <summary>
    /// Content that is not versionable counts as published and active. Otherwise, active means
    /// published and also inside the publish window at the scan's fixed time.
    /// </summary>
    private static (bool isPublished, bool isActive) ResolvePublicationState(IContent content, DateTime now)
    {
        if (content is not IVersionable versionable)
        {
            return (true, true);
        }

        bool isPublished = versionable.Status == VersionStatus.Published;
        bool isActive = isPublished && IsWithinPublishDateRange(versionable.StartPublish, versionable.StopPublish, now);
        return (isPublished, isActive);
    }

    /// <summary>
    /// The query was lowercased once in CreateScanContext; ContainsText also compares without
    /// regard to case. The code, name and display name are tried before the reflected text
    /// properties, so a typical hit costs no reflection reads.
    /// </summary>
    private static bool MatchesQueryFilter(CatalogContentBase content, CatalogSearchScanContext context)
    {
        if (!context.HasTextPredicate)
        {
            return true;
        }

        string comparisonQuery = context.NormalizedQuery;

        if (ContainsText(GetCatalogCode(content), comparisonQuery)
            || ContainsText(content.Name, comparisonQuery))
        {
            return true;
        }

        string? displayName = GetCatalogDisplayName(content);
        if (ContainsText(displayName, comparisonQuery))
        {
            return true;
        }

        foreach (PropertyInfo property in ResolveSearchableTextProperties(content.GetType()))
        {
            if (ContainsText(ReadPropertyAsText(property, content), comparisonQuery))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Every attribute must match. A key the content type lacks rejects the item.
    /// RecognisedAttributes is filled for all items of the scan together, so a key is reported as
    /// unrecognised only if no item inspected had it.
    /// </summary>
    private static bool MatchesAttributeFilters(CatalogContentBase content, CatalogSearchScanContext context)
    {
        if (context.Attributes.Count == 0)
        {
            return true;
        }

        Dictionary<string, PropertyInfo> filterable = ResolveFilterableProperties(content.GetType());
        foreach (AttributeFilter attribute in context.Attributes)
        {
            if (!filterable.TryGetValue(attribute.NormalizedKey, out PropertyInfo? property))
            {
                // Not a property this content has; the caller learns which names were unrecognised.
                return false;
            }

            context.RecognisedAttributes.Add(attribute.NormalizedKey);
            if (!AttributeValueMatches(property, content, attribute.Value))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Equality for booleans, dates and numbers, containment for text and lists. Numbers compare numerically
    /// rather than by their string form, so "9" matches 9.0 or 09 alike.
    /// </summary>
    private static bool AttributeValueMatches(PropertyInfo property, object content, string sought)
    {
        object? actual;
        try
        {
            actual = property.GetValue(content);
        }
        catch (Exception)
        {
            return false;
        }

        if (actual is null)
        {
            return string.IsNullOrEmpty(sought);
        }

        switch (actual)
        {
            case string text:
                return ContainsText(text, sought);

            case bool flag:
                return bool.TryParse(sought, out bool wanted) && flag == wanted;

            case DateTime moment:
                return DateTime.TryParse(sought, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime expected) && moment.Date == expected.Date;

            case XhtmlString xhtml:
                return ContainsText(xhtml.ToHtmlString(), sought);

            case ContentReference reference:
                return ContainsText(reference.ToString(), sought);

            // Strings were handled above, so this arm only sees real collections; one item whose
            // text contains the sought value is enough.
            case System.Collections.IEnumerable items:
                return items.Cast<object?>().Any(item => ContainsText(item?.ToString(), sought));

            default:
                if (!IsNumeric(actual))
                {
                    return ContainsText(actual.ToString(), sought);
                }

                return NumbersMatch(actual, sought);
        }
    }

    /// <summary>
    /// Both sides are parsed as decimals in the invariant culture with NumberStyles.Any. So "1,000"
    /// matches 1000 and " 9 " matches 9. Sought text that is not a number matches nothing.
    /// </summary>
    private static bool NumbersMatch(object actual, string sought)
    {
        if (!decimal.TryParse(sought, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal expected))
        {
            return false;
        }

        return decimal.TryParse(Convert.ToString(actual, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal value)
            && value == expected;
    }

    private static bool IsNumeric(object value)
    {
        return value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal;
    }

    /// <summary>
    /// Null or empty text never matches anything, even an empty sought value.
    /// </summary>
    private static bool ContainsText(string? value, string sought)
    {
        return !string.IsNullOrEmpty(value) && value.Contains(sought, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads a property as text directly from the loaded content.
    /// </summary>
    private static string? ReadPropertyAsText(PropertyInfo property, object content)
    {
        try
        {
            object? value = property.GetValue(content);
            return value switch
            {
                null => null,
                XhtmlString xhtml => xhtml.ToHtmlString(),
                _ => value.ToString(),
            };
        }
        catch (Exception)
        {
            // One property that refuses to be read is not a reason to refuse the item.
            return null;
        }
    }

    private static string GetCatalogCode(CatalogContentBase content)
    {
        return content switch
        {
            EntryContentBase entry => entry.Code ?? string.Empty,
            NodeContent node => node.Code ?? string.Empty,
            // A catalog has no code, so its name stands in for one.
            CatalogContent catalog => catalog.Name ?? string.Empty,
            _ => string.Empty,
        };
    }

    /// <summary>
    /// The display name the Catalog UI shows for a node or entry, falling back to the name.
    /// </summary>
    private static string GetCatalogDisplayName(CatalogContentBase content)
    {
        return content switch
        {
            EntryContentBase entry => entry.DisplayName ?? content.Name ?? string.Empty,
            NodeContent node => node.DisplayName ?? content.Name ?? string.Empty,
            _ => content.Name ?? string.Empty,
        };
    }

    private static PropertyInfo[] ResolveSearchableTextProperties(Type contentType)
    {
        return SearchableTextPropertyCache.GetOrAdd(contentType, static type => type
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(property => property.CanRead
                && property.GetIndexParameters().Length == 0
                && !NonSearchableTextProperties.Contains(property.Name)
                // Only text shapes take part in the text query; exact values belong to the attribute filters.
                && (property.PropertyType == typeof(string) || property.PropertyType == typeof(XhtmlString)))
            .ToArray());
    }

    /// <summary>
    /// Each name is added only once, without regard to case, so the first property with a given
    /// name is kept. The cached map is the same one every scan of that type uses.
    /// </summary>
    private static Dictionary<string, PropertyInfo> ResolveFilterableProperties(Type contentType)
    {
        return FilterablePropertyCache.GetOrAdd(contentType, static type =>
        {
            Dictionary<string, PropertyInfo> properties = new(StringComparer.OrdinalIgnoreCase);
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (property.CanRead && property.GetIndexParameters().Length == 0)
                {
                    properties.TryAdd(property.Name, property);
                }
            }

            return properties;
        });
    }

    /// <summary>
    /// Catalogs are filtered by read access first. Each visible one is then loaded again for its
    /// details, and the count of hidden catalogs is passed through.
    /// </summary>
    public FilteredResult<CatalogDetails> GetAllCatalogs()
    {
        ContentReference rootLink = referenceConverter.GetRootLink();
        IEnumerable<CatalogContent> catalogs = LoadChildren<CatalogContent>(rootLink);
        FilteredResult<CatalogContent> visible = accessEvaluator.FilterReadable(catalogs);
        return new FilteredResult<CatalogDetails>(visible.Items.Select(c => GetCatalogDetails(c.ContentLink)).ToList(), visible.WithheldCount);
    }

    /// <summary>
    /// It returns null both when the item is missing and when its catalog is not readable. Callers
    /// therefore cannot tell an unreadable item from one that does not exist.
    /// </summary>
    public object? GetContentDetails(ContentReference contentLink, CultureInfo? language = null)
    {
        if (!TryLoadContent(contentLink, language, out CatalogContentBase? content) || !NewCatalogGate().CanRead(content.CatalogId))
        {
            return null;
        }

        return BuildContentDetails(contentLink, language);
    }

    /// <summary>
    /// The content type comes from the reference converter rather than from loaded content. A link
    /// of any other catalog type throws NotSupportedException.
    /// </summary>
    private object BuildContentDetails(ContentReference contentLink, CultureInfo? language, bool includeAssociations = true)
    {
        CatalogContentType type = referenceConverter.GetContentType(contentLink);
        return type switch
        {
            CatalogContentType.Catalog => GetCatalogDetails(contentLink, language),
            CatalogContentType.CatalogNode => GetNodeDetails(contentLink, language),
            CatalogContentType.CatalogEntry => GetEntryDetails(contentLink, language, includeAssociations),
            _ => throw new NotSupportedException($"Content type {type} is not supported"),
        };
    }

    /// <summary>
    /// An unreadable or missing item gives ContentVersionsResult.None. Otherwise the versions are
    /// sorted: master-language versions first, then by language name, then newest first with WorkID
    /// breaking ties. The total is at least the number listed, even when the repository reports
    /// less.
    /// </summary>
    public ContentVersionsResult GetContentVersions(ContentReference contentLink)
    {
        if (!TryLoadContent(contentLink, null, out CatalogContentBase? content) || !NewCatalogGate().CanRead(content.CatalogId))
        {
            return ContentVersionsResult.None;
        }

        VersionFilter filter = new()
        {
            ContentLink = contentLink.ToReferenceWithoutVersion(),
            ExcludeDeleted = true,
            SortColumn = VersionSortColumn.Saved,
            SortDirection = VersionSortDirection.Descending
        };

        IEnumerable<ContentVersion> versions = contentVersionRepository.List(filter, 0, MaxVersionsListed, out int totalMatching)
            ?? Array.Empty<ContentVersion>();

        // The master language is the content's own MasterLanguage property, not a flag on the version row.
        string masterLanguage = MasterLanguageOf(content).Name;
        List<ContentVersionInfo> infos = versions
            .OrderByDescending(version => IsMasterBranch(version, masterLanguage))
            .ThenBy(version => version.LanguageBranch, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(version => version.Saved)
            .ThenByDescending(version => version.ContentLink.WorkID)
            .Select(version => Describe(version, masterLanguage))
            .ToList();

        return new(infos, Math.Max(totalMatching, infos.Count));
    }

    /// <summary>
    /// A version counts as master when it carries the flag or when its language equals the
    /// content's master language name.
    /// </summary>
    private static bool IsMasterBranch(ContentVersion version, string masterLanguage)
    {
        return version.IsMasterLanguageBranch || string.Equals(version.LanguageBranch, masterLanguage, StringComparison.OrdinalIgnoreCase);
    }

    private static ContentVersionInfo Describe(ContentVersion version, string masterLanguage)
    {
        return new()
        {
            ContentLink = version.ContentLink?.ToString() ?? string.Empty,
            WorkId = version.ContentLink?.WorkID ?? 0,
            Language = version.LanguageBranch,
            IsMasterLanguageBranch = IsMasterBranch(version, masterLanguage),
            Status = GetFriendlyStatusName(version.Status),
            IsCommonDraft = version.IsCommonDraft,
            Name = version.Name,
            Saved = version.Saved,
            SavedBy = version.SavedBy,
            StatusChangedBy = version.StatusChangedBy
        };
    }

    /// <summary>
    /// A code that resolves to no link returns null without loading anything.
    /// </summary>
    public object? GetContentByCode(string code, CultureInfo? language = null)
    {
        ContentReference contentLink = referenceConverter.GetContentLink(code);

        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            return null;
        }

        // Through the gated details read, so an entry in an unreadable catalog is not returned by its code.
        return GetContentDetails(contentLink, language);
    }

    /// <summary>
    /// Walks every readable catalog and collects details for each item whose name contains the
    /// text. It stops at MaxVersionsScanned matches or MaxItemsToInspect inspected items, whichever
    /// comes first. The withheld count is always 0, because unreadable catalogs are skipped before
    /// the scan.
    /// </summary>
    public FilteredResult<object> GetContentByName(string name, CultureInfo? language = null)
    {
        CatalogAccessGate gate = NewCatalogGate();

        // A user with no readable catalog is told so rather than given an empty result.
        gate.EnsureAnyCatalogReadable();

        List<object> results = [];
        int inspectedItems = 0;
        ContentReference rootLink = referenceConverter.GetRootLink();
        IEnumerable<CatalogContent> catalogs = LoadChildren<CatalogContent>(rootLink)
            .Where(c => gate.CanRead(c.CatalogId));
        foreach (CatalogContent catalog in catalogs)
        {
            if (ScanForMatchingContent(catalog, name, language, results, ref inspectedItems,
                    MaxVersionsScanned, MaxItemsToInspect))
            {
                break;
            }
        }

        return new(results, 0);
    }

    /// <summary>
    /// The inspection count is passed by ref, so one cap covers all catalogs, and the catalog
    /// itself counts as an item. Each descendant is loaded one by one. Entry matches leave out
    /// associations, which saves a read for each match. It returns true when either limit stops the
    /// scan.
    /// </summary>
    private bool ScanForMatchingContent(CatalogContent catalog, string name, CultureInfo? language, List<object> results, ref int inspectedItems, int maxResults, int maxItemsToInspect)
    {
        inspectedItems++;
        if (inspectedItems > maxItemsToInspect)
        {
            return true;
        }

        if (catalog.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
        {
            results.Add(GetCatalogDetails(catalog.ContentLink, language));
            if (results.Count >= maxResults)
            {
                return true;
            }
        }

        foreach (ContentReference child in contentLoader.GetDescendents(catalog.ContentLink))
        {
            inspectedItems++;
            if (inspectedItems > maxItemsToInspect)
            {
                return true;
            }

            if (TryLoadContent(child, language, out CatalogContentBase? content)
                && content.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
            {
                results.Add(BuildContentDetails(content.ContentLink, language, false));
                if (results.Count >= maxResults)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The first match together with the number of matches counted, up to the inspection cap.
    /// </summary>
    public CatalogContentNameMatch GetFirstContentByName(string name, string? contentType = null, CultureInfo? language = null)
    {
        NameScanState state = ScanByNameAndType(name, contentType, 0);
        return new(
            state.FirstMatch == null ? null : BuildContentDetails(state.FirstMatch, language),
            state.MatchCount);
    }

    /// <summary>
    /// Ordered so that the answer depends on nothing the user did not say: an exact code, then an exact
    /// id, then a name that matches exactly one item after gating, then a name that matches several —
    /// which is reported as ambiguous with candidates rather than settled by whichever came first.
    /// A type hint narrows a name match only.
    /// </summary>
    public CatalogContentResolution ResolveContent(string identifier, string? contentType = null, CultureInfo? language = null)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return CatalogContentResolution.NotFound;
        }

        identifier = identifier.Trim();

        // Routed through the gated details read, not the bare link resolution.
        if (GetContentByCode(identifier, language) is { } byCode &&
            !ContentReference.IsNullOrEmpty(ContentLinkOf(byCode)))
        {
            return CatalogContentResolution.Resolved(ContentLinkOf(byCode));
        }

        if (ContentReference.TryParse(identifier, out ContentReference? reference) && !ContentReference.IsNullOrEmpty(reference))
        {
            if (GetContentDetails(reference, language) is { } byId &&
                !ContentReference.IsNullOrEmpty(ContentLinkOf(byId)))
            {
                return CatalogContentResolution.Resolved(ContentLinkOf(byId));
            }
        }

        NameScanState state = ScanByNameAndType(identifier, contentType, 10);
        return state.MatchCount switch
        {
            0 => CatalogContentResolution.NotFound,
            1 => CatalogContentResolution.Resolved(state.FirstMatch!),
            _ => CatalogContentResolution.Ambiguous(state.MatchCount, state.Candidates),
        };
    }

    /// <summary>
    /// Pulls the link out of whichever details model came back; an unknown model or a null link
    /// gives an empty reference.
    /// </summary>
    private static ContentReference ContentLinkOf(object details)
    {
        ContentReference? link = details switch
        {
            CatalogDetails c => c.ContentLink,
            NodeDetails n => n.ContentLink,
            EntryDetails e => e.ContentLink,
            _ => ContentReference.EmptyReference,
        };
        return link ?? ContentReference.EmptyReference;
    }

    /// <summary>
    /// Requires at least one readable catalog and scans only readable catalogs. Catalogs are
    /// scanned in the order the loader returns them until the inspection cap stops the scan.
    /// </summary>
    private NameScanState ScanByNameAndType(string name, string? contentType, int maxCandidates)
    {
        CatalogAccessGate gate = NewCatalogGate();
        gate.EnsureAnyCatalogReadable();

        NameScanState state = new(maxCandidates);
        ContentReference rootLink = referenceConverter.GetRootLink();
        IEnumerable<CatalogContent> catalogs = LoadChildren<CatalogContent>(rootLink)
            .Where(c => gate.CanRead(c.CatalogId));
        foreach (CatalogContent catalog in catalogs)
        {
            if (CountMatchingContent(catalog, name, contentType, state, MaxItemsToInspect))
            {
                break;
            }
        }

        return state;
    }

    /// <summary>
    /// Counts every match in the catalog; the only stop is the shared inspection cap, reported by
    /// returning true.
    /// </summary>
    private bool CountMatchingContent(CatalogContent catalog, string name, string? contentType, NameScanState state, int maxItemsToInspect)
    {
        state.InspectedItems++;
        if (state.InspectedItems > maxItemsToInspect)
        {
            return true;
        }

        if (catalog.Name.Contains(name, StringComparison.OrdinalIgnoreCase)
            && MatchesRequestedType(catalog, contentType))
        {
            state.Record(catalog);
        }

        foreach (ContentReference child in contentLoader.GetDescendents(catalog.ContentLink))
        {
            state.InspectedItems++;
            if (state.InspectedItems > maxItemsToInspect)
            {
                return true;
            }

            if (TryLoadContent(child, null, out CatalogContentBase? content)
                && content.Name.Contains(name, StringComparison.OrdinalIgnoreCase)
                && MatchesRequestedType(content, contentType))
            {
                state.Record(content);
            }
        }

        return false;
    }

    /// <summary>
    /// Example: "node, product" accepts a category or a product that is not a variant. A hint made
    /// only of commas or spaces splits into nothing and accepts every type.
    /// </summary>
    private static bool MatchesRequestedType(CatalogContentBase content, string? contentType)
    {
        if (string.IsNullOrWhiteSpace(contentType))
        {
            return true;
        }

        // Comma-separated alternatives; any one matching is enough.
        string[] wanted = contentType.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (wanted.Length is 0)
        {
            return true;
        }

        return wanted.Any(word => MatchesSingleRequestedType(content, word));
    }

    private static bool MatchesSingleRequestedType(CatalogContentBase content, string contentType)
    {
        string wanted = contentType.Trim();
        Type type = content.GetType();

        // "product" excludes variants, which also derive from the product types.
        if (wanted.Equals("catalog", StringComparison.OrdinalIgnoreCase))
        {
            return content is CatalogContent;
        }

        // "node" and "category" both mean a node.
        if (wanted.Equals("node", StringComparison.OrdinalIgnoreCase) || wanted.Equals("category", StringComparison.OrdinalIgnoreCase))
        {
            return content is NodeContent;
        }

        if (wanted.Equals("product", StringComparison.OrdinalIgnoreCase))
        {
            return typeof(ProductContent).IsAssignableFrom(type) && !typeof(VariationContent).IsAssignableFrom(type);
        }

        // Against the type and its base types, so a base model type name matches its subclasses.
        for (Type? candidate = type; candidate is not null; candidate = candidate.BaseType)
        {
            if (string.Equals(candidate.Name, wanted, StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidate.FullName, wanted, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns direct children as links without a version. An empty link, an unloadable parent or
    /// an unreadable catalog all give an empty list. Children that fail to load are skipped without
    /// a message.
    /// </summary>
    public IReadOnlyList<CatalogChild> GetChildren(ContentReference parentLink)
    {
        if (ContentReference.IsNullOrEmpty(parentLink))
        {
            return Array.Empty<CatalogChild>();
        }

        if (!TryLoadContent(parentLink, null, out CatalogContentBase? parent) || !NewCatalogGate().CanRead(parent.CatalogId))
        {
            return Array.Empty<CatalogChild>();
        }

        List<CatalogChild> children = new();
        foreach (ContentReference childLink in ChildLinksOf(parent))
        {
            if (TryLoadContent(childLink, null, out CatalogContentBase? child))
            {
                children.Add(new CatalogChild(child.ContentLink.ToReferenceWithoutVersion(), CodeOf(child), child.Name ?? string.Empty, child.ContentType.ToString()));
            }
        }

        return children;
    }

    /// <summary>
    /// The order of the arms matters, because bundles, packages and variations are all entries. A
    /// bundle or package lists its relation members, a variation has no children, and any other
    /// entry lists its variations. Catalogs and nodes list their tree children.
    /// </summary>
    private IEnumerable<ContentReference> ChildLinksOf(CatalogContentBase parent)
    {
        return parent switch
        {
            BundleContent => relationRepository.GetChildren<BundleEntry>(parent.ContentLink).Select(r => r.Child),
            PackageContent => relationRepository.GetChildren<PackageEntry>(parent.ContentLink).Select(r => r.Child),
            VariationContent => Array.Empty<ContentReference>(),
            EntryContentBase => relationRepository.GetChildren<ProductVariation>(parent.ContentLink).Select(r => r.Child),
            _ => contentRepository.GetChildren<CatalogContentBase>(parent.ContentLink, CatalogLoaderOptions.For(null)).Select(c => c.ContentLink),
        };
    }

    /// <summary>
    /// Validation runs first, so a malformed request fails before any market or catalog lookup. An
    /// unknown market is refused next, and a user with no readable catalog after that.
    /// </summary>
    public CatalogContentSearchOutcome SearchCatalogContent(CatalogContentSearchCriteria criteria)
    {
        ArgumentNullException.ThrowIfNull(criteria);
        ValidateSearchCriteria(criteria);

        IMarket market = ResolveSearchMarket(criteria.MarketId);
        CatalogAccessGate gate = NewCatalogGate();
        gate.EnsureAnyCatalogReadable();

        IReadOnlyList<ContentReference> startingPoints = ResolveSearchStartingPoints(criteria.Parent, gate);
        CatalogSearchScanContext context = CreateScanContext(criteria, market);
        return RunCatalogScan(startingPoints, context, gate);
    }

    /// <summary>
    /// With no market id the current market is used. Otherwise the id is trimmed and matched
    /// without regard to case against every market the service defines.
    /// </summary>
    private IMarket ResolveSearchMarket(string? marketId)
    {
        if (string.IsNullOrWhiteSpace(marketId))
        {
            return currentMarket.GetCurrentMarket();
        }

        string wanted = marketId.Trim();
        IMarket? market = marketService.GetAllMarkets()
            .FirstOrDefault(candidate => candidate.MarketId.Value.Equals(wanted, StringComparison.OrdinalIgnoreCase));
        if (market is null)
        {
            throw new ArgumentException($"Unknown market '{marketId}'. Use the 'commerce_list_market' tool to list the market IDs this site defines.", nameof(marketId));
        }

        return market;
    }

    /// <summary>
    /// Besides the range checks, attribute names are grouped after trimming and without regard to
    /// case, so "Color" and " color" count as a duplicate. The duplicate check runs before the
    /// blank-name check, so two blank names are reported as a duplicate of the empty name.
    /// </summary>
    private static void ValidateSearchCriteria(CatalogContentSearchCriteria criteria)
    {
        if (!HasAnyCriterion(criteria))
        {
            throw new ArgumentException("Supply at least one search criterion: Query, Parent, ItemTypeFilter, StatusFilter, a price bound, an inventory status, or an attribute filter.", nameof(criteria));
        }

        // A null bound compares false with 0m, so an absent bound passes these checks.
        if (criteria.MinPrice < 0m)
        {
            throw new ArgumentException("MinPrice cannot be negative.", nameof(criteria));
        }

        if (criteria.MaxPrice < 0m)
        {
            throw new ArgumentException("MaxPrice cannot be negative.", nameof(criteria));
        }

        if (criteria.MinPrice.HasValue && criteria.MaxPrice.HasValue && criteria.MinPrice > criteria.MaxPrice)
        {
            throw new ArgumentException($"MinPrice ({criteria.MinPrice}) is greater than MaxPrice ({criteria.MaxPrice}); no item can match.", nameof(criteria));
        }

        if (!string.IsNullOrWhiteSpace(criteria.StatusFilter) && NormalizeStatusFilter(criteria.StatusFilter) is null)
        {
            throw new ArgumentException($"Unknown status filter '{criteria.StatusFilter}'. Use active, inactive, published or unpublished.", nameof(criteria));
        }

        IGrouping<string, KeyValuePair<string, string>>? duplicate = criteria.AdditionalParameters
            .GroupBy(pair => pair.Key?.Trim() ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            throw new ArgumentException($"Attribute '{duplicate.Key}' was supplied more than once.", nameof(criteria));
        }

        if (criteria.AdditionalParameters.Keys.Any(string.IsNullOrWhiteSpace))
        {
            throw new ArgumentException("An attribute filter was supplied with no name.", nameof(criteria));
        }
    }

    /// <summary>
    /// The query counts only when it is not blank. A query of "*" still counts here, even though it
    /// sets no text predicate later.
    /// </summary>
    private static bool HasAnyCriterion(CatalogContentSearchCriteria criteria)
    {
        return !string.IsNullOrWhiteSpace(criteria.Query)
            || !ContentReference.IsNullOrEmpty(criteria.Parent)
            || !string.IsNullOrWhiteSpace(criteria.ItemTypeFilter)
            || !string.IsNullOrWhiteSpace(criteria.StatusFilter)
            || criteria.MinPrice.HasValue
            || criteria.MaxPrice.HasValue
            || criteria.InventoryStatus.HasValue
            || criteria.AdditionalParameters.Count > 0;
    }

    /// <summary>
    /// With no parent, every readable catalog becomes a starting point, and unreadable ones are
    /// dropped without a message. A named parent must load and its catalog must be readable, or the
    /// search throws.
    /// </summary>
    private IReadOnlyList<ContentReference> ResolveSearchStartingPoints(ContentReference? parent, CatalogAccessGate gate)
    {
        if (ContentReference.IsNullOrEmpty(parent))
        {
            ContentReference rootLink = referenceConverter.GetRootLink();
            return LoadChildren<CatalogContent>(rootLink)
                .Where(catalog => gate.CanRead(catalog.CatalogId))
                .Select(catalog => catalog.ContentLink)
                .ToList();
        }

        if (!TryLoadContent(parent, null, out CatalogContentBase? parentContent))
        {
            throw new ArgumentException($"Parent '{parent}' was not found.", nameof(parent));
        }

        gate.EnsureCanRead(parentContent.CatalogId);
        return [parent];
    }

    /// <summary>
    /// Example: a page size of 0 becomes 1 and 50000 becomes 10000. For a node search the item
    /// type, price and stock filters are dropped here, and RecordSuppliedFilters reports them as
    /// not applicable.
    /// </summary>
    private CatalogSearchScanContext CreateScanContext(CatalogContentSearchCriteria criteria, IMarket market)
    {
        string normalizedQuery = criteria.Query?.Trim().ToLowerInvariant() ?? string.Empty;
        (bool products, bool variants, bool bundles, bool packages) = ParseItemTypeFilter(criteria.ItemTypeFilter);
        bool isEntrySearch = criteria.Kind == CatalogContentKind.Entry;
        bool hasItemTypeFilter = !string.IsNullOrWhiteSpace(criteria.ItemTypeFilter);

        CatalogSearchScanContext context = new()
        {
            Kind = criteria.Kind,
            Language = criteria.Language,
            MarketId = market.MarketId,
            Currency = market.DefaultCurrency,
            Now = DateTime.UtcNow,
            PageSize = Math.Clamp(criteria.PageSize, 1, MaxSearchResults),
            NormalizedQuery = normalizedQuery,
            HasTextPredicate = normalizedQuery.Length > 0 && normalizedQuery != "*",
            StatusFilter = NormalizeStatusFilter(criteria.StatusFilter),
            IncludeProducts = products,
            IncludeVariants = variants,
            IncludeBundles = bundles,
            IncludePackages = packages,
            HasItemTypeFilter = isEntrySearch && hasItemTypeFilter,
            // Price and stock belong to entries only.
            MinPrice = isEntrySearch ? criteria.MinPrice : null,
            MaxPrice = isEntrySearch ? criteria.MaxPrice : null,
            InventoryStatus = isEntrySearch ? criteria.InventoryStatus : null,
            Attributes = criteria.AdditionalParameters.Select(pair => new AttributeFilter(pair.Key, pair.Value)).ToList()
        };

        RecordSuppliedFilters(criteria, context, isEntrySearch, hasItemTypeFilter);
        return context;
    }

    /// <summary>
    /// Records which filters took part so the caller can see what the results were filtered by.
    /// Attribute names are recorded as applied now and may be moved to the unrecognised list after
    /// the scan.
    /// </summary>
    private static void RecordSuppliedFilters(CatalogContentSearchCriteria criteria, CatalogSearchScanContext context, bool isEntrySearch, bool hasItemTypeFilter)
    {
        FilterReport report = context.Filters;
        if (context.HasTextPredicate)
        {
            report.Applied.Add("Query");
        }

        if (!ContentReference.IsNullOrEmpty(criteria.Parent))
        {
            report.Applied.Add("Parent");
        }

        if (context.StatusFilter is not null)
        {
            report.Applied.Add("StatusFilter");
        }

        RecordEntryOnlyFilter(report, isEntrySearch, "ItemTypeFilter", hasItemTypeFilter);
        RecordEntryOnlyFilter(report, isEntrySearch, "MinPrice", criteria.MinPrice.HasValue);
        RecordEntryOnlyFilter(report, isEntrySearch, "MaxPrice", criteria.MaxPrice.HasValue);
        RecordEntryOnlyFilter(report, isEntrySearch, "InventoryStatus", criteria.InventoryStatus.HasValue);
        RecordEntryOnlyFilter(report, isEntrySearch, "MarketId", !string.IsNullOrWhiteSpace(criteria.MarketId));

        foreach (AttributeFilter attribute in context.Attributes)
        {
            report.Applied.Add($"AdditionalParameters.{attribute.Key}");
        }
    }

    private static void RecordEntryOnlyFilter(FilterReport report, bool isEntrySearch, string name, bool supplied)
    {
        if (!supplied)
        {
            return;
        }

        (isEntrySearch ? report.Applied : report.NotApplicable).Add(name);
    }

    /// <summary>
    /// The scan collects candidates and then projects them. Without price or stock filters,
    /// collection stops at the page size. With them, the buffer is five pages, capped at
    /// MaxItemsToInspect. Example: page size 20 gives 100 candidates, and page size 2000 gives
    /// min(10000, 5000), which is 5000. Truncated is set only when a limit was hit while more links
    /// were still waiting.
    /// </summary>
    private CatalogContentSearchOutcome RunCatalogScan(IReadOnlyList<ContentReference> startingPoints, CatalogSearchScanContext context, CatalogAccessGate gate)
    {
        bool filtersOnProjection = context.MinPrice.HasValue || context.MaxPrice.HasValue || context.InventoryStatus.HasValue;
        int candidateLimit = filtersOnProjection
            ? Math.Min(context.PageSize * CandidateBufferMultiplier, MaxItemsToInspect)
            : context.PageSize;

        List<CatalogContentBase> candidates = new();
        int inspected = 0;
        int withheld = 0;
        bool truncated = false;

        foreach (ContentReference startingPoint in startingPoints)
        {
            if (candidates.Count >= candidateLimit || inspected >= MaxItemsToInspect)
            {
                truncated = true;
                break;
            }

            // The kind filter asks the reference converter, so links of the wrong kind are skipped
            // without being loaded and do not count as inspected.
            foreach (ContentReference link in ScanSourceLinks(startingPoint).Where(descendantLink => MatchesRequestedKind(descendantLink, context.Kind)))
            {
                if (candidates.Count >= candidateLimit || inspected >= MaxItemsToInspect)
                {
                    truncated = true;
                    break;
                }

                inspected++;
                if (!TryLoadCandidate(link, context, out CatalogContentBase? content))
                {
                    continue;
                }

                // An item needs both a readable catalog and read access of its own. Items that
                // fail either check are counted as withheld, not silently dropped.
                if (!gate.CanRead(content.CatalogId) || !accessEvaluator.HasAccess(content, AccessLevel.Read))
                {
                    withheld++;
                }
                else if (MatchesInMemoryFilters(content, context))
                {
                    candidates.Add(content);
                }
            }
        }

        // This runs after the scan, because an attribute counts as recognised once any inspected
        // item had it.
        ReportUnrecognisedAttributes(context);

        // Price and stock filters run during projection, so MatchedCount is the number left after
        // them. With buffering, that number can exceed the page size that is returned.
        List<CatalogContentSearchResult> projected = context.Kind == CatalogContentKind.Node
            ? ProjectNodes(candidates, context)
            : ProjectEntries(candidates, context);
        List<CatalogContentSearchResult> page = projected.Take(context.PageSize).ToList();

        return new CatalogContentSearchOutcome
        {
            Results = new FilteredResult<CatalogContentSearchResult>(page, withheld),
            MatchedCount = projected.Count,
            ItemsInspected = inspected,
            ScanTruncated = truncated,
            Filters = context.Filters,
            MarketId = context.MarketId.Value,
            Currency = context.Currency.CurrencyCode
        };
    }

    /// <summary>
    /// A starting point that is an entry is scanned through its relation children only, one level
    /// deep. Any other starting point scans all of its tree descendants.
    /// </summary>
    private IEnumerable<ContentReference> ScanSourceLinks(ContentReference startingPoint)
    {
        // An entry's children are its relations rather than its tree descendants.
        if (TryLoadContent(startingPoint, null, out CatalogContentBase? start) && start is EntryContentBase entry)
        {
            return ChildLinksOf(entry);
        }

        return contentLoader.GetDescendents(startingPoint);
    }

    private bool MatchesRequestedKind(ContentReference contentLink, CatalogContentKind kind)
    {
        CatalogContentType type = referenceConverter.GetContentType(contentLink);
        return kind == CatalogContentKind.Node
            ? type == CatalogContentType.CatalogNode
            : type == CatalogContentType.CatalogEntry;
    }

    /// <summary>
    /// The candidate is loaded as the requested kind in the search language. A link that does not
    /// load as that kind is skipped.
    /// </summary>
    private bool TryLoadCandidate(ContentReference contentLink, CatalogSearchScanContext context, [NotNullWhen(true)] out CatalogContentBase? content)
    {
        if (context.Kind == CatalogContentKind.Node)
        {
            bool foundNode = TryLoadContent(contentLink, context.Language, out NodeContent? node);
            content = node;
            return foundNode;
        }

        bool foundEntry = TryLoadContent(contentLink, context.Language, out EntryContentBase? entry);
        content = entry;
        return foundEntry;
    }

    /// <summary>
    /// An unrecognised attribute is listed by the key the caller sent and removed from the applied
    /// list, so it appears in only one of the two.
    /// </summary>
    private static void ReportUnrecognisedAttributes(CatalogSearchScanContext context)
    {
        foreach (AttributeFilter attribute in context.Attributes)
        {
            if (!context.RecognisedAttributes.Contains(attribute.NormalizedKey))
            {
                context.Filters.UnrecognisedAttributes.Add(attribute.Key);
                context.Filters.Applied.Remove($"AdditionalParameters.{attribute.Key}");
            }
        }
    }

    /// <summary>
    /// Prices and stock are fetched in one batch each for the distinct codes, not once per entry.
    /// An entry with no code looks up the empty string, so it gets neither a price nor stock and
    /// fails any price bound.
    /// </summary>
    private List<CatalogContentSearchResult> ProjectEntries(IReadOnlyList<CatalogContentBase> candidates, CatalogSearchScanContext context)
    {
        List<EntryContentBase> entries = candidates.OfType<EntryContentBase>().ToList();
        if (entries.Count == 0)
        {
            return new List<CatalogContentSearchResult>();
        }

        List<string> codes = entries
            .Select(entry => entry.Code)
            .Where(code => !string.IsNullOrEmpty(code))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        Dictionary<string, IPriceValue> prices = LoadLowestPrices(codes, context);
        Dictionary<string, List<InventoryRecord>> inventories = LoadInventories(codes);

        List<CatalogContentSearchResult> results = new(entries.Count);
        foreach (EntryContentBase entry in entries)
        {
            prices.TryGetValue(entry.Code ?? string.Empty, out IPriceValue? price);
            inventories.TryGetValue(entry.Code ?? string.Empty, out List<InventoryRecord>? stock);
            if (MatchesPriceFilter(price, context) && MatchesInventoryFilter(stock, context))
            {
                results.Add(ProjectEntry(entry, price, stock, context));
            }
        }

        return results;
    }

    private List<CatalogContentSearchResult> ProjectNodes(IReadOnlyList<CatalogContentBase> candidates, CatalogSearchScanContext context)
    {
        List<CatalogContentSearchResult> results = new(candidates.Count);
        foreach (NodeContentBase node in candidates.OfType<NodeContentBase>())
        {
            results.Add(CreateBaseResult(node, context));
        }

        return results;
    }

    /// <summary>
    /// Only prices in the market's default currency that are valid at the scan's fixed time are
    /// requested. Of the prices returned for a code, the one with the lowest unit amount is kept.
    /// </summary>
    private Dictionary<string, IPriceValue> LoadLowestPrices(IReadOnlyList<string> codes, CatalogSearchScanContext context)
    {
        if (codes.Count == 0)
        {
            return new Dictionary<string, IPriceValue>(StringComparer.OrdinalIgnoreCase);
        }

        List<CatalogKey> keys = codes.Select(code => new CatalogKey(code)).ToList();
        IEnumerable<IPriceValue>? prices = priceService.GetPrices(context.MarketId, context.Now, keys, new PriceFilter
        {
            Currencies = [context.Currency]
        });

        return (prices ?? Array.Empty<IPriceValue>())
            .Where(price => price?.CatalogKey?.CatalogEntryCode != null)
            .GroupBy(price => price.CatalogKey.CatalogEntryCode, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.OrderBy(price => price.UnitPrice.Amount).First(),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// All inventory records for the codes are grouped by code, without regard to case, keeping
    /// every warehouse's record.
    /// </summary>
    private Dictionary<string, List<InventoryRecord>> LoadInventories(IReadOnlyList<string> codes)
    {
        if (codes.Count == 0)
        {
            return new Dictionary<string, List<InventoryRecord>>(StringComparer.OrdinalIgnoreCase);
        }

        IList<InventoryRecord>? records = inventoryService.QueryByEntry(codes);
        return (records ?? new List<InventoryRecord>())
            .Where(record => record.CatalogEntryCode != null)
            .GroupBy(record => record.CatalogEntryCode, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.ToList(),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both bounds are inclusive. Example: with a minimum of 10 and a maximum of 20, the prices 10
    /// and 20 pass and 9.99 fails. An entry with no price fails whenever any bound is set.
    /// </summary>
    private static bool MatchesPriceFilter(IPriceValue? price, CatalogSearchScanContext context)
    {
        if (!context.MinPrice.HasValue && !context.MaxPrice.HasValue)
        {
            return true;
        }

        if (price is null)
        {
            return false;
        }

        decimal amount = price.UnitPrice.Amount;
        if (context.MinPrice.HasValue && amount < context.MinPrice.Value)
        {
            return false;
        }

        return !context.MaxPrice.HasValue || amount <= context.MaxPrice.Value;
    }

    /// <summary>
    /// Stock is summed across all records of the entry. Example: records with 0, 0 and 2 available
    /// count as in stock. An entry with no records counts only as not tracked, never as out of
    /// stock.
    /// </summary>
    private static bool MatchesInventoryFilter(List<InventoryRecord>? stock, CatalogSearchScanContext context)
    {
        if (!context.InventoryStatus.HasValue)
        {
            return true;
        }

        bool isTracked = stock is not null && stock.Count > 0;
        return context.InventoryStatus.Value switch
        {
            InventoryStatusFilter.NotTracked => !isTracked,
            InventoryStatusFilter.InStock => isTracked && stock!.Sum(record => record.PurchaseAvailableQuantity) > 0m,
            InventoryStatusFilter.OutOfStock => isTracked && stock!.Sum(record => record.PurchaseAvailableQuantity) <= 0m,
            _ => true,
        };
    }

    /// <summary>
    /// The discounted price is set to the same lowest unit price, and an entry counts as available
    /// when that price is above zero. The inventory status takes the first quantity above zero in a
    /// fixed order. Example: 0 in stock, 0 backorder and 5 preorder gives "Preorderable".
    /// </summary>
    private CatalogContentSearchResult ProjectEntry(EntryContentBase entry, IPriceValue? price, List<InventoryRecord>? stock, CatalogSearchScanContext context)
    {
        CatalogContentSearchResult result = CreateBaseResult(entry, context);

        if (price is not null)
        {
            result.Price = price.UnitPrice.Amount;
            result.DiscountedPrice = price.UnitPrice.Amount;
            result.IsAvailable = price.UnitPrice.Amount > 0m;
        }

        if (stock is not null && stock.Count > 0)
        {
            result.InStockQuantity = stock.Sum(record => record.PurchaseAvailableQuantity);
            result.BackorderQuantity = stock.Sum(record => record.BackorderAvailableQuantity);
            result.PreorderQuantity = stock.Sum(record => record.PreorderAvailableQuantity);
            result.InventoryStatus = result.InStockQuantity > 0m
                ? "InStock"
                : result.BackorderQuantity > 0m
                    ? "Backorderable"
                    : result.PreorderQuantity > 0m ? "Preorderable" : "OutOfStock";
        }
        else
        {
            result.InventoryStatus = "NotTracked";
        }

        result.Brand = ReadBrand(result.AdditionalProperties);
        return result;
    }

    /// <summary>
    /// Publication state and the inactive reason are worked out at the scan's fixed time, so every
    /// result in one search uses the same moment. The URL and the additional properties are read
    /// for each result.
    /// </summary>
    private CatalogContentSearchResult CreateBaseResult(CatalogContentBase content, CatalogSearchScanContext context)
    {
        IVersionable versionable = content;
        IChangeTrackable? changeTrackable = content as IChangeTrackable;
        (bool isPublished, bool isActive) = ResolvePublicationState(content, context.Now);

        return new CatalogContentSearchResult
        {
            Code = GetCatalogCode(content),
            Name = content.Name ?? string.Empty,
            DisplayName = GetCatalogDisplayName(content),
            ContentType = content.GetOriginalType().Name,
            ContentLink = content.ContentLink?.ToString() ?? string.Empty,
            ParentLink = content.ParentLink?.ToString(),
            CatalogId = content.CatalogId,
            LanguageBranch = (content as ILocale)?.Language?.Name,
            PublicationStatus = versionable is not null ? GetFriendlyStatusName(versionable.Status) : null,
            IsPublished = isPublished,
            IsActive = isActive,
            StartPublish = versionable?.StartPublish,
            StopPublish = versionable?.StopPublish,
            InactiveReason = versionable is not null ? GetInactiveReason(versionable.Status, versionable.StartPublish, versionable.StopPublish, context.Now) : null,
            Created = changeTrackable?.Created,
            CreatedBy = changeTrackable?.CreatedBy,
            Changed = changeTrackable?.Changed,
            ChangedBy = changeTrackable?.ChangedBy,
            Url = ResolveContentUrl(content.ContentLink),
            AdditionalProperties = ExtractAdditionalProperties(content)
        };
    }

    /// <summary>
    /// Brand comes only from the additional properties, so it is set only when the content type
    /// exposes a property or meta field named exactly "Brand".
    /// </summary>
    private static string? ReadBrand(Dictionary<string, object?>? additionalProperties)
    {
        if (additionalProperties is null || !additionalProperties.TryGetValue("Brand", out object? brand))
        {
            return null;
        }

        return brand?.ToString();
    }

    /// <summary>
    /// Any failure to resolve a URL gives null rather than failing the result.
    /// </summary>
    private string? ResolveContentUrl(ContentReference contentLink)
    {
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            return null;
        }

        try
        {
            return urlResolver.GetUrl(contentLink);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The prepared draft is saved with validation skipped, since PrepareUpdate already checked for
    /// new failures, and without being made the common draft. SetCommonDraft is then called on the
    /// saved version. The returned link has no version, and the outcomes for each field are passed
    /// back.
    /// </summary>
    public ContentSaveResult UpdateContent(ContentReference contentLink, UpdateCatalogContentModel model, CultureInfo? language = null)
    {
        PreparedUpdate prepared = PrepareUpdate(contentLink, model, language);
        ContentReference savedLink = contentRepository.Save(
            prepared.Draft,
            SaveAction.Save | SaveAction.SkipValidation | SaveAction.DelayedPublish | SaveAction.SkipSetCommonDraft,
            AccessLevel.Edit);
        contentVersionRepository.SetCommonDraft(savedLink);
        return new ContentSaveResult(savedLink.ToReferenceWithoutVersion(), false, prepared.Outcomes);
    }

    /// <summary>
    /// Runs every step of an update on a writable clone and throws what a real update would throw,
    /// but saves nothing.
    /// </summary>
    public void EnsureUpdateIsValid(ContentReference contentLink, UpdateCatalogContentModel model, CultureInfo? language = null)
    {
        PrepareUpdate(contentLink, model, language);
    }

    /// <summary>
    /// The steps run in a fixed order: the parameters are checked, the item is loaded with Edit
    /// rights, the language is settled and a draft is chosen. Validation failures that already
    /// exist are recorded, the groups of fields are applied, and only failures the update added are
    /// rejected. Outcomes are listed in the order the steps ran.
    /// </summary>
    private PreparedUpdate PrepareUpdate(ContentReference contentLink, UpdateCatalogContentModel model, CultureInfo? language)
    {
        ValidateUpdateParameters(contentLink, model);
        CatalogContentBase content = LoadContentForWriting(contentLink);
        accessEvaluator.EnsureAccess(content, AccessLevel.Edit);

        CultureInfo targetLanguage = ResolveTargetLanguage(content, language);
        CatalogContentBase draft = GetOrCreateEditableDraft(contentLink, targetLanguage);

        // Failures already present before the update are not blamed on it.
        IReadOnlyList<ContentValidationFailure> existingFailures = dataValidator.FindFailures(draft);
        // The language editability is built once and then consulted by several apply steps.
        CatalogLanguageEditability editability = CatalogLanguageEditability.For(draft, MasterLanguageOf(content), targetLanguage);

        List<Model.PropertyUpdateResult> outcomes = new();
        ApplyCommonUpdates(draft, model, editability, outcomes);
        ApplyDisplayName(draft, model, outcomes);
        ApplyCatalogOnlyUpdates(draft, model, outcomes);
        ApplySEOInformationUpdates(draft, model, outcomes);
        ApplyAdditionalProperties(draft, model, editability, outcomes);

        EnsureNoNewValidationErrors(draft, existingFailures);
        return new PreparedUpdate(draft, outcomes);
    }

    /// <summary>
    /// A failure counts as new only when no earlier failure is the same as it. The update is
    /// refused when any new failure remains.
    /// </summary>
    private void EnsureNoNewValidationErrors(CatalogContentBase draft, IReadOnlyList<ContentValidationFailure> existingFailures)
    {
        List<ValidationError> introduced = dataValidator.FindFailures(draft)
            .Where(failure => !existingFailures.Any(existing => existing.IsSameFailureAs(failure)))
            .Select(failure => failure.Error)
            .ToList();

        if (introduced.Count > 0)
        {
            throw new CatalogContentValidationException(introduced);
        }
    }

    /// <summary>
    /// Makes the same checks an update makes before it writes: link, Edit rights, language and a
    /// draft source that can be edited. SelectDraftSource throws when no editable source exists.
    /// </summary>
    public void EnsureContentIsEditable(ContentReference contentLink, CultureInfo? language = null)
    {
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            throw new ArgumentException("Content link must be provided.", nameof(contentLink));
        }

        CatalogContentBase content = LoadContentForWriting(contentLink);
        accessEvaluator.EnsureAccess(content, AccessLevel.Edit);
        CultureInfo targetLanguage = ResolveTargetLanguage(content, language);
        SelectDraftSource(ListVersionsNewestFirst(contentLink, targetLanguage), targetLanguage);
    }

    public ContentMoveResult MoveContent(ContentReference contentLink, ContentReference newParentLink)
    {
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            throw new ArgumentException("The content to move must be provided.", nameof(contentLink));
        }

        if (ContentReference.IsNullOrEmpty(newParentLink))
        {
            throw new ArgumentException("The new parent must be provided.", nameof(newParentLink));
        }

        CatalogContentBase content = LoadContentForWriting(contentLink);
        accessEvaluator.EnsureAccess(content, AccessLevel.Edit);

        // Both links lose their version before the move, because a move applies to the item, not
        // to one version.
        ContentReference destination = newParentLink.ToReferenceWithoutVersion();
        IContent newParent = EnsureMoveIsAllowed(content, destination);
        ContentReference source = contentLink.ToReferenceWithoutVersion();

        // Edit rights are required on both the source and the destination.
        contentRepository.Move(source, destination, AccessLevel.Edit, AccessLevel.Edit);
        return new ContentMoveResult(source, CodeOf(content), content.Name ?? string.Empty, content.ContentType.ToString(), destination, newParent.Name ?? string.Empty);
    }

    /// <summary>
    /// A null request, or one equal to the master language, gives the master language. Any other
    /// language must already exist on the item. Example: a request for "sv" on content in ["en",
    /// "de"] throws, listing both languages and the master.
    /// </summary>
    private static CultureInfo ResolveTargetLanguage(CatalogContentBase content, CultureInfo? requested)
    {
        CultureInfo masterLanguage = MasterLanguageOf(content);
        if (requested is null || requested.Name.Equals(masterLanguage.Name, StringComparison.OrdinalIgnoreCase))
        {
            return masterLanguage;
        }

        List<string> available = (content.ExistingLanguages ?? Array.Empty<CultureInfo>())
            .Select(l => l.Name)
            .ToList();
        if (!available.Contains(requested.Name, StringComparer.OrdinalIgnoreCase))
        {
            throw new ContentLanguageNotAvailableException(requested.Name, available, masterLanguage.Name);
        }

        return requested;
    }

    /// <summary>
    /// Content with no master language falls back to the invariant culture.
    /// </summary>
    private static CultureInfo MasterLanguageOf(CatalogContentBase content)
    {
        return content.MasterLanguage ?? CultureInfo.InvariantCulture;
    }

    /// <summary>
    /// The newest versions in the target language pick the source, and the source's writable clone
    /// becomes the draft that edits are applied to.
    /// </summary>
    private CatalogContentBase GetOrCreateEditableDraft(ContentReference contentLink, CultureInfo language)
    {
        IReadOnlyList<ContentVersion> versions = ListVersionsNewestFirst(contentLink, language);
        return LoadDraftSource(contentLink, language, versions).CreateWritableClone()
            ?? throw new InvalidOperationException("Failed to create writable clone of content.");
    }

    /// <summary>
    /// When the language has no versions at all, the content is loaded directly by link and
    /// language.
    /// </summary>
    private CatalogContentBase LoadDraftSource(ContentReference contentLink, CultureInfo language, IReadOnlyList<ContentVersion> versionsNewestFirst)
    {
        ContentVersion? source = SelectDraftSource(versionsNewestFirst, language);
        if (source is not null)
        {
            return contentRepository.Get<CatalogContentBase>(source.ContentLink);
        }

        return contentRepository.Get<CatalogContentBase>(contentLink, language);
    }

    /// <summary>
    /// The newest version when it is still an editable draft; otherwise the published version, then the
    /// previously published one. A newest version in any other state with nothing published to base an
    /// edit on is refused.
    /// </summary>
    private static ContentVersion? SelectDraftSource(IReadOnlyList<ContentVersion> versionsNewestFirst, CultureInfo language)
    {
        ContentVersion? newest = versionsNewestFirst.FirstOrDefault();
        if (newest is null || IsEditableDraft(newest))
        {
            return newest;
        }

        ContentVersion? published = versionsNewestFirst.FirstOrDefault(v => v.Status == VersionStatus.Published)
            ?? versionsNewestFirst.FirstOrDefault(v => v.Status == VersionStatus.PreviouslyPublished);
        if (published is null)
        {
            throw new ContentVersionNotEditableException(language.Name, newest.Status, GetFriendlyStatusName(newest.Status));
        }

        return published;
    }

    /// <summary>
    /// Only versions in the requested language are listed, up to MaxVersionsScanned, newest first,
    /// with WorkID breaking ties on equal save times.
    /// </summary>
    private IReadOnlyList<ContentVersion> ListVersionsNewestFirst(ContentReference contentLink, CultureInfo language)
    {
        VersionFilter filter = new()
        {
            ContentLink = contentLink,
            Languages = [language],
            ExcludeDeleted = true,
            SortColumn = VersionSortColumn.Saved,
            SortDirection = VersionSortDirection.Descending
        };

        return (contentVersionRepository.List(filter, 0, MaxVersionsScanned, out _) ?? Array.Empty<ContentVersion>())
            .OrderByDescending(version => version.Saved)
            .ThenByDescending(version => version.ContentLink.WorkID)
            .ToList();
    }

    /// <summary>
    /// Only versions that have not been created yet, rejected versions and checked-out versions are
    /// edited in place. CheckedIn, AwaitingApproval and DelayedPublish versions fall through to the
    /// published or previously published version.
    /// </summary>
    private static bool IsEditableDraft(ContentVersion version)
    {
        return version.Status is VersionStatus.NotCreated or VersionStatus.Rejected or VersionStatus.CheckedOut;
    }

    private static void ValidateCreateContentDetails(string name, string type)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Content name cannot be null or empty.", nameof(name));
        }

        if (string.IsNullOrEmpty(type))
        {
            throw new ArgumentException("Content type cannot be null or empty.", nameof(type));
        }
    }

    /// <summary>
    /// A null model is reported as an ArgumentException, so every invalid input to an update throws
    /// the same exception type.
    /// </summary>
    private void ValidateUpdateParameters(ContentReference contentLink, UpdateCatalogContentModel model)
    {
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            throw new ArgumentException("Content link must be provided.", nameof(contentLink));
        }

        if (model is null)
        {
            throw new ArgumentException("Update model cannot be null.", nameof(model));
        }
    }

    private void ValidateRemoveParameters(ContentReference contentReference)
    {
        if (ContentReference.IsNullOrEmpty(contentReference))
        {
            throw new ArgumentException("ContentReference must be provided.");
        }
    }

    /// <remarks>
    /// Nodes (categories) nest only under a Catalog or another Node; Entries (products/variants)
    /// belong only under a Catalog or a Node. Anything else would leave the content unable to be
    /// traversed or listed, so it is rejected before the content is materialized.
    /// </remarks>
    private static void ValidateParentChildCompatibility(IContent parentContent, ContentType contentType)
    {
        Type childModelType = contentType.ModelType;

        if (typeof(NodeContent).IsAssignableFrom(childModelType))
        {
            if (parentContent is not (CatalogContent or NodeContent))
            {
                throw new ArgumentException("A Node/Category can only be created under a Catalog or another Node. " +
                    $"Parent '{parentContent.Name}' is a {TypeNameOf(parentContent)}.");
            }
        }
        else if (typeof(EntryContentBase).IsAssignableFrom(childModelType)
            && parentContent is not (NodeContent or CatalogContent))
        {
            throw new ArgumentException($"'{contentType.ModelType.Name}' must be created under a Catalog or Node in the " +
                "content tree. To link it to a product, bundle or package, pass that entry as " +
                "ParentLink. " +
                $"Parent '{parentContent.Name}' is a {TypeNameOf(parentContent)}.");
        }
    }

    /// <summary>
    /// Example: a bundle, or any type derived from PackageContent, is refused under any entry. A
    /// plain PackageContent is allowed only under a bundle. Products and variations may go under
    /// any entry and are linked by relation.
    /// </summary>
    private static void EnsureEntryParentIsAllowed(Type childModelType, EntryContentBase entryParent)
    {
        string parentKind = TypeNameOf(entryParent);

        if (typeof(BundleContent).IsAssignableFrom(childModelType))
        {
            throw new ArgumentException($"A Bundle can only be created under a Catalog or Node. " +
                $"Parent '{entryParent.Name}' is a {parentKind}.");
        }

        if (typeof(PackageContent).IsAssignableFrom(childModelType) && childModelType != typeof(PackageContent))
        {
            throw new ArgumentException($"A Dynamic Package can only be created under a Catalog or Node. " +
                $"Parent '{entryParent.Name}' is a {parentKind}.");
        }

        if (typeof(PackageContent).IsAssignableFrom(childModelType) && entryParent is not BundleContent)
        {
            throw new ArgumentException($"A Package can only be created under a Catalog, Node or Bundle. " +
                $"Parent '{entryParent.Name}' is a {parentKind}.");
        }
    }

    /// <summary>
    /// This covers only a null result; a load that fails with its own exception passes that
    /// exception through.
    /// </summary>
    private IContent GetParentContent(ContentReference parentLink)
        => contentRepository.Get<IContent>(parentLink)
           ?? throw new ArgumentException("Parent content could not be found.", nameof(parentLink));

    private ContentType GetContentType(string contentTypeName)
        => contentTypeRepository.Load(contentTypeName)
           ?? throw new ArgumentException($"Content type '{contentTypeName}' could not be found.", nameof(contentTypeName));

    /// <summary>
    /// A missing item is reported as an ArgumentException naming the reference, not as
    /// ContentNotFoundException.
    /// </summary>
    private CatalogContentBase LoadContentForRemoval(ContentReference contentReference)
    {
        if (!TryLoadContent(contentReference, null, out CatalogContentBase? content))
        {
            throw new ArgumentException($"Content with reference '{contentReference}' could not be found.", nameof(contentReference));
        }
        return content;
    }

    /// <summary>
    /// Statuses not listed fall back to the enum's own name.
    /// </summary>
    private static string GetFriendlyStatusName(VersionStatus status) => status switch
    {
        VersionStatus.NotCreated => "Not Created",
        VersionStatus.CheckedIn => "Checked In",
        VersionStatus.CheckedOut => "Checked Out",
        VersionStatus.Published => "Published",
        VersionStatus.PreviouslyPublished => "Previously Published",
        VersionStatus.Rejected => "Rejected",
        VersionStatus.DelayedPublish => "Delayed Publish",
        VersionStatus.AwaitingApproval => "Awaiting Approval",
        _ => status.ToString()
    };

    /// <summary>
    /// The start is inclusive and the stop is exclusive. Example: when the stop time equals the
    /// current time, the item is already outside its window. A missing bound never limits the
    /// window.
    /// </summary>
    private static bool IsWithinPublishDateRange(DateTime? startPublish, DateTime? stopPublish, DateTime now)
    {
        if (startPublish.HasValue && startPublish.Value > now)
        {
            return false;
        }

        if (stopPublish.HasValue && stopPublish.Value <= now)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The reasons are checked in order: status first, then a future start, then a past stop, so a
    /// version that is not published never reports dates. Null means the item is active.
    /// </summary>
    private static string? GetInactiveReason(VersionStatus status, DateTime? startPublish, DateTime? stopPublish, DateTime now)
    {
        if (status != VersionStatus.Published)
        {
            return $"Not published (Status: {GetFriendlyStatusName(status)})";
        }

        if (startPublish.HasValue && startPublish.Value > now)
        {
            return $"Scheduled to publish on {startPublish.Value:yyyy-MM-dd HH:mm:ss} UTC";
        }

        if (stopPublish.HasValue && stopPublish.Value <= now)
        {
            return $"Publish period ended on {stopPublish.Value:yyyy-MM-dd HH:mm:ss} UTC";
        }

        return null;
    }

    /// <summary>
    /// Shared by every catalog scanned in one name lookup. It holds the inspection count, the first
    /// match, the match count and a bounded list of candidates.
    /// </summary>
    private sealed class NameScanState
    {
        private readonly int _maxCandidates;
        private readonly List<CatalogChild> _candidates = new();

        public NameScanState(int maxCandidates = 0)
        {
            _maxCandidates = maxCandidates;
        }

        public ContentReference? FirstMatch { get; private set; }

        public int MatchCount { get; private set; }

        public int InspectedItems { get; set; }

        public IReadOnlyList<CatalogChild> Candidates => _candidates;

        /// <summary>
        /// The first recorded item stays the first match. Every match adds to the count, but
        /// candidates are kept only until the limit is reached.
        /// </summary>
        public void Record(CatalogContentBase content)
        {
            FirstMatch ??= content.ContentLink;
            MatchCount++;
            if (_candidates.Count < _maxCandidates)
            {
                _candidates.Add(new CatalogChild(
                    content.ContentLink.ToReferenceWithoutVersion(),
                    CodeOf(content),
                    content.Name ?? string.Empty,
                    content.GetType().Name));
            }
        }
    }

    /// <summary>
    /// Built once per search. The init-only members fix the criteria for the whole scan, while
    /// RecognisedAttributes and Filters are filled in as the scan and projection run.
    /// </summary>
    private sealed class CatalogSearchScanContext
    {
        public CatalogContentKind Kind { get; init; }

        public CultureInfo? Language { get; init; }

        public MarketId MarketId { get; init; }

        public Currency Currency { get; init; }

        public DateTime Now { get; init; }

        public int PageSize { get; init; }

        public bool HasTextPredicate { get; init; }

        public string? StatusFilter { get; init; }

        public bool IncludeProducts { get; init; }

        public bool IncludeVariants { get; init; }

        public bool IncludeBundles { get; init; }

        public bool IncludePackages { get; init; }

        public bool HasItemTypeFilter { get; init; }

        public decimal? MinPrice { get; init; }

        public decimal? MaxPrice { get; init; }

        public InventoryStatusFilter? InventoryStatus { get; init; }

        public string NormalizedQuery { get; init; } = string.Empty;

        public IReadOnlyList<AttributeFilter> Attributes { get; init; } = Array.Empty<AttributeFilter>();

        public HashSet<string> RecognisedAttributes { get; } = new(StringComparer.OrdinalIgnoreCase);

        public FilterReport Filters { get; init; } = new();
    }

    /// <summary>
    /// Key keeps the caller's spelling for reports; NormalizedKey is trimmed for the property
    /// lookup and the recognition set.
    /// </summary>
    private sealed class AttributeFilter
    {
        public AttributeFilter(string key, string? value)
        {
            Key = key;
            NormalizedKey = key.Trim();
            Value = value ?? string.Empty;
        }

        public string Key { get; }

        public string NormalizedKey { get; }

        public string Value { get; }
    }

    /// <summary>
    /// The draft carries the changes that have not been saved yet, and the outcomes hold one entry
    /// for each field the caller supplied.
    /// </summary>
    private sealed record PreparedUpdate(CatalogContentBase Draft, List<Model.PropertyUpdateResult> Outcomes);

    /// <summary>
    /// Picks which text inside the SEO block SetSeoField combines into.
    /// </summary>
    private enum SeoField
    {
        Title,
        Description,
        Keywords,
    }
}
