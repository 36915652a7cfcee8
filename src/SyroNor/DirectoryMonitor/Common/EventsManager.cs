namespace SyroNor.DirectoryMonitor.Common
{
    using System;
    using System.Globalization;
    using System.IO;
    using SyroNor.Core.Plugin;

    /// <summary>
    /// Keeps the local record of monitoring events: one line an event in the events file.
    /// </summary>
    public sealed class EventsManager : IDisposable
    {
        /// <summary>How soon the same event counts as a repeat.</summary>
        private static readonly TimeSpan RepeatInterval = TimeSpan.FromMilliseconds(500);

        /// <summary>Guards the writer and the last event.</summary>
        private readonly object syncRoot = new object();

        /// <summary>Appends to the events file.</summary>
        private readonly StreamWriter writer;

        /// <summary>The type of the last handled event.</summary>
        private MonitoringEventTypes lastEventType;

        /// <summary>The path of the last handled event.</summary>
        private string lastPath;

        /// <summary>When the last event was handled.</summary>
        private DateTime lastTime;

        /// <summary>
        /// Initializes a new instance of the <see cref="EventsManager"/> class.
        /// </summary>
        /// <param name="pathHelper">Names the events file.</param>
        /// <param name="databaseType">The kind of store.</param>
        public EventsManager(PathHelper pathHelper, LocalDatabaseType databaseType)
        {
            var stream = new FileStream(pathHelper.GetEventsFile(databaseType), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);

            writer = new StreamWriter(stream) { AutoFlush = true };
        }

        /// <summary>
        /// Tells whether an event is new, rather than a repeat of the one handled just before:
        /// FileSystemWatcher raises Changed more than once for one write.
        /// </summary>
        /// <param name="e">The event.</param>
        /// <returns><c>false</c> for the same type and path within half a second; otherwise, <c>true</c>.</returns>
        public bool HandleUniqueEvent(MonitoringEventArgs e)
        {
            lock (syncRoot)
            {
                var now = DateTime.UtcNow;
                var unique = e.EventType != lastEventType || e.Path != lastPath || now - lastTime > RepeatInterval;

                lastEventType = e.EventType;
                lastPath = e.Path;
                lastTime = now;

                return unique;
            }
        }

        /// <summary>
        /// Writes an event that is not cancelled to the events file.
        /// </summary>
        /// <param name="e">The event.</param>
        /// <returns><c>true</c> if the event was saved.</returns>
        public bool Save(MonitoringEventArgs e)
        {
            if (e.Cancel)
            {
                return false;
            }

            lock (syncRoot)
            {
                writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:o}\t{1}\t{2}", DateTime.Now, e.EventType, e.Path));
            }

            return true;
        }

        /// <summary>
        /// Closes the events file.
        /// </summary>
        public void Dispose()
        {
            writer.Dispose();
        }
    }
}
