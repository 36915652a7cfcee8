/*
 * Console-side helpers for the directory monitor: relaunching the process elevated when a Windows
 * service of the given name is registered, querying whichever control host answers on a local
 * named pipe, and writing colored log lines. GetMonitorsStatus builds a WCF channel factory, hands
 * it to UseService, and inside the callback probes three host endpoints through IsHostRunning in a
 * fixed order, reading monitor data from the first that answers. UseService owns the factory's
 * lifetime, closing it on success and aborting it on failure. OnLogMessage locks PTL.w, the same
 * object Monitor's console writers lock, so their colored output does not interleave.
 */
namespace A
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using SyroNor.Core.Logging;
    using SyroNor.DirectoryMonitor;
    using SyroNor.DirectoryMonitor.Common;
    using SyroNor.DirectoryMonitor.Common.Communication;
    using SyroNor.DirectoryMonitor.Service;
    using SyroNor.Utility;
    using T;

    internal static class ConsoleHelper
    {
        internal static bool TryRestartElevated(string serviceName)
        {
            // Skip(1) drops the program path that GetCommandLineArgs puts first, leaving only the
            // user's arguments to forward to the elevated copy.
            string[] args = Environment.GetCommandLineArgs().Skip(1).ToArray<string>();
            string argsJoined = string.Join(" ", args.Select(UacHelper.QuoteArgument));

            try
            {
                // A relaunch is attempted only for a registered service; when ServiceExists
                // returns false, control falls through to the final return false.
                if (ServiceHelper.ServiceExists(serviceName))
                {
                    bool restartElevated = UacHelper.RestartElevated(argsJoined);

                    // Only a successful relaunch is followed by the service command and the
                    // heartbeat start; a failed relaunch returns false with the service untouched.
                    if (restartElevated)
                    {
                        bool sendResult = ServiceHelper.SendServiceCommand(serviceName, 128);
                        ServiceHelper.StartServiceHeartbeat(serviceName);
                    }

                    return restartElevated;
                }
            }
            catch (InvalidOperationException ex)
            {
                // Any InvalidOperationException from the try block lands here, including one from
                // RestartElevated or the service calls, not only from ServiceExists.
                Log.Error("A problem was encountered attempting to determine whether a service called '{0}' could be started. If the service was possibly registered for a previous version of this product, and then the product was uninstalled, the service may have been left in place, in which case it should be removed manually. Detail: {1}.", new object[] { serviceName, ex });

                // Recovery depends on elevation: an elevated process removes the service entry
                // itself, while a non-elevated one relaunches elevated and returns that outcome.
                if (UacHelper.IsProcessElevated())
                {
                    Log.Warn("Attempt top remove service entry elevated.");
                    ServiceHelper.StopServiceHeartbeat();

                    string resultMessage = string.Empty;
                    DirectoryMonitorServiceInstaller.Uninstall(serviceName, out resultMessage);
                    // Uninstall reports its outcome through resultMessage; a null or empty message
                    // is not logged.
                    if (!string.IsNullOrEmpty(resultMessage))
                    {
                        Log.Info(resultMessage);
                    }

                    // After removal the method still returns false, the same result as when no
                    // service exists.
                    return false;
                }
                else
                {
                    return UacHelper.RestartElevated(argsJoined);
                }
            }

            return false;
        }

        /// <summary>
        /// Returns Ping's answer for a non-null channel; a null channel and
        /// EndpointNotFoundException both give false, the latter with a warning naming the host
        /// type. Other exceptions from Ping are not caught here and propagate to the caller, where
        /// UseService handles them.
        /// </summary>
        internal static bool IsHostRunning(IMonitoringControlService monitoringControl, MonitoringControlHostType monitoringControlHostType)
        {
            if (monitoringControl != null)
            {
                try
                {
                    return monitoringControl.Ping();
                }
                catch (EndpointNotFoundException ex)
                {
                    Log.Warn(ex, "The host of type '{0}' is no longer running.", new object[] { monitoringControlHostType });
                }
            }

            return false;
        }

        /// <summary>
        /// Runs action against a WCF communication object, then Close on success or Abort on any
        /// failure. CommunicationException and TimeoutException are logged as warnings and
        /// swallowed, so the caller continues with whatever the action had set; any other exception
        /// is logged as an error and rethrown. A null factory makes this a no-op.
        /// </summary>
        internal static void UseService<TServiceInterface>(TServiceInterface factory, Action<TServiceInterface> action)
        where TServiceInterface : ICommunicationObject
        {
            if (factory != null)
            {
                try
                {
                    action(factory);

                    // Close is inside the try, so a Close that throws also reaches the matching
                    // catch and ends in Abort.
                    factory.Close();
                }
                catch (CommunicationException ex)
                {
                    Log.Warn(ex, "Sorry, an exception was raised communicating with the service. Detail: {0}.", new object[1]);
                    factory.Abort();
                }
                catch (TimeoutException timeoutEx)
                {
                    Log.Warn(timeoutEx, "Sorry, an exception was raised communicating with the service. Detail: {0}.", new object[1]);
                    factory.Abort();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Sorry, an exception was raised communicating with the service. Detail: {0}.", new object[1]);
                    factory.Abort();
                    throw;
                }
            }
        }

        internal static IEnumerable<MonitoringControlData> GetMonitorsStatus(string monitoringControlPipeName)
        {
            // Because UseService swallows communication and timeout failures, monitorData keeps
            // its EEL.I starting value when GetMonitorData fails or is never reached.
            IMonitoringControlService workingChannel = TEL.I;
            IEnumerable<MonitoringControlData> monitorData = EEL.I;

            UseService(new ChannelFactory<IMonitoringControlService>(new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)), monitorFactory =>
            {
                IMonitoringControlService client = monitorFactory.CreateChannel(new EndpointAddress(string.Concat("net.pipe://localhost/DirectoryMonitor/", MonitoringControlHostType.Monitor, "/", monitoringControlPipeName)));
                IMonitoringControlService serviceClient = monitorFactory.CreateChannel(new EndpointAddress(string.Concat("net.pipe://localhost/DirectoryMonitor/", MonitoringControlHostType.Service, "/", monitoringControlPipeName)));
                IMonitoringControlService hostClient = monitorFactory.CreateChannel(new EndpointAddress(string.Concat("net.pipe://localhost/DirectoryMonitor/", MonitoringControlHostType.ServiceApplication, "/", monitoringControlPipeName)));

                // Probe order sets priority: Monitor over Service over ServiceApplication; later
                // hosts are pinged only when earlier ones don't answer.
                if (IsHostRunning(client, MonitoringControlHostType.Monitor))
                {
                    workingChannel = client;
                }
                else if (IsHostRunning(serviceClient, MonitoringControlHostType.Service))
                {
                    workingChannel = serviceClient;
                }
                else if (IsHostRunning(hostClient, MonitoringControlHostType.ServiceApplication))
                {
                    workingChannel = hostClient;
                }

                if (workingChannel != null)
                {
                    monitorData = workingChannel.GetMonitorData();
                }
            });

            return monitorData;
        }

        /// <summary>
        /// Logs the specified source.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="args">The <see cref="SyroNor.Core.Logging.LogEventArgs" /> instance containing the event data.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)", Justification = "Colon separator.")]
        internal static void OnLogMessage(object source, LogEventArgs args)
        {
            lock (PTL.w)
            {
                // Resetting first means a level with no case below prints in the console's default
                // color rather than one left by an earlier write.
                Console.ResetColor();
                switch (args.Level)
                {
                    case LogLevel.Debug:
                        Console.ForegroundColor = ConsoleColor.DarkMagenta;
                        break;
                    case LogLevel.Information:
                        Console.ForegroundColor = ConsoleColor.DarkBlue;
                        break;
                    case LogLevel.Warning:
                        Console.ForegroundColor = ConsoleColor.DarkYellow;
                        break;
                    case LogLevel.Fatal:
                        Console.ForegroundColor = ConsoleColor.Red;
                        break;
                    case LogLevel.Error:
                        Console.ForegroundColor = ConsoleColor.DarkRed;
                        break;
                    case LogLevel.Trace:
                        Console.ForegroundColor = ConsoleColor.DarkGray;
                        break;
                }

                // Only the level name is colored, e.g. Warning prints WARNING in dark yellow; the
                // color is reset before the suffix and message.
                Console.Write(args.Level.ToString().ToUpperInvariant());
                Console.ResetColor();
                Console.WriteLine(string.Concat(Resources.Strings.LogLevelSuffix, args.Message));
            }
        }

        /// <summary>
        /// Maps an event type's enum text to localized names by substring replacement on its
        /// ToString result; names without a replacement, such as Error, pass through unchanged, and
        /// because Replace matches anywhere, each listed name inside a longer text is swapped as
        /// well.
        /// </summary>
        internal static string GetMonitoringEventTypeName(MonitoringEventTypes monitoringEventType)
        {
            return
                monitoringEventType.ToString().Replace(MonitoringEventTypes.Changed.ToString(), Resources.Strings.MonitoringEventTypeChanged)
                .Replace(MonitoringEventTypes.Created.ToString(), Resources.Strings.MonitoringEventTypeCreated)
                .Replace(MonitoringEventTypes.Deleted.ToString(), Resources.Strings.MonitoringEventTypeDeleted)
                .Replace(MonitoringEventTypes.Renamed.ToString(), Resources.Strings.MonitoringEventTypeRenamed)
                .Replace(MonitoringEventTypes.Security.ToString(), Resources.Strings.MonitoringEventTypeSecurity);
        } 
    }
}
