/*
 * Contract for listing content types: all of them, catalog ones, custom catalog ones, and node and
 * entry types.
 */
using System.Collections.Generic;
using EPiServer.DataAbstraction;

namespace Optimizely.Commerce.Mark.Core;

internal interface IContentTypesService
{
    IEnumerable<ContentType> GetAllTypes();
    IEnumerable<ContentType> GetAllCatalogTypes();
    IEnumerable<ContentType> GetCustomCatalogTypes();
    IEnumerable<ContentType> GetAllNodeTypes();
    IEnumerable<ContentType> GetAllEntryTypes();
}
