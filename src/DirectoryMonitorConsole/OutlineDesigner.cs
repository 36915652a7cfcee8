/*
 * Static helpers for the console front end: launching or uninstalling the Windows service,
 * querying running monitors over named pipes, and writing log messages to the console.
 * GetMonitorData wraps a channel factory in Use, which closes it on success and aborts it on
 * failure. It pings the service, folder-monitor and file-system-monitor endpoints in that order,
 * and asks the first one that answers for its monitor data. OnLogMessage colours its output under
 * the same lock object that EmulatorDictionary uses for monitoring events.
 */
#define CODE_ANALYSIS

namespace DirectoryMonitorConsole
{
    using CLAP;
    using SyroNor.Core.Logging;
    using SyroNor.Core.Plugin;
    using SyroNor.DirectoryMonitor.Common;
    using SyroNor.DirectoryMonitor.Common.Communication;
    using SyroNor.DirectoryMonitor.Service;
    using SyroNor.Utility;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading;

    internal static class OutlineDesigner
    {
        /// <summary>
        /// Returns true when no such service exists, or after the Launch command is sent and a
        /// heartbeat started. Returns false when RestartElevated reports a relaunch, or after an
        /// elevated uninstall.
        /// </summary>
        internal static bool LaunchService(string serviceName)
        {
            // The original arguments, minus the executable path, are forwarded quoted to the
            // elevated relaunch.
            string arguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(UacHelper.QuoteArgument));

            try
            {
                var service = ServiceHelper.GetService(serviceName);

                if (service != null)
                {
                    // When RestartElevated returns true, the method returns false before any
                    // command is sent.
                    if (UacHelper.RestartElevated(arguments))
                    {
                        return false;
                    }

                    ServiceHelper.SendServiceCommand(serviceName, ServiceCommand.Launch);

                    ServiceHelper.StartServiceHeartbeat(serviceName);

                    return true;
                }
            }
            catch (InvalidOperationException exception)
            {
                Log.Error("Cannot open service controller: {0}", exception);

                // In an elevated process, a controller failure stops the heartbeat and uninstalls
                // the service, and any installer report is logged. Otherwise, the result is the
                // negation of RestartElevated.
                if (UacHelper.IsProcessElevated())
                {
                    Log.Warn("Familiar execution required to uninstall the service...");
                    ServiceHelper.StopServiceHeartbeat();

                    var report = string.Empty;
                    DirectoryMonitorServiceInstaller.Uninstall(serviceName, out report);

                    if (!string.IsNullOrEmpty(report))
                    {
                        Log.Info(report);
                    }

                    return false;
                }
                else
                {
                    return !UacHelper.RestartElevated(arguments);
                }
            }

            return true;
        }

        /// <summary>
        /// Only EndpointNotFoundException becomes false here. Other communication or timeout
        /// failures propagate; inside GetMonitorData, that means Use aborts the factory.
        /// </summary>
        internal static bool Ping(IMonitoringControlService service, MonitoringControlHostType hostType)
        {
            if (service != null)
            {
                try
                {
                    return service.Ping();
                }
                catch (EndpointNotFoundException exception)
                {
                    Log.Warn(exception, "Service channel - Monitor emulator not found: {0}", hostType);
                }
            }

            return false;
        }

        /// <summary>
        /// A null channel does nothing. Communication and timeout failures are logged, the channel
        /// is aborted, and the exception is swallowed. EndpointNotFoundException derives from
        /// CommunicationException, so it lands in the first catch. Any other exception aborts the
        /// channel and is rethrown.
        /// </summary>
        internal static void Use<TChannel>(TChannel channel, Action<TChannel> action)
            where TChannel : ICommunicationObject
        {
            if (channel != null)
            {
                try
                {
                    action(channel);

                    channel.Close();
                }
                catch (CommunicationException exception)
                {
                    Log.Warn(exception, "{0}{1}The service process may not be running anymore...{1}{2}");
                    channel.Abort();
                }
                catch (TimeoutException exception)
                {
                    Log.Warn(exception, "{0}{1}The service process may not be running anymore...{1}{2}");
                    channel.Abort();
                }
                catch (Exception exception)
                {
                    Log.Error(exception, "{0}{1}The service process may not be running anymore...{1}{2}");

                    channel.Abort();

                    throw;
                }
            }
        }

        /// <summary>
        /// Returns null when no endpoint answers a ping, or when Use swallows a communication or
        /// timeout failure.
        /// </summary>
        internal static IEnumerable<MonitoringControlData> GetMonitorData(string serviceName)
        {
            IMonitoringControlService service = null;

            IEnumerable<MonitoringControlData> monitorData = null;

            Use(
                new ChannelFactory<IMonitoringControlService>(
                    new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)),
                factory =>
                {
                    var serviceChannel = factory.CreateChannel(new EndpointAddress(string.Concat(
                        "net.pipe://localhost/", MonitoringControlHostType.Service, "/", serviceName)));

                    var folderChannel = factory.CreateChannel(new EndpointAddress(string.Concat(
                        "net.pipe://localhost/", MonitoringControlHostType.FolderMonitor, "/", serviceName)));

                    var fileSystemChannel = factory.CreateChannel(new EndpointAddress(string.Concat(
                        "net.pipe://localhost/", MonitoringControlHostType.FileSystemMonitor, "/", serviceName)));

                    // The first endpoint that answers wins, so the service host takes precedence
                    // over the folder and file-system monitor hosts.
                    if (Ping(serviceChannel, MonitoringControlHostType.Service))
                    {
                        service = serviceChannel;
                    }
                    else if (Ping(folderChannel, MonitoringControlHostType.FolderMonitor))
                    {
                        service = folderChannel;
                    }
                    else if (Ping(fileSystemChannel, MonitoringControlHostType.FileSystemMonitor))
                    {
                        service = fileSystemChannel;
                    }

                    if (service != null)
                    {
                        monitorData = service.GetMonitorData();
                    }
                });

            return monitorData;
        }

        [SuppressMessage(
            "Microsoft.Globalization",
            "CA1303:Do not pass literals as localized parameters",
            MessageId = "System.Console.WriteLine(System.String)",
            Justification = "Colon separator.")]
        internal static void OnLogMessage(object sender, LogEventArgs e)
        {
            bool lockTaken = false;
            object consoleLock = null;
            try
            {
                // This is the same lock object as EmulatorDictionary.OnMonitoringEvent, which
                // keeps the colour changes and writes of one line together across threads.
                Monitor.Enter(consoleLock = XmlFile.names, ref lockTaken);

            Console.ResetColor();

            switch (e.Level)
            {
                case LogLevel.Error:
                    Console.ForegroundColor = ConsoleColor.Magenta;

                    break;
                case LogLevel.Warn:
                    Console.ForegroundColor = ConsoleColor.Yellow;

                    break;
                case LogLevel.Info:
                    Console.ForegroundColor = ConsoleColor.White;

                    break;
                case LogLevel.Fatal:
                    Console.ForegroundColor = ConsoleColor.Red;

                    break;
                case LogLevel.Debug:
                    Console.ForegroundColor = ConsoleColor.Green;

                    break;
                case LogLevel.Trace:
                    Console.ForegroundColor = ConsoleColor.DarkGray;

                    break;
            }

            // For a Warn message "disk full", the output is WARN in yellow, then ": disk full" in
            // the default colour. A level outside the six listed keeps the default colour.
            Console.Write(e.Level.ToString().ToUpperInvariant());

            Console.ResetColor();

            Console.WriteLine(": {0}", e.Message);
           }
            finally
            {
                if (lockTaken) { Monitor.Exit(consoleLock); }
            }
        }

        /// <summary>
        /// Each listed enum name is replaced by its upper-case form, so Processed becomes
        /// PROCESSED. RolledBackOut and any other unlisted value keep their original name.
        /// </summary>
        internal static string ToShortName(MonitoringEventTypes eventType)
        {
            return eventType
                .ToString()
                .Replace(MonitoringEventTypes.Processed.ToString(), "PROCESSED")
                .Replace(MonitoringEventTypes.FailedCustom1.ToString(), "FAILEDCUSTOM1")
                .Replace(MonitoringEventTypes.FailedCustom2.ToString(), "FAILEDCUSTOM2")
                .Replace(MonitoringEventTypes.RolledBackCustom1.ToString(), "ROLLEDBACKCUSTOM1")
                .Replace(MonitoringEventTypes.RolledBackCustom2.ToString(), "ROLLEDBACKCUSTOM2");
        }
    }
}
