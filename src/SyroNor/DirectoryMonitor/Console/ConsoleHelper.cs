/*
 * Helpers for the console process that hand work to the installed service, talk to monitoring
 * control endpoints and format console output. RequiresElevatedRestart checks whether the service
 * is installed and either passes the request to it or restarts this process elevated with the same
 * arguments. If the status query fails and the process is already elevated, it uninstalls the
 * service. GetMonitorData runs inside Execute, which closes the WCF object on success and aborts
 * it on failure. It tries the service, console and GUI pipe endpoints for a process path in that
 * order and queries the first one that answers a ping. OnLogEvent and the monitor output in
 * MonitoringConsole share Program.ConsoleLock so that coloured writes from different threads do
 * not interleave.
 */
namespace SyroNor.DirectoryMonitor.Console
{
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

    /// <summary>
    /// Contains console process helper methods.
    /// </summary>
    internal static class ConsoleHelper
    {
        /// <summary>
        /// Hands the request to the installed service, restarting as an elevated process where required.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <returns><c>true</c> if the installed service was contacted; otherwise, <c>false</c>.</returns>
        internal static bool RequiresElevatedRestart(string serviceName)
        {
            // The original arguments, minus the executable path, are passed on quoted so an
            // elevated restart repeats the same command.
            var arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(UacHelper.QuoteArgument));

            // An InvalidOperationException from any call in this block goes to the catch below,
            // which treats the service status as unreadable.
            try
            {
                if (ServiceHelper.ServiceExists(serviceName))
                {
                    // handled is true only when RestartElevated returns false. Only in that case
                    // does this process send the command and start the heartbeat itself.
                    var handled = !UacHelper.RestartElevated(arguments);

                    if (handled)
                    {
                        // The command is sent before the heartbeat starts.
                        ServiceHelper.SendServiceCommand(serviceName, 128);

                        ServiceHelper.StartServiceHeartbeat(serviceName);
                    }

                    // When the service does not exist, control falls through to the final return
                    // false.
                    return handled;
                }
            }
            catch (InvalidOperationException exception)
            {
                Log.Error(exception, "An error occured while obtaining the status of service {Service}. If requested, the service will be uninstalled.", serviceName);

                // An elevated process uninstalls the service and reports false. A non-elevated one
                // tries an elevated restart with the same quoted arguments.
                if (UacHelper.IsProcessElevated())
                {
                    Log.Warn("Uninstalling service.");

                    // The heartbeat is stopped before the service is uninstalled.
                    ServiceHelper.StopServiceHeartbeat();

                    var message = string.Empty;

                    DirectoryMonitorServiceInstaller.Uninstall(serviceName, out message);

                    // The installer message is logged only when one was returned.
                    if (!string.IsNullOrEmpty(message))
                    {
                        Log.Info(message);
                    }

                    return false;
                }

                // This gives the same result as the normal path: true only when RestartElevated
                // returns false.
                return !UacHelper.RestartElevated(arguments);
            }

            return false;
        }

        /// <summary>
        /// Checks to see if a service is responsive.
        /// </summary>
        /// <param name="service">The instance.</param>
        /// <param name="hostType">The type of control required.</param>
        /// <returns><c>true</c> if the service responds.</returns>
        internal static bool IsResponsive(IMonitoringControlService service, MonitoringControlHostType hostType)
        {
            // A null channel counts as unresponsive and is never pinged.
            if (service != null)
            {
                try
                {
                    // Only EndpointNotFoundException is caught here. Other exceptions from Ping,
                    // such as a timeout, propagate to the caller; inside GetMonitorData that
                    // caller is Execute, which aborts the factory.
                    return service.Ping();
                }
                catch (EndpointNotFoundException exception)
                {
                    Log.Warn(exception, "Could not connect to {HostType}.", hostType);
                }
            }

            return false;
        }

        /// <summary>
        /// Opens a Windows Communication Foundation channel and calls the <paramref name="action"/> action.
        /// </summary>
        /// <typeparam name="T">Channel or client type.</typeparam>
        /// <param name="client">The <see cref="ICommunicationObject"/>.</param>
        /// <param name="action">The action to execute immediately after creation.</param>
        internal static void Execute<T>(T client, Action<T> action) where T : ICommunicationObject
        {
            // A null client makes the call do nothing, and the action is never run.
            if (client != null)
            {
                try
                {
                    action(client);
                    // Close is reached only after the action succeeds. Every failure path calls
                    // Abort instead, because closing a faulted WCF object throws.
                    client.Close();
                }
                catch (CommunicationException exception)
                {
                    Log.Warn(exception, "The WCF service encountered an error while running.");

                    client.Abort();
                }
                catch (TimeoutException exception)
                {
                    Log.Warn(exception, "The WCF service encountered an error while running.");

                    client.Abort();
                }
                catch (Exception exception)
                {
                    Log.Error(exception, "The WCF service encountered an error while running.");

                    client.Abort();

                    // Communication and timeout failures are logged and swallowed. Any other
                    // exception is rethrown after the abort.
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets the monitor data.
        /// </summary>
        /// <param name="processPath">The process path of the instance to query.</param>
        /// <returns>An enumerable collection of <see cref="MonitoringControlData"/>s.</returns>
        internal static IEnumerable<MonitoringControlData> GetMonitorData(string processPath)
        {
            // Both locals are captured by the lambda. If no endpoint answers, they stay null, so
            // the caller receives null rather than an empty collection.
            IMonitoringControlService controlService = null;
            IEnumerable<MonitoringControlData> monitorData = null;

            // The client passed to Execute is the channel factory itself. It is closed, or aborted
            // on error, once the lambda finishes.
            Execute(
                new ChannelFactory<IMonitoringControlService>(new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)),
                factory =>
                {
                    var serviceChannel = factory.CreateChannel(new EndpointAddress(@"net.pipe://localhost/DirectoryMonitor/Control/" + MonitoringControlHostType.Service + @"?processPath=" + processPath));
                    var consoleChannel = factory.CreateChannel(new EndpointAddress(@"net.pipe://localhost/DirectoryMonitor/Control/" + MonitoringControlHostType.Console + @"?processPath=" + processPath));
                    var guiChannel = factory.CreateChannel(new EndpointAddress(@"net.pipe://localhost/DirectoryMonitor/Control/" + MonitoringControlHostType.GUI + @"?processPath=" + processPath));

                    // The service has priority over the console, and the console over the GUI. A
                    // later endpoint is pinged only when every earlier one fails to respond.
                    if (IsResponsive(serviceChannel, MonitoringControlHostType.Service))
                    {
                        controlService = serviceChannel;
                    }
                    else if (IsResponsive(consoleChannel, MonitoringControlHostType.Console))
                    {
                        controlService = consoleChannel;
                    }
                    else if (IsResponsive(guiChannel, MonitoringControlHostType.GUI))
                    {
                        controlService = guiChannel;
                    }

                    if (controlService != null)
                    {
                        monitorData = controlService.GetMonitorData();
                    }
                });

            return monitorData;
        }

        /// <summary>
        /// Using formatting to make coloured console output more readable.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="LogEventArgs"/> instance containing the event data.</param>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)", Justification = "Colon separator.")]
        internal static void OnLogEvent(object sender, LogEventArgs e)
        {
            lock (Program.ConsoleLock)
            {
                // Resetting first means a level with no case below prints in the default colour.
                Console.ResetColor();

                switch (e.Level)
                {
                    case LogLevel.Info:
                        {
                            Console.ForegroundColor = ConsoleColor.Green;
                            break;
                        }
                    case LogLevel.Debug:
                        {
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            break;
                        }
                    case LogLevel.Error:
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            break;
                        }
                    case LogLevel.Fatal:
                        {
                            Console.ForegroundColor = ConsoleColor.DarkRed;
                            break;
                        }
                    case LogLevel.Verbose:
                        {
                            Console.ForegroundColor = ConsoleColor.DarkCyan;
                            break;
                        }
                    case LogLevel.Warn:
                        {
                            Console.ForegroundColor = ConsoleColor.Magenta;
                            break;
                        }
                }

                // For example, a Warn event prints WARN in magenta. The colour is then reset and
                // the message is written after two spaces.
                Console.Write(e.Level.ToString().ToUpperInvariant());

                Console.ResetColor();
                Console.WriteLine(@"  " + e.Message);
            }
        }

        /// <summary>
        /// "PausedAll" ==> "Paused all"
        /// </summary>
        /// <param name="eventType">The event type.</param>
        /// <returns>a nicer string.</returns>
        internal static string ToFriendlyName(MonitoringEventTypes eventType)
        {
            // Each Replace works on substrings of the enum name. PausedForMinutes becomes "Paused
            // for" and PausedForOneHour becomes "Pause", while a name matching none of these, such
            // as Created, is returned unchanged.
            return eventType.ToString()
                .Replace(MonitoringEventTypes.PausedAll.ToString(), @"Paused all")
                .Replace(MonitoringEventTypes.PausedForMinutes.ToString(), @"Paused for")
                .Replace(MonitoringEventTypes.PausedForHours.ToString(), @"Paused for")
                .Replace(MonitoringEventTypes.PausedForOneMinute.ToString(), @"Pause")
                .Replace(MonitoringEventTypes.PausedForOneHour.ToString(), @"Pause");
        }
    }
}
