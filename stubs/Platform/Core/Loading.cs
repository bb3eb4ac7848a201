/*
 * Stand-in for the platform's loader options (EPiServer.Core): which language a load asks for.
 * No option means the current content language, falling back to the master language.
 */
using System.Globalization;

namespace EPiServer.Core
{
    public class LoaderOptions : List<LanguageLoaderOption>
    {
        public LanguageLoaderOption? Language => this.LastOrDefault();
    }

    public enum LanguageBehaviour
    {
        /// <summary>Exactly the given language; missing means not found.</summary>
        Specific,

        /// <summary>The given language, else the master language.</summary>
        Fallback,

        /// <summary>Always the master language.</summary>
        MasterLanguage,
    }

    public class LanguageLoaderOption
    {
        public CultureInfo? Language { get; init; }

        public LanguageBehaviour Behaviour { get; init; }

        public static LanguageLoaderOption Specific(CultureInfo language) => new() { Language = language, Behaviour = LanguageBehaviour.Specific };

        public static LanguageLoaderOption Fallback(CultureInfo? language = null) => new() { Language = language, Behaviour = LanguageBehaviour.Fallback };

        public static LanguageLoaderOption MasterLanguage() => new() { Behaviour = LanguageBehaviour.MasterLanguage };
    }

    /// <summary>Names the language a new item is built in.</summary>
    public class LanguageSelector
    {
        public LanguageSelector(string languageBranch) => LanguageBranch = languageBranch ?? string.Empty;

        public string LanguageBranch { get; }

        public CultureInfo Language => CultureInfo.GetCultureInfo(LanguageBranch);
    }
}
