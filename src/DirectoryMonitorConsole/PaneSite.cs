/*
 * Static helpers for the console's control path: deciding whether a named service needs an
 * elevated restart, probing and calling the monitoring control service over named pipes, and
 * writing log events to the console. GetMonitorData builds a channel factory and lets
 * ControlServiceQuery create three channels that differ only in host type. The query uses the
 * first channel that answers Ping and reads its monitor data. Execute wraps that call so the
 * factory is closed on success and aborted on failure. OnLogEvent shares its lock object with
 * AssemblyTable's event writer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyroNor.Core.Logging;
using SyroNor.Core.Plugin;
using SyroNor.Utility;
using SyroNor.DirectoryMonitor.Common;
using System.ServiceModel;
using SyroNor.DirectoryMonitor.Common.Communication;
using SyroNor.DirectoryMonitor.Service;
using System.Diagnostics.CodeAnalysis;
using System.Resources;
using CLAP;

namespace DirectoryMonitorConsole
{
    internal static class PaneSite
    {
        internal static bool RequiresElevatedRestart(string serviceName)
        {
            // The relaunch arguments are the process's command-line arguments joined with the
            // separator string, after skipping a leading count of them. The method returns the
            // relaunch outcome when the service exists, and the value from
            // StoreManager.DeployForm(200) when it does not.
            string arguments = string.Join(FormResolver.DeployForm(543), Environment.GetCommandLineArgs().Skip(StoreManager.DeployForm(172)));
            bool restarted;
            string uninstallMessage;
            try
            {
                if (ServiceHelper.GetService(serviceName) != null)
                {
                    restarted = (UacHelper.RestartElevated(arguments)? 1 : 0) == StoreManager.DeployForm(176);
                    // After a relaunch is reported, a service command is sent and the heartbeat
                    // started; the result of the send is not checked.
                    if (restarted)
                    {
                        bool commandSent = ServiceHelper.SendServiceCommand(serviceName, StoreManager.DeployForm(180));
                        ServiceHelper.StartServiceHeartbeat(serviceName);
                    }
                    return restarted;
                }
            }
            catch (InvalidOperationException exception)
            {
                // An InvalidOperationException while reaching the service is logged. An already
                // elevated process then stops the heartbeat and uninstalls the service, while a
                // non-elevated one tries an elevated relaunch instead.
                string errorMessage = FormResolver.DeployForm(906);
                object[] errorArgs = NodeDesigner.DeployForm(StoreManager.DeployForm(184));
                errorArgs[StoreManager.DeployForm(188)] = exception;
                Log.Error(errorMessage, errorArgs);
                if (UacHelper.IsProcessElevated())
                {
                    Log.Warn(FormResolver.DeployForm(1017));
                    ServiceHelper.StopServiceHeartbeat();
                    uninstallMessage = string.Empty;
                    DirectoryMonitorServiceInstaller.Uninstall(serviceName, out uninstallMessage);
                    // The installer's out message is logged only when it returned non-empty text.
                    if (!string.IsNullOrEmpty(uninstallMessage))
                    {
                        Log.Info(uninstallMessage);
                    }
                    return StoreManager.DeployForm(192) != 0;
                }
                return (UacHelper.RestartElevated(arguments)? 1 : 0) == StoreManager.DeployForm(196);
            }
            return StoreManager.DeployForm(200) != 0;
        }
        internal static bool IsResponsive(IMonitoringControlService service, MonitoringControlHostType hostType)
        {
            // Returns Ping's answer. A null service or a missing endpoint yields the value from
            // StoreManager.DeployForm(212), the latter after a warning naming the host type.
            // Exceptions other than EndpointNotFoundException reach the caller.
            if (service != null)
            {
                try
                {
                    return service.Ping();
                }
                catch (EndpointNotFoundException exception)
                {
                    string warningMessage = FormResolver.DeployForm(1315);
                    object[] warningArgs = NodeDesigner.DeployForm(StoreManager.DeployForm(204));
                    warningArgs[StoreManager.DeployForm(208)] = hostType;
                    Log.Warn(exception, warningMessage, warningArgs);
                }
            }
            return StoreManager.DeployForm(212) != 0;
        }
        internal static void Execute<TChannel>(TChannel channel, Action<TChannel> action) where TChannel : ICommunicationObject
        {
            // A null channel does nothing. On success the channel is closed gracefully.
            // CommunicationException and TimeoutException are logged as warnings and swallowed,
            // using Abort because a faulted communication object cannot be closed normally. Any
            // other exception is logged, aborted and rethrown.
            if (channel != null)
            {
                try
                {
                    action(channel);
                    channel.Close();
                }
                catch (CommunicationException communicationException)
                {
                    Log.Warn(communicationException, FormResolver.DeployForm(1390), NodeDesigner.DeployForm(StoreManager.DeployForm(216)));
                    channel.Abort();
                }
                catch (TimeoutException timeoutException)
                {
                    Log.Warn(timeoutException, FormResolver.DeployForm(1390), NodeDesigner.DeployForm(StoreManager.DeployForm(220)));
                    channel.Abort();
                }
                catch (Exception exception)
                {
                    Log.Error(exception, FormResolver.DeployForm(1390), NodeDesigner.DeployForm(StoreManager.DeployForm(224)));
                    channel.Abort();
                    throw;
                }
            }
        }
        internal static IEnumerable<MonitoringControlData> GetMonitorData(string instanceName)
        {
            ControlServiceQuery query = new ControlServiceQuery();
            query.instanceName = instanceName;
            query.service = ToolbarScope.fontList;
            query.monitorData = ReferenceFactory.fontList;
            // The object passed to Execute is the factory itself, so closing or aborting it also
            // ends the channels it created. monitorData keeps its starting value from
            // ReferenceFactory.fontList when no endpoint answers or Execute swallows a
            // communication error.
            PaneSite.Execute(new ChannelFactory<IMonitoringControlService>(new NetNamedPipeBinding((NetNamedPipeSecurityMode)StoreManager.DeployForm(228))), query.Query);
            return query.monitorData;
        }
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)", Justification = "Colon separator.")]
        internal static void OnLogEvent(object sender, LogEventArgs eventArgs)
        {
            // Each of the six levels has its own colour; any other level keeps the default set by
            // ResetColor.
            bool lockTaken = StoreManager.DeployForm(232) != 0;
            object consoleLock = default;
            try
            {
                System.Threading.Monitor.Enter(consoleLock = StubContext.fontList, ref lockTaken);
                Console.ResetColor();
                switch (eventArgs.Level)
                {
                    case LogLevel.Debug:
                        Console.ForegroundColor = (ConsoleColor)StoreManager.DeployForm(236);
                        break;
                    case LogLevel.Trace:
                        Console.ForegroundColor = (ConsoleColor)StoreManager.DeployForm(240);
                        break;
                    case LogLevel.Info:
                        Console.ForegroundColor = (ConsoleColor)StoreManager.DeployForm(244);
                        break;
                    case LogLevel.Warn:
                        Console.ForegroundColor = (ConsoleColor)StoreManager.DeployForm(248);
                        break;
                    case LogLevel.Error:
                        Console.ForegroundColor = (ConsoleColor)StoreManager.DeployForm(252);
                        break;
                    case LogLevel.Fatal:
                        Console.ForegroundColor = (ConsoleColor)StoreManager.DeployForm(256);
                        break;
                }
                // Prints the level name upper-cased, so Warn becomes WARN, then resets the colour
                // and writes the message through the shared separator format on the same line.
                Console.Write(eventArgs.Level.ToString().ToUpperInvariant());
                Console.ResetColor();
                Console.WriteLine(ToolboxCollection.DeployForm(FormResolver.DeployForm(615), eventArgs.Message));
            }
            finally
            {
                if (lockTaken)
                {
                    System.Threading.Monitor.Exit(consoleLock);
                }
            }
        }
        internal static string ToFriendlyName(MonitoringEventTypes eventType)
        {
            // Takes the enum's text and replaces the names of five event types, in order, with
            // replacement strings; because Replace works on substrings, the order matters when one
            // name is part of another.
            return eventType.ToString().Replace(((MonitoringEventTypes)StoreManager.DeployForm(260)).ToString(), FormResolver.DeployForm(1431)).Replace(((MonitoringEventTypes)StoreManager.DeployForm(264)).ToString(), FormResolver.DeployForm(1434)).Replace(((MonitoringEventTypes)StoreManager.DeployForm(268)).ToString(), FormResolver.DeployForm(1437)).Replace(((MonitoringEventTypes)StoreManager.DeployForm(272)).ToString(), FormResolver.DeployForm(1440)).Replace(((MonitoringEventTypes)StoreManager.DeployForm(276)).ToString(), FormResolver.DeployForm(1443));
        }
        /// <summary>
        /// Holds the state of one query: the instance name going in, and the chosen service and
        /// monitor data coming out, both starting from shared static values. Query is passed to
        /// Execute as the action.
        /// </summary>
        private sealed class ControlServiceQuery
        {
            public IMonitoringControlService service;
            public IEnumerable<MonitoringControlData> monitorData;
            public string instanceName;
            public ControlServiceQuery()
            {
            }
            public void Query(ChannelFactory<IMonitoringControlService> factory)
            {
                // Each address joins a fixed prefix, a host type, a fixed segment and the instance
                // name, with string.Concat writing the enum value's name. The channels are probed
                // in order and the first whose Ping succeeds becomes service, so later ones are
                // not pinged once one answers.
                IMonitoringControlService firstChannel, secondChannel, thirdChannel;
                object[] firstAddress = NodeDesigner.DeployForm(StoreManager.DeployForm(816));
                firstAddress[StoreManager.DeployForm(820)] = FormResolver.DeployForm(3966);
                firstAddress[StoreManager.DeployForm(824)] = (MonitoringControlHostType)StoreManager.DeployForm(828);
                firstAddress[StoreManager.DeployForm(832)] = FormResolver.DeployForm(4043);
                firstAddress[StoreManager.DeployForm(836)] = instanceName;
                firstChannel = factory.CreateChannel(new EndpointAddress(string.Concat(firstAddress)));
                object[] secondAddress = NodeDesigner.DeployForm(StoreManager.DeployForm(840));
                secondAddress[StoreManager.DeployForm(844)] = FormResolver.DeployForm(3966);
                secondAddress[StoreManager.DeployForm(848)] = (MonitoringControlHostType)StoreManager.DeployForm(852);
                secondAddress[StoreManager.DeployForm(856)] = FormResolver.DeployForm(4043);
                secondAddress[StoreManager.DeployForm(860)] = instanceName;
                secondChannel = factory.CreateChannel(new EndpointAddress(string.Concat(secondAddress)));
                object[] thirdAddress = NodeDesigner.DeployForm(StoreManager.DeployForm(864));
                thirdAddress[StoreManager.DeployForm(868)] = FormResolver.DeployForm(3966);
                thirdAddress[StoreManager.DeployForm(872)] = (MonitoringControlHostType)StoreManager.DeployForm(876);
                thirdAddress[StoreManager.DeployForm(880)] = FormResolver.DeployForm(4043);
                thirdAddress[StoreManager.DeployForm(884)] = instanceName;
                thirdChannel = factory.CreateChannel(new EndpointAddress(string.Concat(thirdAddress)));
                if (PaneSite.IsResponsive(firstChannel, (MonitoringControlHostType)StoreManager.DeployForm(888)))
                {
                    this.service = firstChannel;
                }
                else if (PaneSite.IsResponsive(secondChannel, (MonitoringControlHostType)StoreManager.DeployForm(892)))
                {
                    this.service = secondChannel;
                }
                else if (PaneSite.IsResponsive(thirdChannel, (MonitoringControlHostType)StoreManager.DeployForm(896)))
                {
                    this.service = thirdChannel;
                }
                // Monitor data is requested only when a service is set; otherwise monitorData
                // keeps its starting value.
                if (this.service != null)
                {
                    monitorData = this.service.GetMonitorData();
                }
            }
        }
    }
}
