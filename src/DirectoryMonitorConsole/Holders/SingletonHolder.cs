/*
 * Exposes one instance created at type initialization; the readonly field cannot be reassigned
 * afterwards.
 */
namespace DirectoryMonitorConsole.Holders {
    internal sealed class SingletonHolder {
        static internal readonly SingletonHolder Value = new SingletonHolder();
    }
}
