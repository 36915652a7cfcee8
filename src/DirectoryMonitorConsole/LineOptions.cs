/*
 * Runs a directory-monitoring instance in the console. The constructor wires a path helper, an
 * events manager, a monitor manager and a named-pipe control host together. Start loads the
 * monitors, starts each one in parallel, opens the control host and starts a one-second timer that
 * asks the monitor manager to check availability. Monitoring events come back through
 * OnMonitoringEvent, which lets the events manager decide cancellation and saving and then prints
 * saved events in a colour per event type. Stop or Dispose tears the pieces down.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.ServiceModel;
using System.Timers;
using SyroNor.Core.Logging;
using SyroNor.Core.Monitoring;
using SyroNor.Core.Plugin;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.DirectoryMonitor.Common.Communication;
using SyroNor.DirectoryMonitor.Service;
using SyroNor.Utility;

namespace DirectoryMonitorConsole
{
    public sealed class LineOptions : IDisposable
    {
        private readonly string instanceName;
        private readonly PathHelper pathHelper;
        private readonly MonitorManager monitorManager;
        private readonly EventsManager eventsManager;
        private readonly MonitoringControlHost controlHost; // Control service for other frontends.
        /// <summary>
        /// Interval of 1000 ms; it is created stopped and only started at the end of a successful
        /// Start.
        /// </summary>
        private readonly Timer availabilityTimer;

        public LineOptions(string name)
        {
            availabilityTimer = new Timer(1000d);
            instanceName = name;
            pathHelper = new PathHelper(instanceName);
            eventsManager = new EventsManager(pathHelper);
            // ReloadMonitors and CheckAvailability are handed over as callbacks, so the manager
            // can reload all monitors or run an availability check outside the timer's schedule.
            monitorManager = new MonitorManager(pathHelper, ReloadMonitors, CheckAvailability);
            // The host gets the base pipe address combined with the instance name and serves the
            // same monitor manager the console uses.
            controlHost = new MonitoringControlHost(XmlFileSettings.GenerateCondition("net.pipe://localhost/DirectoryMonitorChannel", instanceName), monitorManager);
            availabilityTimer.Elapsed += OnTimerElapsed;
        }

        public void Dispose()
        {
            // The control host and timer are disposed first, so they stop calling into the monitor
            // manager before it is disposed.
            if (null != controlHost) { controlHost.Dispose(); }
            if (null != availabilityTimer) { availabilityTimer.Dispose(); }
            if (null != monitorManager) { monitorManager.Dispose(); }
            if (null != eventsManager) { eventsManager.Dispose(); }
        }

        public void Start()
        {
            Log.Info(BitmapSettings.INITIALIZING);

            var stopwatch = Stopwatch.StartNew();

            try
            {
                // Monitors are loaded and started before the control host opens, so a frontend
                // that connects sees the loaded set.
                LoadMonitors(true);
                controlHost.StartControlHost();
                availabilityTimer.Start();
            }
            catch (Exception ex)
            {
                // A failure in loading, hosting or starting the timer is logged as fatal and
                // rethrown, so the caller sees Start fail.
                Log.Fatal(ex, BitmapSettings.ASSEMBLIES_NOT_LOADED);
                throw;
            }

            Log.Info(BitmapSettings.LAUNCHED, stopwatch.Elapsed.TotalSeconds, instanceName, Assembly.GetEntryAssembly().GetName().Version.ToString(), Environment.Is64BitProcess ? "x64" : "x86", Environment.OSVersion.VersionString, Environment.NewLine);
        }

        public void Stop()
        {
            Log.Info(BitmapSettings.SHUTTING_DOWN);
            try
            {
                // Uses the same order as Dispose but leaves the events manager alive; a failure is
                // logged as fatal and rethrown.
                controlHost.Dispose();
                availabilityTimer.Dispose();
                monitorManager.Dispose();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, BitmapSettings.SHUTDOWN_FAILED);
                throw;
            }
        }

        private void OnTimerElapsed(object sender, EventArgs e)
        {
            monitorManager.CheckAvailability();
        }

        /// <summary>
        /// With startMonitoring set, monitors are started concurrently through Parallel.ForEach,
        /// which returns only after every StartMonitor call has finished.
        /// </summary>
        private void LoadMonitors(bool startMonitoring)
        {
            try
            {
                monitorManager.Load(OnMonitoringEvent, OnPluginError);
            }
            catch (ReflectionTypeLoadException ex)
            {
                // A type-load failure is logged with each non-null loader exception on its own
                // line, and loading carries on with whatever monitors the manager holds.
                var builder = new StringBuilder();
                foreach (var loaderException in ex.LoaderExceptions)
                {
                    if (null != loaderException)
                    {
                        builder.AppendLine(loaderException.ToString());
                    }
                }

                Log.Error(ex, BitmapSettings.CONTROL_POST, new object[1] { builder.ToString() });
            }

            Log.Info(BitmapSettings.LOADED_INSTANCES, monitorManager.Monitors.Count(), pathHelper.MonitoringSettingsFile);

            if (startMonitoring)
            {
                System.Threading.Tasks.Parallel.ForEach(monitorManager.Monitors, StartMonitor);
            }
        }

        private void OnMonitoringEvent(object sender, MonitoringEventArgs e)
        {
            // Nothing is cancelled, saved or printed unless this check passes.
            if (ComponentLoader.GenerateCondition(e, GroupStack.timerInitialized))
            {
                // Cancel is set from HandleUniqueEvent before Save runs; only events that Save
                // accepts reach the console.
                e.Cancel = eventsManager.HandleUniqueEvent(e) ? true : false;

                if (eventsManager.Save(e))
                {
                    // Shares its lock object with XmlFileList.OnLogEvent, so colour changes and
                    // writes from monitor events and log events do not interleave across threads.
                    lock (TemplateLayout.timerInitialized)
                    {
                        Console.ResetColor();

                        // Event types outside these cases keep the default colour set by
                        // ResetColor.
                        switch (e.EventType)
                        {
                            case MonitoringEventTypes.Catchup:
                                Console.ForegroundColor = ConsoleColor.Gray;
                                break;

                            case MonitoringEventTypes.Error:
                                Console.ForegroundColor = ConsoleColor.Red;
                                break;

                            case MonitoringEventTypes.Rename:
                            case MonitoringEventTypes.Create:
                            case MonitoringEventTypes.Change:
                                Console.ForegroundColor = ConsoleColor.White;
                                break;

                            case MonitoringEventTypes.Delete:
                                Console.ForegroundColor = ConsoleColor.Magenta;
                                break;
                        }

                        var text = e.ToString();

                        // The text is split at its first ": ". The part before it takes the event
                        // colour and the rest, separator included, is dark gray, so "A: B" prints
                        // "A" then ": B".
                        Console.Write(text.Substring(0, text.IndexOf(": ", StringComparison.Ordinal)));
                        Console.ResetColor();
                        Console.ForegroundColor = ConsoleColor.DarkGray;
                        Console.Write(text.Substring(text.IndexOf(": ", StringComparison.Ordinal)));
                    }
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)",
            Justification = "Colon separator.")]
        private void OnPluginError(object sender, PluginErrorEventArgs e)
        {
            // Prints the heading in red and the error message in the default colour on the next
            // line.
            Log.Error(e.Error, BitmapSettings.PLUGIN_ERROR);
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(BitmapSettings.PLUGIN_ERROR);
            Console.ResetColor();
            Console.WriteLine("{0}", e.Error.Message);
        }

        private void ReloadMonitors()
        {
            LoadMonitors(true);
        }

        /// <summary>
        /// Runs the same check as a timer tick without waiting for the next one.
        /// </summary>
        private void CheckAvailability()
        {
            OnTimerElapsed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs on Parallel.ForEach worker threads; a monitor that fails to start is only logged as
        /// a warning and does not stop the others.
        /// </summary>
        private static void StartMonitor(FileSystemMonitor monitor)
        {
            if (monitor.StartMonitoring())
            {
                Log.Info(BitmapSettings.MONITORING_AT, monitor.PathToMonitor);
            }
            else
            {
                Log.Warn(BitmapSettings.MONITORING_FAILED, monitor.PathToMonitor, 1000d);
            }
        }
    }
}
