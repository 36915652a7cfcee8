using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.ServiceModel;
using SyroNor.Core.Logging;
using SyroNor.Core.Plugin;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.DirectoryMonitor.Common.Communication;
using SyroNor.DirectoryMonitor.Service;
using SyroNor.Utility;

namespace A
{
    /// <summary>
    /// Provides some common routines for DirectoryMonitor.
    /// </summary>
    internal static class DirectoryMonitorHelper
    {
        /// <summary>
        /// Restarts elevated if the service is installed; if the service check fails, uninstalls the service or restarts elevated.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <returns><c>true</c> if an installation step was performed; otherwise, <c>false</c>.</returns>
        internal static bool HandleInstall(string serviceName)
        {
            // The current arguments without the executable path, quoted and handed on so an elevated
            // restart does the same work again.
            string serviceArguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(UacHelper.QuoteArgument));

            try
            {
                if (ServiceHelper.ServiceExists(serviceName))
                {
                    // true means a new elevated process was started and this one should stop, so
                    // the service is sent custom command 128 and its heartbeat starts.
                    bool shouldStop = UacHelper.RestartElevated(serviceArguments);

                    if (shouldStop)
                    {
                        ServiceHelper.SendServiceCommand(serviceName, 128);
                        ServiceHelper.StartServiceHeartbeat(serviceName);
                    }

                    return shouldStop;
                }
            }
            catch (InvalidOperationException exception)
            {
                // Only InvalidOperationException from the service check comes here; any other
                // exception goes up to the caller.
                Log.Error(exception, "Unexpected error. The ServiceHelper.ServiceExists call failed, a manual uninstall may be required.");

                // Uninstalling needs administrator rights, so a process without them only starts
                // an elevated copy, which takes this path again.
                if (UacHelper.IsProcessElevated())
                {
                    Log.Warn("Attempting to uninstall Directory Monitor service.");
                    ServiceHelper.StopServiceHeartbeat();

                    string message;
                    DirectoryMonitorServiceInstaller.Uninstall(serviceName, out message);

                    if (!string.IsNullOrEmpty(message))
                        Log.Info(message);

                    return true;
                }

                return UacHelper.RestartElevated(serviceArguments);
            }

            // Reached when the service is not installed: no step was taken and the caller goes on
            // normally.
            return false;
        }

        /// <summary>
        /// Attempts to Ping the service.
        /// </summary>
        /// <param name="control">The control.</param>
        /// <param name="hostType">Type of the host.</param>
        /// <returns><c>true</c> if pinged; otherwise <c>false</c>.</returns>
        internal static bool Ping(IMonitoringControlService control, MonitoringControlHostType hostType)
        {
            if (control != null)
            {
                try
                {
                    // Only a missing endpoint is treated as "not running"; other communication
                    // errors go up to UseWcfService.
                    return control.Ping();
                }
                catch (EndpointNotFoundException exception)
                {
                    Log.Warn(exception, "The {HostType} is not running, connection could not be established.", hostType);
                }
            }

            return false;
        }

        /// <summary>
        /// Provides normalized exception handling and proper object disposal when using a WCF channel factory and channel.
        /// </summary>
        /// <typeparam name="T">The type of the WCF service contract.</typeparam>
        /// <param name="client">A WCF communication object.</param>
        /// <param name="action">A <see cref="Action{T}" /> of Type {T} client delegate.</param>
        internal static void UseWcfService<T>(T client, Action<T> action) where T : ICommunicationObject
        {
            if (client != null)
            {
                try
                {
                    action(client);
                    // Close runs only after the action succeeds; on any failure the client is
                    // aborted instead, because closing a faulted channel throws.
                    client.Close();
                }
                catch (CommunicationException exception)
                {
                    Log.Warn(exception, "Error communicating with WCF service.");
                    client.Abort();
                }
                catch (TimeoutException exception)
                {
                    Log.Warn(exception, "Error communicating with WCF service.");
                    client.Abort();
                }
                catch (Exception exception)
                {
                    Log.Error(exception, "Error communicating with WCF service.");
                    client.Abort();
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the monitoring information from the <see cref="IMonitoringControlService"/>.
        /// </summary>
        /// <param name="path"></param>
        /// <returns>The <see cref="IEnumerable{MonitoringControlData}"/> objects;</returns>
        internal static IEnumerable<MonitoringControlData> GetLiveMonitorInfo(string path)
        {
            IMonitoringControlService control = null;
            IEnumerable<MonitoringControlData> monitorData = null;

            // The factory, not a channel, is the object closed or aborted here; the channels made
            // inside are not closed on their own.
            UseWcfService(new ChannelFactory<IMonitoringControlService>(new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport)), factory =>
            {
                // Hosts are tried in the order Local, Global, Quarilia, and the first that answers
                // a ping is used.
                var control1 = factory.CreateChannel(new EndpointAddress(string.Concat("net.pipe://localhost/DirectoryMonitor/", MonitoringControlHostType.Local, "/", path)));
                var control2 = factory.CreateChannel(new EndpointAddress(string.Concat("net.pipe://localhost/DirectoryMonitor/", MonitoringControlHostType.Global, "/", path)));
                var control3 = factory.CreateChannel(new EndpointAddress(string.Concat("net.pipe://localhost/DirectoryMonitor/", MonitoringControlHostType.Quarilia, "/", path)));

                if (Ping(control1, MonitoringControlHostType.Local))
                    control = control1;
                else if (Ping(control2, MonitoringControlHostType.Global))
                    control = control2;
                else if (Ping(control3, MonitoringControlHostType.Quarilia))
                    control = control3;

                if (control != null)
                    monitorData = control.GetMonitorData();
            });

            // null when no host answered or the call failed; callers must handle null, not only an
            // empty sequence.
            return monitorData;
        }

        /// <summary>
        /// Writes a single line of a log event to the console.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="LogEventArgs"/> instance containing the event data.</param>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)", Justification = "Colon separator.")]
        internal static void LogEventHandler(object sender, LogEventArgs e)
        {
            lock (Program.ConsoleLock)
            {
                Console.ResetColor();

                switch (e.Level)
                {
                    case LogLevel.Error:
                        Console.ForegroundColor = ConsoleColor.Red;
                        break;
                    case LogLevel.Debug:
                        Console.ForegroundColor = ConsoleColor.Blue;
                        break;
                    case LogLevel.Info:
                        Console.ForegroundColor = ConsoleColor.White;
                        break;
                    case LogLevel.Warn:
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        break;
                    case LogLevel.Fatal:
                        Console.ForegroundColor = ConsoleColor.DarkRed;
                        break;
                    case LogLevel.Trace:
                        Console.ForegroundColor = ConsoleColor.Green;
                        break;
                }

                // Only the level name is coloured; the message after it is printed in the default
                // colour.
                Console.Write(e.Level.ToString().ToUpperInvariant());

                Console.ResetColor();
                Console.WriteLine("  " + e.Message);
            }
        }

        /// <summary>
        /// Gets the string representation of the <see cref="MonitoringEventTypes"/>.
        /// </summary>
        /// <param name="e">MonitoringEventType</param>
        /// <returns>String</returns>
        internal static string GetEventTypeString(MonitoringEventTypes e)
        {
            // Works by replacing text in the enum name, so a flags value such as "FileCreated,
            // FileDeleted" becomes "CREATE, DELETE"; names not listed pass through unchanged.
            return e.ToString()
                .Replace(MonitoringEventTypes.FileCreated.ToString(), "CREATE")
                .Replace(MonitoringEventTypes.FileRenamed.ToString(), "RENAME")
                .Replace(MonitoringEventTypes.FileModified.ToString(), "MODIFY")
                .Replace(MonitoringEventTypes.FileDeleted.ToString()  , "DELETE")
                .Replace(MonitoringEventTypes.ProcessingOK.ToString() , "PROCESSED");
        }
    }
}
