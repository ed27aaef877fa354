/*
 * Runs the service host on its own thread. OnStart starts ServiceMain, which creates the
 * CBTHandler singleton, opens a WCF host for CBT and blocks until OnStop signals the stop event.
 * On exit the host is closed before the handler is disposed, so no call reaches the engine after
 * it has shut down.
 */
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.ExceptionHandling;

namespace LorreTro.CBT.Service
{
    public class CBTService : ServiceBase
    {
        private static readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private Thread _serviceThread;
        private IContainer components;
        
        public CBTService()
        {
            InitializeComponent();
            System.AppDomain.CurrentDomain.UnhandledException += new System.UnhandledExceptionEventHandler(GlobalExceptionHandler);
        }

        /// <summary>
        /// Logs a marker exception first, so the real unhandled exception that follows can be found
        /// in the log.
        /// </summary>
        private static void GlobalExceptionHandler(object sender, System.UnhandledExceptionEventArgs args)
        {

            var e = (System.Exception)args.ExceptionObject;
            System.Exception exception = new System.Exception("Unhandled Service Exception (see below) !!!!");
            ExceptionPolicy.HandleException(exception, "Default");
            ExceptionPolicy.HandleException(e, "Default");
        }

        protected override void OnStart(string[] args)
        {
            _serviceThread = new Thread(ServiceMain);
            _serviceThread.Start();
        }

        protected override void OnStop()
        {
            _stopEvent.Set();
            // Waits up to 15 seconds for the host to close and the handler to shut down before
            // aborting the thread.
            if (!_serviceThread.Join(15000))
                _serviceThread.Abort();
        }

        private static void ServiceMain()
        {
            try
            {
                using (CBTHandler.Instance)
                {
                    var host = new ServiceHost(typeof(CBT));
                    host.Open();

                    _stopEvent.WaitOne();

                    host.Close();
                }
            }
            catch (System.Exception x)
            {
                // Rethrows only when the policy asks for it.
                if (ExceptionPolicy.HandleException(x, "Default"))
                    throw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "Service1";
        }
    }
}
