/*
 * Hosts an OWIN web app that uses startup class T, bound to every host name at the given port, on
 * its own thread that blocks on a ManualResetEvent to keep the host alive. Interrupting the thread
 * disposes the app. Any other startup failure, such as the port being taken, is logged and stops
 * the program with code -4.
 */
using System.Threading;
using Microsoft.Owin.Hosting;
using NLog;

namespace dalsavik.RestApi
{
    public class GTRestApiController<T> : GTAbstractRestApiController
    {
        public GTRestApiController(string port)
        {
            var baseAddress = "http://+:" + port + "/";

            RestApiThread = new Thread(() =>
            {
                try
                {
                    webApp = WebApp.Start<T>(url: baseAddress);

                    // WaitHandle is created only after the app has started, so it stays null until
                    // then.
                    WaitHandle = new ManualResetEvent(false);
                    WaitHandle.WaitOne();
                }
                catch (ThreadInterruptedException)
                {
                    webApp?.Dispose();
                }
                catch (System.Exception ex)
                {
                    Logger.Error("Port {0} is already in use", port);
                    Logger.Error(ex);
                    GTMain.Globals.DoStop(-4);
                }
            });
            RestApiThread.Start();
        }
    }
}
