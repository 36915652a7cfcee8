namespace SyroNor.DirectoryMonitor.Common
{
    using System.IO;

    /// <summary>
    /// Names the files that a host keeps in its process folder.
    /// </summary>
    public sealed class PathHelper
    {
        /// <summary>The process folder.</summary>
        private readonly string processPath;

        /// <summary>
        /// Initializes a new instance of the <see cref="PathHelper"/> class.
        /// </summary>
        /// <param name="processPath">The process folder.</param>
        public PathHelper(string processPath)
        {
            this.processPath = processPath;
        }

        /// <summary>
        /// Gets the settings file that lists the watched folders.
        /// </summary>
        public string MonitoringSettingsFile
        {
            get
            {
                return Path.Combine(processPath, "MonitoringSettings.xml");
            }
        }

        /// <summary>
        /// Gets the file that a local event store writes to.
        /// </summary>
        /// <param name="databaseType">The kind of store.</param>
        /// <returns>The file path.</returns>
        public string GetEventsFile(LocalDatabaseType databaseType)
        {
            return Path.Combine(processPath, databaseType + "Events.log");
        }
    }
}
