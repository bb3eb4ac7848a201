/*
 * The exceptions the catalog content service throws for a refused write, which the tools turn
 * into status codes: values that fail the content's rules and a language the item does not exist
 * in are argument errors (400); a newest version that cannot be edited is a conflict (409).
 */
using EPiServer.Core;
using EPiServer.Validation;

namespace Optimizely.Commerce.Mark.Core.Model
{
    /// <summary>The values would break the content's validation rules; nothing was saved.</summary>
    public sealed class CatalogContentValidationException(IReadOnlyList<ValidationError> errors)
        : ArgumentException("The content is not valid: " + string.Join(" ", errors.Select(e => e.ErrorMessage)))
    {
        public IReadOnlyList<ValidationError> Errors { get; } = errors;
    }

    /// <summary>The item has no version in the language asked for.</summary>
    public sealed class ContentLanguageNotAvailableException(string requestedLanguage, IReadOnlyList<string> availableLanguages, string masterLanguage)
        : ArgumentException($"The content does not exist in language '{requestedLanguage}'. It exists in: {string.Join(", ", availableLanguages)} (master language '{masterLanguage}').")
    {
        public string RequestedLanguage { get; } = requestedLanguage;
        public IReadOnlyList<string> AvailableLanguages { get; } = availableLanguages;
        public string MasterLanguage { get; } = masterLanguage;
    }

    /// <summary>The newest version in the language is in a state that cannot be edited, and nothing published exists to edit instead.</summary>
    public sealed class ContentVersionNotEditableException(string language, VersionStatus status, string statusName)
        : InvalidOperationException($"The newest '{language}' version is {statusName} and there is no published version to base an edit on.")
    {
        public string Language { get; } = language;
        public VersionStatus Status { get; } = status;
    }
}
