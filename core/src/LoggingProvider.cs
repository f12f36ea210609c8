namespace BotDetect.Logging {
    /// <summary>
    /// Base class of the providers that write the captcha library's log; a site sets one with
    /// CaptchaLogging.LoggingProvider at start
    /// </summary>
    public abstract class LoggingProvider {
        /// <summary>Constructor</summary>
        protected LoggingProvider() { }

        /// <summary>Logs the error message</summary>
        public abstract void LogError(string value);

        /// <summary>Logs the trace message</summary>
        public abstract void Trace(string value);
    }
}
