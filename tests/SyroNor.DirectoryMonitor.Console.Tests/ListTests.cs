/*
 * Checks the list verb's report of monitoring hosts. With no host running, the output ends with
 * the not-found message. In the second test, a MonitoringConsole is built on the folder of the
 * Commands assembly, and its monitors are loaded and its control host started through private
 * members. The verb is run while the console is still open. One row per monitor must appear,
 * showing its id, path, online or offline state and event types.
 */
namespace SyroNor.DirectoryMonitor.Console.Tests
{
    using System;
    using System.IO;
    using CLAP;
    using SyroNor.DirectoryMonitor.Common.Communication;
    using Xunit;

    public class ListTests
    {
        [Fact]
        public void ListWithNoRunningHostSaysNoHostWasFound()
        {
            using (var support = new TestSupport())
            {
                Parser.Run<Commands>(new[] { "list" });

                Assert.EndsWith(Locale.Locale.MSG_MONITORING_HOSTS_NOT_FOUND + Environment.NewLine, support.Output);
            }
        }

        [Fact]
        public void ListPrintsTheMonitorsOfTheConsoleHostOfTheSameProcessPath()
        {
            var processPath = Path.GetDirectoryName(typeof(Commands).Assembly.Location);

            using (var support = new TestSupport())
            {
                var missing = Path.Combine(support.Folder, "missing");
                // The first path is the existing test folder and the second is never created, so
                // one row reads online and the other offline.
                TestSupport.WriteSettings(processPath, "Created, PausedForOneHour", support.Folder, missing);

                try
                {
                    using (var console = new MonitoringConsole(processPath))
                    {
                        TestSupport.CallPrivate(console, "LoadMonitors", true);
                        ((MonitoringControlHost)TestSupport.GetPrivate(console, "controlHost")).StartControlHost();

                        Parser.Run<Commands>(new[] { "list" });
                    }
                }
                finally
                {
                    // The settings file is written into the assembly folder, which TestSupport
                    // does not delete, so it is removed here even when an earlier step throws.
                    File.Delete(Path.Combine(processPath, "MonitoringSettings.xml"));
                }

                var output = support.Output;
                Assert.Contains(Locale.Locale.COLUMN_ID, output);
                Assert.Contains(Locale.Locale.COLUMN_TYPES, output);
                // " +" accepts any run of spaces between columns, and only the opening "Created,
                // Pause" of the configured types is required.
                Assert.Matches("1 +" + support.Folder + " +" + Locale.Locale.ONLINE + " +Created, Pause", output);
                Assert.Matches("2 +" + missing + " +" + Locale.Locale.OFFLINE + " +Created, Pause", output);
            }
        }
    }
}
