using System;
using BotDetect.Logging;

namespace BotDetect {
    /// <summary>
    /// The captcha library's log: hands errors and traces to the LoggingProvider the site set
    /// at start; with none set nothing is logged
    /// </summary>
    public static class CaptchaLogging {
        /// <summary>The provider that writes the log</summary>
        public static LoggingProvider LoggingProvider { get; set; }

        /// <summary>Logs a trace message, with the exception that caused it if any</summary>
        public static void Trace(string category, string message, Exception exception) {
            if (LoggingProvider != null) {
                LoggingProvider.Trace(Format(category, message, exception));
            }
        }

        /// <summary>Logs an error message, with the exception that caused it if any</summary>
        public static void Error(string category, string message, Exception exception) {
            if (LoggingProvider != null) {
                LoggingProvider.LogError(Format(category, message, exception));
            }
        }

        private static string Format(string category, string message, Exception exception) {
            string text = category + ": " + message;
            return (exception == null) ? text : text + Environment.NewLine + exception;
        }
    }
}
