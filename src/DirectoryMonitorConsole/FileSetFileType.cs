/*
 * Helper routines for the console side of the directory monitor service. RequiresElevatedRestart
 * handles service control: it checks that the named service exists and restarts this process
 * elevated, and on failure it may uninstall the service. GetMonitorData reaches a monitoring
 * control host over named pipes by running a ControlServiceQuery through Execute, which runs the
 * query, closes or aborts the channel factory, and leaves the result on the query object.
 * OnLogEvent and ToFriendlyName format log output and event names for the console, and OnLogEvent
 * takes ToolbarTypeFileType.ConsoleLock, which other console writers also take.
 */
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

namespace DirectoryMonitorConsole
    {
    internal static class FileSetFileType
        {
        /// <summary>
        /// Returns the outcome of an elevated restart of this process, passing on its command-line
        /// arguments. After a successful restart it tells the service to act and starts its
        /// heartbeat.
        /// </summary>
        internal static bool RequiresElevatedRestart(string serviceName)
            {
            // The arguments for restart elevated.
            var arguments = string.Join(ToolboxLoaderFileType.ExtractActivator(543), Environment.GetCommandLineArgs().Skip(CommandTreeFileType.ExtractActivator(176)));

            try
                {
                // Without the service there is nothing to restart, so the method returns a fixed
                // result and makes no elevation attempt.
                if (!ServiceHelper.ServiceExists(serviceName))
                    {
                    return CommandTreeFileType.ExtractActivator(204) != 0;
                    }

                // The restart counts as done only when RestartElevated's outcome, taken as 1 or 0,
                // equals the value from CommandTreeFileType.ExtractActivator(180).
                var restarted = (UacHelper.RestartElevated(arguments) ? 1 : 0) == CommandTreeFileType.ExtractActivator(180);

                if (restarted)
                    {
                    // Runs only when the restart check passed: the service first gets a command,
                    // and then its heartbeat is started.
                    ServiceHelper.SendServiceCommand(serviceName, CommandTreeFileType.ExtractActivator(184));
                    ServiceHelper.StartServiceHeartbeat(serviceName);
                    }

                return restarted;
                }
            catch (InvalidOperationException error)
                {
                // An InvalidOperationException from the existence check, the restart or the
                // service calls lands here. Exceptions of other types propagate to the caller.
                Log.Error(ToolboxLoaderFileType.ExtractActivator(906), error);

                // The service exists but failed to restart. If we're elevated we should try to uninstall the service.
                if (UacHelper.IsProcessElevated())
                    {
                    Log.Warn(ToolboxLoaderFileType.ExtractActivator(1017));
                    // The heartbeat is stopped before the uninstall. Uninstall reports its text
                    // through the out parameter, which is logged only when it is non-empty.
                    ServiceHelper.StopServiceHeartbeat();

                    var result = string.Empty;
                    DirectoryMonitorServiceInstaller.Uninstall(serviceName, out result);

                    if (!string.IsNullOrEmpty(result))
                        {
                        Log.Info(result);
                        }

                    // After an uninstall attempt the method returns a fixed result, whatever
                    // Uninstall reported.
                    return CommandTreeFileType.ExtractActivator(196) != 0;
                    }

                // When the process is not elevated, it tries one more elevated restart. This call
                // is outside the try block, so an exception thrown here reaches the caller.
                return (UacHelper.RestartElevated(arguments) ? 1 : 0) == CommandTreeFileType.ExtractActivator(200);
                }
            }

        /// <summary>
        /// Pings the control service. A null proxy, or an EndpointNotFoundException logged with the
        /// host type, gives the fixed fallback result instead of an exception. Other exceptions
        /// from Ping propagate.
        /// </summary>
        internal static bool IsResponsive(IMonitoringControlService monitoringControlManager, MonitoringControlHostType controlHost)
            {
            if (monitoringControlManager != null)
                {
                try
                    {
                    return monitoringControlManager.Ping();
                    }
                catch (EndpointNotFoundException error)
                    {
                    Log.Warn(error, ToolboxLoaderFileType.ExtractActivator(1315), controlHost);
                    }
                }

            return CommandTreeFileType.ExtractActivator(216) != 0;
            }

        /// <summary>
        /// Runs invoker on a WCF communication object and then closes it, so Close happens only
        /// after the call succeeded. A null object is skipped without any call.
        /// </summary>
        internal static void Execute<T>(T communicationObject, Action<T> invoker) where T : ICommunicationObject
            {
            if (communicationObject != null)
                {
                try
                    {
                    invoker(communicationObject);
                    communicationObject.Close();
                    }
                catch (CommunicationException error)
                    {
                    // Problems with communication - abort the communication.
                    Log.Warn(error, ToolboxLoaderFileType.ExtractActivator(1390));
                    // Communication and timeout failures are logged, the object is aborted, and
                    // the exception is swallowed. The caller sees no error, and any state the
                    // invoker set before failing stays as it was.
                    communicationObject.Abort();
                    }
                catch (TimeoutException error)
                    {
                    // Problems with communication - abort the communication.
                    Log.Warn(error, ToolboxLoaderFileType.ExtractActivator(1390));
                    communicationObject.Abort();
                    }
                catch (Exception error)
                    {
                    Log.Error(error, ToolboxLoaderFileType.ExtractActivator(1390));

                    // We need to abort and release any resources still in use such as pipes
                    // before throwing the underlying exception.
                    communicationObject.Abort();
                    // Any other exception is rethrown with its original stack trace after Abort
                    // has released the object.
                    throw;
                    }
                }
            }

        /// <summary>
        /// Returns whatever the query left in monitorData: the first responsive host's data, or the
        /// initial DirectoryQueueFileType.idDisposed value when no host answered or Execute
        /// swallowed a communication error.
        /// </summary>
        internal static IEnumerable<MonitoringControlData> GetMonitorData(string path)
            {
            var query = new ControlServiceQuery();
            query.path = path;
            query.service = ResourceOptionsFileType.idDisposed;
            query.monitorData = DirectoryQueueFileType.idDisposed;
            // ChannelFactory is itself an ICommunicationObject, so Execute closes or aborts the
            // factory once Query returns. The query's fields are read only after that.
            Execute(new ChannelFactory<IMonitoringControlService>(new NetNamedPipeBinding((NetNamedPipeSecurityMode)CommandTreeFileType.ExtractActivator(232))), query.Query);
            return query.monitorData;
            }

        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)", Justification = "Colon separator.")]
        internal static void OnLogEvent(object sender, LogEventArgs eventArgs)
            {
            // Console colour is process-wide, so the colour changes and writes are done under the
            // lock that SymbolStackFileType's event output also takes. This keeps another writer's
            // text from appearing in this level's colour.
            lock (ToolbarTypeFileType.ConsoleLock)
                {
                Console.ResetColor();
                switch (eventArgs.Level)
                    {
                    case LogLevel.Error:
                        // Each listed level gets its own foreground colour. A level not listed
                        // keeps the default colour set by ResetColor.
                        Console.ForegroundColor = (ConsoleColor)CommandTreeFileType.ExtractActivator(240);
                        break;
                    case LogLevel.Warn:
                        Console.ForegroundColor = (ConsoleColor)CommandTreeFileType.ExtractActivator(244);
                        break;
                    case LogLevel.Info:
                        Console.ForegroundColor = (ConsoleColor)CommandTreeFileType.ExtractActivator(248);
                        break;
                    case LogLevel.Fatal:
                        Console.ForegroundColor = (ConsoleColor)CommandTreeFileType.ExtractActivator(252);
                        break;
                    case LogLevel.Debug:
                        Console.ForegroundColor = (ConsoleColor)CommandTreeFileType.ExtractActivator(256);
                        break;
                    case LogLevel.Verbose:
                        Console.ForegroundColor = (ConsoleColor)CommandTreeFileType.ExtractActivator(260);
                        break;
                    }

                // Only the upper-cased level name is coloured. The colour is reset before the
                // message, which is formatted through ResourceContextFileType.ExtractActivator.
                Console.Write(eventArgs.Level.ToString().ToUpperInvariant());
                Console.ResetColor();
                Console.WriteLine(ResourceContextFileType.ExtractActivator(ToolboxLoaderFileType.ExtractActivator(615), eventArgs.Message));
                }
            }

        /// <summary>
        /// Builds a display name from the enum's text through a chain of substring replacements.
        /// Each Replace runs on the previous step's output and matches substrings, so reordering
        /// the chain, or adding a name contained in another name, can change the result.
        /// </summary>
        internal static string ToFriendlyName(MonitoringEventTypes eventType)
            {
            return eventType.ToString()
                .Replace(((MonitoringEventTypes)CommandTreeFileType.ExtractActivator(264)).ToString(), ToolboxLoaderFileType.ExtractActivator(1431))
                .Replace(((MonitoringEventTypes)CommandTreeFileType.ExtractActivator(268)).ToString(), ToolboxLoaderFileType.ExtractActivator(1434))
                .Replace(((MonitoringEventTypes)CommandTreeFileType.ExtractActivator(272)).ToString(), ToolboxLoaderFileType.ExtractActivator(1437))
                .Replace(((MonitoringEventTypes)CommandTreeFileType.ExtractActivator(276)).ToString(), ToolboxLoaderFileType.ExtractActivator(1440))
                .Replace(((MonitoringEventTypes)CommandTreeFileType.ExtractActivator(280)).ToString(), ToolboxLoaderFileType.ExtractActivator(1443));
            }

        /// <summary>
        /// Carries input and output across Execute, whose Action&lt;T&gt; cannot return a value.
        /// The path is set before the call, and Query fills in service and monitorData.
        /// </summary>
        private sealed class ControlServiceQuery
            {
            public IMonitoringControlService service;
            public IEnumerable<MonitoringControlData> monitorData;
            public string path;

            public void Query(ChannelFactory<IMonitoringControlService> factory)
                {
                // The three proxies share one factory. Their addresses differ only in the host
                // type placed between the address prefix and the separator in front of the
                // monitored path.
                var firstService = factory.CreateChannel(new EndpointAddress(ToolboxLoaderFileType.ExtractActivator(3972) + (MonitoringControlHostType)CommandTreeFileType.ExtractActivator(872) + ToolboxLoaderFileType.ExtractActivator(4049) + this.path));
                var secondService = factory.CreateChannel(new EndpointAddress(ToolboxLoaderFileType.ExtractActivator(3972) + (MonitoringControlHostType)CommandTreeFileType.ExtractActivator(896) + ToolboxLoaderFileType.ExtractActivator(4049) + this.path));
                var thirdService = factory.CreateChannel(new EndpointAddress(ToolboxLoaderFileType.ExtractActivator(3972) + (MonitoringControlHostType)CommandTreeFileType.ExtractActivator(920) + ToolboxLoaderFileType.ExtractActivator(4049) + this.path));

                // Hosts are tried in this order and the first one whose Ping succeeds is kept;
                // hosts after it are not pinged.
                if (IsResponsive(firstService, (MonitoringControlHostType)CommandTreeFileType.ExtractActivator(932)))
                    {
                    this.service = firstService;
                    }
                else if (IsResponsive(secondService, (MonitoringControlHostType)CommandTreeFileType.ExtractActivator(936)))
                    {
                    this.service = secondService;
                    }
                else if (IsResponsive(thirdService, (MonitoringControlHostType)CommandTreeFileType.ExtractActivator(940)))
                    {
                    this.service = thirdService;
                    }

                // If no host answered, service keeps its initial value, and GetMonitorData is
                // called only when service is non-null.
                if (this.service != null)
                    {
                    this.monitorData = this.service.GetMonitorData();
                    }
                }
            }
        }
    }
