/*
 * Resolves the folder paths that the bootstrapper, its window and its view model share: install
 * logs, service logs and the default install location.
 */
using System;
using System.IO;

namespace FPBootstrapper
{
    public class Constants
    {
        /// <summary>
        /// Static, so it is set once per process before any instance field below reads it.
        /// </summary>
        public static readonly string CommonAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public readonly string InstallLogFilePath = Path.Combine(CommonAppDataFolder, "Agilent", "InstallLogs", "CyvaVikForwardProxy");
        public readonly string ServiceLogFilePath = Path.Combine(CommonAppDataFolder, "Agilent", "LogFiles", "CyvaVik Platform");
        public readonly string DefaultInstallLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Agilent Technologies", "CyvaVik Platform");
    }
}
