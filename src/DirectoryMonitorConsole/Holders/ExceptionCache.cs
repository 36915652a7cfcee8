/*
 * Keeps one exception in a static field, readable anywhere in the assembly, initially null.
 */
using System;
namespace DirectoryMonitorConsole.Holders {
    internal sealed class ExceptionCache {
        static internal Exception Value;
    }
}
