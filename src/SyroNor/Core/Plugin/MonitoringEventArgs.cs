namespace SyroNor.Core.Plugin
{
    using System;
    using System.ComponentModel;

    /// <summary>
    /// Carries one monitoring event; setting <see cref="CancelEventArgs.Cancel"/> marks it as not
    /// to be saved.
    /// </summary>
    public class MonitoringEventArgs : CancelEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MonitoringEventArgs"/> class.
        /// </summary>
        /// <param name="eventType">The event type.</param>
        /// <param name="path">The path of the file.</param>
        public MonitoringEventArgs(MonitoringEventTypes eventType, string path)
        {
            EventType = eventType;
            Path = path;
        }

        /// <summary>
        /// Gets the event type.
        /// </summary>
        public MonitoringEventTypes EventType { get; }

        /// <summary>
        /// Gets the path of the file.
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// Returns the event as "type path" and a new line.
        /// </summary>
        /// <returns>The event text.</returns>
        public override string ToString()
        {
            return EventType + " " + Path + Environment.NewLine;
        }
    }
}
