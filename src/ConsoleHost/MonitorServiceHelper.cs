/*
 * Supports the console host with four jobs: deciding from the command line whether to start the
 * service and run interactively, probing and querying monitoring control endpoints over named
 * pipes, printing log events in colour, and turning event-type values into localized text.
 * QueryMonitoringData passes a ChannelFactory to UseCommunicationObject, which closes it after the
 * callback or aborts it on failure. Inside that callback, IsServiceAlive tries the master,
 * application and script endpoints in that order, and the first healthy one supplies the data.
 * WriteColoredLogEvent locks Program.SyncRoot so that concurrent log writes cannot interleave
 * colour changes and text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using SyroNor.Core.Logging;
using SyroNor.Core.Monitoring;
using SyroNor.Core.Plugin;
using SyroNor.DirectoryMonitor.Common.Communication;

namespace ConsoleHost
{
    internal static class MonitorServiceHelper
    {
        /// <summary>
        /// firstRunArg is used both as the service name and as a path from which a process name is
        /// taken. Returns true to mean "run interactively". If the service check throws
        /// InvalidOperationException, an interactive session prompts, waits for a key, kills the
        /// named process and returns true, while a non-interactive session returns true only when
        /// no arguments were given.
        /// </summary>
        internal static bool TryHandleCommandLine(string firstRunArg)
        {
            // Index 0 of GetCommandLineArgs is the executable, so skipping it leaves only the
            // user's arguments, and an empty string means none were passed.
            var actualArgs = String.Join(" ", Environment.GetCommandLineArgs().Skip(1));

            try
            {
                if (ServiceInstaller.ServiceUtility.IsServiceRunning(firstRunArg))
                {
                    // With no arguments, the service is started, the call blocks until it reports
                    // Running, and true is returned. With any argument, false is returned and
                    // nothing is started.
                    var runInteractively = actualArgs.Length == 0;
                    if (runInteractively)
                    {
                        ServiceInstaller.ServiceUtility.StartService(firstRunArg);
                        ServiceInstaller.ServiceUtility.WaitForStatus(firstRunArg, ServiceControllerStatus.Running);
                    }

                    return runInteractively;
                }
            }
            catch (InvalidOperationException ex)
            {
                System.Console.WriteLine(7.Localize(), ex);
                if (Environment.UserInteractive)
                {
                    System.Console.WriteLine(0190.Localize());
                    System.Console.ReadKey();
                    // For example, "C:\\x\\Host.exe" gives "Host". An empty result skips the kill
                    // but still returns true.
                    var processName = Path.GetFileNameWithoutExtension(firstRunArg);
                    if (!String.IsNullOrEmpty(processName))
                    {
                        ServiceInstaller.ServiceUtility.KillProcess(processName);
                    }

                    return true;
                }
                else
                {
                    // No console is available to prompt on, so the result depends only on whether
                    // arguments were given.
                    return (actualArgs.Length == 0);
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false for a null proxy or when the endpoint cannot be found, and hostType is
        /// only used in the log entry. Other exceptions from IsHealthy propagate, which in
        /// QueryMonitoringData means they reach UseCommunicationObject's handlers.
        /// </summary>
        internal static bool IsServiceAlive(IMonitoringControlService monitoringControlService, MonitoringControlHostType hostType)
        {
            if (monitoringControlService != null)
            {
                try
                {
                    return monitoringControlService.IsHealthy();
                }
                catch (EndpointNotFoundException ex)
                {
                    ExceptionHelper.LogException(ex, 2990.Localize(), new object[] { hostType });
                }
            }
            return false;
        }

        /// <summary>
        /// Does nothing for a null proxy. Communication and timeout failures are logged as ignored
        /// and then swallowed after Abort, so the caller sees no exception and any value the
        /// procedure had not yet set stays unchanged. Any other exception is logged as an error,
        /// aborted and rethrown.
        /// </summary>
        internal static void UseCommunicationObject<TCommunicationObject>(TCommunicationObject proxy, Action<TCommunicationObject> procedure) where TCommunicationObject : ICommunicationObject
        {
            if (proxy != null)
            {
                try
                {
                    procedure(proxy);
                    // Close runs only after the procedure succeeds. The catch blocks use Abort
                    // because closing a faulted communication object throws again.
                    proxy.Close();
                }
                catch (CommunicationException communicationException)
                {
                    ExceptionHelper.LogException(communicationException, 2996.Localize(), new object[] { ExceptionSeverity.Ignored });
                    proxy.Abort();
                }
                catch (System.TimeoutException timeoutException)
                {
                    ExceptionHelper.LogException(timeoutException, 2996.Localize(), new object[] { ExceptionSeverity.Ignored });
                    proxy.Abort();
                }
                catch (Exception ex)
                {
                    ExceptionHelper.LogException(ex, 2996.Localize(), new object[] { ExceptionSeverity.Error });
                    proxy.Abort();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns null when no endpoint is healthy or when a communication or timeout failure is
        /// swallowed by UseCommunicationObject.
        /// </summary>
        internal static IEnumerable<MonitoringControlData> QueryMonitoringData(string pipeName)
        {
            IMonitoringControlService service = null;
            IEnumerable<MonitoringControlData> results = null;

            MonitorServiceHelper.UseCommunicationObject(new ChannelFactory<IMonitoringControlService>(new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport)), (channelFactory) =>
                {
                    // Each address is a fixed prefix, the host type name, a separator and
                    // pipeName, so one pipe name yields three distinct endpoints.
                    var masterMonitoringControlService = channelFactory.CreateChannel(new EndpointAddress(3921.Localize() + MonitoringControlHostType.Master.ToString() + 3991.Localize() + pipeName));
                    var appMonitoringControlService = channelFactory.CreateChannel(new EndpointAddress(3921.Localize() + MonitoringControlHostType.Application.ToString() + 3991.Localize() + pipeName));
                    var scriptMonitoringControlService = channelFactory.CreateChannel(new EndpointAddress(3921.Localize() + MonitoringControlHostType.Script.ToString() + 3991.Localize() + pipeName));

                    // The order gives Master priority over Application, and Application over
                    // Script. A later endpoint is probed only when every earlier one is unhealthy
                    // or unreachable.
                    if (MonitorServiceHelper.IsServiceAlive(masterMonitoringControlService, MonitoringControlHostType.Master))
                    {
                        service = masterMonitoringControlService;
                    }
                    else if (MonitorServiceHelper.IsServiceAlive(appMonitoringControlService, MonitoringControlHostType.Application))
                    {
                        service = appMonitoringControlService;
                    }
                    else if (MonitorServiceHelper.IsServiceAlive(scriptMonitoringControlService, MonitoringControlHostType.Script))
                    {
                        service = scriptMonitoringControlService;
                    }

                    if (service != null)
                    {
                        results = service.GetData();
                    }
                });

            return results;
        }

        /// <summary>
        /// Has the event-handler signature so it can be subscribed to a log event.
        /// </summary>
        internal static void WriteColoredLogEvent(object sender, LogEventArgs e)
        {
            lock (Program.SyncRoot)
            {
                Console.ResetColor();
                // Levels at or above FatalError are red. Levels not listed in the switch keep the
                // default colour restored by ResetColor.
                if (e.LogLevel >= LogLevel.FatalError)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                }
                else
                {
                    switch (e.LogLevel)
                    {
                        case LogLevel.Error: // Yellow
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            break;
                        case LogLevel.Warning: // Dark Cyan
                            Console.ForegroundColor = ConsoleColor.DarkCyan;
                            break;
                        case LogLevel.Debug: // Dark blue
                            Console.ForegroundColor = ConsoleColor.DarkBlue;
                            break;
                        case LogLevel.Info: // Dark gray
                            Console.ForegroundColor = ConsoleColor.DarkGray;
                            break;
                    }
                }

                // Print
                Console.Write(e.LogLevel.ToString().ToUpperInvariant());
                // Resetting here colours only the level label and leaves the message in the
                // default colour.
                Console.ResetColor();
                Console.WriteLine(": {0}".FormatWith(e.Message));
            }
        }

        /// <summary>
        /// Each enum name found in the value's text is replaced by its localized label.
        /// BatchRenameFile is replaced before RenameFile because the latter is a substring of it;
        /// reversing the order would leave "Batch" followed by the RenameFile label.
        /// </summary>
        internal static string FormatEventTypes(MonitoringEventTypes monitoringEventTypes)
        {
            return monitoringEventTypes.ToString()
                .Replace(MonitoringEventTypes.BatchRenameFile.ToString(), 4001.Localize())
                .Replace(MonitoringEventTypes.Copy.ToString(), 4004.Localize())
                .Replace(MonitoringEventTypes.Move.ToString(), 4007.Localize())
                .Replace(MonitoringEventTypes.RenameFile.ToString(), 4010.Localize())
                .Replace(MonitoringEventTypes.RenameFolder.ToString(), 4013.Localize())
                .Replace(MonitoringEventTypes.SevenZip.ToString(), 4016.Localize());
        }
    }
}
