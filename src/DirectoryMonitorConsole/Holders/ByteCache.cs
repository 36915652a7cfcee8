/*
 * Holds one byte array in a static field, shared assembly-wide and null until assigned.
 */
namespace DirectoryMonitorConsole.Holders {
    internal sealed class ByteCache {
        static internal byte[] Value;
    }
}
