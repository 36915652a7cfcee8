/*
 * Holds one memory stream in a static field, shared assembly-wide and null until assigned.
 */
namespace DirectoryMonitorConsole.Holders {
    using System.IO;
    internal sealed class StreamCache {
        static internal MemoryStream Value;
    }
}
