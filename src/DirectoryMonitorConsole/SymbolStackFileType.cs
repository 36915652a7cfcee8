/*
 * Hosts directory monitoring for one path inside the console process. The constructor wires a
 * PathHelper for the path into an EventsManager, a MonitorManager and a MonitoringControlHost
 * named from the path. It also hooks up a timer whose ticks ask the MonitorManager to check
 * availability. Start loads the monitors, then starts the control host and the timer, while Stop
 * and Dispose tear these down. Monitoring events pass through a filter and the EventsManager
 * before being written to the console in colour under ToolbarTypeFileType.ConsoleLock.
 */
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

namespace DirectoryMonitorConsole
    {
    public sealed class SymbolStackFileType : IDisposable
        {
        private readonly string path;
        private readonly PathHelper pathHelper;
        private readonly MonitorManager monitorManager;
        private readonly EventsManager eventsManager;
        private readonly MonitoringControlHost monitoringControlHost;
        /// <summary>
        /// The argument is the timer interval. System.Timers.Timer raises Elapsed on a thread-pool
        /// thread, and nothing is raised until Start runs.
        /// </summary>
        private readonly Timer cycleTimer = new Timer(CommandTreeFileType.bn(168));

        public SymbolStackFileType(string path)
            {
            this.path = path;
            this.pathHelper = new PathHelper(this.path);
            this.eventsManager = new EventsManager(this.pathHelper);
            // MonitorManager receives ReloadMonitors and CheckAvailability as callbacks, so it can
            // ask this class to reload the monitor list or to run an availability check.
            this.monitorManager = new MonitorManager(this.pathHelper, this.ReloadMonitors, this.CheckAvailability);
            // The control host is built over the same MonitorManager, so control requests see the
            // monitors this instance has loaded.
            this.monitoringControlHost = new MonitoringControlHost(ResourceContextFileType.ExtractActivator(ToolboxLoaderFileType.ExtractActivator(889), this.path), this.monitorManager);
            this.cycleTimer.Elapsed += this.OnCycleTimerElapsed;
            }

        /// <summary>
        /// Disposes the control host, then the timer, the monitor manager and the events manager,
        /// in that order.
        /// </summary>
        public void Dispose()
            {
            if (this.monitoringControlHost != null)
                {
                this.monitoringControlHost.Dispose();
                }

            if (this.cycleTimer != null)
                {
                this.cycleTimer.Dispose();
                }

            if (this.monitorManager != null)
                {
                this.monitorManager.Dispose();
                }

            if (this.eventsManager != null)
                {
                this.eventsManager.Dispose();
                }
            }

        public void Start()
            {
            Log.Info(ToolboxLoaderFileType.ExtractActivator(1));
            var stopWatch = Stopwatch.StartNew();
            try
                {
                // Monitors are loaded before the control host and timer start, so neither a
                // control request nor a timer tick runs before the first load. The flag decides
                // whether Load also starts monitoring.
                this.Load(CommandTreeFileType.ExtractActivator(0) != 0);
                this.monitoringControlHost.StartControlHost();
                this.cycleTimer.Start();
                }
            catch (Exception error)
                {
                // A failure in any step is logged as fatal and rethrown, and whatever had already
                // started keeps running.
                Log.Fatal(error, ToolboxLoaderFileType.ExtractActivator(56));
                throw;
                }

            // The summary logs the elapsed seconds rounded to the digits from
            // CommandTreeFileType.ExtractActivator(16), the path, the entry assembly version, a
            // bitness label chosen by Is64BitProcess, and the OS version.
            Log.Info(ToolboxLoaderFileType.ExtractActivator(115), 
                     Math.Round(stopWatch.Elapsed.TotalSeconds, CommandTreeFileType.ExtractActivator(16)), 
                     this.path, 
                     Assembly.GetEntryAssembly().GetName().Version.ToString(), 
                     Environment.Is64BitProcess ? ToolboxLoaderFileType.ExtractActivator(264) : ToolboxLoaderFileType.ExtractActivator(257), 
                     Environment.OSVersion.VersionString, 
                     Environment.NewLine);
            }

        /// <summary>
        /// Shuts down the control host, the timer and the monitor manager in that order. The events
        /// manager is disposed only by Dispose.
        /// </summary>
        public void Stop()
            {
            Log.Info(ToolboxLoaderFileType.ExtractActivator(271));
            try
                {
                this.monitoringControlHost.Dispose();
                this.cycleTimer.Dispose();
                this.monitorManager.Dispose();
                }
            catch (Exception error)
                {
                Log.Fatal(error, ToolboxLoaderFileType.ExtractActivator(326));
                throw;
                }
            }

        /// <summary>
        /// Every timer tick, and every availability request from MonitorManager through
        /// CheckAvailability, ends in monitorManager.CheckAvailability.
        /// </summary>
        private void OnCycleTimerElapsed(object sender, EventArgs eventArgs)
            {
            this.monitorManager.CheckAvailability();
            }

        /// <summary>
        /// Registers the event and error handlers through MonitorManager.Load. A type-load failure
        /// is logged and does not stop the method, so the monitor count and settings file are still
        /// logged and any monitors that did load can still be started.
        /// </summary>
        private void Load(bool startMonitoring)
            {
            try
                {
                this.monitorManager.Load(this.OnMonitoringEvent, this.OnPluginError);
                }
            catch (ReflectionTypeLoadException ex)
                {
                var builder = new StringBuilder();
                // LoaderExceptions can hold null entries. These are skipped, so the log lists one
                // real loader failure per line.
                foreach (var exception in ex.LoaderExceptions)
                    {
                    if (exception != null)
                        {
                        builder.AppendLine(exception.ToString());
                        }
                    }

                Log.Error(ex, ToolboxLoaderFileType.ExtractActivator(381), builder.ToString());
                }

            Log.Info(ToolboxLoaderFileType.ExtractActivator(440), 
                     this.monitorManager.Monitors.Count(), 
                     this.pathHelper.MonitoringSettingsFile);

            if (startMonitoring)
                {
                // Monitors are started in parallel, each through StartMonitor. ForEach returns
                // only after every monitor has been tried.
                Parallel.ForEach(this.monitorManager.Monitors, StartMonitor);
                }
            }

        /// <summary>
        /// Handles a monitoring event in stages. Events rejected by
        /// PageSerializerFileType.ExtractActivator are ignored; then the events manager decides
        /// whether to cancel the event and whether to save it, and only saved events are written to
        /// the console.
        /// </summary>
        private void OnMonitoringEvent(object sender, MonitoringEventArgs eventArgs)
            {
            if (!PageSerializerFileType.ExtractActivator(eventArgs, ToolbarDesignerFileType.idDisposed))
                {
                return;
                }

            // Cancel is set by comparing HandleUniqueEvent's result, taken as 1 or 0, with
            // CommandTreeFileType.ExtractActivator(72).
            eventArgs.Cancel = (this.eventsManager.HandleUniqueEvent(eventArgs) ? 1 : 0) == CommandTreeFileType.ExtractActivator(72);

            if (!this.eventsManager.Save(eventArgs))
                {
                return;
                }

            // The colour choice and both writes happen under the lock that
            // FileSetFileType.OnLogEvent also takes, so their console colours and text do not
            // interleave.
            lock (ToolbarTypeFileType.ConsoleLock)
                {
                Console.ResetColor();
                var eventType = (int)eventArgs.EventType;
                // The switch works on the event type's offset from
                // CommandTreeFileType.ExtractActivator(80). Offsets 0, 1 and 3 get their own
                // colours, and offset 2 keeps the reset colour. Other types are matched against
                // two further values and otherwise also keep the reset colour.
                switch (eventType - CommandTreeFileType.ExtractActivator(80))
                    {
                    case 0:
                        Console.ForegroundColor = (ConsoleColor)CommandTreeFileType.ExtractActivator(104);
                        break;
                    case 1:
                        Console.ForegroundColor = (ConsoleColor)CommandTreeFileType.ExtractActivator(100);
                        break;
                    case 2:
                        break;
                    case 3:
                        Console.ForegroundColor = (ConsoleColor)CommandTreeFileType.ExtractActivator(96);
                        break;
                    default:
                        if (eventType == CommandTreeFileType.ExtractActivator(84))
                            {
                            Console.ForegroundColor = (ConsoleColor)CommandTreeFileType.ExtractActivator(108);
                            }
                        else if (eventType == CommandTreeFileType.ExtractActivator(88))
                            {
                            Console.ForegroundColor = (ConsoleColor)CommandTreeFileType.ExtractActivator(92);
                            }

                        break;
                    }

                // The message must contain the separator from
                // ToolboxLoaderFileType.ExtractActivator(543); otherwise IndexOf returns -1 and
                // Substring throws ArgumentOutOfRangeException. The first write uses the
                // separator's index as its length.
                var message = eventArgs.ToString();

                // Directory path is underlined and highlighted. We need to split the path out and then assign the correct colour.
                Console.Write(message.Substring(CommandTreeFileType.ExtractActivator(112), message.IndexOf(ToolboxLoaderFileType.ExtractActivator(543), (StringComparison)CommandTreeFileType.ExtractActivator(116))));

                Console.ResetColor();
                Console.ForegroundColor = (ConsoleColor)CommandTreeFileType.ExtractActivator(120);
                // The second part runs from the separator itself to the end of the message and is
                // written in the fixed highlight colour set just above.
                Console.Write(message.Substring(message.IndexOf(ToolboxLoaderFileType.ExtractActivator(543), (StringComparison)CommandTreeFileType.ExtractActivator(124))));
                }
            }

        /// <summary>
        /// Logs the plugin error, then writes a coloured header from
        /// StubResolverFileType.PLUGIN_ERROR, followed by the formatted error message in the
        /// default colour.
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)", Justification = "Colon separator.")]
        private void OnPluginError(object sender, PluginErrorEventArgs errorEventArgs)
            {
            Log.Error(errorEventArgs.Error, ToolboxLoaderFileType.ExtractActivator(546));
            Console.ForegroundColor = (ConsoleColor)CommandTreeFileType.ExtractActivator(132);
            Console.WriteLine(StubResolverFileType.PLUGIN_ERROR);
            Console.ResetColor();
            Console.WriteLine(ResourceContextFileType.ExtractActivator(ToolboxLoaderFileType.ExtractActivator(615), errorEventArgs.Error.Message));
            }

        private void ReloadMonitors()
            {
            // Called back by MonitorManager. The flag from
            // CommandTreeFileType.ExtractActivator(136) decides whether the reloaded monitors are
            // started.
            this.Load(CommandTreeFileType.ExtractActivator(136) != 0);
            }

        private void CheckAvailability()
            {
            // Called back by MonitorManager, it goes through the timer handler so that requested
            // checks and periodic checks follow one path.
            this.OnCycleTimerElapsed(this, EventArgs.Empty);
            }

        /// <summary>
        /// Uses only the monitor it is given, and Parallel.ForEach may call it on several threads
        /// at once.
        /// </summary>
        private static void StartMonitor(FileSystemMonitor monitor)
            {
            if (monitor.StartMonitoring())
                {
                Log.Info(ToolboxLoaderFileType.ExtractActivator(620), monitor.PathToMonitor);
                }
            else
                {
                // The monitor's path and CommandTreeFileType.bn(160) are passed as format
                // arguments to the warning.
                Log.Warn(ToolboxLoaderFileType.ExtractActivator(719), monitor.PathToMonitor, CommandTreeFileType.bn(160));
                }
            }
        }
    }
