namespace SyroNor.Core.Plugin
{
    /// <summary>
    /// Extends <see cref="MonitoringEventArgs"/>.
    /// </summary>
    public static class MonitoringEventArgsExtensions
    {
        /// <summary>
        /// The file events the console prints.
        /// </summary>
        private const MonitoringEventTypes FileEvents = MonitoringEventTypes.Created | MonitoringEventTypes.Changed | MonitoringEventTypes.Deleted | MonitoringEventTypes.Renamed;

        /// <summary>
        /// Tells whether the event is a file event.
        /// </summary>
        /// <param name="e">The event.</param>
        /// <returns><c>true</c> for a created, changed, deleted or renamed file.</returns>
        public static bool IsSupported(this MonitoringEventArgs e)
        {
            return e != null && (e.EventType & FileEvents) != 0;
        }
    }
}
