/*
 * Detects whether two pieces of software are present on this machine and logs each finding through
 * the Logger passed to the constructor. iCAInstalled first looks for a running process and only
 * falls back to the installed Windows services list when none is found. CCDWSInstalled checks the
 * services list only. Both public checks share IsWindowsServiceInstalled, which hands back the
 * service's current status through an out parameter for the log message.
 */
using ZENLELIX.Common.Logging;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;

namespace DigitalIdUpdater
{
    public class Helper
    {
        private readonly Logger Logger;

        public Helper(Logger logger)
        {
            Logger = logger;
        }

        #region public methods
        /// <summary>
        /// Checks if iCA is installed
        /// </summary>
        /// <returns>bool</returns>
        public bool iCAInstalled()
        {
            var processName = "iCA";

            // A running process is enough to count as installed, so the service lookup is skipped
            // in that case.
            if (IsProcessRunning(processName))
            {
                Logger.Info("iCA tray application is running.");
                return true;
            }

            // A service in any state, including Stopped or Paused, counts as installed; the status
            // is only logged.
            if (IsWindowsServiceInstalled("iCAService", out ServiceControllerStatus status))
            {
                Logger.Info(string.Format("iCA installed as a windows Service. Current Service Status: {0}", status));
                return true;
            }

            Logger.Warn("iCA neither installed as a tray application nor as a windows service");

            return false;
        }

        /// <summary>
        /// Checks if CCDWS Windows Service is installed
        /// </summary>
        /// <returns>bool</returns>
        public bool CCDWSInstalled()
        {
            var isServiceInstalled = IsWindowsServiceInstalled("CCDWS", out ServiceControllerStatus status);

            if(isServiceInstalled)
            {
                Logger.Info(string.Format("CCDWS Windows Service installed. Current Service Status: {0}", status));
                return true;
            }

            Logger.Warn("CCDWS Windows Service is not installed");
            return false;
        }
        #endregion

        #region private methods
        /// <summary>
        /// Checks if process is running
        /// </summary>
        /// <param name="processName">Name Of the process</param>
        /// <returns>bool</returns>
        private bool IsProcessRunning(string processName)
        {
            var processes = Process.GetProcessesByName(processName);

            if (processes.Length > 0)
                return true;
            return false;
        }

        /// <summary>
        /// Checks if Windows service is installed or not
        /// </summary>
        /// <param name="serviceName">Name of the service</param>
        /// <returns>bool</returns>
        private bool IsWindowsServiceInstalled(string serviceName, out ServiceControllerStatus serviceStatus)
        {
            // Stopped is a placeholder that lets the out parameter be assigned on the not-found
            // path, so callers should read the status only when the method returns true.
            serviceStatus = ServiceControllerStatus.Stopped;
            // This is an exact, case-sensitive comparison against ServiceName, not the display
            // name, over every service on the machine.
            var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName);

            if (service is null)
                return false;

            serviceStatus = service.Status;
            return true;
        }
        #endregion
    }
}
