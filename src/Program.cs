namespace gts_service
{
    using System;
    using System.Threading;
    using dalsavik;
    using NLog;

    public static class Program
    {
        /// <summary>
        /// Runs the node until its stop callback is called or Ctrl-C is pressed, then stops it and
        /// exits with the callback's code.
        /// </summary>
        public static int Main()
        {
            var exitCode = 0;
            var stopped = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };

            using (var main = new GTMain(code =>
                   {
                       exitCode = code;
                       stopped.Set();
                   }))
            {
                stopped.Wait();
                main.OnStop();
            }

            LogManager.Shutdown();
            Environment.Exit(exitCode);
            return exitCode;
        }
    }
}
