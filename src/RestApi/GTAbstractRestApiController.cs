/*
 * Base for controllers that run a web app on a background thread. Subclasses set RestApiThread,
 * WaitHandle and webApp. Disposal stops the app, interrupts the thread, waits briefly for it and
 * releases the wait handle, swallowing every exception. Stop is Dispose with errors suppressed.
 */
using System;
using System.Threading;
using Microsoft.Owin.Hosting;
using NLog;

namespace dalsavik.RestApi
{
    public abstract class GTAbstractRestApiController : IDisposable
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        protected Thread RestApiThread;

        protected ManualResetEvent WaitHandle;

        protected IDisposable webApp;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // With disposing false nothing is released.
            if (!disposing) return;

            try
            {
                // Before the thread has started the web app, the interrupt lets the thread stop it.
                webApp?.Dispose();
                RestApiThread.Interrupt();
                // Join waits at most 50 ms; a thread still running after that is left to finish on
                // its own.
                RestApiThread.Join(50);
            }
            catch
            {
            }

            // A separate try, so the handle is still disposed when the thread steps above threw,
            // for example on a null thread.
            try
            {
                WaitHandle.Dispose();
            }
            catch
            {
                // ignored
            }
        }

        internal void Stop()
        {
            try
            {
                Dispose();
            }
            catch
            {
                // ignored
            }
        }
    }
}
