namespace SyroNor.DirectoryMonitor.Console
{
    using System;
    using System.IO;
    using System.Linq;
    using CLAP;

    /// <summary>
    /// The verbs of the console.
    /// </summary>
    internal sealed class Commands
    {
        /// <summary>
        /// The name of the installed service that takes over monitoring.
        /// </summary>
        private const string ServiceName = "DirectoryMonitorService";

        /// <summary>
        /// Gets the install folder: the folder of the running executable, which holds the
        /// settings file.
        /// </summary>
        private static string ProcessPath
        {
            get
            {
                return Path.GetDirectoryName(typeof(Commands).Assembly.Location);
            }
        }

        /// <summary>
        /// Watches the configured folders until Enter is pressed, unless the installed service
        /// takes the request.
        /// </summary>
        [LocalizedVerb(DescriptionResourceKey = "VERB_MONITOR")]
        public static void Monitor()
        {
            if (ConsoleHelper.RequiresElevatedRestart(ServiceName))
            {
                return;
            }

            using (var monitoringConsole = new MonitoringConsole(ProcessPath))
            {
                monitoringConsole.Start();

                Console.ReadLine();

                monitoringConsole.Stop();
            }
        }

        /// <summary>
        /// Lists the monitors of the running host.
        /// </summary>
        [LocalizedVerb(DescriptionResourceKey = "VERB_LIST")]
        public static void List()
        {
            var monitorData = ConsoleHelper.GetMonitorData(ProcessPath);

            if (monitorData == null)
            {
                Console.WriteLine(Locale.Locale.MSG_MONITORING_HOSTS_NOT_FOUND);
                return;
            }

            var monitors = monitorData.ToList();

            if (monitors.Count == 0)
            {
                Console.WriteLine(Locale.Locale.CONSOLE_ZERO_MONITORS);
                return;
            }

            const string Row = "{0,-4} {1,-40} {2,-8} {3}";

            Console.WriteLine(Row, Locale.Locale.COLUMN_ID, Locale.Locale.COLUMN_DIRECTORY, Locale.Locale.COLUMN_STATE, Locale.Locale.COLUMN_TYPES);

            foreach (var monitor in monitors)
            {
                Console.WriteLine(Row, monitor.Id, monitor.Path, monitor.IsRunning ? Locale.Locale.ONLINE : Locale.Locale.OFFLINE, ConsoleHelper.ToFriendlyName(monitor.EventTypes));
            }
        }

        /// <summary>
        /// Prints the help.
        /// </summary>
        /// <param name="help">The help text.</param>
        [Empty]
        [Help]
        public static void Help(string help)
        {
            Console.WriteLine(help);
        }

        /// <summary>
        /// Prints that the parameters are invalid, then the help.
        /// </summary>
        /// <param name="help">The help text.</param>
        [Error]
        public static void Error(string help)
        {
            Console.WriteLine(Locale.Locale.INVALID_PARAMETERS);
            Console.WriteLine(help);
        }
    }
}
