namespace SyroNor.Core.Plugin
{
    using System;

    /// <summary>
    /// The kinds of monitoring events.
    /// </summary>
    [Flags]
    public enum MonitoringEventTypes
    {
        /// <summary>A file was created.</summary>
        Created = 1,

        /// <summary>A file was changed.</summary>
        Changed = 2,

        /// <summary>A file was deleted.</summary>
        Deleted = 4,

        /// <summary>A file was renamed.</summary>
        Renamed = 8,

        /// <summary>All monitors were paused.</summary>
        PausedAll = 16,

        /// <summary>A monitor was paused for some minutes.</summary>
        PausedForMinutes = 32,

        /// <summary>A monitor was paused for some hours.</summary>
        PausedForHours = 64,

        /// <summary>A monitor was paused for one minute.</summary>
        PausedForOneMinute = 128,

        /// <summary>A monitor was paused for one hour.</summary>
        PausedForOneHour = 256
    }
}
