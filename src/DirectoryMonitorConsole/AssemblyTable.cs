/*
 * Hosts one named instance of the directory monitor inside the console. The constructor wires a
 * PathHelper, an EventsManager and a MonitorManager together and prepares a control endpoint and
 * an availability timer. Start then loads the monitors, opens the endpoint and starts the timer,
 * in that order. Events raised by loaded monitors come back through OnMonitoringEvent, which lets
 * EventsManager decide whether each event is kept and then prints it in colour under a lock shared
 * with the log writer. The timer and OnAvailabilityRequested both end in
 * MonitorManager.CheckAvailability, and OnMonitorsChanged reloads the monitors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading.Tasks;
using SyroNor.Core.Logging;
using SyroNor.Core.Monitoring;
using SyroNor.Core.Plugin;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.DirectoryMonitor.Common.Communication;
using System.Timers;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;
using SyroNor.Utility;

namespace DirectoryMonitorConsole
{
    /// <summary>
    /// Owns every component it creates, so disposing it releases the control host, the timer, the
    /// monitor manager and the events manager.
    /// </summary>
    public sealed class AssemblyTable : IDisposable
    {
        private readonly string instanceName;
        private readonly PathHelper pathHelper;
        private readonly MonitorManager monitorManager;
        private readonly EventsManager eventsManager;
        private readonly MonitoringControlHost controlHost;
        private readonly Timer availabilityTimer;
        /// <summary>
        /// Cached delegate for StartMonitor, created on first use and shared by all instances
        /// because StartMonitor is static.
        /// </summary>
        private static Action<FileSystemMonitor> startMonitorAction;
        public AssemblyTable(string instanceName)
        {
            // Both callbacks start from WindowDesigner.fontList and fall back to this instance's
            // own handlers only when that value is null, so a non-null value replaces
            // OnMonitorsChanged and OnAvailabilityRequested for the MonitorManager.
            System.Action monitorsChanged = WindowDesigner.fontList;
            System.Action availabilityRequested = WindowDesigner.fontList;
            availabilityTimer = new Timer(StoreManager.bm(164));
            this.instanceName = instanceName;
            // PathHelper and EventsManager are built before MonitorManager, which receives the
            // same PathHelper, so both resolve their paths from the same instance name.
            pathHelper = new PathHelper(this.instanceName);
            eventsManager = new EventsManager(pathHelper);
            if (monitorsChanged == null)
            {
                monitorsChanged = OnMonitorsChanged;
            }
            if (availabilityRequested == null)
            {
                availabilityRequested = OnAvailabilityRequested;
            }
            monitorManager = new MonitorManager(pathHelper, monitorsChanged, availabilityRequested);
            // The control endpoint is created here, but it only listens once StartControlHost is
            // called in Start.
            controlHost = new MonitoringControlHost(ToolboxCollection.DeployForm(FormResolver.DeployForm(889), this.instanceName), monitorManager);
            // The handler is attached now, but the timer only fires after Start calls
            // availabilityTimer.Start; System.Timers.Timer raises Elapsed on a thread-pool thread,
            // so CheckAvailability runs off the caller's thread.
            availabilityTimer.Elapsed+=new ElapsedEventHandler(OnTimerElapsed);
        }
        /// <summary>
        /// Also releases the events manager, which Stop does not; the other three objects are the
        /// same ones Stop disposes.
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
            // Monitors are loaded first, so the control host and the timer start only after the
            // load has run. A failure in any of the three steps is logged as fatal and rethrown,
            // so the startup summary below is written only when all three succeeded.
            Log.Info(FormResolver.DeployForm(1));
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                LoadMonitors(StoreManager.DeployForm(0) != 0);
                controlHost.StartControlHost();
                availabilityTimer.Start();
            }
            catch (Exception exception)
            {
                Log.Fatal(exception, FormResolver.DeployForm(56), NodeDesigner.DeployForm(StoreManager.DeployForm(4)));
                throw;
            }
            // The summary arguments are the startup time in seconds, the instance name, the entry
            // assembly's version, the process bitness and the OS version string, followed by
            // Environment.NewLine.
            string startedMessage = FormResolver.DeployForm(115);
            object[] startedArgs = NodeDesigner.DeployForm(StoreManager.DeployForm(8));
            startedArgs[StoreManager.DeployForm(12)] = stopwatch.Elapsed.TotalSeconds;
            startedArgs[StoreManager.DeployForm(16)] = instanceName;
            startedArgs[StoreManager.DeployForm(20)] = Assembly.GetEntryAssembly().GetName().Version.ToString();
            startedArgs[StoreManager.DeployForm(24)] = Environment.Is64BitProcess ? FormResolver.DeployForm(264) : FormResolver.DeployForm(257);
            startedArgs[StoreManager.DeployForm(28)] = Environment.OSVersion.VersionString;
            startedArgs[StoreManager.DeployForm(32)] = Environment.NewLine;
            Log.Info(startedMessage, startedArgs);
        }
        public void Stop()
        {
            // Disposes the control host first, then the timer, then the monitors; a failure is
            // logged as fatal and rethrown, which leaves the later objects undisposed.
            Log.Info(FormResolver.DeployForm(271));
            try
            {
                controlHost.Dispose();
                availabilityTimer.Dispose();
                monitorManager.Dispose();
            }
            catch (Exception exception)
            {
                Log.Fatal(exception, FormResolver.DeployForm(326), NodeDesigner.DeployForm(StoreManager.DeployForm(36)));
                throw;
            }
        }
        /// <summary>
        /// Shared by the timer and OnAvailabilityRequested; the sender and arguments are ignored.
        /// </summary>
        private void OnTimerElapsed(object sender, EventArgs eventArgs)
        {
            monitorManager.CheckAvailability();
        }
        /// <summary>
        /// Hands OnMonitoringEvent and OnPluginError to MonitorManager as the per-monitor
        /// callbacks. It then logs how many monitors the manager holds and which settings file it
        /// used, and starts them all when startMonitoring is true.
        /// </summary>
        private void LoadMonitors(bool startMonitoring)
        {
            StringBuilder loaderErrors;
            Exception loaderException;
            Exception[] loaderExceptions;
            int index;
            object[] errorArgs;
            try
            {
                // The returned sequence is not used; the count and the start loop read
                // monitorManager.Monitors instead.
                IEnumerable<FileSystemMonitor> loadedMonitors = monitorManager.Load(OnMonitoringEvent, OnPluginError);
            }
            catch (ReflectionTypeLoadException exception)
            {
                // A type-load failure is logged, not rethrown, so the method still logs the count
                // and starts whatever monitors the manager holds.
                loaderErrors = new StringBuilder();
                loaderExceptions = exception.LoaderExceptions;
                index = StoreManager.DeployForm(40);
                // Walks LoaderExceptions and keeps the text of each non-null entry, one per line,
                // so a single error entry carries every loader failure.
                while (index < DeviceTable.DeployForm(loaderExceptions))
                {
                    loaderException = loaderExceptions[index];
                    if (loaderException != null)
                    {
                        loaderErrors.AppendLine(loaderException.ToString());
                    }
                    index += StoreManager.DeployForm(44);
                }
                ReflectionTypeLoadException loadException = exception;
                string errorMessage = FormResolver.DeployForm(381);
                errorArgs = NodeDesigner.DeployForm(StoreManager.DeployForm(48));
                errorArgs[StoreManager.DeployForm(52)] = loaderErrors.ToString();
                Log.Error(loadException, errorMessage, errorArgs);
            }
            string loadedMessage = FormResolver.DeployForm(440);
            object[] loadedArgs = NodeDesigner.DeployForm(StoreManager.DeployForm(56));
            loadedArgs[StoreManager.DeployForm(60)] = monitorManager.Monitors.Count();
            loadedArgs[StoreManager.DeployForm(64)] = pathHelper.MonitoringSettingsFile;
            Log.Info(loadedMessage, loadedArgs);
            // Parallel.ForEach blocks until every monitor has been attempted; a monitor whose
            // StartMonitoring returns false only logs a warning in StartMonitor, so it does not
            // stop the others.
            if (startMonitoring)
            {
                IEnumerable<FileSystemMonitor> monitors = monitorManager.Monitors;
                if (startMonitorAction == null)
                {
                    startMonitorAction = StartMonitor;
                }
                ParallelLoopResult loopResult = Parallel.ForEach(monitors, startMonitorAction);
            }
        }
        /// <summary>
        /// Console writes below take the same lock object as PaneSite.OnLogEvent, so a coloured
        /// event line and a coloured log line never interleave or pick up each other's colours.
        /// </summary>
        private void OnMonitoringEvent(object sender, MonitoringEventArgs eventArgs)
        {
            object consoleLock = default;
            // Events that fail the ToolboxQueue.DeployForm check are dropped without being saved
            // or printed.
            if (ToolboxQueue.DeployForm(eventArgs, ConditionSerializer.fontList))
            {
                // Cancel is set from the result of HandleUniqueEvent, and the event is printed
                // only when EventsManager.Save reports that it stored it.
                eventArgs.Cancel = (eventsManager.HandleUniqueEvent(eventArgs) ? 1 : 0) == StoreManager.DeployForm(68);
                if (eventsManager.Save(eventArgs))
                {
                    string text;
                    bool lockTaken = StoreManager.DeployForm(72) != 0;
                    try
                    {
                        System.Threading.Monitor.Enter(consoleLock = StubContext.fontList, ref lockTaken);
                        Console.ResetColor();
                        MonitoringEventTypes eventType = eventArgs.EventType;
                        // The colour is chosen from the event type's distance from a base value.
                        // Offsets 0, 1 and 3 get their own colours, and offset 2 keeps the default
                        // left by ResetColor. Any other type is matched against two further values
                        // and otherwise also stays default.
                        int offset = (int)eventType - StoreManager.DeployForm(76);
                        if (offset == 0)
                        {
                            Console.ForegroundColor = (ConsoleColor)StoreManager.DeployForm(100);
                        }
                        else if (offset == 1)
                        {
                            Console.ForegroundColor = (ConsoleColor)StoreManager.DeployForm(96);
                        }
                        else if (offset == 3)
                        {
                            Console.ForegroundColor = (ConsoleColor)StoreManager.DeployForm(92);
                        }
                        else if (offset != 2)
                        {
                            if ((int)eventType == StoreManager.DeployForm(80))
                            {
                                Console.ForegroundColor = (ConsoleColor)StoreManager.DeployForm(104);
                            }
                            else if ((int)eventType == StoreManager.DeployForm(84))
                            {
                                Console.ForegroundColor = (ConsoleColor)StoreManager.DeployForm(88);
                            }
                        }
                        // The event text is split at the first separator. The part before it is
                        // written in the event colour, and the rest, separator included, in one
                        // fixed colour. The text must contain the separator, because IndexOf
                        // returning -1 makes the second Substring throw.
                        text = eventArgs.ToString();
                        Console.Write(text.Substring(StoreManager.DeployForm(108), text.IndexOf(FormResolver.DeployForm(543), (StringComparison)StoreManager.DeployForm(112))));
                        Console.ResetColor();
                        Console.ForegroundColor = (ConsoleColor)StoreManager.DeployForm(116);
                        Console.Write(text.Substring(text.IndexOf(FormResolver.DeployForm(543), (StringComparison)StoreManager.DeployForm(120))));
                    }
                    finally
                    {
                        // Exit runs only if Enter actually took the lock, so an exception before
                        // acquisition does not release a lock this thread never held.
                        if (lockTaken)
                        {
                            System.Threading.Monitor.Exit(consoleLock);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Logs the plugin's exception, then prints NodeEventArgs.PLUGIN_ERROR in colour and the
        /// exception message on the next line in the default colour.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)", Justification = "Colon separator.")]
        private void OnPluginError(object sender, PluginErrorEventArgs eventArgs)
        {
            Log.Error(eventArgs.Error, FormResolver.DeployForm(546), NodeDesigner.DeployForm(StoreManager.DeployForm(124)));
            Console.ForegroundColor = (ConsoleColor)StoreManager.DeployForm(128);
            Console.WriteLine(NodeEventArgs.PLUGIN_ERROR);
            Console.ResetColor();
            Console.WriteLine(ToolboxCollection.DeployForm(FormResolver.DeployForm(615), eventArgs.Error.Message));
        }
        /// <summary>
        /// Reloads the monitors when MonitorManager reports a change; whether they are started
        /// again depends on the flag value passed here.
        /// </summary>
        private void OnMonitorsChanged()
        {
            LoadMonitors(StoreManager.DeployForm(132) != 0);
        }
        /// <summary>
        /// Runs the same availability check as the timer immediately, without waiting for the next
        /// tick.
        /// </summary>
        private void OnAvailabilityRequested()
        {
            OnTimerElapsed(this, EventArgs.Empty);
        }
        /// <summary>
        /// Static so it can live in the shared startMonitorAction delegate. On success it logs the
        /// monitored path at info level; otherwise it logs the path with a warning and returns
        /// normally, so Parallel.ForEach carries on with the other monitors.
        /// </summary>
        private static void StartMonitor(FileSystemMonitor monitor)
        {
            object[] startedArgs;
            if (monitor.StartMonitoring())
            {
                string startedMessage = FormResolver.DeployForm(620);
                startedArgs = NodeDesigner.DeployForm(StoreManager.DeployForm(136));
                startedArgs[StoreManager.DeployForm(140)] = monitor.PathToMonitor;
                Log.Info(startedMessage, startedArgs);
                return;
            }
            string failedMessage = FormResolver.DeployForm(719);
            object[] failedArgs = NodeDesigner.DeployForm(StoreManager.DeployForm(144));
            failedArgs[StoreManager.DeployForm(148)] = monitor.PathToMonitor;
            failedArgs[StoreManager.DeployForm(152)] = StoreManager.bm(156);
            Log.Warn(failedMessage, failedArgs);
        }
    }
}
