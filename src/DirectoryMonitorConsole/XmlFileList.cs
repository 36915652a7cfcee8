/*
 * Static helpers for the console frontend. They decide whether to restart elevated when a service
 * of the given name exists, and find which host (service, console or GUI) answers on the
 * named-pipe control channel and fetch its monitor data. Other helpers run WCF calls with
 * close-or-abort handling, print log events in colour and turn event-type names into symbols.
 * GetMonitorData routes its work through Execute and IsResponsive, so channel faults are logged
 * and absorbed there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using SyroNor.Core.Logging;
using SyroNor.Core.Plugin;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.DirectoryMonitor.Common.Communication;
using SyroNor.DirectoryMonitor.Service;
using SyroNor.Utility;

namespace DirectoryMonitorConsole
{
    internal static class XmlFileList
    {
        /// <summary>
        /// Returns true after a successful elevated restart, or after an elevated process has
        /// uninstalled a service whose lookup threw. Returns false when no service of that name is
        /// found or the elevated restart did not happen.
        /// </summary>
        internal static bool RequiresElevatedRestart(string serviceName)
        {
            // Arguments are quoted and re-joined so an elevated restart can repeat the same command
            // line.
            var arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(UacHelper.QuoteArgument));

            try
            {
                if (ServiceHelper.GetService(serviceName) != null)
                {
                    var restarted = UacHelper.RestartElevated(arguments);
                    if (restarted)
                    {
                        // The service command and heartbeat are sent only after RestartElevated
                        // reports success.
                        ServiceHelper.SendServiceCommand(serviceName, 128);
                        ServiceHelper.StartServiceHeartbeat(serviceName);
                    }
                    return restarted;
                }
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException from anywhere in the try block lands here, not only
                // from the lookup.
                Log.Error(KeyData.LOCATING_SERVICE, new object[1] { ex });

                // When already elevated, the heartbeat is stopped, the service is uninstalled and
                // true is returned whatever the uninstall printed. When not elevated, the result
                // is that of an elevated restart.
                if (UacHelper.IsProcessElevated())
                {
                    Log.Warn(KeyData.SERVICE_MAY_BE_STUCK);
                    ServiceHelper.StopServiceHeartbeat();
                    var uninstallOutput = string.Empty;
                    DirectoryMonitorServiceInstaller.Uninstall(serviceName, out uninstallOutput);
                    if (!string.IsNullOrEmpty(uninstallOutput))
                    {
                        Log.Info(uninstallOutput);
                    }
                    return true;
                }
                else
                {
                    return UacHelper.RestartElevated(arguments);
                }
            }

            return false;
        }

        /// <summary>
        /// A null service or an unreachable endpoint counts as unresponsive; other exceptions from
        /// Ping propagate.
        /// </summary>
        internal static bool IsResponsive(IMonitoringControlService service, MonitoringControlHostType hostType)
        {
            if (null != service)
            {
                try
                {
                    return service.Ping();
                }
                catch (EndpointNotFoundException ex)
                {
                    Log.Warn(ex, KeyData.COMMUNICATION_CHANNEL_EXCEPTION, new object[1] { hostType });
                }
            }
            return false;
        }

        /// <remarks>http://msdn.microsoft.com/en-us/library/aa355056.aspx</remarks>
        internal static void Execute<T> (T communicationObject, Action<T> action)
            where T : ICommunicationObject
        {
            // A null object skips the action. On success the object is closed. A
            // CommunicationException or TimeoutException is logged as a warning, the object is
            // aborted and the method returns normally; any other exception aborts and is rethrown.
            if (null != communicationObject)
            {
                try
                {
                    action(communicationObject);
                    communicationObject.Close();
                }
                catch (CommunicationException ex)
                {
                    Log.Warn(ex, BitmapSettings.SHUT_DOWN_CHANNEL);
                    communicationObject.Abort();
                }
                catch (TimeoutException ex)
                {
                    Log.Warn(ex, BitmapSettings.SHUT_DOWN_CHANNEL);
                    communicationObject.Abort();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, BitmapSettings.SHUT_DOWN_CHANNEL);
                    communicationObject.Abort();

                    throw;
                }
            }
        }

        /// <exception cref="EndpointNotFoundException"/>
        /// <exception cref="ArgumentException"/>
        /// <exception cref="FormatException"/>
        internal static IEnumerable<MonitoringControlData> GetMonitorData(string instanceName)
        {
            // Stays null when no host answers, so callers must handle a null result as well as the
            // listed exceptions.
            IMonitoringControlService service = null;
            IEnumerable<MonitoringControlData> data = null;

            // The factory is the object Execute closes or aborts. A CommunicationException from
            // the GetMonitorData call is swallowed there and leaves data null.
            Execute(new ChannelFactory<IMonitoringControlService>(new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)), factory =>
            {
                var serviceChannel = factory.CreateChannel(new EndpointAddress(string.Concat("net.pipe://localhost/DirectoryMonitorChannel/", MonitoringControlHostType.Service, "/", instanceName)));
                var consoleChannel = factory.CreateChannel(new EndpointAddress(string.Concat("net.pipe://localhost/DirectoryMonitorChannel/", MonitoringControlHostType.Console, "/", instanceName)));
                var guiChannel = factory.CreateChannel(new EndpointAddress(string.Concat("net.pipe://localhost/DirectoryMonitorChannel/", MonitoringControlHostType.Gui, "/", instanceName)));

                // Hosts are probed in fixed priority, service then console then GUI, and the first
                // whose Ping returns true is used.
                if (IsResponsive(serviceChannel, MonitoringControlHostType.Service))
                {
                    service = serviceChannel;
                }
                else if (IsResponsive(consoleChannel, MonitoringControlHostType.Console))
                {
                    service = consoleChannel;
                }
                else if (IsResponsive(guiChannel, MonitoringControlHostType.Gui))
                {
                    service = guiChannel;
                }

                if (null != service)
                {
                    data = service.GetMonitorData();
                }
            });
            return data;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)",
            Justification = "Colon separator.")]
        internal static void OnLogEvent(object sender, LogEventArgs e)
        {
            // Same lock object as the monitor-event printer in LineOptions, so a coloured prefix
            // is never split by another thread's output.
            lock (TemplateLayout.timerInitialized)
            {
                Console.ResetColor();

                switch (e.Level)
                {
                    case LogLevel.Error:
                    case LogLevel.Fatal:
                        Console.ForegroundColor = ConsoleColor.Red;
                        break;

                    case LogLevel.Warn:
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        break;

                    case LogLevel.Debug:
                        Console.ForegroundColor = ConsoleColor.Magenta;
                        break;

                    case LogLevel.Info:
                        Console.ForegroundColor = ConsoleColor.DarkCyan;
                        break;

                    case LogLevel.Trace:
                        Console.ForegroundColor = ConsoleColor.Green;
                        break;
                }

                // Only the upper-cased level name is coloured, so a Warn event prints "WARN" in
                // yellow and then ": message" in the default colour.
                Console.Write(e.Level.ToString().ToUpperInvariant());
                Console.ResetColor();
                Console.WriteLine(": {0}", e.Message);
            }
        }

        /// <remarks>For ToStrings.</remarks>
        internal static string ToFriendlyName(MonitoringEventTypes eventTypes)
        {
            // Each enum name in the ToString output is replaced by a symbol, so Delete becomes
            // "✖"; names without a replacement, such as Catchup, pass through unchanged.
            return eventTypes.ToString()
                      .Replace(MonitoringEventTypes.Error.ToString(), "X")
                      .Replace(MonitoringEventTypes.Change.ToString(), "☰")
                      .Replace(MonitoringEventTypes.Create.ToString(), "✚")
                      .Replace(MonitoringEventTypes.Rename.ToString(), "➟")
                      .Replace(MonitoringEventTypes.Delete.ToString(), "✖");
        }
    }
}
