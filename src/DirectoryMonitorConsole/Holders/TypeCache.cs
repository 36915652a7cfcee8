/*
 * Holds one array of types in a static field, null until some code assigns it.
 */
using System;
namespace DirectoryMonitorConsole.Holders {
    internal sealed class TypeCache {
        static internal Type[] Value;
    }
}
