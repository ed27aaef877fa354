/*
 * Starts the Windows service and installs it along with the driver it relies on. The installer
 * registers the service to start automatically under LocalSystem and starts the driver and the
 * service on commit. On rollback or uninstall it stops and removes the driver, and uninstall also
 * deletes the storage folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;


namespace LorreTro.CBT.Service
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            try
            {
                // Errors from the service runtime are only logged, so the process still exits
                // normally.
                ServiceBase[] ServicesToRun = new ServiceBase[] { new CBTService() };
                ServiceBase.Run(ServicesToRun);
            }
            catch (Exception x)
            {
                Microsoft.Practices.EnterpriseLibrary.ExceptionHandling.ExceptionPolicy.HandleException(x, "Default");
            }
        }
    }

   

    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // When a service with this name is already registered, the base install is skipped,
            // yet the driver is installed every time.
            var services = ServiceController.GetServices();
            var existing = services.FirstOrDefault(s => s.ServiceName == serviceInstaller1.ServiceName);
            if (existing == null)
            {
                base.Install(stateSaver);
            }

            DriverHelper.Install();
        }

        public override void Commit(System.Collections.IDictionary savedState)
        {
            // A failing base commit is ignored so that the driver and service are still started;
            // starting the service is also best effort and is skipped if it is already running.
            try
            {
                base.Commit(savedState);
            }
            catch
            {
            }
            DriverHelper.Start();
            try
            {
                using (var controller = new ServiceController(serviceInstaller1.ServiceName))
                {
                    if (controller.Status != ServiceControllerStatus.Running)
                        controller.Start();
                }
            }
            catch
            {
            }
        }

        public override void Rollback(System.Collections.IDictionary savedState)
        {
            // Driver cleanup errors are ignored so that the base rollback always runs.
            try
            {
                DriverHelper.Stop();
            }
            catch
            {
            }
            try
            {
                DriverHelper.Uninstall();
            }
            catch
            {
            }

            base.Rollback(savedState);
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            // The service is stopped and waited for before the driver and the storage folder are
            // removed.
            using (var controller = new ServiceController(serviceInstaller1.ServiceName))
            {
                if (controller.Status == ServiceControllerStatus.Running)
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }


            try
            {
                base.Uninstall(savedState);
            }
            catch
            {
            }
            DriverHelper.Stop();

            DriverHelper.Uninstall();
            try
            {
                // Deletes all stored data recursively; a failure is ignored.
                System.IO.Directory.Delete(Storage.StorageFolder, true);
            }
            catch { }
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
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();
            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;
            serviceInstaller1.Description = "galtavex CBT Service";
            serviceInstaller1.DisplayName = "galtavex CBT Service";
            serviceInstaller1.ServiceName = "59CBTService";
            serviceInstaller1.StartType = ServiceStartMode.Automatic;
            Installers.AddRange(new Installer[] { serviceProcessInstaller1, serviceInstaller1 });
        }
    }
}
