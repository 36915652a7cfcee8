namespace SyroNor.DirectoryMonitor.Common.Communication
{
    using System.Runtime.Serialization;
    using SyroNor.Core.Plugin;

    /// <summary>
    /// Describes one monitor of a host.
    /// </summary>
    [DataContract]
    public class MonitoringControlData
    {
        /// <summary>
        /// Gets or sets the monitor's number in the settings file, from 1.
        /// </summary>
        [DataMember]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the watched folder.
        /// </summary>
        [DataMember]
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the folder is being watched.
        /// </summary>
        [DataMember]
        public bool IsRunning { get; set; }

        /// <summary>
        /// Gets or sets the reported event types.
        /// </summary>
        [DataMember]
        public MonitoringEventTypes EventTypes { get; set; }
    }
}
