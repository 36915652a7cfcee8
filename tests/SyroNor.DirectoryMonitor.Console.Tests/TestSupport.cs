[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SyroNor.DirectoryMonitor.Console.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using SyroNor.Core.Logging;
    using Xunit;

    /// <summary>
    /// A temporary folder, the console output and the log lines of one test.
    /// </summary>
    internal sealed class TestSupport : IDisposable
    {
        private readonly TextWriter originalOut = Console.Out;

        private readonly StringWriter output = new StringWriter();

        private readonly TextWriter synchronizedOutput;

        internal TestSupport()
        {
            Folder = Path.Combine(Path.GetTempPath(), "DirectoryMonitorTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            synchronizedOutput = TextWriter.Synchronized(output);
            Console.SetOut(synchronizedOutput);
            Log.LogEvent += OnLogEvent;
        }

        internal string Folder { get; }

        /// <summary>
        /// Gets what the console has printed so far.
        /// </summary>
        internal string Output
        {
            get
            {
                lock (synchronizedOutput)
                {
                    return output.ToString();
                }
            }
        }

        internal List<string> LogLines { get; } = new List<string>();

        /// <summary>
        /// Writes a settings file that names the given folders, each reporting the given types.
        /// </summary>
        internal static void WriteSettings(string folder, string eventTypes, params string[] paths)
        {
            var entries = string.Concat(Array.ConvertAll(paths, path => "<monitor path=\"" + path + "\" events=\"" + eventTypes + "\" />"));

            File.WriteAllText(Path.Combine(folder, "MonitoringSettings.xml"), "<monitors>" + entries + "</monitors>");
        }

        /// <summary>
        /// Calls a private member of an object.
        /// </summary>
        internal static object CallPrivate(object target, string name, params object[] args)
        {
            return target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        /// <summary>
        /// Reads a private field of an object.
        /// </summary>
        internal static object GetPrivate(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>
        /// Waits up to ten seconds for a condition.
        /// </summary>
        internal static void WaitFor(Func<bool> condition, string what)
        {
            var stopwatch = Stopwatch.StartNew();

            while (!condition())
            {
                Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(10), "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        internal bool Logged(string text)
        {
            lock (LogLines)
            {
                return LogLines.Exists(line => line.Contains(text));
            }
        }

        public void Dispose()
        {
            Log.LogEvent -= OnLogEvent;
            Console.SetOut(originalOut);
            Directory.Delete(Folder, true);
        }

        private void OnLogEvent(object sender, LogEventArgs e)
        {
            lock (LogLines)
            {
                LogLines.Add(e.Level + " " + e.Message);
            }
        }
    }
}
