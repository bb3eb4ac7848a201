/*
 * Answers content type queries by listing every type from the repository. The narrower queries
 * keep only types whose model type derives from a Commerce base class. Node and entry queries, and
 * the custom catalog query, leave out the base class itself, while GetAllCatalogTypes keeps
 * CatalogContent. No results are cached, so every call lists the repository again.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;

namespace Optimizely.Commerce.Mark.Core.Internal;

/// <summary>
/// Provides filtered content type queries over the content type repository.
/// </summary>
[ServiceConfiguration(typeof(IContentTypesService))]
internal class DefaultContentTypesService : IContentTypesService
{
    private readonly IContentTypeRepository _contentTypeRepository;

    public DefaultContentTypesService(IContentTypeRepository contentTypeRepository)
    {
        _contentTypeRepository = contentTypeRepository;
    }

    public IEnumerable<ContentType> GetAllTypes()
    {
        return _contentTypeRepository.List();
    }

    // Each call returns a fresh, lazily-enumerated filter over the repository list.
    public IEnumerable<ContentType> GetAllCatalogTypes()
    {
        // A type with a null ModelType fails IsAssignableFrom, so it is left out of every filtered
        // query.
        return _contentTypeRepository.List().Where(ct => typeof(CatalogContent).IsAssignableFrom(ct.ModelType));
    }

    public IEnumerable<ContentType> GetCustomCatalogTypes()
    {
        // A type whose model is exactly CatalogContent appears in GetAllCatalogTypes but not here.
        return _contentTypeRepository.List()
            .Where(ct => typeof(CatalogContent).IsAssignableFrom(ct.ModelType) && ct.ModelType != typeof(CatalogContent));
    }

    public IEnumerable<ContentType> GetAllNodeTypes()
    {
        return _contentTypeRepository.List()
            .Where(ct => typeof(NodeContent).IsAssignableFrom(ct.ModelType) && ct.ModelType != typeof(NodeContent));
    }

    public IEnumerable<ContentType> GetAllEntryTypes()
    {
        return _contentTypeRepository.List()
            .Where(ct => typeof(EntryContentBase).IsAssignableFrom(ct.ModelType) && ct.ModelType != typeof(EntryContentBase));
    }
}
