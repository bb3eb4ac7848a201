/*
 * Contract that inspects content data and returns its validation failures as a read-only list.
 */
using System.Collections.Generic;
using EPiServer.Core;

namespace Optimizely.Commerce.Mark.Core.Internal;

internal interface ICatalogContentDataValidator
{
    IReadOnlyList<ContentValidationFailure> FindFailures(IContentData content);
}
