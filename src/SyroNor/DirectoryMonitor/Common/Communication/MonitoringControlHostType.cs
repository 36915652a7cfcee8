namespace SyroNor.DirectoryMonitor.Common.Communication
{
    /// <summary>
    /// The kinds of monitoring hosts, each with a control endpoint of its own.
    /// </summary>
    public enum MonitoringControlHostType
    {
        /// <summary>The installed service.</summary>
        Service,

        /// <summary>The console.</summary>
        Console,

        /// <summary>The desktop program.</summary>
        GUI
    }
}
