/*
 * Lets the console find and query a directory monitor service over named pipes, and prints log
 * messages and event types for the user. GetMonitorData builds one channel factory, makes a
 * channel for each of three pipe host types, and uses Ping to pick the first one that answers
 * before asking it for its data. DisposeService wraps that work so the factory is closed on
 * success and aborted on any failure. OnLogMessage takes the same console lock as the event
 * printer, so coloured output from different threads does not interleave.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;
using SyroNor.Core.Logging;
using SyroNor.Core.Plugin;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.DirectoryMonitor.Common.Communication;

namespace SyroNor.DirectoryMonitor
{
    internal static partial class ControlServiceImplementation
    {
        #region Methods.

        /// <summary>
        /// Checks the ping response on service connection.
        /// </summary>
        /// <param name="controlService">The service to check.</param>
        /// <param name="hostType">The host type.</param>
        /// <returns>True if pinged..false otherwise.</returns>
        internal static bool Ping(IMonitoringControlService controlService, MonitoringControlHostType hostType)
        {
            // A null service counts as unreachable and returns false without a call.
            if (controlService != null)
            {
                try
                {
                    // Only EndpointNotFoundException is caught here; any other failure goes to the
                    // caller, which inside GetMonitorData is DisposeService.
                    return controlService.Ping();
                }
                catch (EndpointNotFoundException ex)
                {
                    // We can't contact the service endpoint.
                    //
                    Log.Warn(ex, "Unable to find service endpoint {0}.", hostType);
                }
            }

            // Reached when the service is null or its endpoint could not be found.
            return false;
        }

        /// <summary>
        /// Safely disposes of service connections and logs errors.
        /// </summary>
        /// <typeparam name="T">The communication object type.</typeparam>
        /// <param name="controlService">The service.</param>
        /// <param name="action">The action to perform on the service.</param>
        internal static void DisposeService<T>(T controlService, Action<T> action) where T : ICommunicationObject
        {
            // A null object is skipped entirely, so the action is never invoked for it.
            if (controlService != null)
            {
                try
                {
                    action.Invoke(controlService);
                    // Close runs only after the action succeeds; if the action throws, the object
                    // is aborted rather than closed.
                    controlService.Close();
                }
                catch (CommunicationException communicationException)
                {
                    Log.Warn(communicationException, "A communication issue occured while communicating with the directory monitor service.");
                    // Communication and timeout failures are logged as warnings and swallowed, so
                    // the caller carries on with whatever state the action left.
                    controlService.Abort();
                }
                catch (TimeoutException timeoutException)
                {
                    Log.Warn(timeoutException, "A communication issue occured while communicating with the directory monitor service.");
                    controlService.Abort();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "A communication issue occured while communicating with the directory monitor service.");
                    controlService.Abort();
                    // Any other exception is rethrown after the abort, so the object is torn down
                    // before the error reaches the caller.
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns null if no pipe host answers a ping, or if a communication or timeout failure is
        /// swallowed by DisposeService.
        /// </summary>
        internal static IEnumerable<MonitoringControlData> GetMonitorData(string service)
        {
            // These locals are written inside the lambda and read after DisposeService returns.
            IMonitoringControlService controlService = null;
            IEnumerable<MonitoringControlData> data = null;

            DisposeService(
                new ChannelFactory<IMonitoringControlService>(new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)),
                factory =>
                {
                    var namedPipeClosedServiceEndpoint = factory.CreateChannel(
                                new EndpointAddress(
                                    string.Format(
                                        "net.pipe://localhost/{0}/{1}/{2}",
                                        "monitor",
                                        MonitoringControlHostType.NamedPipeClosed,
                                        service)));

                    var namedPipeClientUserServiceEndpoint = factory.CreateChannel(
                                new EndpointAddress(
                                    string.Format(
                                        "net.pipe://localhost/{0}/{1}/{2}",
                                        "monitor",
                                        MonitoringControlHostType.NamedPipeClientUser,
                                        service)));

                    var namedPipeServiceEndpoint = factory.CreateChannel(
                                new EndpointAddress(
                                    string.Format(
                                        "net.pipe://localhost/{0}/{1}/{2}",
                                        "monitor",
                                        MonitoringControlHostType.NamedPipe,
                                        service)));

                    // The order of these checks sets priority: NamedPipeClosed wins, then
                    // NamedPipeClientUser, then NamedPipe.
                    if (Ping(namedPipeClosedServiceEndpoint, MonitoringControlHostType.NamedPipeClosed))
                    {
                        controlService = namedPipeClosedServiceEndpoint;
                    }
                    else if (Ping(namedPipeClientUserServiceEndpoint, MonitoringControlHostType.NamedPipeClientUser))
                    {
                        controlService = namedPipeClientUserServiceEndpoint;
                    }
                    else if (Ping(namedPipeServiceEndpoint, MonitoringControlHostType.NamedPipe))
                    {
                        controlService = namedPipeServiceEndpoint;
                    }

                    if (controlService != null)
                    {
                        data = controlService.GetMonitorData();
                    }
                });

            return data;
        }

        /// <summary>
        /// Writes a log message to the console, colored by its level.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="LogEventArgs"/> instance containing the event data.</param>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)", Justification = "Colon separator.")]
        internal static void OnLogMessage(object sender, LogEventArgs e)
        {
            // Takes the same lock as the event and plugin-error printers, so a colour change and
            // its text stay together.
            lock (Program.ConsoleSyncRoot)
            {
                // Resetting first means a level outside this switch is printed in the default
                // colour.
                Console.ResetColor();

                switch (e.Level)
                {
                    case LogLevel.Error:
                        Console.ForegroundColor = ConsoleColor.Red;
                        break;

                    case LogLevel.Warn:
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        break;

                    case LogLevel.Info:
                        Console.ForegroundColor = ConsoleColor.White;
                        break;

                    case LogLevel.Fatal:
                        Console.ForegroundColor = ConsoleColor.Magenta;
                        break;

                    case LogLevel.Debug:
                        Console.ForegroundColor = ConsoleColor.Gray;
                        break;

                    case LogLevel.Trace:
                        Console.ForegroundColor = ConsoleColor.DarkGray;
                        break;
                }

                // Only the level name is coloured; for a Warn message the output is "WARN" in
                // yellow, then ": " and the text in the default colour.
                Console.Write(e.Level.ToString().ToUpperInvariant());
                Console.ResetColor();
                Console.WriteLine(": {0}", e.Message);
            }
        }

        /// <summary>
        /// Shortens the names of the monitoring event types.
        /// </summary>
        /// <param name="eventType">The event type.</param>
        /// <returns>The shortened event type text.</returns>
        internal static string AbbreviateEventType(MonitoringEventTypes eventType)
        {
            // Each member's name is replaced with its initial inside the enum's text, so a value
            // whose text reads "Created, Changed" becomes "C, M"; text matching none of the four
            // names passes through unchanged.
            return eventType.ToString()
                .Replace(MonitoringEventTypes.Created.ToString(), "C")
                .Replace(MonitoringEventTypes.Changed.ToString(), "M")
                .Replace(MonitoringEventTypes.Deleted.ToString(), "D")
                .Replace(MonitoringEventTypes.Renamed.ToString(), "R");
        }
        #endregion
    }
}
