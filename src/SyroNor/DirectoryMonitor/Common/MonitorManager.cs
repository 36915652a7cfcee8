namespace SyroNor.DirectoryMonitor.Common
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml.Linq;
    using SyroNor.Core.Logging;
    using SyroNor.Core.Monitoring;
    using SyroNor.Core.Plugin;

    /// <summary>
    /// Makes the monitors that the settings file names and reloads them when it changes.
    /// </summary>
    public sealed class MonitorManager : IDisposable
    {
        /// <summary>How long the settings file must stay unchanged before it is read again.</summary>
        private const int SettingsDelay = 500;

        /// <summary>Guards loading and disposing.</summary>
        private readonly object syncRoot = new object();

        /// <summary>Names the settings file.</summary>
        private readonly PathHelper pathHelper;

        /// <summary>Called when the settings file has changed.</summary>
        private readonly Action reload;

        /// <summary>Called after a monitor has failed.</summary>
        private readonly Action checkAvailability;

        /// <summary>The loaded monitors.</summary>
        private IList<FileSystemMonitor> monitors = new List<FileSystemMonitor>();

        /// <summary>Watches the settings file, once loaded.</summary>
        private FileSystemWatcher settingsWatcher;

        /// <summary>Calls <see cref="reload"/> once changes to the settings file have settled.</summary>
        private Timer settingsTimer;

        /// <summary>
        /// Initializes a new instance of the <see cref="MonitorManager"/> class.
        /// </summary>
        /// <param name="pathHelper">Names the settings file.</param>
        /// <param name="reload">Called when the settings file has changed.</param>
        /// <param name="checkAvailability">Called after a monitor has failed.</param>
        public MonitorManager(PathHelper pathHelper, Action reload, Action checkAvailability)
        {
            this.pathHelper = pathHelper;
            this.reload = reload;
            this.checkAvailability = checkAvailability;
        }

        /// <summary>
        /// Gets the loaded monitors.
        /// </summary>
        public IEnumerable<FileSystemMonitor> Monitors
        {
            get
            {
                return monitors;
            }
        }

        /// <summary>
        /// Disposes the monitors of an earlier load and makes one monitor for each entry of the
        /// settings file; a missing file has none.
        /// </summary>
        /// <param name="onEvent">Handles the monitors' events.</param>
        /// <param name="onError">Handles the monitors' errors.</param>
        /// <returns>The monitors.</returns>
        public IEnumerable<FileSystemMonitor> Load(EventHandler<MonitoringEventArgs> onEvent, EventHandler<PluginErrorEventArgs> onError)
        {
            lock (syncRoot)
            {
                DisposeMonitors();

                var loaded = new List<FileSystemMonitor>();
                var settingsFile = pathHelper.MonitoringSettingsFile;

                if (File.Exists(settingsFile))
                {
                    foreach (var entry in XDocument.Load(settingsFile).Root.Elements("monitor"))
                    {
                        var eventTypes = (MonitoringEventTypes)Enum.Parse(typeof(MonitoringEventTypes), (string)entry.Attribute("events"));
                        var monitor = new FileSystemMonitor((string)entry.Attribute("path"), eventTypes);

                        monitor.MonitoringEvent += onEvent;
                        monitor.Error += (sender, e) =>
                        {
                            onError(sender, new PluginErrorEventArgs(e.GetException()));
                            checkAvailability();
                        };

                        loaded.Add(monitor);
                    }
                }

                monitors = loaded;

                if (settingsWatcher == null)
                {
                    settingsTimer = new Timer(state => ReloadSettings(), null, Timeout.Infinite, Timeout.Infinite);
                    settingsWatcher = new FileSystemWatcher(Path.GetDirectoryName(settingsFile), Path.GetFileName(settingsFile));
                    settingsWatcher.Changed += OnSettingsChanged;
                    settingsWatcher.Created += OnSettingsChanged;
                    settingsWatcher.Renamed += OnSettingsChanged;
                    settingsWatcher.EnableRaisingEvents = true;
                }

                return loaded;
            }
        }

        /// <summary>
        /// Starts each monitor whose folder has come back.
        /// </summary>
        public void CheckAvailability()
        {
            foreach (var monitor in Monitors.Where(monitor => !monitor.IsMonitoring))
            {
                if (monitor.StartMonitoring())
                {
                    Log.Info(@"Path '{Path}' is available again, started its monitor.", monitor.PathToMonitor);
                }
            }
        }

        /// <summary>
        /// Stops watching the settings file and disposes the monitors.
        /// </summary>
        public void Dispose()
        {
            lock (syncRoot)
            {
                if (settingsWatcher != null)
                {
                    settingsWatcher.Dispose();
                    settingsTimer.Dispose();
                    settingsWatcher = null;
                    settingsTimer = null;
                }

                DisposeMonitors();
            }
        }

        /// <summary>
        /// Disposes the loaded monitors.
        /// </summary>
        private void DisposeMonitors()
        {
            foreach (var monitor in monitors)
            {
                monitor.Dispose();
            }

            monitors = new List<FileSystemMonitor>();
        }

        /// <summary>
        /// Waits for the changes to the settings file to settle.
        /// </summary>
        /// <param name="sender">The watcher.</param>
        /// <param name="e">The <see cref="FileSystemEventArgs"/> instance containing the event data.</param>
        private void OnSettingsChanged(object sender, FileSystemEventArgs e)
        {
            lock (syncRoot)
            {
                settingsTimer?.Change(SettingsDelay, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Reloads the monitors; a settings file that cannot be read is logged, as nothing above
        /// this timer could catch it.
        /// </summary>
        private void ReloadSettings()
        {
            try
            {
                reload();
            }
            catch (Exception exception)
            {
                Log.Error(exception, @"Could not reload the settings file {SettingsFileName}.", pathHelper.MonitoringSettingsFile);
            }
        }
    }
}
