namespace SyroNor.Core.Monitoring
{
    using System;
    using System.IO;
    using SyroNor.Core.Plugin;

    /// <summary>
    /// Watches one folder for the file events its settings entry names.
    /// </summary>
    public sealed class FileSystemMonitor : IDisposable
    {
        /// <summary>Guards the watcher.</summary>
        private readonly object syncRoot = new object();

        /// <summary>The running watcher, or <c>null</c> while not monitoring.</summary>
        private FileSystemWatcher watcher;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileSystemMonitor"/> class.
        /// </summary>
        /// <param name="pathToMonitor">The folder to watch.</param>
        /// <param name="eventTypes">The event types to report.</param>
        public FileSystemMonitor(string pathToMonitor, MonitoringEventTypes eventTypes)
        {
            PathToMonitor = pathToMonitor;
            EventTypes = eventTypes;
        }

        /// <summary>
        /// Raised for each reported file event.
        /// </summary>
        public event EventHandler<MonitoringEventArgs> MonitoringEvent;

        /// <summary>
        /// Raised when the watcher fails; the monitor has stopped by then.
        /// </summary>
        public event ErrorEventHandler Error;

        /// <summary>
        /// Gets the watched folder.
        /// </summary>
        public string PathToMonitor { get; }

        /// <summary>
        /// Gets the reported event types.
        /// </summary>
        public MonitoringEventTypes EventTypes { get; }

        /// <summary>
        /// Gets a value indicating whether the folder is being watched.
        /// </summary>
        public bool IsMonitoring
        {
            get
            {
                lock (syncRoot)
                {
                    return watcher != null;
                }
            }
        }

        /// <summary>
        /// Starts watching the folder.
        /// </summary>
        /// <returns><c>true</c> if the folder is being watched; <c>false</c> if it is not there.</returns>
        public bool StartMonitoring()
        {
            lock (syncRoot)
            {
                if (watcher != null)
                {
                    return true;
                }

                if (!Directory.Exists(PathToMonitor))
                {
                    return false;
                }

                watcher = new FileSystemWatcher(PathToMonitor);
                watcher.Created += (sender, e) => Raise(MonitoringEventTypes.Created, e.FullPath);
                watcher.Changed += (sender, e) => Raise(MonitoringEventTypes.Changed, e.FullPath);
                watcher.Deleted += (sender, e) => Raise(MonitoringEventTypes.Deleted, e.FullPath);
                watcher.Renamed += (sender, e) => Raise(MonitoringEventTypes.Renamed, e.FullPath);
                watcher.Error += OnError;
                watcher.EnableRaisingEvents = true;

                return true;
            }
        }

        /// <summary>
        /// Stops watching the folder.
        /// </summary>
        public void Dispose()
        {
            lock (syncRoot)
            {
                if (watcher != null)
                {
                    watcher.Dispose();
                    watcher = null;
                }
            }
        }

        /// <summary>
        /// Raises <see cref="MonitoringEvent"/> when the event type is reported.
        /// </summary>
        /// <param name="eventType">The event type.</param>
        /// <param name="path">The path of the file.</param>
        private void Raise(MonitoringEventTypes eventType, string path)
        {
            if ((EventTypes & eventType) != 0)
            {
                MonitoringEvent?.Invoke(this, new MonitoringEventArgs(eventType, path));
            }
        }

        /// <summary>
        /// Stops the failed watcher, so that a later start makes a new one, and raises
        /// <see cref="Error"/>.
        /// </summary>
        /// <param name="sender">The watcher.</param>
        /// <param name="e">The <see cref="ErrorEventArgs"/> instance containing the event data.</param>
        private void OnError(object sender, ErrorEventArgs e)
        {
            Dispose();

            Error?.Invoke(this, e);
        }
    }
}
