namespace dalsavik.Logging
{
    using System;
    using NLog;

    /// <summary>
    /// The logging targets are set in NLog.config beside the exe.
    /// </summary>
    public static class GTLogConfiguration
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Fatal(e.ExceptionObject as Exception, "Unhandled exception{0}", e.IsTerminating ? ", terminating" : string.Empty);
            LogManager.Flush();
        }
    }
}
