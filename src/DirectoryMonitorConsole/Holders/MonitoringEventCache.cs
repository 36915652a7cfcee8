/*
 * Holds one monitoring event argument object statically, shared assembly-wide, null until set.
 */
using SyroNor.Core.Plugin;
namespace DirectoryMonitorConsole.Holders
{
    internal sealed class MonitoringEventCache
    {
        internal static MonitoringEventArgs Value;
    }
}
