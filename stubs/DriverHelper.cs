// Stand-in for installing, starting, stopping and removing the file-system filter driver, which
// can't run here: each step is only logged, and Uninstall also deletes the state that the Engine
// stand-in saves.
using System.IO;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace LorreTro.CBT.Service
{
    /// <summary>
    /// Installs and controls the driver for ProjectInstaller.
    /// </summary>
    public static class DriverHelper
    {
        public static void Install()
        {
            Logger.Write("DriverHelper: driver installed");
        }

        public static void Start()
        {
            Logger.Write("DriverHelper: driver started");
        }

        public static void Stop()
        {
            Logger.Write("DriverHelper: driver stopped");
        }

        public static void Uninstall()
        {
            File.Delete(Engine.StateFile);
            Logger.Write("DriverHelper: driver uninstalled");
        }
    }
}
