/*
 * Hosts a console directory-monitoring session rooted at one folder. The constructor connects a
 * path helper to an events manager, a monitor manager and a control host named after the root
 * path, and sets up a 60-second timer that asks the monitor manager to check availability. Start
 * must be called first: it loads the monitor plugins, starts every monitor in parallel, then opens
 * the control host and starts the timer. Monitoring events are saved through the events manager
 * and, once saved, echoed to the console in colour under a lock object shared with
 * OutlineDesigner.OnLogMessage. Stop and Dispose release the control host, timer and monitor
 * manager in that order, and only Dispose also releases the events manager.
 */
#define CODE_ANALYSIS

namespace DirectoryMonitorConsole
{
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Threading.Tasks;
    using System.Timers;
    using SyroNor.Core.Logging;
    using SyroNor.Core.Monitoring;
    using SyroNor.Core.Plugin;
    using SyroNor.DirectoryMonitor.Common;
    using SyroNor.DirectoryMonitor.Common.Communication;

    public sealed class EmulatorDictionary : IDisposable
    {
        private readonly string rootPath;
        private readonly PathHelper pathHelper;
        private readonly MonitorManager monitorManager;
        private readonly EventsManager eventsManager;
        private readonly MonitoringControlHost controlHost;
        private readonly Timer availabilityTimer;

        public EmulatorDictionary(string rootPath)
        {
            // The timer does not run until Start. Without a synchronizing object, its Elapsed
            // handler runs on a thread-pool thread, so availability checks can overlap other work.
            availabilityTimer = new Timer(60000);
            this.rootPath = rootPath;
            pathHelper = new PathHelper(this.rootPath);
            eventsManager = new EventsManager(pathHelper);
            // The monitor manager gets ReloadMonitors and CheckAvailability as callbacks. This
            // lets it reload plugins without starting monitors, and ask for an availability check
            // outside the timer.
            monitorManager = new MonitorManager(pathHelper, ReloadMonitors, CheckAvailability);
            // The control host is identified by the root path itself; the invariant format only
            // turns it into a string.
            controlHost = new MonitoringControlHost(string.Format(CultureInfo.InvariantCulture, "{0}", this.rootPath), monitorManager);
            availabilityTimer.Elapsed += OnTimerElapsed;
        }

        public void Start()
        {
            Log.Info("Initializing DaVinci Developer.");
            Stopwatch stopwatch = Stopwatch.StartNew();

            try
            {
                // Monitors are loaded and started before the control host opens and the timer
                // runs. Any exception here, including an AggregateException from the parallel
                // start, is logged as fatal and rethrown, which skips the summary log below.
                LoadMonitors(true);
                controlHost.StartControlHost();
                availabilityTimer.Start();
            }
            catch (Exception exception)
            {
                Log.Fatal(exception, "{0}{1}Make sure the following folder exists:{1}{2}");

                throw;
            }

            // The elapsed time covers plugin loading, monitor start-up and control-host start-up.
            Log.Info(
                "DaVinci Developer {0} initialized to monitor solutions inside: {1}" + Environment.NewLine
                + " in {2} ({3})" + Environment.NewLine
                + "OS: {4}" + Environment.NewLine,
                Assembly.GetEntryAssembly().GetName().Version.ToString(),
                rootPath,
                stopwatch.Elapsed.TotalSeconds,
                Environment.Is64BitProcess ? "x64" : "x86",
                Environment.OSVersion.VersionString,
                Environment.NewLine);
        }

        public void Stop()
        {
            Log.Info("Stopping DaVinci services...");

            try
            {
                // The control host goes first, then the timer so no further availability checks
                // are scheduled, then the monitor manager. The events manager is released only by
                // Dispose.
                controlHost.Dispose();
                availabilityTimer.Dispose();
                monitorManager.Dispose();
            }
            catch (Exception exception)
            {
                Log.Fatal(exception, "{0}{1}Make sure the following folder exists:{1}{2}");

                throw;
            }
        }

        public void Dispose()
        {
            // Each field is null-checked before release, in the same order as Stop, with the
            // events manager last.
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

        /// <summary>
        /// The timer and the CheckAvailability callback both come here, so they run the same check.
        /// </summary>
        private void OnTimerElapsed(object sender, EventArgs e)
        {
            monitorManager.CheckAvailability();
        }

        private void LoadMonitors(bool startMonitors)
        {
            try
            {
                // A ReflectionTypeLoadException from plugin loading is not fatal. Its loader
                // messages are logged and the method goes on with whatever monitors the manager
                // now holds.
                monitorManager.Load(OnMonitoringEvent, OnPluginError);
            }
            catch (ReflectionTypeLoadException exception)
            {
                var loaderErrors = new StringBuilder();

                foreach (var failure in exception.LoaderExceptions)
                {
                    // LoaderExceptions can contain null entries; these are skipped.
                    if (failure != null)
                    {
                        loaderErrors.AppendLine(failure.ToString());
                    }
                }

                Log.Error(exception, "Failed loading plugins: {0}", loaderErrors.ToString());
            }

            Log.Info("Found {0} plugins inside {1}", monitorManager.Monitors.Count(), pathHelper.MonitoringSettingsFile);

            if (startMonitors)
            {
                var monitors = monitorManager.Monitors;

                // Parallel.ForEach blocks until every monitor has been started, so StartMonitor
                // must be safe to run concurrently. Failures from several monitors come back
                // together as one AggregateException.
                Parallel.ForEach(monitors, StartMonitor);
            }
        }

        private void OnMonitoringEvent(object sender, MonitoringEventArgs e)
        {
            object consoleLock = null;

            if (e != null)
            {
                // Cancel is set when the events manager fails to save the event, and a cancelled
                // event is not printed.
                e.Cancel = !eventsManager.Save(e);

                if (!e.Cancel)
                {
                    bool lockTaken = false;
                    try
                    {
                        // This is the same lock object OutlineDesigner.OnLogMessage takes, so the
                        // colour changes of an event line and a log line never interleave.
                        System.Threading.Monitor.Enter(consoleLock = XmlFile.names, ref lockTaken);

                        Console.ResetColor();

                        switch (e.EventType)
                        {
                            case MonitoringEventTypes.Processed:
                                Console.ForegroundColor = ConsoleColor.Green;

                                break;
                            case MonitoringEventTypes.FailedCustom1:
                                Console.ForegroundColor = ConsoleColor.Magenta;

                                break;
                            case MonitoringEventTypes.FailedCustom2:
                                Console.ForegroundColor = ConsoleColor.Cyan;

                                break;

                            case MonitoringEventTypes.RolledBackOut:
                                Console.ForegroundColor = ConsoleColor.DarkMagenta;

                                break;

                            case MonitoringEventTypes.RolledBackCustom1:
                                Console.ForegroundColor = ConsoleColor.DarkCyan;

                                break;

                            case MonitoringEventTypes.RolledBackCustom2:
                                Console.ForegroundColor = ConsoleColor.DarkYellow;

                                break;

                            // Other event types keep the default colour set by ResetColor above.
                            default:
                                break;
                        }

                        // The text is split at its first space. For a text such as "PROCESSED
                        // C:\in\a.txt", PROCESSED is written in the event colour and "
                        // C:\in\a.txt", leading space included, in dark gray. Neither Write adds a
                        // line break. Text without a space makes IndexOf return -1, and Substring
                        // then throws.
                        string text = e.ToString();

                        Console.Write(text.Substring(0, text.IndexOf(" ", StringComparison.Ordinal)));

                        Console.ResetColor();

                        Console.ForegroundColor = ConsoleColor.DarkGray;

                        Console.Write(text.Substring(text.IndexOf(" ", StringComparison.Ordinal)));
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            System.Threading.Monitor.Exit(consoleLock);
                        }
                    }
                }
            }
        }

        [SuppressMessage(
            "Microsoft.Globalization",
            "CA1303:Do not pass literals as localized parameters",
            MessageId = "System.Console.WriteLine(System.String)",
            Justification = "Colon separator.")]
        private void OnPluginError(object sender, PluginErrorEventArgs e)
        {
            Log.Error(e.Error, "Plugin: {0}{1}PLEASE NOTE THAT ANY FUNCTIONALITY OF THIS MONITOR & PLUGIN WILL BE AFFECTED.{1}" +
                "CONTACT 'wahtever' IMMEDIATELY FOR FURTHER EXPLANATIONS.");

            // The banner is red; the error message follows in the default colour with an extra
            // blank line.
            Console.ForegroundColor = ConsoleColor.Red;

            Console.WriteLine(PluginProvider.PLUGIN_ERROR);

            Console.ResetColor();

            Console.WriteLine("{0}" + Environment.NewLine, e.Error.Message);
        }

        /// <summary>
        /// This is the reload path given to MonitorManager: plugins are loaded again, but no
        /// monitor is started.
        /// </summary>
        private void ReloadMonitors()
        {
            this.LoadMonitors(false);
        }

        private void CheckAvailability()
        {
            OnTimerElapsed(this, EventArgs.Empty);
        }

        private static void StartMonitor(FileSystemMonitor monitor)
        {
            // A false result is only logged as a warning with the fixed value 120; the monitor is
            // not retried here.
            if (monitor.StartMonitoring())
            {
                Log.Info("Started monitor for {0}", monitor.PathToMonitor);
            }
            else
            {
                Log.Warn(
                    "Monitoring service is already running for {0}. {1} seconds will be required before restarting.",
                    monitor.PathToMonitor, 120);
            }
        }
    }
}
