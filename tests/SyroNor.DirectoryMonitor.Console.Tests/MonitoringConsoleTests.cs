/*
 * Drives MonitoringConsole and MonitorManager against real folders under a temporary directory.
 * Settings are written as XML, and private members are called by reflection. Results are read from
 * the captured console output, the log lines and the ConsoleEvents.log file that the console
 * writes. File system events arrive asynchronously, so assertions on them poll with WaitFor. One
 * test instead starts the built executable under mono to check how the monitor verb ends.
 */
namespace SyroNor.DirectoryMonitor.Console.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using SyroNor.Core.Plugin;
    using SyroNor.DirectoryMonitor.Common;
    using Xunit;

    public class MonitoringConsoleTests
    {
        /// <summary>
        /// Every settings entry in these tests asks for all four file events.
        /// </summary>
        private const string FileEvents = "Created, Changed, Deleted, Renamed";

        [Fact]
        public void MonitorVerbOfThisUnsignedBuildIsRefusedByTheRegistrationCheck()
        {
            var executable = typeof(Commands).Assembly.Location;
            // The monitor verb runs in its own process so that its exit code and complete output
            // can be checked. Standard input is redirected so the test can close it at once.
            var start = new ProcessStartInfo("mono", "\"" + executable + "\" monitor")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };

            using (var process = Process.Start(start))
            {
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                // Reading the output to its end before WaitForExit keeps the child from blocking
                // on a full output pipe while the test waits for it to exit.
                process.WaitForExit();

                Assert.Equal(1, process.ExitCode);
                Assert.Contains("This copy is not registered", output);
                // Once registration is refused, no monitors may have been loaded.
                Assert.DoesNotContain("Loaded", output);
            }
        }

        [Fact]
        public void LoadingStartsTheExistingFolderWarnsOfTheMissingOneAndReportsFileEvents()
        {
            using (var support = new TestSupport())
            {
                // Only "watched" is created, and "missing" stays absent, so loading starts one
                // monitor and warns about the other.
                var watched = Directory.CreateDirectory(Path.Combine(support.Folder, "watched")).FullName;
                var missing = Path.Combine(support.Folder, "missing");
                var file = Path.Combine(watched, "a.txt");
                TestSupport.WriteSettings(support.Folder, FileEvents, watched, missing);

                using (var console = new MonitoringConsole(support.Folder))
                {
                    TestSupport.CallPrivate(console, "LoadMonitors", true);

                    // Both entries count as loaded, even though only one of the paths exists.
                    Assert.True(support.Logged("Loaded 2 monitor(s) from settings file " + Path.Combine(support.Folder, "MonitoringSettings.xml")));
                    Assert.True(support.Logged("Started monitor for path '" + watched + "'."));
                    Assert.True(support.Logged("Path '" + missing + "' is not available"));

                    // Each step waits for its own printed line before the next file operation, so
                    // the three event types are checked one at a time.
                    File.WriteAllText(file, "1");
                    TestSupport.WaitFor(() => support.Output.Contains("Created " + file + Environment.NewLine), "the created file");
                    File.AppendAllText(file, "2");
                    TestSupport.WaitFor(() => support.Output.Contains("Changed " + file + Environment.NewLine), "the changed file");
                    File.Delete(file);
                    TestSupport.WaitFor(() => support.Output.Contains("Deleted " + file + Environment.NewLine), "the deleted file");

                    console.Stop();
                }

                // The saved log is read only after Stop and disposal. Each saved line ends with a
                // tab, the event type, a tab and the path.
                var saved = File.ReadAllLines(Path.Combine(support.Folder, "ConsoleEvents.log"));
                Assert.Contains(saved, line => line.EndsWith("\tCreated\t" + file, StringComparison.Ordinal));
                Assert.Contains(saved, line => line.EndsWith("\tDeleted\t" + file, StringComparison.Ordinal));
            }
        }

        [Fact]
        public void OnlyFileEventsArePrintedAndSavedAndARepeatOnlyOnce()
        {
            using (var support = new TestSupport())
            {
                var file = Path.Combine(support.Folder, "a.txt");

                using (var console = new MonitoringConsole(support.Folder))
                {
                    // OnMonitoringEvent is invoked directly with a null sender, so no settings
                    // file or watcher is needed.
                    TestSupport.CallPrivate(console, "OnMonitoringEvent", null, new MonitoringEventArgs(MonitoringEventTypes.Changed, file));
                    // This second, identical Changed event for the same file must not be printed
                    // or saved again.
                    TestSupport.CallPrivate(console, "OnMonitoringEvent", null, new MonitoringEventArgs(MonitoringEventTypes.Changed, file));
                    TestSupport.CallPrivate(console, "OnMonitoringEvent", null, new MonitoringEventArgs(MonitoringEventTypes.PausedAll, file));
                }

                // PausedAll is not a file event, so the output holds just the one Changed line,
                // and the log file holds exactly one line.
                Assert.Equal("Changed " + file + Environment.NewLine, support.Output);
                Assert.Single(File.ReadAllLines(Path.Combine(support.Folder, "ConsoleEvents.log")));
            }
        }

        [Fact]
        public void EditingTheSettingsFileReloadsTheMonitors()
        {
            using (var support = new TestSupport())
            {
                TestSupport.WriteSettings(support.Folder, FileEvents, support.Folder);

                using (var console = new MonitoringConsole(support.Folder))
                {
                    TestSupport.CallPrivate(console, "LoadMonitors", true);
                    // Rewriting the file with a second path is the only trigger here: nothing is
                    // called, and the test waits for the reload to be logged.
                    TestSupport.WriteSettings(support.Folder, FileEvents, support.Folder, Path.Combine(support.Folder, "other"));

                    TestSupport.WaitFor(() => support.Logged("Loaded 2 monitor(s)"), "the reload");
                    Assert.Equal(2, ((MonitorManager)TestSupport.GetPrivate(console, "monitorManager")).Monitors.Count());
                }
            }
        }

        [Fact]
        public void AvailabilityCheckStartsTheMonitorWhoseFolderHasComeBack()
        {
            using (var support = new TestSupport())
            {
                var missing = Path.Combine(support.Folder, "missing");
                TestSupport.WriteSettings(support.Folder, FileEvents, missing);

                using (var console = new MonitoringConsole(support.Folder))
                {
                    TestSupport.CallPrivate(console, "LoadMonitors", true);
                    var monitor = ((MonitorManager)TestSupport.GetPrivate(console, "monitorManager")).Monitors.Single();
                    // A monitor whose folder is absent is still loaded, but it is not monitoring.
                    Assert.False(monitor.IsMonitoring);

                    Directory.CreateDirectory(missing);
                    // CheckAvailability is called directly rather than waiting for the console to
                    // run it.
                    TestSupport.CallPrivate(console, "CheckAvailability");

                    Assert.True(monitor.IsMonitoring);
                    Assert.True(support.Logged("Path '" + missing + "' is available again"));
                }
            }
        }

        [Fact]
        public void WatcherErrorStopsTheMonitorReachesTheErrorHandlerAndChecksAvailability()
        {
            using (var support = new TestSupport())
            {
                var errors = new List<PluginErrorEventArgs>();
                var checks = 0;
                // The manager is used without a console. Its last callback counts availability
                // checks, and the other callback does nothing.
                var manager = new MonitorManager(new PathHelper(support.Folder), () => { }, () => checks++);
                TestSupport.WriteSettings(support.Folder, FileEvents, support.Folder);
                // Load takes an event handler and an error handler, and only the errors are
                // collected.
                var monitor = manager.Load((sender, e) => { }, (sender, e) => errors.Add(e)).Single();
                Assert.True(monitor.StartMonitoring());

                var error = new IOException("The folder has gone.");
                var watcher = (FileSystemWatcher)TestSupport.GetPrivate(monitor, "watcher");
                // FileSystemWatcher's non-public OnError is invoked through reflection to raise
                // the watcher's Error event, as if the folder had failed.
                typeof(FileSystemWatcher).GetMethod("OnError", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(watcher, new object[] { new ErrorEventArgs(error) });

                Assert.Same(error, errors.Single().Error);
                Assert.Equal(1, checks);
                Assert.False(monitor.IsMonitoring);

                // Disposing twice checks that a second Dispose does not throw.
                manager.Dispose();
                manager.Dispose();
            }
        }
    }
}
