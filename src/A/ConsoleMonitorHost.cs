/*
 * Runs directory monitoring from the console. ConsoleMonitorHost builds a path helper, an events
 * manager, a monitor manager and a control host for one path. Start loads the monitors, starts
 * them in parallel, opens the control host and starts a timer whose ticks ask the monitor manager
 * to check availability. Change events are filtered and saved by the events manager, and saved
 * ones are printed in a color per event type; plugin errors and log messages are printed under the
 * same console lock. ConsoleHelper holds static helpers for elevated relaunch against an installed
 * service, for pinging and querying a control service over named pipe, TCP or HTTP endpoints in
 * that order, and for console formatting.
 */
#define CODE_ANALYSIS
namespace A
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.ServiceModel;
    using System.Text;
    using System.Threading.Tasks;
    using System.Timers;
    using SyroNor.Core.Logging;
    using SyroNor.Core.Monitoring;
    using SyroNor.Core.Plugin;
    using SyroNor.DirectoryMonitor.Common;
    using SyroNor.DirectoryMonitor.Common.Communication;
    using SyroNor.DirectoryMonitor.Service;
    using SyroNor.Utility;

    /// <summary>
    /// Owns the monitoring components for one path; Start wires them up and Stop or Dispose tears
    /// them down.
    /// </summary>
    public sealed class ConsoleMonitorHost : IDisposable
    {
        private readonly string monitoredPath;
        private readonly PathHelper pathHelper;
        private readonly MonitorManager monitorManager;
        private readonly EventsManager eventsManager;
        private readonly MonitoringControlHost controlHost;
        /// <summary>
        /// Ticks on the interval given by BMD.bx(168) and runs monitorManager.CheckAvailability on
        /// each tick.
        /// </summary>
        private readonly Timer availabilityTimer;

        public ConsoleMonitorHost(string path)
        {
            // The timer is created here but stays stopped until Start, after the monitors are
            // loaded.
            availabilityTimer = new Timer(BMD.bx(168));
            monitoredPath = path;
            pathHelper = new PathHelper(monitoredPath);
            eventsManager = new EventsManager(pathHelper, (LocalDatabaseType)BMD.O(176));
            // The manager gets ReloadMonitors and CheckMonitorAvailability as callbacks, so it can
            // reload monitors without starting them, or run an availability check outside the
            // timer.
            monitorManager = new MonitorManager(pathHelper, ReloadMonitors, CheckMonitorAvailability);
            // The control host name is the YMD.O(900) format applied to the monitored path under
            // the current culture.
            controlHost = new MonitoringControlHost(string.Format(CultureInfo.CurrentCulture, YMD.O(900), monitoredPath), monitorManager);
            availabilityTimer.Elapsed += OnAvailabilityTimerElapsed;
        }

        /// <summary>
        /// Disposes the control host, timer, monitor manager and events manager, in that order;
        /// Stop disposes the first three but leaves the events manager for this method.
        /// </summary>
        public void Dispose()
        {
            if (controlHost != null)
            {
                controlHost.Dispose();
            }

            if (availabilityTimer != null)
            {
                availabilityTimer.Dispose();
            }

            if (monitorManager != null)
            {
                monitorManager.Dispose();
            }

            if (eventsManager != null)
            {
                eventsManager.Dispose();
            }
        }

        public void Start()
        {
            Log.Info("Starting monitors.");
            var startMonitoringSession = Stopwatch.StartNew();
            try
            {
                // Passing true loads, lists and starts the monitors.
                this.LoadMonitors(true);
                // Monitors are loaded and started before the control host opens and before the
                // timer can fire availability checks.
                controlHost.StartControlHost();
                availabilityTimer.Start();
            }
            catch (Exception ex)
            {
                // The failure is logged as fatal and rethrown unchanged; any step after the
                // failing one, such as starting the timer, has not run.
                Log.Fatal(ex, "Error attempting to start WatcherMonitorService.{0}", new[] { Environment.NewLine });
                throw;
            }

            // Elapsed seconds are rounded to two decimals, so 1.23456 s logs as 1.23; the process
            // bitness picks the x64 or x86 label.
            Log.Info("Monitors started in {0} seconds.{1}Monitoring path \"{2}\".{1}DirectoryMonitorConsole v{3} {4}.{1}{5}{1}", new object[] { Math.Round(startMonitoringSession.Elapsed.TotalSeconds, 2), Environment.NewLine, monitoredPath, Assembly.GetEntryAssembly().GetName().Version.ToString(), Environment.Is64BitProcess ? "x64" : "x86", Environment.OSVersion.VersionString });
        }

        /// <summary>
        /// Components are disposed rather than paused, so the same instance is not meant to be
        /// started again after this.
        /// </summary>
        public void Stop()
        {
            Log.Info("Stopping monitors...");
            try
            {
                controlHost.Dispose();
                availabilityTimer.Dispose();
                monitorManager.Dispose();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Error attempting to stop WatcherMonitorService.{0}", new[] { Environment.NewLine });
                throw;
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so this check can run
        /// alongside monitor events.
        /// </summary>
        private void OnAvailabilityTimerElapsed(object sender, EventArgs e)
        {
            monitorManager.CheckAvailability();
        }

        /// <summary>
        /// Loads monitors with the event and plugin-error handlers attached and echoes each
        /// monitored path. A ReflectionTypeLoadException is logged together with every non-null
        /// loader exception and then swallowed, so the count and the optional start still run on
        /// whatever monitors the manager holds. Start passes true to start every monitor;
        /// ReloadMonitors passes false.
        /// </summary>
        private void LoadMonitors(bool startMonitoring)
        {
            try
            {
                foreach (var item in monitorManager.Load(this.OnMonitoringEvent, this.OnPluginError))
                {
                    Console.WriteLine("  Monitoring path: {0}", item.PathToMonitor);
                }
            }
            catch (ReflectionTypeLoadException ex)
            {
                var builder = new StringBuilder();
                // LoaderExceptions can contain null entries, which are skipped.
                foreach (var innerException in ex.LoaderExceptions)
                {
                    if (innerException != null)
                    {
                        builder.AppendLine(innerException.ToString());
                    }
                }

                Log.Error(ex, "Unable to load plugins." + Environment.NewLine + "{0}", new object[] { builder.ToString() });
            }

            Log.Info("Loaded {0} monitor(s). Settings file: {1}.", new object[] { monitorManager.Monitors.Count(), pathHelper.MonitoringSettingsFile });
            if (startMonitoring)
            {
                // Parallel.ForEach returns only after every StartMonitor call ends; an exception
                // from any of them arrives as an AggregateException in Start's catch.
                Parallel.ForEach(monitorManager.Monitors, StartMonitor);
            }
        }

        /// <summary>
        /// Only ChangeEventArgs are handled; other event args are ignored. Cancel is set from the
        /// uniqueness check before saving, and only events that Save reports as saved are printed.
        /// </summary>
        private void OnMonitoringEvent(object sender, MonitoringEventArgs args)
        {
            if (args is ChangeEventArgs)
            {
                args.Cancel = eventsManager.HandleUniqueEvent(args);

                if (eventsManager.Save(args))
                {
                    // Holding the console lock keeps each color change and its text together when
                    // parallel monitors raise events at once.
                    lock (QDD.s)
                    {
                        Console.ResetColor();
                        // Event types without a case, for example Trace, fall to the DarkGray
                        // default.
                        switch (args.EventType)
                        {
                            default:
                                Console.ForegroundColor = ConsoleColor.DarkGray;
                                break;
                            case MonitoringEventTypes.Deleted:
                                Console.ForegroundColor = ConsoleColor.Magenta;
                                break;
                            case MonitoringEventTypes.Changed:
                                Console.ForegroundColor = ConsoleColor.DarkYellow;
                                break;
                            case MonitoringEventTypes.Created:
                                Console.ForegroundColor = ConsoleColor.Yellow;
                                break;
                            case MonitoringEventTypes.Renamed:
                                Console.ForegroundColor = ConsoleColor.Green;
                                break;
                        }

                        // The text is split at its first newline: the first line is printed in the
                        // event color, and the rest, starting with that newline, is printed in
                        // white.
                        var eventHeader = args.ToString();
                        Console.Write(eventHeader.Substring(0, eventHeader.IndexOf(Environment.NewLine, StringComparison.Ordinal)));
                        Console.ResetColor();
                        Console.ForegroundColor = ConsoleColor.White;
                        Console.Write(eventHeader.Substring(eventHeader.IndexOf(Environment.NewLine, StringComparison.Ordinal)));
                    }
                }
            }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)", Justification = "Colon separator.")]
        private void OnPluginError(object sender, PluginErrorEventArgs args)
        {
            // The error is logged first and then shown on the console as a red label followed by
            // the message.
            Log.Error(args.Error, "Caught plugin error.{0}", new object[] { Environment.NewLine });
            lock (QDD.s)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Write(XMD.PLUGIN_ERROR);
                Console.ResetColor();
                // Prints right after the red label so the message appears as "label:message", under
                // the same console lock as event output.
                Console.WriteLine(string.Format(CultureInfo.CurrentCulture, ":{0}", args.Error.Message));
            }
        }

        /// <summary>
        /// Reload callback for the monitor manager; it reloads and prints monitors but does not
        /// start them.
        /// </summary>
        private void ReloadMonitors()
        {
            this.LoadMonitors(false);
        }

        /// <summary>
        /// Runs the same check as a timer tick, synchronously on the caller's thread.
        /// </summary>
        private void CheckMonitorAvailability()
        {
            this.OnAvailabilityTimerElapsed(this, EventArgs.Empty);
        }

        /// <summary>
        /// A false return from StartMonitoring produces a warning that mentions path permissions
        /// instead of the creation message.
        /// </summary>
        private static void StartMonitor(FileSystemMonitor monitor)
        {
            if (monitor.StartMonitoring())
            {
                Log.Info("{0}{2} created{2}", new object[] { monitor.PathToMonitor, monitor.FileSystemWatcher.InternalBufferSize.ToString("###,###,###,###"), Environment.NewLine });
                return;
            }
            Log.Warn("{0} not monitored.{1}There may be permission issues preventing the system from accessing the path.{1}{2}", new object[] { monitor.PathToMonitor, Environment.NewLine, 0 });
        }
    }

    /// <summary>
    /// Static console-side helpers for service handling, control-service calls and colored output.
    /// </summary>
    internal static class ConsoleHelper
    {
        /// <summary>
        /// Returns true when the process relaunched elevated or uninstalled the service, and false
        /// when no service by that name exists. If the service exists, the process relaunches
        /// elevated and, on success, sends the service a command and starts a heartbeat. An
        /// InvalidOperationException from these calls leads to an uninstall when already elevated,
        /// and otherwise to an elevated relaunch attempt.
        /// </summary>
        internal static bool HandleInstalledService(string serviceName)
        {
            // Arguments after the executable name are quoted and joined with spaces for the relaunch.
            var commandLineArguments = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(UacHelper.QuoteArgument).ToArray());
            try
            {
                if (ServiceHelper.ServiceExists(serviceName))
                {
                    var relaunched = UacHelper.RestartElevated(commandLineArguments);
                    if (relaunched)
                    {
                        var success = ServiceHelper.SendServiceCommand(serviceName, BMD.O(188));
                        ServiceHelper.StartServiceHeartbeat(serviceName);
                    }

                    return relaunched;
                }
            }
            catch (InvalidOperationException ex)
            {
                Log.Error(ex, "Error attempting to get service controller for service \"{0}\"", new object[] { serviceName });
                if (UacHelper.IsProcessElevated())
                {
                    Log.Warn("Attempting service uninstall...");
                    ServiceHelper.StopServiceHeartbeat();
                    var result = string.Empty;
                    // Any non-empty text the installer returns is logged at info level.
                    DirectoryMonitorServiceInstaller.Uninstall(serviceName, out result);
                    if (!string.IsNullOrEmpty(result))
                    {
                        Log.Info(result);
                    }

                    return true;
                }
                else
                {
                    return UacHelper.RestartElevated(commandLineArguments);
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false for a null service or for an EndpointNotFoundException; other exceptions
        /// from Ping propagate to the caller.
        /// </summary>
        internal static bool TryPing(IMonitoringControlService service, MonitoringControlHostType hostType)
        {
            if (service != null)
            {
                try
                {
                    return service.Ping();
                }
                catch (EndpointNotFoundException ex)
                {
                    Log.Warn(ex, "Unable to ping monitoring host at {0}.", new object[] { hostType });
                }
            }

            return false;
        }

        /// <summary>
        /// Runs the action and then closes the channel. Communication and timeout errors are logged
        /// as warnings, and the channel is aborted and the error swallowed; any other exception
        /// aborts the channel and is rethrown. A null channel does nothing.
        /// </summary>
        internal static void UseChannel<TChannel>(TChannel channel, Action<TChannel> action) where TChannel : ICommunicationObject
        {
            if (channel != null)
            {
                try
                {
                    action(channel);
                    channel.Close();
                }
                catch (CommunicationException ex)
                {
                    Log.Warn(ex, "WCF error.", new object[] { 0 });
                    channel.Abort();
                }
                catch (TimeoutException ex)
                {
                    Log.Warn(ex, "WCF error.", new object[] { 0 });
                    channel.Abort();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "WCF error.", new object[] { 0 });
                    channel.Abort();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns null when no endpoint answers a ping or when a communication or timeout error is
        /// swallowed by UseChannel.
        /// </summary>
        internal static IEnumerable<MonitoringControlData> GetMonitorData(string hostName)
        {
            IMonitoringControlService _service = null;
            IEnumerable<MonitoringControlData> _monitorData = null;
            Action<ChannelFactory<IMonitoringControlService>> _action;
            // A single factory with a transport-secured named pipe binding creates all three
            // channels.
            ChannelFactory<IMonitoringControlService> _channel = new ChannelFactory<IMonitoringControlService>(new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport));
            _action = _factory =>
            {
                // Address shape is BaseAddress + "./" + host type name + "/" + hostName; for host
                // "X" the first one ends in "./NamedPipe/X".
                var primary = _factory.CreateChannel(new EndpointAddress(string.Concat(MonitoringControlHost.BaseAddress, "./", MonitoringControlHostType.NamedPipe.ToString(), "/", hostName)));
                var secondary = _factory.CreateChannel(new EndpointAddress(string.Concat(MonitoringControlHost.BaseAddress, "./", MonitoringControlHostType.NetTcp.ToString(), "/", hostName)));
                var tertiary = _factory.CreateChannel(new EndpointAddress(string.Concat(MonitoringControlHost.BaseAddress, "./", MonitoringControlHostType.Http.ToString(), "/", hostName)));
                if (TryPing(primary, MonitoringControlHostType.NamedPipe))
                {
                    _service = primary;
                }
                else if (TryPing(secondary, MonitoringControlHostType.NetTcp))
                {
                    _service = secondary;
                }
                else if (TryPing(tertiary, MonitoringControlHostType.Http))
                {
                    _service = tertiary;
                }

                if (_service != null)
                {
                    _monitorData = _service.GetMonitorData();
                }
            };
            UseChannel(_channel, _action);
            return _monitorData;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)", Justification = "Colon separator.")]
        internal static void OnLogMessage(object sender, LogEventArgs args)
        {
            lock (QDD.s)
            {
                Console.ResetColor();
                switch (args.Level)
                {
                    case LogLevel.Fatal:
                        Console.ForegroundColor = ConsoleColor.DarkRed;
                        break;
                    case LogLevel.Error:
                        Console.ForegroundColor = ConsoleColor.DarkMagenta;
                        break;
                    case LogLevel.Warn:
                        Console.ForegroundColor = ConsoleColor.DarkYellow;
                        break;
                    case LogLevel.Info:
                        Console.ForegroundColor = ConsoleColor.DarkGray;
                        break;
                    case LogLevel.Debug:
                        Console.ForegroundColor = ConsoleColor.DarkGreen;
                        break;
                    case LogLevel.Trace:
                        Console.ForegroundColor = ConsoleColor.DarkCyan;
                        break;
                }

                Console.Write(args.Level.ToString().ToUpperInvariant());
                Console.ResetColor();
                Console.WriteLine(string.Format(CultureInfo.CurrentCulture, ":{0}", args.Message));
            }
        }

        /// <summary>
        /// Replaces each event type name with a padded label 20 characters wide, so Created becomes
        /// "     [CREATED]      " and Trace becomes "       [INFO]       "; names not listed pass
        /// through unchanged.
        /// </summary>
        internal static string FormatEventType(MonitoringEventTypes eventType)
        {
            return eventType.ToString().Replace(MonitoringEventTypes.Created.ToString(), "     [CREATED]      ").Replace(MonitoringEventTypes.Changed.ToString(), "     [CHANGED]      ").Replace(MonitoringEventTypes.Deleted.ToString(), "     [DELETED]      ").Replace(MonitoringEventTypes.Renamed.ToString(), "     [RENAMED]      ").Replace(MonitoringEventTypes.Trace.ToString(), "       [INFO]       ");
        }
    }
}
