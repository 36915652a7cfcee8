/*
 * Holds one monitoring control service in a static field, null until some code assigns it.
 */
using SyroNor.DirectoryMonitor.Common.Communication;
namespace DirectoryMonitorConsole.Holders {
    internal sealed class ControlServiceCache {
        static internal IMonitoringControlService Value;
    }
}
