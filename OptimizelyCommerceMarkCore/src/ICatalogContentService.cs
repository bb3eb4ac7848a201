/*
 * Contract for catalog content work: creating, reading, updating, moving and removing entries and
 * nodes, and listing catalogs, children and versions. Content can be found by link, code, name or
 * a free-form identifier. Name searches and catalog listings come back as filtered results. The
 * culture arguments default to null when left out.
 */
using System.Collections.Generic;
using System.Globalization;
using EPiServer.Core;
using Optimizely.Commerce.Mark.Core.Model;
using Optimizely.Commerce.Mark.Core.Model.Security;

namespace Optimizely.Commerce.Mark.Core;

internal interface ICatalogContentService
{
    ContentSaveResult CreateContent(ContentReference parentLink, string contentName, string contentType);
    bool IsCatalogContentType(string contentType);
    string GenerateContentEditLink(ContentReference contentLink);
    RemoveContentResult RemoveContent(ContentReference contentReference);
    FilteredResult<CatalogDetails> GetAllCatalogs();

    /// <summary>
    /// Returns the readable detail view of an <c>EPiServer.Commerce.Catalog.ContentTypes.CatalogContentBase</c>.
    /// </summary>
    object GetContentDetails(ContentReference contentLink, CultureInfo language = null);

    /// <summary>
    /// Returns the readable detail view of an <c>EPiServer.Commerce.Catalog.ContentTypes.CatalogContentBase</c>
    /// matched by its <c>ICodeContentBase.Code</c>.
    /// </summary>
    object GetContentByCode(string code, CultureInfo language = null);

    /// <summary>
    /// Returns every readable <c>EPiServer.Commerce.Catalog.ContentTypes.CatalogContentBase</c> whose
    /// <c>INameContentBase.Name</c> matches <paramref name="name"/>.
    /// </summary>
    FilteredResult<object> GetContentByName(string name, CultureInfo language = null);

    /// <summary>
    /// Returns the version-history listing of the content the caller names.
    /// </summary>
    Model.ContentVersionsResult GetContentVersions(ContentReference contentLink);

    /// <summary>
    /// Returns one match object for the first hit on the name. The type filter and language are
    /// optional.
    /// </summary>
    CatalogContentNameMatch GetFirstContentByName(string name, string contentType = null, CultureInfo language = null);
    /// <summary>
    /// Takes a free-form identifier string instead of a ContentReference, with the same optional
    /// filters as GetFirstContentByName.
    /// </summary>
    CatalogContentResolution ResolveContent(string identifier, string contentType = null, CultureInfo language = null);
    ContentSaveResult UpdateContent(ContentReference contentLink, UpdateCatalogContentModel model, CultureInfo language = null);
    /// <summary>
    /// Takes the same arguments as UpdateContent, so an update can be checked before it is applied.
    /// It returns nothing.
    /// </summary>
    void EnsureUpdateIsValid(ContentReference contentLink, UpdateCatalogContentModel model, CultureInfo language = null);
    /// <summary>
    /// Checks editability for one content link, optionally for a given language.
    /// </summary>
    void EnsureContentIsEditable(ContentReference contentLink, CultureInfo language = null);
    ContentMoveResult MoveContent(ContentReference contentLink, ContentReference newParentLink);
    /// <summary>
    /// Returns a plain read-only list, unlike the filtered results of the catalog and name
    /// listings.
    /// </summary>
    IReadOnlyList<CatalogChild> GetChildren(ContentReference parentLink);
    CatalogContentSearchOutcome SearchCatalogContent(CatalogContentSearchCriteria criteria);
}
