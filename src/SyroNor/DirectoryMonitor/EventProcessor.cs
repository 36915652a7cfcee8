/*
 * Hosts directory monitoring for one working directory: it loads monitors and plugins, starts
 * them, and serves their state through a control host. Start checks a signing certificate, loads
 * and starts monitors, opens the control host, then starts a five-minute timer that rechecks
 * monitor availability. Each file system event a monitor raises goes to
 * OnMonitoringEventManifested, which asks the events manager about uniqueness, saves the event and
 * prints it. The monitor manager calls back to reload when unlock keys are added and to check
 * availability at once when loading completes. Console output is serialized through
 * Program.ConsoleSyncRoot.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using SyroNor.Core.Monitoring;
using SyroNor.Core.Plugin;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.Utility;
using Exceptionless;

using System.Diagnostics.CodeAnalysis;
using SyroNor.Core.Logging;

namespace SyroNor.DirectoryMonitor
{
    /// <summary>
    /// A simple host to monitor the specified directory.
    /// </summary>
    public sealed class EventProcessor : IDisposable
    {
        #region Fields.

        private static double timeStarted;

        /// <summary>
        /// 5.0 * 60.0 * 1000.0 is 300000 ms, so availability is rechecked every five minutes once
        /// Start has started the timer.
        /// </summary>
        private readonly System.Timers.Timer monitoringAvailabilityTimer = new System.Timers.Timer(5.0 * 60.0 * 1000.0);
        private readonly string currentDirectory;

        private readonly PathHelper pathHelper;
        private readonly MonitorManager monitorManager;
        private readonly EventsManager eventsManager;
        private readonly SyroNor.DirectoryMonitor.Common.Communication.MonitoringControlHost host;

        #endregion

        #region Constructors.

        /// <summary>
        /// Attaches all listeners and monitors in the folder itself.
        /// </summary>
        /// <param name="workingDirectory">The directory to monitor.</param>
        public EventProcessor(string workingDirectory)
        {
            currentDirectory = workingDirectory;

            // The path helper is built first because both managers take it.
            this.pathHelper = new PathHelper(currentDirectory);
            this.eventsManager = new EventsManager(this.pathHelper, LocalDatabaseType.SQLite);
            // The two callbacks let the monitor manager trigger a reload and an immediate
            // availability check on this instance.
            this.monitorManager = new MonitorManager(this.pathHelper, this.OnAddUnlockKeys, this.OnMonitorLoadCompleted);
            // The host is named after the working directory and serves the monitor manager made on
            // the line above, so this order must hold.
            this.host = new Common.Communication.MonitoringControlHost(string.Format("{0}", currentDirectory), monitorManager);

            // The handler is attached here but fires only after Start starts the timer.
            this.monitoringAvailabilityTimer.Elapsed += this.OnMonitoringAvailabilityTimerElapsed;
        }

        #endregion

        #region Dispose pattern.

        /// <summary>
        /// Releases all resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            // The host is released first so no control requests arrive while monitors and events
            // are torn down.
            if (host != null)
            {
                host.Dispose();
            }

            if (monitoringAvailabilityTimer != null)
            {
                monitoringAvailabilityTimer.Dispose();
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

        #endregion

        #region Public methods.

        /// <summary>
        /// Loads monitors and watches for specified file system events in this application's
        /// working directory.
        /// </summary>
        public void Start()
        {
            Log.Info("Starting monitoring service.");

            var stopWatch = Stopwatch.StartNew();

            try
            {
                // Reads the signing certificate from "trusted.crt" in the directory of the
                // executing assembly.
                var certificate = new Mono.Security.Authenticode.AuthenticodeDeformatter(Path.Combine(
                        Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        "trusted.crt"))
                        .SigningCertificate;

                if (certificate == null || certificate.IsSelfSigned)
                {
                    // With no certificate or a self-signed one, a feature-usage event is sent with
                    // an identity taken from the unlock-keys file text and the current user name.
                    ExceptionlessClient.Default.CreateFeatureUsage("missing self-signed certificate.")
                        .SetUserIdentity(
                            Alphaleonis.Win32.Filesystem.File.ReadAllText(PathHelper.UnlockKeysFile),
                            IdentityHelper.GetCurrentUserName())
                        .Submit();
                    // The queue is processed before Environment.Exit so the event is handled
                    // before the process ends with code 1.
                    ExceptionlessClient.Default.ProcessQueue();
                    Environment.Exit(1);
                }

                // Monitors are loaded and started before the control host opens and before the
                // timer begins its checks.
                Load(true);
                this.host.StartControlHost();
                this.monitoringAvailabilityTimer.Start();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Failed to start monitoring service. See event log for more information.");
                // Start failures are logged as fatal and rethrown, so the caller sees the original
                // exception.
                throw;
            }

            // The start time is rounded to two places, so 1.23456 seconds is logged as 1.23.
            Log.Info(
                "Monitoring service has started. Started in {0} seconds. Monitoring settings from: {1}. Version: {2} {3} {4}{5}",
                Math.Round(stopWatch.Elapsed.TotalSeconds, 2),
                this.currentDirectory,
                Assembly.GetEntryAssembly().GetName().Version.ToString(),
                Environment.Is64BitProcess ? "64bit" : "32bit",
                Environment.OSVersion.VersionString,
                Environment.NewLine);
        }

        /// <summary>
        /// Stops any monitoring activity.
        /// </summary>
        public void Stop()
        {
            Log.Info("Stopping monitoring service.");

            try
            {
                // Stop releases the host, timer and monitors; the events manager is released only
                // by Dispose.
                this.host.Dispose();
                this.monitoringAvailabilityTimer.Dispose();
                this.monitorManager.Dispose();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Failed to stop monitoring service. See event log for more information.");
                throw;
            }
        }

        #endregion

        #region Event handlers.

        private void OnMonitoringAvailabilityTimerElapsed(object sender, EventArgs e)
        {
            // Runs on a thread-pool thread when raised by the timer, or directly when a monitor
            // load completes.
            this.monitorManager.CheckAvailability();
        }

        /// <summary>
        /// Start watching Plug-in when this message is received.
        /// </summary>
        /// <param name="optimisticStart">DLLs are loaded concurrent to monitors starting..</param>
        private void Load(bool optimisticStart)
        {
            try
            {
                // Events from every monitor are routed to OnMonitoringEventManifested and plugin
                // failures to OnPluginLoadError.
                var monitors = monitorManager.Load(
                    this.OnMonitoringEventManifested,
                    this.OnPluginLoadError);

                foreach (var monitor in monitors)
                {
                    Console.WriteLine("Monitoring path: {0}", monitor.PathToMonitor);
                }
            }
            catch (System.Reflection.ReflectionTypeLoadException ex)
            {
                // Loader exceptions are gathered into one log entry; null entries are skipped.
                // Other exception types are not caught here and go to the caller.
                StringBuilder loadBuilder = new StringBuilder();

                foreach (Exception loadException in ex.LoaderExceptions)
                {
                    if (loadException != null)
                    {
                        loadBuilder.AppendLine(loadException.ToString());
                    }
                }

                Log.Error(ex, "An error with plugin DLLs occured: {0}", loadBuilder.ToString());
            }

            Log.Info(
                "Loading monitoring service complete. started in {0} seconds. Monitoring configuration from: {1}.",
                monitorManager.Monitors.Count(),
                pathHelper.MonitoringSettingsFile);

            // Every call here passes true, so monitors are always started after loading, including
            // after a failed plugin load.
            if (optimisticStart)
            {
                // Monitors start concurrently; each reports on its own whether it started.
                Parallel.ForEach(
                    monitorManager.Monitors,
                    monitorObject =>
                    {
                        if (monitorObject.StartMonitoring())
                        {
                            Log.Info("{0} monitor started.", monitorObject.PathToMonitor);
                        }
                        else
                        {
                            Log.Warn("{0} monitor was NOT started because the user-context folder does not exist.", monitorObject.PathToMonitor);
                        }
                    });
            }
        }

        /// <summary>
        /// Invokes the plugin notification method.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MonitoringEventArgs"/> instance containing the event data.</param>
        private void OnMonitoringEventManifested(object sender, MonitoringEventArgs e)
        {
            if (e != null)
            {
                // Check uniqueness
                //
                e.Cancel = eventsManager.HandleUniqueEvent(e);

                if (eventsManager.Save(e))
                {
                    lock (Program.ConsoleSyncRoot)
                    {
                        Console.ResetColor();

                        // The message is split at its first space: the part before it is coloured
                        // by event type and the rest, space included, is printed in gray.
                        var message = ((MonitoringEventArgs)e).ToString();

                        switch (((MonitoringEventArgs)e).EventType)
                        {
                            case MonitoringEventTypes.Created:
                                Console.ForegroundColor = ConsoleColor.White;
                                break;

                            case MonitoringEventTypes.Deleted:
                                Console.ForegroundColor = ConsoleColor.Red;
                                break;

                            case MonitoringEventTypes.Renamed:
                                Console.ForegroundColor = ConsoleColor.Yellow;
                                break;

                            case MonitoringEventTypes.Changed:
                            // Changed and any other type keep the default colour set by ResetColor
                            // above.
                            default:
                                break;
                        }

                        Console.Write(message.Substring(0, message.IndexOf(" ", StringComparison.OrdinalIgnoreCase)));
                        Console.ResetColor();
                        Console.ForegroundColor = ConsoleColor.Gray;
                        Console.Write(message.Substring(message.IndexOf(" ", StringComparison.OrdinalIgnoreCase)));
                    }
                }
            }
        }

        /// <summary>
        /// Outputs any error in loading the specified plugin.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="PluginErrorEventArgs"/> instance containing the event data.</param>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)", Justification = "Colon separator.")]
        private void OnPluginLoadError(object sender, PluginErrorEventArgs e)
        {
            // The error is logged before the console lock is taken, so logging does not wait on
            // console output.
            Log.Error(e.Error, "An error occured in loading, or being passed a plugin.");

            // Colour changes here are made under the console lock, so they cannot interleave with
            // other console output.
            lock (Program.ConsoleSyncRoot)
            {
                // Only the header line is red; the error text after it uses the default colour.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(Strings.PLUGIN_ERROR);
                Console.ResetColor();
                Console.WriteLine("Error: {0}", e.Error.Message);
            }
        }

        private void OnAddUnlockKeys()
        {
            // Adding unlock keys reloads the monitors and starts them again.
            this.Load(true);
        }

        private void OnMonitorLoadCompleted()
        {
            // Runs the availability check as soon as loading finishes, without waiting the five
            // minutes for the timer.
            this.OnMonitoringAvailabilityTimerElapsed(this, EventArgs.Empty);
        }

        #endregion
    }
}
