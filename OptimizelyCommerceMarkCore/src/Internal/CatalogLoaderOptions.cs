/*
 * Builds loader options that load the master language when no language is given and exactly the
 * given language otherwise.
 */
using System.Globalization;
using EPiServer.Core;

namespace Optimizely.Commerce.Mark.Core.Internal;

internal static class CatalogLoaderOptions
{
    public static LoaderOptions For(CultureInfo? language = null)
    {
        var options = new LoaderOptions();
        options.Add(language is null
            ? LanguageLoaderOption.MasterLanguage()
            : LanguageLoaderOption.Specific(language));

        return options;
    }
}
