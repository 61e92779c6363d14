/*
 * Holds the program's single NLog logger, which the static constructor creates the first time Log
 * is used.
 */
using NLog;

namespace DravaZo
{
    public static class Log
    {
        static Log()
        {
            // Applies the current NLog configuration again to any loggers that already exist.
            LogManager.ReconfigExistingLoggers();
            Instance = LogManager.GetCurrentClassLogger();
        }

        public static Logger Instance
        {
            get; 
            private set;
        }
    }
}
