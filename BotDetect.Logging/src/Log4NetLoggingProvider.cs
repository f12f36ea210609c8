namespace BotDetect.Logging
{
    using log4net;
    using log4net.Config;
    
    /// <summary>
    /// A BotDetect LoggingProvider implementation that uses the log4net library
    /// for internal logging
    /// </summary>
    public class Log4NetLoggingProvider : LoggingProvider
    {
        /// <summary>
        /// Only one instance ever exists, because the constructor is private.
        /// </summary>
        private static readonly Log4NetLoggingProvider _instance;
        private static readonly ILog errorLogger;
        private static readonly ILog debugLogger;
        
        /// <summary>
        /// The static instance of this provider
        /// </summary>
        public static Log4NetLoggingProvider Instance
        {
            get { return _instance; }
        }
        
        static Log4NetLoggingProvider()
        {
            // The static constructor runs once, before the first access to Instance, so this
            // provider and both loggers are created exactly once per application domain.
            _instance = new Log4NetLoggingProvider();

            // Errors and traces use separately named loggers, so the configuration can route or
            // filter each one on its own.
            errorLogger = LogManager.GetLogger("ErrorLogger");
            debugLogger = LogManager.GetLogger("DebugLogger");
            
            // initializes logging settings from the application configuration file
            XmlConfigurator.Configure();
        }
        
        // not public
        private Log4NetLoggingProvider()
            : base()
        { }

        /// <summary>
        /// Logs the error message
        /// </summary>
        public override void LogError(string value)
        {
            errorLogger.Error(value);
        }
        
        /// <summary>
        /// Logs the trace message
        /// </summary>
        /// <param name="value">Value to log</param>
        public override void Trace(string value)
        {
            // Traces are logged at Debug level.
            debugLogger.Debug(value);
        }
    }
}
