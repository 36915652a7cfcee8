namespace SyroNor.DirectoryMonitor.Console
{
    using CLAP;
    using SyroNor.Core.Logging;

    /// <summary>
    /// The console entry point.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Locks every coloured console write, since colour and text are set in separate calls.
        /// </summary>
        internal static readonly object ConsoleLock = new object();

        /// <summary>
        /// Prints the log to the console and runs the verb the arguments name.
        /// </summary>
        /// <param name="args">The command-line arguments.</param>
        private static void Main(string[] args)
        {
            Log.LogEvent += ConsoleHelper.OnLogEvent;

            Parser.Run<Commands>(args);
        }
    }
}
