/*
 * Turns a content reference into text: empty for a null or empty reference, otherwise the ID, with
 * the provider name appended when there is one.
 */
using EPiServer.Core;

namespace Optimizely.Commerce.Mark.Tools;

public static class ContentReferenceExtensions
{
    public static string ToFormattedString(this ContentReference contentReference)
    {
        if (contentReference == null || ContentReference.IsNullOrEmpty(contentReference))
            return string.Empty;

        if (string.IsNullOrEmpty(contentReference.ProviderName))
            return contentReference.ID.ToString();

        // For ID 57 with provider P this gives "57__P".
        return $"{contentReference.ID}__{contentReference.ProviderName}";
    }
}
