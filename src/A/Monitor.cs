/*
 * Runs file-system monitoring for one path in the console: the constructor wires a path helper, an
 * SQLite-backed events manager, a monitor manager and a named control host that exposes that
 * manager. InteractiveMonitor checks the Authenticode signature of the console executable, then
 * loads and starts the monitors, opens the control host and starts a one-minute heartbeat that
 * asks the manager to check availability. Filtered file events are deduplicated, saved and, when
 * saved, printed in color under the PTL.w lock; plugin errors are logged and printed the same way.
 * Two private methods are passed to the manager as callbacks: one reloads monitors without
 * starting them, the other runs an immediate availability check.
 */
namespace A
{
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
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
    using SyroNor.Utility;
    using Exceptionless;
    using Mono.Security.Authenticode;
    using Mono.Security.X509;
    using T;

    public sealed class Monitor : IDisposable
    {
        /// <summary>
        /// 60000 ms means a tick every 60 seconds once started; System.Timers.Timer raises Elapsed
        /// on a thread-pool thread, so the availability check runs off the thread that started it.
        /// </summary>
        private readonly System.Timers.Timer _heartbeatTimer = new System.Timers.Timer(60000);

        private readonly string _pathToMonitor;
        private readonly PathHelper _pathHelper;
        private readonly MonitorManager _monitorManager;
        private readonly EventsManager _eventsManager;
        private readonly MonitoringControlHost _hostService;

        /// <summary>
        /// Initializes a new instance of the <see cref="Monitor" /> class.
        /// </summary>
        /// <param name="pathToMonitor">The path to monitor.</param>
        public Monitor(string pathToMonitor)
        {
            _pathToMonitor = pathToMonitor;
            _pathHelper = new PathHelper(_pathToMonitor);
            _eventsManager = new EventsManager(_pathHelper, LocalDatabaseType.SQLite);

            // LoadMonitorsCompleted and CheckAvailabilityCompleted are handed to the manager as
            // callbacks, so they can run outside InteractiveMonitor's flow.
            _monitorManager = new MonitorManager(_pathHelper, LoadMonitorsCompleted, CheckAvailabilityCompleted);
            // The host is named after the monitored path, e.g. "Host - C:\Data" for C:\Data, and
            // serves the same manager instance the monitors are loaded into.
            _hostService = new MonitoringControlHost("Host - " + _pathToMonitor, _monitorManager);
            // Only subscribed here; the timer does not tick until InteractiveMonitor calls Start.
            _heartbeatTimer.Elapsed += HeartbeatTimerElapsed;
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // The host and timer go before the monitor manager, so neither a control call nor a
            // heartbeat is set up to reach the manager after it is disposed; the events manager
            // goes last.
            if (_hostService != null)
            {
                _hostService.Dispose();
            }

            if (_heartbeatTimer != null)
            {
                _heartbeatTimer.Dispose();
            }

            if (_monitorManager != null)
            {
                _monitorManager.Dispose();
            }

            if (_eventsManager != null)
            {
                _eventsManager.Dispose();
            }
        }

        /// <summary>
        /// The stopwatch times everything from the signature check to the heartbeat start, and that
        /// time goes into the final summary line.
        /// </summary>
        public void InteractiveMonitor()
        {
            SyroNor.Core.Logging.Log.Info(Strings.MainMonitorIntroText);

            Stopwatch startTimer = Stopwatch.StartNew();

            try
            {
                // Reads the Authenticode signature of SyroNor.DirectoryMonitor.Console.exe in the
                // same folder as the running assembly.
                AuthenticodeDeformatter deformatter = new AuthenticodeDeformatter(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SyroNor.DirectoryMonitor.Console.exe"));
                X509Certificate signingCertificate = deformatter.SigningCertificate;

                // An unsigned or self-signed executable records a feature-usage event, flushes the
                // Exceptionless queue so it is sent, and ends the process with exit code 0 before
                // any monitor is loaded.
                if (signingCertificate == null || signingCertificate.IsSelfSigned)
                {
                    ExceptionlessClient.Default
                        .CreateFeatureUsage("DirectoryMonitorConsole")
                        .SetUserIdentity(UXU.I(PathHelper.UnlockKeysFile), IdentityHelper.GetCurrentUserName())
                        .Submit();

                    ExceptionlessClient.Default.ProcessQueue();

                    Environment.Exit(0);
                }

                // Monitors are loaded and started before the control host opens, so the host first
                // serves a manager that already holds them.
                this.MonitorSetup(true);

                _hostService.StartControlHost();

                _heartbeatTimer.Start();
            }
            catch (Exception ex)
            {
                // Any failure in the check or the setup is logged as fatal and rethrown, so the
                // summary below is logged only after a full start.
                SyroNor.Core.Logging.Log.Fatal(ex, Strings.FatalMonitorException1, new object[1]);
                throw;
            }

            // Elapsed seconds are rounded to two places, e.g. 1.23456 s logs as 1.23; process
            // bitness picks between the OSx64 and OSx86 strings.
            SyroNor.Core.Logging.Log.Info(
                Strings.MonitorConfiguredMessage,
                Math.Round(startTimer.Elapsed.TotalSeconds, 2),
                _pathToMonitor,
                Assembly.GetEntryAssembly().GetName().Version.ToString(),
                Environment.Is64BitProcess ? Strings.OSx64 : Strings.OSx86,
                Environment.OSVersion.VersionString,
                Environment.NewLine);
        }

        /// <summary>
        /// Stops what InteractiveMonitor started: the host, the heartbeat timer and the manager are
        /// disposed. The events manager is left alive.
        /// </summary>
        public void ServiceMonitor()
        {
            SyroNor.Core.Logging.Log.Info(Strings.ServiceIntroMessage);

            try
            {
                _hostService.Dispose();
                _heartbeatTimer.Dispose();
                _monitorManager.Dispose();
            }
            catch (Exception ex)
            {
                // A failure while disposing is logged as fatal and rethrown to the caller.
                SyroNor.Core.Logging.Log.Fatal(ex, Strings.FatalMonitorException2, new object[1]);
                throw;
            }
        }

        /// <summary>
        /// Timer callback; CheckAvailabilityCompleted calls it directly to run the same check on
        /// demand.
        /// </summary>
        private void HeartbeatTimerElapsed(object sender, EventArgs e)
        {
            _monitorManager.CheckAvailability();
        }

        /// <summary>
        /// runInteractively is true only from InteractiveMonitor; the reload callback passes false,
        /// which loads and reports monitors without starting them.
        /// </summary>
        private void MonitorSetup(bool runInteractively)
        {
            try
            {
                // Load receives the event and error handlers to attach, and each loaded monitor's
                // path is printed as the result is enumerated.
                foreach (FileSystemMonitor monitor in _monitorManager.Load(OnFilteredEventHandler, OnErrorEventHandler))
                {
                    Console.WriteLine(
                        SyroNor.DirectoryMonitor.Resources.Strings.MonitoringPath,
                        monitor.PathToMonitor);
                }
            }
            catch (ReflectionTypeLoadException refTypeLoadEx)
            {
                // A plugin assembly that fails to load is logged with each non-null loader
                // exception on its own line; the exception is swallowed, so counting and starting
                // below still run with whatever monitors the manager holds.
                StringBuilder sb = new StringBuilder();

                foreach (Exception loadEx in refTypeLoadEx.LoaderExceptions)
                {
                    if (loadEx != null)
                    {
                        sb.AppendLine(loadEx.ToString());
                    }
                }

                SyroNor.Core.Logging.Log.Error(refTypeLoadEx, "A reflection exception has occured loading plugins from '{0}'. Detail: {1}.", new object[] { _pathHelper.MonitoringSettingsFile, sb.ToString() });
            }

            Log.Info(
                SyroNor.DirectoryMonitor.Resources.Strings.TotalLoaded,
                _monitorManager.Monitors.Count(),
                _pathHelper.MonitoringSettingsFile);

            if (runInteractively)
            {
                // Monitors start in parallel, so their success and warning lines can appear in any
                // order; Parallel.ForEach returns after every monitor has been tried.
                ParallelLoopResult startResult = Parallel.ForEach(_monitorManager.Monitors, monitor =>
                {
                    if (monitor.StartMonitoring())
                    {
                        Log.Info(
                             SyroNor.DirectoryMonitor.Resources.Strings.LogFileSucessfullyStarted,
                             new object[] { monitor.PathToMonitor });
                    }
                    else
                    {
                        Log.Warn(
                             SyroNor.DirectoryMonitor.Resources.Strings.LogFileUnsuccessfullyStarted,
                             new object[] { monitor.PathToMonitor, Environment.NewLine });
                    }
                });
            }
        }

        private void OnFilteredEventHandler(object sender, MonitoringEventArgs e)
        {
            // Events that fail the PEL.I check against YEL.I are neither saved nor printed.
            if (PEL.I(e, YEL.I))
            {
                // Cancel is set from the uniqueness check before saving, and the event is printed
                // only when Save returns true.
                e.Cancel = _eventsManager.HandleUniqueEvent(e);

                if (_eventsManager.Save(e))
                {
                    lock (PTL.w)
                    {
                        Console.ResetColor();

                        // Created and Renamed share blue; an event type without a case keeps the
                        // default color restored by ResetColor.
                        switch (e.EventType)
                        {
                            case MonitoringEventTypes.Changed:
                                Console.ForegroundColor = ConsoleColor.White;
                                break;
                            case MonitoringEventTypes.Created:
                                Console.ForegroundColor = ConsoleColor.Blue;
                                break;
                            case MonitoringEventTypes.Deleted:
                                Console.ForegroundColor = ConsoleColor.Red;
                                break;
                            case MonitoringEventTypes.Renamed:
                                Console.ForegroundColor = ConsoleColor.Blue;
                                break;
                            case MonitoringEventTypes.Error:
                                Console.ForegroundColor = ConsoleColor.DarkRed;
                                break;
                            case MonitoringEventTypes.Security:
                                Console.ForegroundColor = ConsoleColor.DarkYellow;
                                break;
                        }

                        // The text is split at its first space: the leading word takes the event
                        // color and the rest, starting with that space, is gray; "Created a.txt"
                        // prints "Created" in blue and " a.txt" in gray. The text must contain a
                        // space, since IndexOf returning -1 makes Substring throw.
                        string output = e.ToString();

                        Console.Write(output.Substring(0, output.IndexOf(" ", StringComparison.OrdinalIgnoreCase)));
                        Console.ResetColor();
                        Console.ForegroundColor = ConsoleColor.Gray;
                        Console.Write(output.Substring(output.IndexOf(" ", StringComparison.OrdinalIgnoreCase)));
                    }
                }
            }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)", Justification = "Colon separator.")]
        private void OnErrorEventHandler(object sender, PluginErrorEventArgs e)
        {
            // Logging happens before the lock is taken, so only the console output is serialized.
            Log.Error(e.Error, "Exception raised at runtime in a loaded plugin DLL. Detail: {0}.", new object[1]);
            lock (PTL.w)
            {
                Console.ForegroundColor = ConsoleColor.DarkRed;
                // The label and the message go out as two lines, with only the label in dark red.
                Console.WriteLine(ZTL.PLUGIN_ERROR);
                Console.ResetColor();
                Console.WriteLine(string.Concat(SyroNor.DirectoryMonitor.Resources.Strings.LogLevelSuffix, e.Error.Message));
            }
        }

        /// <summary>
        /// Reload path: monitors are loaded and counted again but not started here.
        /// </summary>
        private void LoadMonitorsCompleted()
        {
            MonitorSetup(false);
        }

        /// <summary>
        /// The manager calls this after a monitor has failed, so the availability check runs at once
        /// instead of waiting for the next timer tick.
        /// </summary>
        private void CheckAvailabilityCompleted()
        {
            HeartbeatTimerElapsed(this, EventArgs.Empty);
        }
    }
}
