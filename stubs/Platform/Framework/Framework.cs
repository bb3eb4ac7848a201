/*
 * Stand-in for small platform services (EPiServer.Framework.Localization, EPiServer.Logging,
 * EPiServer.Validation): localization with no resources that echoes keys when asked, a logger
 * that writes onto the program's own log, and the validation error shape.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace EPiServer.Framework.Localization
{
    [Flags]
    public enum FallbackBehaviors
    {
        None = 0,
        Echo = 1,
        MissingMessage = 2,
        FallbackCulture = 4,
    }

    public abstract class LocalizationService
    {
        public FallbackBehaviors FallbackBehavior { get; set; } = FallbackBehaviors.FallbackCulture;

        public abstract string GetString(string resourceKey, FallbackBehaviors fallbackBehavior);

        public string GetString(string resourceKey) => GetString(resourceKey, FallbackBehavior);
    }

    /// <summary>Holds no translations: a key comes back as written when Echo is asked for.</summary>
    public class EchoLocalizationService : LocalizationService
    {
        /// <summary>
        /// FallbackCulture, the default, does nothing here because there are no resources, so
        /// GetString(key) gives an empty string; the platform would look the key up in the fallback
        /// culture instead.
        /// </summary>
        public override string GetString(string resourceKey, FallbackBehaviors fallbackBehavior) =>
            fallbackBehavior.HasFlag(FallbackBehaviors.Echo) ? resourceKey
            : fallbackBehavior.HasFlag(FallbackBehaviors.MissingMessage) ? $"[Missing text '{resourceKey}']"
            : string.Empty;
    }
}

namespace EPiServer.Logging
{
    public enum Level
    {
        Trace,
        Debug,
        Information,
        Warning,
        Error,
        Critical,
    }

    public interface ILogger
    {
        bool IsEnabled(Level level);
        void Log(Level level, string message, Exception? exception = null);
    }

    /// <summary>Hands out loggers that write to the program's log once the program has started.</summary>
    public static class LogManager
    {
        internal static ILoggerFactory? LoggerFactory { get; set; }

        public static ILogger GetLogger(Type type) => new ProgramLogger(type.FullName ?? type.Name);

        private sealed class ProgramLogger(string category) : ILogger
        {
            private Microsoft.Extensions.Logging.ILogger? Inner => LoggerFactory?.CreateLogger(category);

            public bool IsEnabled(Level level) => Inner?.IsEnabled(Map(level)) ?? false;

            public void Log(Level level, string message, Exception? exception = null) =>
                Inner?.Log(Map(level), exception, "{Message}", message);

            private static LogLevel Map(Level level) => (LogLevel)(int)level;
        }
    }

    public static class LoggerExtensions
    {
        public static bool IsDebugEnabled(this ILogger logger) => logger.IsEnabled(Level.Debug);
        public static void Debug(this ILogger logger, string message) => logger.Log(Level.Debug, message);
        public static void Information(this ILogger logger, string message) => logger.Log(Level.Information, message);
        public static void Warning(this ILogger logger, string message) => logger.Log(Level.Warning, message);
        public static void Error(this ILogger logger, string message, Exception? exception = null) => logger.Log(Level.Error, message, exception);
    }

    /// <summary>Gives LogManager the program's logger factory when the program starts.</summary>
    internal sealed class LogManagerStartup : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            LogManager.LoggerFactory = app.ApplicationServices.GetService<ILoggerFactory>();
            next(app);
        };
    }
}

namespace EPiServer.Validation
{
    public enum ValidationErrorSeverity
    {
        Info,
        Warning,
        Error,
    }

    public enum ValidationErrorType
    {
        Unspecified,
        AttributeMatched,
        PropertyValidation,
        StorageValidation,
    }

    public class ValidationError
    {
        public string PropertyName { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
        public ValidationErrorSeverity Severity { get; set; }
        public ValidationErrorType ValidationType { get; set; }
    }
}
