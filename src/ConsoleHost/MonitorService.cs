/*
 * Hosts one folder's monitoring session in a console. The constructor wires a path helper, an
 * events manager, a monitor manager and a control host that listens on a private MSMQ queue. Start
 * loads the monitoring plugins, enumerates each one once, opens the listener and starts a
 * repeating timer. Each timer tick, and each timeout callback from the manager, runs the manager's
 * processing pass and rearms the timer until IsDisposed is set. Plugin events go through the
 * events manager and are printed in colour under Program.SyncRoot, the lock that plugin error
 * output also uses.
 */
using CLAP;
using SyroNor.Core.Logging;
using SyroNor.Core.Monitoring;
using SyroNor.Core.Plugin;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.DirectoryMonitor.Common.Communication;
using SyroNor.DirectoryMonitor.WCF.Contracts;
using SyroNor.Utility;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Timers;
using System.Text;
using System.Threading.Tasks;

namespace ConsoleHost
{
	public sealed class MonitorService : IDisposable
	{
		/// <summary>
		/// Timer interval in milliseconds; it is static, so every instance ticks at the same rate.
		/// </summary>
		static double TimeOut = 164.56d;
		readonly string CurrentMonitoringFolderPath;
		readonly PathHelper FileSystemPaths;
		readonly MonitorManager MonitoringManager;
		readonly EventsManager MediaEventsManager;
		readonly MonitoringControlHost MonitoringService;
		readonly Timer ProcessingTimer;
		/// <summary>
		/// Set first in Dispose; the timer handler reads it to stop further passes and rearming.
		/// </summary>
		bool IsDisposed;

		public MonitorService(string monitoringFolderPath)
		{
			ProcessingTimer = new Timer(TimeOut);

			CurrentMonitoringFolderPath = monitoringFolderPath;
			FileSystemPaths = new PathHelper(CurrentMonitoringFolderPath);
			MediaEventsManager = new EventsManager(FileSystemPaths);
			// The manager gets two callbacks: one reloads and re-enumerates plugins after an
			// enumeration error, and the other runs a processing pass at once when its timeout
			// expires.
			MonitoringManager = new MonitorManager(FileSystemPaths, OnEnumerateFileSystemError, OnProcessTimeoutExpired);
			// string.Format puts the folder path into any {0} in the queue name, so the queue
			// address can differ per folder.
			MonitoringService = new MonitoringControlHost(
				string.Format("Net.Msmq://localhost/Private/" + PackageInfo.PublicMessageQueueName, CurrentMonitoringFolderPath),
				MonitoringManager);

			ProcessingTimer.AutoReset = true;
			ProcessingTimer.Elapsed += OnProcessingTimerElapsed;
		}

		public void Dispose()
		{
			// Later calls do nothing once IsDisposed is set.
			if (!IsDisposed)
			{
				IsDisposed = true; //This makes the monitoring and processing logic stop.

				// Teardown goes listener, timer, monitor manager, then events manager, so the
				// inputs stop before the managers they call into are disposed.
				if (MonitoringService != null)
				{
					MonitoringService.SafeDispose();
				}

				if (ProcessingTimer != null)
				{
					ProcessingTimer.Dispose();
				}

				if (MonitoringManager != null)
				{
					MonitoringManager.SafeDispose();
				}

				if (MediaEventsManager != null)
				{
					MediaEventsManager.SafeDispose();
				}
			}
		}

		public void Start()
		{
			"Staring...".WriteSourceLine();

			// The elapsed time is printed in seconds rounded to four places, so 1.234567 s shows
			// as 1.2346.
			Stopwatch Timing = Stopwatch.StartNew();

			try
			{
				// Plugins load and enumerate before the listener and timer start, so neither a
				// command nor a tick reaches the manager before its monitors exist.
				LoadPlugins(EnumerateFilesOnceAtStartup: true);

				MonitoringService.StartListening();

				ProcessingTimer.Start();
			}
			catch (Exception ex)
			{
				// Failures are logged under the start category and rethrown, so the caller sees
				// that start failed.
				ex.LogException(Resources.UnableToStartMonitoringLogCategory);

				throw;
			}

			("Started." + FormatConstants.NewLine +
				"Startup time: [{0}]" + FormatConstants.NewLine +
				"Monitoring Path: [{1}]" + FormatConstants.NewLine +
				"Version [{2}] [{3}]" + FormatConstants.NewLine +
				"Machine Name [{4}]" + FormatConstants.NewLine +
				"Operating System [{5}]" + FormatConstants.NewLine +
				"{6}")
				.WriteSourceLine(
				Math.Round(Timing.Elapsed.TotalSeconds, 4),
				CurrentMonitoringFolderPath,
				Assembly.GetEntryAssembly().GetName().Version.ToString(),
				Environment.Is64BitProcess ? "64bit" : "32bit",
				Environment.MachineName,
				Environment.OSVersion.VersionString,
				Environment.NewLine);
		}

		public void Process()
		{
			Resources.RunningLogCategory.WriteSourceLine();

			try
			{
				// After logging the running category, this runs the full Dispose teardown and does
				// no processing of its own; any failure is logged and rethrown.
				Dispose();
			}
			catch (Exception ex)
			{
				ex.LogException(Resources.UnableToStopMonitoringLogCategory);

				throw;
			}
		}

		void OnProcessingTimerElapsed(object sender, EventArgs e)
		{
			// IsDisposed is checked before and after the pass because Dispose may run while
			// SafeInvoke is in progress; the second check keeps a disposed timer from being
			// started again.
			if (!IsDisposed)
			{
				try
				{
					MonitoringManager.SafeInvoke();
				}
				finally
				{
					if (!IsDisposed)
					{
						// This sits in finally, so the timer is rearmed even when the pass throws,
						// and the exception still propagates afterwards.
						ProcessingTimer.Start();
					}
				}
			}
		}

		void LoadPlugins(Boolean EnumerateFilesOnceAtStartup)
		{
			try
			{
				// Each loaded monitor receives this class's event and plugin-error callbacks and
				// is echoed to the console.
				foreach (var Monitor in MonitoringManager.LoadFileSystemMonitoringPlugins(OnFileSystemMonitorEvent, OnPluginError))
				{
					Console.WriteLine(Resources.MonitorLoaded, Monitor);
				}
			}
			catch (ReflectionTypeLoadException rtEx)
			{
				// Only ReflectionTypeLoadException is caught. Its LoaderExceptions can hold null
				// entries, which are skipped, and the rest are joined one per line into the log
				// entry; the method then goes on to report and enumerate whatever monitors the
				// manager holds.
				var LoaderExceptions = new StringBuilder();

				foreach (var rtex in rtEx.LoaderExceptions)
				{
					if (rtex != null)
					{
						LoaderExceptions.AppendLine(rtex.ToString());
					}
				}

				rtEx.LogException(Resources.PluginsNotLoaded, LoaderExceptions.ToString());
			}
			
			(Resources.RegisteredPluginsCount + FormatConstants.NewLine+
			Resources.RegisteredFolder)
			.WriteSourceLine(MonitoringManager.Count(), FileSystemPaths);

			if (EnumerateFilesOnceAtStartup)
			{
				// Monitors are enumerated concurrently and ForEach returns only when all have
				// finished; a false result is logged rather than thrown.
				Parallel.ForEach(MonitoringManager, Monitor =>
				{
					if (Monitor.EnumerateFileSystem())
					{
						Resources.MonitorEnumerated.WriteSourceLine(Monitor);
					}
					else
					{
						Resources.MonitorEnumerationFailed.WriteLogLine(Monitor, 0d);
					}
				});
			}
		}

		void OnFileSystemMonitorEvent(object sender, MonitoringEventArgs e)
		{
			if(!e.IsArgumentNull(EventArgumentNames.MonitoringEvent))
			{
				// Handle's result is stored on the event args before IsDisplayable and the type
				// switch read them.
				bool IsMediaAddedEvent = MediaEventsManager.Handle(e);
				e.SetMediaAdded(IsMediaAddedEvent);

				if (MediaEventsManager.IsDisplayable(e))
				{
					// The lock keeps this multi-part coloured write from interleaving with other
					// writers that use Program.SyncRoot, such as plugin error output.
					lock(Program.SyncRoot)
					{
						Console.ResetColor();
						
						// Types without a case keep the default colour set by ResetColor.
						switch (e.MonitoringEventType)
						{
							case MonitoringEventTypes.MediaAdded:
								Console.ForegroundColor = ConsoleColor.DarkMagenta;
								break;
							case MonitoringEventTypes.Information:
							case MonitoringEventTypes.InformationOver:
								Console.ForegroundColor = ConsoleColor.Gray;
								break;
							case MonitoringEventTypes.Error:
								Console.ForegroundColor = ConsoleColor.Red;
								break;
							case MonitoringEventTypes.InformationStart:
								Console.ForegroundColor = ConsoleColor.DarkGreen;
								break;
							case MonitoringEventTypes.Debug:
								Console.ForegroundColor = ConsoleColor.DarkRed;
								break;
							case MonitoringEventTypes.Warning:
								Console.ForegroundColor = ConsoleColor.Yellow;
								break;
						}

						String ResultText = e.ToString();

						// The text is split at the first FormatConstants.NewLine, so for "Added
						// a.jpg", a newline, then "detail", the head "Added a.jpg" takes the type
						// colour and the newline plus "detail" is gray. Without that newline,
						// IndexOf returns -1 and Substring throws.
						Console.Write(ResultText.Substring(0, ResultText.IndexOf(FormatConstants.NewLine, StringComparison.Ordinal)));

						Console.ResetColor();

						Console.ForegroundColor = ConsoleColor.DarkGray;

						Console.Write(ResultText.Substring(ResultText.IndexOf(FormatConstants.NewLine, StringComparison.Ordinal)));
					}
				}
			}
		}

		void OnPluginError(object sender, PluginErrorEventArgs e)
		{
			// After logging, the handler prints its own call stack from Environment.StackTrace in
			// dark red, not the exception's trace, and then the exception message.
			e.PluginException.LogException(Resources.UnableToLoadMonitorLogCategory);

			lock(Program.SyncRoot)
			{
				Console.ForegroundColor = ConsoleColor.DarkRed;
				Console.WriteLine(System.Environment.StackTrace);
				Console.ResetColor();
				Console.WriteLine(Resources.LocationFormat, e.PluginException.Message);
			}
		}

		void OnEnumerateFileSystemError()
		{
			// Reruns the full plugin load and a startup-style enumeration whenever the manager
			// reports an enumeration error.
			LoadPlugins(EnumerateFilesOnceAtStartup: true);
		}

		void OnProcessTimeoutExpired()
		{
			// Runs a processing pass outside the timer's schedule; that pass rearms the timer in
			// its finally block, just as a tick does.
			OnProcessingTimerElapsed(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Accepts a string and stores nothing; applying it only records the argument in metadata.
	/// </summary>
	internal class AssemblyInfoAttribute : Attribute
	{
		public AssemblyInfoAttribute(string str)
		{
		}
	}
}
