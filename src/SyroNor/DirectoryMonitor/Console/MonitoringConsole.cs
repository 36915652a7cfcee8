namespace SyroNor.DirectoryMonitor.Console
{
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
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

    /// <summary>
    /// Represents the directory monitor console object.
    /// </summary>
    public sealed class MonitoringConsole : IDisposable
    {
        /// <summary>The currently running process path</summary>
        private readonly string processPath;

        /// <summary>Helper class for path-specific operations.</summary>
        private readonly PathHelper pathHelper;

        /// <summary>Sets up the monitors and listens for events raised.</summary>
        private readonly MonitorManager monitorManager;

        /// <summary>Local event manager to maintain primary control of events.</summary>
        private readonly EventsManager eventsManager;

        /// <summary>Hosts the control channel for this process.</summary>
        private readonly MonitoringControlHost controlHost;

        /// <summary>Handles scheduled availability checking.</summary>
        private readonly Timer availabilityTimer;

        /// <summary>
        /// Initializes a new instance of the <see cref="MonitoringConsole"/> class.
        /// </summary>
        /// <param name="processPath">The currently executing folder path.</param>
        public MonitoringConsole(string processPath)
        {
            // The timer fires every 60000 ms, one minute, matching the 60 second delay reported
            // when a path is unavailable at start.
            availabilityTimer = new Timer(60000);
            this.processPath = processPath;
            pathHelper = new PathHelper(this.processPath);
            eventsManager = new EventsManager(pathHelper, LocalDatabaseType.Console);
            monitorManager = new MonitorManager(pathHelper, ReloadMonitors, CheckAvailability);
            // The pipe address ends with the process path, so each install folder gets its own
            // control endpoint, the one that ConsoleHelper.GetMonitorData asks a console at.
            controlHost = new MonitoringControlHost(@"net.pipe://localhost/DirectoryMonitor/Control/" + MonitoringControlHostType.Console + @"?processPath=" + this.processPath, monitorManager);
            // The handler is attached here but the timer only runs once Start has loaded the
            // monitors.
            availabilityTimer.Elapsed += OnAvailabilityTimerElapsed;
        }

        /// <summary>
        /// Releases the control host, the timer and the managers.
        /// </summary>
        public void Dispose()
        {
            // Each field is checked for null so Dispose can run after a constructor that threw
            // partway through.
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
        /// Startup tasks for this execution context.
        /// </summary>
        public void Start()
        {
            Log.Info("Configuring...");

            var stopwatch = Stopwatch.StartNew();

            // Registration is checked before any monitor loads, and the control host and timer
            // start only after loading, so remote callers never see an empty monitor list.
            try
            {
                CheckRegistration();
                LoadMonitors(true);

                controlHost.StartControlHost();
                availabilityTimer.Start();
            }
            catch (Exception exception)
            {
                Log.Fatal(exception, "Could not start monitoring.");

                // The failure is logged and rethrown so the host process still sees that startup
                // failed.
                throw;
            }

            Log.Info(
                Locale.Locale.MONITORING_CONFIGURED,
                Math.Round(stopwatch.Elapsed.TotalSeconds, 2),
                processPath,
                Assembly.GetEntryAssembly().GetName().Version.ToString(),
                Environment.Is64BitProcess ? @"x64" : @"x86",
                Environment.OSVersion.VersionString,
                Environment.NewLine);
        }

        /// <summary>
        /// Shutsdown all running processes.
        /// </summary>
        public void Stop()
        {
            Log.Info("Stopping...");

            try
            {
                // Stop disposes the same objects Dispose does, except the events manager, so
                // calling Dispose afterwards disposes them a second time.
                controlHost.Dispose();
                availabilityTimer.Dispose();
                monitorManager.Dispose();
            }
            catch (Exception exception)
            {
                Log.Fatal(exception, "Could not stop monitoring.");

                throw;
            }
        }

        /// <summary>
        /// Checks to make sure that the running process has been properly registered.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Check cannot fail.")]
        private static void CheckRegistration()
        {
            RegistrationCheck.Verify.Invoke();
        }

        /// <summary>
        /// Checks if the computer this process is running on is available.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void OnAvailabilityTimerElapsed(object sender, EventArgs e)
        {
            monitorManager.CheckAvailability();
        }

        /// <summary>
        /// Loads the monitors.
        /// </summary>
        /// <param name="startMonitoring">if set to <c>true</c> starts monitoring.</param>
        private void LoadMonitors(bool startMonitoring)
        {
            try
            {
                foreach (var monitor in monitorManager.Load(OnMonitoringEvent, OnPluginError))
                {
                    Console.WriteLine("\t{0}", monitor.PathToMonitor);
                }
            }
            catch (ReflectionTypeLoadException exception)
            {
                // Only the loader exceptions name the types that failed, so they are gathered into
                // one message; null entries are skipped.
                var builder = new StringBuilder();

                foreach (var loaderException in exception.LoaderExceptions)
                {
                    if (loaderException == null)
                    {
                        continue;
                    }

                    builder.AppendLine(loaderException.ToString());
                }

                Log.Error(exception, @"Monitor load exception. {LoaderExceptions}", builder.ToString());
            }

            // This runs whether or not loading threw, so a failed load logs the count of whatever
            // monitors were loaded.
            Log.Info(
                @"Loaded {Count} monitor(s) from settings file {SettingsFileName}.",
                monitorManager.Monitors.Count(),
                pathHelper.MonitoringSettingsFile);

            if (startMonitoring)
            {
                // Monitors start in parallel so one slow or unreachable path does not hold up the
                // rest; logging must stay safe across threads.
                Parallel.ForEach(
                    monitorManager.Monitors,
                    monitor => {
                        if (monitor.StartMonitoring())
                        {
                            Log.Info(@"Started monitor for path '{Path}'.", monitor.PathToMonitor);
                        }
                        else
                        {
                            // A monitor that cannot start is left for the availability timer to
                            // retry on its next tick.
                            Log.Warn(@"Path '{Path}' is not available, monitor {Delay} second(s).", monitor.PathToMonitor, 60d);
                        }
                    });
            }
        }

        /// <summary>
        /// Using formatting to make coloured console output more readable.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MonitoringEventArgs"/> instance containing the event data.</param>
        private void OnMonitoringEvent(object sender, MonitoringEventArgs e)
        {
            if (e.IsSupported())
            {
                // A repeated event is marked cancelled rather than dropped, and Save still decides
                // whether it is printed.
                e.Cancel = !eventsManager.HandleUniqueEvent(e);

                if (eventsManager.Save(e))
                {
                    // The shared console lock stops log output and event output from mixing
                    // colours or interleaving partial lines.
                    lock (Program.ConsoleLock)
                    {
                        Console.ResetColor();

                        switch (e.EventType)
                        {
                            case MonitoringEventTypes.Created:
                                {
                                    Console.ForegroundColor = ConsoleColor.Green;
                                    break;
                                }
                            case MonitoringEventTypes.Changed:
                                {
                                    Console.ForegroundColor = ConsoleColor.Yellow;
                                    break;
                                }
                            case MonitoringEventTypes.Deleted:
                                {
                                    Console.ForegroundColor = ConsoleColor.Red;
                                    break;
                                }
                            case MonitoringEventTypes.Renamed:
                                {
                                    Console.ForegroundColor = ConsoleColor.Magenta;
                                    break;
                                }
                        }

                        var text = e.ToString();

                        // The text is split at the first space: the part before it takes the event
                        // colour and the rest prints in cyan. Text with no space makes IndexOf
                        // return -1 and Substring throw.
                        Console.Write(text.Substring(0, text.IndexOf(" ", StringComparison.Ordinal)));

                        Console.ResetColor();
                        Console.ForegroundColor = ConsoleColor.Cyan;
                        Console.Write(text.Substring(text.IndexOf(" ", StringComparison.Ordinal)));
                    }
                }
            }
        }

        /// <summary>
        /// Writes plugin errors to the console window.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="PluginErrorEventArgs"/> instance containing the event data.</param>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)", Justification = "Colon separator.")]
        private void OnPluginError(object sender, PluginErrorEventArgs e)
        {
            Log.Error(e.Error, "Plugin Error.");

            // The shared console lock keeps its colours from mixing with event or log output from
            // other threads.
            lock (Program.ConsoleLock)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(Locale.Locale.PLUGIN_ERROR);

                Console.ResetColor();
                Console.WriteLine(@"  " + e.Error.Message);
            }
        }

        /// <summary>
        /// Reloads the monitors and starts monitoring.
        /// </summary>
        private void ReloadMonitors()
        {
            LoadMonitors(true);
        }

        /// <summary>
        /// Checks the availability of the monitored paths.
        /// </summary>
        private void CheckAvailability()
        {
            // The manager's availability callback goes through the timer handler so both paths run
            // the same check.
            OnAvailabilityTimerElapsed(this, EventArgs.Empty);
        }
    }
}
