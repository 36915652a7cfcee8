/*
 * Hosts one user's directory monitors in a console process, wiring a MonitorManager, an
 * EventsManager, a control host and a periodic availability timer around a shared PathHelper.
 * Start first checks the Authenticode signing certificate of a file beside the executing assembly
 * and exits the process if it is missing or self-signed. It then loads and optionally starts the
 * monitors, opens the control host and starts the timer. Monitoring events are filtered, saved and
 * echoed to the console in colour, and plugin errors are logged and printed. Console output from
 * these callbacks is serialized through Program.ConsoleLock.
 */
#define CODE_ANALYSIS

using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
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
    /// <summary>Runs the directory monitors of a user inside the console.</summary>
    public sealed class MonitoringHost : IDisposable
    {
        readonly string userName;
        readonly PathHelper pathHelper;
        readonly MonitorManager monitorManager;
        readonly EventsManager eventsManager;
        readonly MonitoringControlHost controlHost;
        /// <summary>
        /// Elapsed fires on thread-pool threads, so availability checks can run at the same time as
        /// monitoring callbacks.
        /// </summary>
        readonly System.Timers.Timer availabilityTimer = new System.Timers.Timer(BUN.ci(172));

        public MonitoringHost(string user)
        {
            userName = user;
            pathHelper = new PathHelper(userName);
            eventsManager = new EventsManager(pathHelper, (LocalDatabaseType)BUN.T(180));
            // The manager is given ReloadMonitors and CheckAvailability as callbacks, so it can
            // ask this host to reload its monitors or to run an availability check immediately.
            monitorManager = new MonitorManager(pathHelper, ReloadMonitors, CheckAvailability);
            controlHost = new MonitoringControlHost(IUN.T(VUN.T(964), userName), monitorManager);
            availabilityTimer.Elapsed += OnTimerElapsed;
        }

        /// <summary>
        /// Members are released in order: the control host, the timer, the monitor manager, then
        /// the events manager.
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
            Log.Info(VUN.T(1));

            var stopwatch = Stopwatch.StartNew();

            try
            {
                // The signing certificate is read from a file next to the executing assembly, not
                // from the assembly itself.
                var certificate = new AuthenticodeDeformatter(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), VUN.T(56))).SigningCertificate;

                // With no certificate or a self-signed one, a feature-usage event carrying the
                // user identity is submitted, the Exceptionless queue is flushed so the event is
                // sent before exit, and the process terminates.
                if (certificate == null || certificate.IsSelfSigned)
                {
                    ExceptionlessClient.Default.CreateFeatureUsage(VUN.T(107)).SetUserIdentity(HLQ.T(PathHelper.UnlockKeysFile), IdentityHelper.GetCurrentUserName()).Submit();
                    ExceptionlessClient.Default.ProcessQueue();
                    Environment.Exit(BUN.T(0));
                }

                // Monitors are loaded before the control host opens and before the timer starts,
                // so availability checks only run once monitors exist.
                LoadMonitors(BUN.T(4) != 0);
                controlHost.StartControlHost();
                availabilityTimer.Start();
            }
            catch (Exception e)
            {
                // Any startup failure is logged as fatal and rethrown, so the caller still sees
                // it.
                Log.Fatal(e, VUN.T(120), CUN.T(BUN.T(8)));
                throw;
            }

            // Startup summary: elapsed seconds (rounded), user, entry assembly version, process
            // bitness and OS version.
            Log.Info(VUN.T(179), new object[]
            {
                Math.Round(stopwatch.Elapsed.TotalSeconds, BUN.T(20)),
                userName,
                Assembly.GetEntryAssembly().GetName().Version.ToString(),
                Environment.Is64BitProcess ? VUN.T(328) : VUN.T(321),
                Environment.OSVersion.VersionString,
                Environment.NewLine
            });
        }

        public void Stop()
        {
            Log.Info(VUN.T(335));

            try
            {
                // Stop does not release the events manager; Dispose does that.
                controlHost.Dispose();
                availabilityTimer.Dispose();
                monitorManager.Dispose();
            }
            catch (Exception e)
            {
                Log.Fatal(e, VUN.T(390), CUN.T(BUN.T(44)));
                throw;
            }
        }

        void OnTimerElapsed(object sender, EventArgs e)
        {
            monitorManager.CheckAvailability();
        }

        void LoadMonitors(bool start)
        {
            try
            {
                // Each loaded monitor's path is echoed to the console as it is yielded.
                foreach (var monitor in monitorManager.Load(OnMonitoringEvent, OnPluginError))
                {
                    Console.WriteLine(VUN.T(445), monitor.PathToMonitor);
                }
            }
            catch (ReflectionTypeLoadException e)
            {
                var builder = new StringBuilder();
                var loaderExceptions = e.LoaderExceptions;

                for (int i = BUN.T(48); i < (int)PUN.T(loaderExceptions); i += BUN.T(52))
                {
                    var loaderException = loaderExceptions[i];

                    // LoaderExceptions can contain null entries, so those are skipped when
                    // building the combined message.
                    if (loaderException != null)
                    {
                        builder.AppendLine(loaderException.ToString());
                    }
                }

                Log.Error(e, VUN.T(456), new object[] { builder.ToString() });
            }

            Log.Info(VUN.T(515), new object[] { monitorManager.Monitors.Count(), pathHelper.MonitoringSettingsFile });

            if (start)
            {
                // Monitors start concurrently, and each one logs its own success or warning.
                Parallel.ForEach(monitorManager.Monitors, StartMonitor);
            }
        }

        void OnMonitoringEvent(object sender, MonitoringEventArgs e)
        {
            // Events that fail the MUN.T check are neither saved nor printed.
            if (MUN.T(e, ZUN.T))
            {
                // Cancel is set by comparing the result of HandleUniqueEvent, converted to 1 or 0,
                // with a constant.
                e.Cancel = (eventsManager.HandleUniqueEvent(e) ? 1 : 0) == BUN.T(76);

                // Only events that Save accepts are printed to the console.
                if (eventsManager.Save(e))
                {
                    lock (Program.ConsoleLock)
                    {
                        Console.ResetColor();

                        var eventType = e.EventType;

                        // The event type is shifted by an offset to choose a colour. The case that
                        // breaks at once keeps the reset colour, and the default branch checks two
                        // more types.
                        switch ((int)eventType - BUN.T(84))
                        {
                            case 0:
                                Console.ForegroundColor = (ConsoleColor)BUN.T(108);
                                break;
                            case 1:
                                Console.ForegroundColor = (ConsoleColor)BUN.T(104);
                                break;
                            case 2:
                                break;
                            case 3:
                                Console.ForegroundColor = (ConsoleColor)BUN.T(100);
                                break;
                            default:
                                if ((int)eventType == BUN.T(88))
                                {
                                    Console.ForegroundColor = (ConsoleColor)BUN.T(112);
                                }
                                else if ((int)eventType == BUN.T(92))
                                {
                                    Console.ForegroundColor = (ConsoleColor)BUN.T(96);
                                }
                                break;
                        }

                        var text = e.ToString();

                        // The event text is split at the first separator: the leading part is
                        // written in the event colour and the rest in a fixed colour. If the
                        // separator were absent, IndexOf would return -1 and Substring would
                        // throw.
                        Console.Write(text.Substring(BUN.T(116), text.IndexOf(VUN.T(618), (StringComparison)BUN.T(120))));
                        Console.ResetColor();
                        Console.ForegroundColor = (ConsoleColor)BUN.T(124);
                        Console.Write(text.Substring(text.IndexOf(VUN.T(618), (StringComparison)BUN.T(128))));
                    }
                }
            }
        }

        /// <summary>
        /// A plugin error is logged with its exception, then a coloured header and the message are
        /// printed while holding the console lock.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)", Justification = "Colon separator.")]
        void OnPluginError(object sender, PluginErrorEventArgs e)
        {
            Log.Error(e.Error, VUN.T(621), CUN.T(BUN.T(132)));
            lock (Program.ConsoleLock)
            {
                Console.ForegroundColor = (ConsoleColor)BUN.T(136);
                Console.WriteLine(PON.PLUGIN_ERROR);
                Console.ResetColor();
                Console.WriteLine(IUN.T(VUN.T(690), e.Error.Message));
            }
        }

        void ReloadMonitors()
        {
            // Invoked by the monitor manager to reload the monitors, with the start flag taken
            // from a constant.
            LoadMonitors(BUN.T(140) != 0);
        }

        void CheckAvailability()
        {
            // Runs the same check as the timer tick, so manual and periodic checks share one path.
            OnTimerElapsed(this, EventArgs.Empty);
        }

        /// <summary>
        /// StartMonitoring returns false on failure, which is logged as a warning with the
        /// monitor's path rather than thrown.
        /// </summary>
        static void StartMonitor(FileSystemMonitor monitor)
        {
            if (monitor.StartMonitoring())
            {
                Log.Info(VUN.T(695), new object[] { monitor.PathToMonitor });
                return;
            }

            Log.Warn(VUN.T(794), new object[] { monitor.PathToMonitor, BUN.ci(164) });
        }
    }
}
