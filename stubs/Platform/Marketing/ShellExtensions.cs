/*
 * Stand-in for the edit interface's content helpers (EPiServer.Cms.Shell): the language of an item.
 */
using EPiServer.Core;

namespace EPiServer.Cms.Shell
{
    public static class ContentLanguageExtensions
    {
        /// <summary>The name of the item's language; empty for content that has no languages.</summary>
        public static string LanguageBranch(this ILocale content) => content.Language?.Name ?? string.Empty;
    }
}
