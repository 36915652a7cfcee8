namespace SyroNor.DirectoryMonitor.Common
{
    /// <summary>
    /// The kinds of local event stores.
    /// </summary>
    public enum LocalDatabaseType
    {
        /// <summary>The store of the console host.</summary>
        Console
    }
}
