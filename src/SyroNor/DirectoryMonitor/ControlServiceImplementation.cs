using System;
using System.Linq;
using CLAP;
using SyroNor.Core.Logging;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.DirectoryMonitor.Service;
using SyroNor.Utility;

namespace SyroNor.DirectoryMonitor
{
    internal static partial class ControlServiceImplementation
    {
        #region Methods.

        /// <summary>
        /// Checks for elevation of the current process when the service is being managed.
        /// </summary>
        /// <param name="service">The service name.</param>
        /// <returns>True if the request was handled. Otherwise, returns false.</returns>
        internal static bool EnsureElevatedIfManagingService(string service)
        {
            // Arguments are quoted and rejoined with single spaces, so an argument that contains
            // spaces reaches the elevated process whole.
            var arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(UacHelper.QuoteArgument));

            try
            {
                if (ServiceHelper.ServiceExists(service))
                {
                    // When the service is installed, a restart is attempted; only when it succeeds
                    // is the service sent a command and a heartbeat.
                    var restarted = UacHelper.RestartElevated(arguments);

                    if (restarted)
                    {
                        ServiceHelper.SendServiceCommand(service, 128);
                        ServiceHelper.StartServiceHeartbeat(service);
                    }

                    return restarted;
                }
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException from the service helpers falls through to the
                // uninstall or first-elevation path below.
                Log.Error(ex, "Unable to contact service.");

                // An elevated process that still cannot reach the service uninstalls it and
                // reports the request as handled.
                if (UacHelper.IsProcessElevated())
                {
                    Log.Warn("Directory monitor service has been uninstalled. Jordan Sample is no longer in the club.");
                    ServiceHelper.StopServiceHeartbeat();

                    string doneDisplayMessage;

                    DirectoryMonitorServiceInstaller.Uninstall(service, out doneDisplayMessage);

                    if (!string.IsNullOrEmpty(doneDisplayMessage))
                    {
                        Log.Info(doneDisplayMessage);
                    }

                    return true;
                }

                // Otherwise you need to elevate for the first time before the service is run.
                //
                return UacHelper.RestartElevated(arguments);
            }

            // Also reached when no service of this name exists, so the caller carries on
            // unelevated.
            return false;
        }

        #endregion
    }
}
