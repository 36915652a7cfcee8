/*
 * Runs a directory monitoring service: the constructor builds the path helper, events manager,
 * monitor manager and a named-pipe control host, and Start loads and starts the monitors before
 * opening the control host and the availability timer. Monitors report file events through
 * MonitorEventHandler, which filters, stores and prints them, while plugin load failures go to
 * MonitoringPluginErrorEventHandler. Console output from both handlers is serialized on
 * Program.ConsoleLock because monitors are started in parallel and can raise events at the same
 * time. Dispose releases the same objects as Stop plus the events manager.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Alphaleonis.Win32.Filesystem;
using SyroNor.Core.Logging;
using SyroNor.Core.Monitoring;
using SyroNor.Core.Plugin;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.DirectoryMonitor.Common.Communication;
using SyroNor.Utility;
using Exceptionless;
using Mono.Security.Authenticode;

namespace A
{
    /// <summary>
    /// Implements the file system monitoring service logic.
    /// </summary>
    public sealed class DirectoryMonitorMain: IDisposable
    {
        private readonly string configPath;
        private readonly PathHelper pathHelper;
        private readonly MonitorManager monitorManager;
        private readonly EventsManager eventsManager;
        private readonly MonitoringControlHost monitoringControlHost;
        /// <summary>
        /// Fires every 60000 ms, once a minute, on a thread-pool thread; it stays idle until Start
        /// starts it, so the first availability check comes one minute after startup.
        /// </summary>
        private readonly Timer monitoringStatusTimer = new Timer(60000);

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryMonitorMain"/> class.
        /// </summary>
        /// <param name="configPath">The config path.</param>
        public DirectoryMonitorMain(string configPath)
        {
            this.configPath = configPath;
            pathHelper = new PathHelper(this.configPath);

            eventsManager = new EventsManager(pathHelper, LocalDatabaseType.Phoenix);
            // The parameterless LoadMonitors and CheckAvailability wrappers are handed to the
            // manager as callbacks, so it can reload and start monitors or run an availability
            // check itself.
            monitorManager = new MonitorManager(pathHelper, LoadMonitors, CheckAvailability);

            // The host is given the same monitor manager, so pipe clients query exactly the
            // monitors this instance loads; it is only opened in Start.
            monitoringControlHost = new MonitoringControlHost(string.Concat("net.pipe://localhost/DirectoryMonitor/", configPath), monitorManager);
            monitoringStatusTimer.Elapsed += MonitoringStatusTimerElapsed;
        }

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <filterpriority>2</filterpriority>
        public void Dispose()
        {
            // Dispose also releases the events manager, which Stop leaves open, so a stopped
            // instance still needs Dispose.
            if (monitoringControlHost != null)
                monitoringControlHost.Dispose();

            if (monitoringStatusTimer != null)
                monitoringStatusTimer.Dispose();

            if (monitorManager != null)
                monitorManager.Dispose();

            if (eventsManager != null)
                eventsManager.Dispose();
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Starts the monitoring service.
        /// </summary>
        public void Start()
        {
            Log.Info("Monitoring service started.");

            var stopwatch = Stopwatch.StartNew();

            string[] path;
            try
            {
                // Path.Combine on this array yields the file named Security in the directory of
                // the running assembly.
                path = new[] { Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Security" };

                // When that file carries no Authenticode signing certificate, a "Lockdown"
                // feature-usage event with the unlock-key identity and current user name is sent
                // and the process exits with code 0, so no monitors are loaded.
                if (new AuthenticodeDeformatter(Path.Combine(path)).SigningCertificate == null)
                {
                    ExceptionlessClient.Default.CreateFeatureUsage("Lockdown")
                        .SetUserIdentity(UnlockKeysHelper.GetIdentity(PathHelper.UnlockKeysFile), IdentityHelper.GetCurrentUserName())
                        .Submit();

                    // Sends the queued event before Environment.Exit ends the process, otherwise
                    // the submission could be lost.
                    ExceptionlessClient.Default.ProcessQueue();

                    Environment.Exit(0);
                }

                // Monitors are loaded and started before the control host opens, so the first
                // connecting client already sees them.
                LoadMonitors(true);

                monitoringControlHost.StartControlHost();
                monitoringStatusTimer.Start();
            }
            catch (Exception exception)
            {
                Log.Fatal(exception, "Error starting monitoring service.");

                throw;
            }

            stopwatch.Stop();

            // Reached only when startup succeeded; the elapsed time is rounded to two decimals,
            // e.g. 1.23456 s is shown as 1.23.
            Log.Info(@"
The monitoring service has started successfully in {0} seconds.

Configuration  Path : {1}
Service Version     : {2}
Architecture        : {3}
Operating System    : {4}
", new object[]
            {
                Math.Round(stopwatch.Elapsed.TotalSeconds, 2),
                configPath,
                Assembly.GetEntryAssembly().GetName().Version.ToString(),
                Environment.Is64BitProcess ? "64-bit" : "32-bit",
                Environment.OSVersion.VersionString,
                Environment.NewLine
            });
        }

        /// <summary>
        /// Stops the monitoring service.
        /// </summary>
        public void Stop()
        {
            Log.Info("Monitoring service stopped.");

            try
            {
                // A failure in any of these is logged as fatal and rethrown, so the remaining
                // disposals are skipped.
                monitoringControlHost.Dispose();
                monitoringStatusTimer.Dispose();
                monitorManager.Dispose();
            }
            catch (Exception exception)
            {
                Log.Fatal(exception, "Error stopping monitoring service.");

                throw;
            }
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Event handler for the monitoring status timer.
        /// </summary>
        /// <param name="sender">An object that contains no event data.</param>
        /// <param name="e">An <see cref="EventArgs"/> that contains no event data.</param>
        private void MonitoringStatusTimerElapsed(object sender, EventArgs e)
        {
            // Both the timer and the manager's CheckAvailability callback end up here.
            monitorManager.CheckAvailability();
        }

        /// <summary>
        /// Loads the monitors.
        /// </summary>
        /// <param name="start">if set to <c>true</c> start monitoring all <see cref="FileSystemMonitor"/>.</param>
        private void LoadMonitors(bool start)
        {
            try
            {
                // Each loaded monitor gets MonitorEventHandler for file events and
                // MonitoringPluginErrorEventHandler for plugin errors.
                foreach (var fileSystemMonitor in monitorManager.Load(MonitorEventHandler, MonitoringPluginErrorEventHandler))
                    Console.WriteLine("  Monitoring '{0}'", fileSystemMonitor.PathToMonitor);
            }
            catch (ReflectionTypeLoadException exception)
            {
                // Without this, the actual loader exceptions are not written to exception.ToString().
                var stringBuilder = new StringBuilder();
                // LoaderExceptions holds null entries for types that did load, so only the
                // non-null ones are appended.
                foreach (var loaderException in exception.LoaderExceptions)
                    if (loaderException != null)
                        stringBuilder.AppendLine(loaderException.ToString());

                Log.Error(exception, "Error loading monitor plugins. {0}", stringBuilder.ToString());
            }

            // Logged even after a load failure; the count reflects whatever
            // monitorManager.Monitors holds at that point.
            Log.Info(@"{0} monitors loaded from directory '{1}'.
", new object[]
            {
                 monitorManager.Monitors.Count(),
                 pathHelper.MonitoringSettingsFile
             });

            // Parallel.ForEach blocks until every StartMonitor call returns, so LoadMonitors(true)
            // finishes only after all monitors have tried to start.
            if (start)
                // Start all monitors in parallel.
                Parallel.ForEach(monitorManager.Monitors, StartMonitor);
        }

        private void MonitorEventHandler(object sender, MonitoringEventArgs e)
        {
            // Null or invalid events are dropped before they reach the events manager.
            if (e == null || !e.IsValid)
                return;

            // The cancel flag is set before the event is saved, and nothing is printed unless Save
            // returns true.
            e.Cancel = eventsManager.HandleUniqueEvent(e);

            if (!eventsManager.Save(e))
                return;

            // Prevent Console Color Contamination from multiple threads by locking access to the Console in case multiple monitors raise events simultaneously.
            lock (Program.ConsoleLock)
            {
                Console.ResetColor();

                // Only the four file event types get a colour; any other type keeps the default
                // colour left by ResetColor.
                switch (e.EventType)
                {
                    case MonitoringEventTypes.FileCreated:
                        Console.ForegroundColor = ConsoleColor.Green;
                        break;

                    case MonitoringEventTypes.FileRenamed:
                        Console.ForegroundColor = ConsoleColor.Blue;
                        break;

                    case MonitoringEventTypes.FileModified:
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        break;

                    case MonitoringEventTypes.FileDeleted:
                        Console.ForegroundColor = ConsoleColor.Red;
                        break;
                }

                // The leading segment is written in the event colour, the remainder in white.
                var data = e.ToString();
                // The split uses the first " | " in e.ToString(), which the text is expected to
                // contain; the separator itself is written with the white remainder.
                Console.Write(data.Substring(0, data.IndexOf(" | ", StringComparison.Ordinal)));

                Console.ResetColor();
                Console.ForegroundColor = ConsoleColor.White;
                Console.Write(data.Substring(data.IndexOf(" | ", StringComparison.Ordinal)));
            }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)", Justification = "Colon separator.")]
        private void MonitoringPluginErrorEventHandler(object sender, PluginErrorEventArgs e)
        {
            Log.Error(e.Error, "An error occurred loading a monitor plugin DLL.");

            // This colour change is made under Program.ConsoleLock, so it cannot mix with output
            // from monitor events on other threads.
            lock (Program.ConsoleLock)
            {
                // The resource text is printed in red, then the colour is reset and the error
                // message follows on its own indented line.
                Console.ForegroundColor = ConsoleColor.Red;

                Console.WriteLine(Resources.PLUGIN_ERROR);

                Console.ResetColor();
                Console.WriteLine("  " + e.Error.Message);
            }
        }

        /// <summary>
        /// Callback form of LoadMonitors for the manager; it always starts the monitors after
        /// loading them.
        /// </summary>
        private void LoadMonitors()
        {
            LoadMonitors(true);
        }

        /// <summary>
        /// Callback form of the timer handler, passing this instance and empty event data.
        /// </summary>
        private void CheckAvailability()
        {
            MonitoringStatusTimerElapsed(this, EventArgs.Empty);
        }
        /// <summary>
        ///   Initiates the <see cref = "MonitorManager">monitoring</see> for the
        ///   specified <paramref name = "monitor" />.
        /// </summary>
        /// <param name = "monitor">The monitor.</param>
        private static void StartMonitor(FileSystemMonitor monitor)
        {
            // Called concurrently for every monitor; a monitor that fails to start is only logged
            // as a warning and does not stop the others.
            if (monitor.StartMonitoring())
                Log.Info("Initiated monitoring of '{PathToMonitor}'.", monitor.PathToMonitor);
            else
                Log.Warn("Failed to initiate monitoring of path '{PathToMonitor}' with {MonitorCount} criteria objects.", monitor.PathToMonitor, 0);
        }

        #endregion
    }
}
