/*
 * Console entry point. Main runs the initializers, hooks process-wide handlers for unhandled and
 * unobserved task exceptions, sets the window title and width, and prints the title between two
 * rule lines. It then derives an instance name, configures logging with it, and hands the
 * arguments to CLAP's Parser only when the service-state check passes. Numbers and strings come
 * from ConstantTable and StringKeyTable by key.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading.Tasks;
using CLAP;
namespace ConsoleHost
{
	public static class Program
	{
		internal static readonly object SyncRoot = new();
		private static void Main(string[] args)
		{
			StartupInitializer.Initialize();
			ModuleInitializer.Run();
			// The handlers are hooked right after the initializers, so failures later in Main
			// reach the error logger.
			AppDomain
				.CurrentDomain
				.UnhandledException +=
				OnUnhandledException;
			TaskScheduler
				.UnobservedTaskException +=
				OnUnobservedTaskException;
			InstanceHolder30.Invoke();
			
			var title =
				EndpointUriBuilder.Build(
					string.Empty.PadLeft(ConstantTable.Get(284)),
					InstanceHolder17.Invoke(),
					StringKeyTable.Get(1282),
					Assembly
						.GetEntryAssembly()
						.GetName()
						.Version
						.ToString());
			
			Console.Title = title;
			
			// Setting WindowWidth throws ArgumentOutOfRangeException, which is an
			// ArgumentException, when the value exceeds the largest width the screen allows; the
			// catch prints a warning and keeps the current width.
			try
			{
				Console
					.WindowWidth = ConstantTable.Get(288);
			}
			catch (ArgumentException)
			{
				Console
					.WriteLine(ConsoleWidthWarning.Invoke());
			}
			
			// PadLeft on an empty string yields that many fill characters, so a window 120 columns
			// wide gives a rule 120 minus the table value long; a negative count makes PadLeft
			// throw.
			Console
				.WriteLine(string
					.Empty
					.PadLeft(
						Console.WindowWidth - 
						ConstantTable.Get(292),
						(char)ConstantTable.Get(296)));
			
			Console.WriteLine(title);
			
			Console
				.WriteLine(string
					.Empty
					.PadLeft(
						Console.WindowWidth - 
						ConstantTable.Get(300),
						(char)ConstantTable.Get(304)));
			
			var basePath =
				ExecutablePathProvider.Invoke();
			
			var separators =
				CharArrayFactory
					.Create(ConstantTable.Get(308));
			
			separators[ConstantTable.Get(312)] = 
				(char)ConstantTable.Get(316);
			
			// The instance name is the last segment of the executable path after splitting on the
			// separator array, with two substrings each replaced by the same key string.
			var instanceName = basePath
				.Split(separators)
				.Last()
				.Replace(StringKeyTable.Get(1289), 
					StringKeyTable.Get(1292))
				.Replace(StringKeyTable.Get(1295), 
					StringKeyTable.Get(1292));
			
			// If any argument matches the prefix predicate, an alternate name replaces the one
			// taken from the path; a null args array skips the check.
			if (args is not null)
				if (Enumerable.Any(args, 
					    Predicates.CachedPrefixPredicate ??
					    	(Predicates.CachedPrefixPredicate = Predicates.Instance.MatchesPrefix)))
					instanceName = 
						AlternateNameProvider.Invoke();
			
			LogConfigurator
				.Invoke(
					InstanceHolder15.Invoke(
						InstanceHolder43.Invoke(instanceName)));
			
			// Commands run only when the service-state check succeeds; otherwise a message naming
			// the value from InstanceHolder17 is printed.
			if (
				InstanceHolder38
					.Invoke(
						ServiceStateProvider.Invoke(), 
						ConstantTable.Get(320)))
			{
				Parser
					.Run<SyroNor.DirectoryMonitor.Console.Commands>(args);
			}
			else
			{
				Console
					.WriteLine(
						ServiceMissingMessage.Invoke(),
						InstanceHolder17.Invoke());
			}
			
			// Under a debugger, the window stays open until a key is pressed.
			if (Debugger.IsAttached)
			{
				Console
					.ReadKey();
			}
		}
		private static void OnUnhandledException(
			object sender, UnhandledExceptionEventArgs eventArgs)
		{
			ErrorLogger2.Invoke(
				ExceptionCast.Cast(
					eventArgs.ExceptionObject), 
				StringKeyTable.Get(1298),
				ArrayFactory.Create(
					ConstantTable.Get(324)));
			// When the runtime is terminating, a termination message is also passed to
			// InstanceHolder31 after logging.
			if (eventArgs.IsTerminating)
				InstanceHolder31.Invoke(TerminationMessage.Invoke());
			
			var managementException = ManagementExceptionCast.Cast(eventArgs.ExceptionObject);
			
			if (managementException is not null)
			{
				ManagementStatus errorCode = managementException.ErrorCode;
			
				ConstantTable.Get(328);
			}
		}
		private static void OnUnobservedTaskException(
			object sender, 
			UnobservedTaskExceptionEventArgs eventArgs)
		{
			ErrorLogger2.Invoke(eventArgs.Exception,
				StringKeyTable.Get(1395), ArrayFactory.Create(
				ConstantTable.Get(332)));
			// Marking the exception observed after logging keeps the runtime's
			// unobserved-exception policy from escalating it.
			eventArgs.SetObserved();
		}
		
		/// <summary>
		/// Holds the argument predicate; Instance is produced by PredicatesFactory rather than the
		/// public constructor.
		/// </summary>
		[Serializable]
		internal sealed class Predicates
		{
			/// <summary>
			/// Filled on first use in Main, so one delegate over Instance.MatchesPrefix is created
			/// and reused by later evaluations.
			/// </summary>
			public static Func<string, bool> CachedPrefixPredicate;
			public static readonly Program.Predicates Instance = PredicatesFactory.Invoke();
			public Predicates() {}
			/// <summary>
			/// Strips leading characters from a table-chosen set, then tests whether the rest
			/// starts with a key string, using a StringComparison mode read from the table.
			/// </summary>
			internal bool MatchesPrefix(string argument)
			{
				var trimChars =
					CharArrayFactory.Create(ConstantTable.Get(912));
				trimChars[ConstantTable.Get(916)] = 
					(char)ConstantTable.Get(920);
				
				trimChars[ConstantTable.Get(924)] = 
					(char)ConstantTable.Get(928);
				
				string trimmed = argument.TrimStart(trimChars);
				
				return trimmed.StartsWith(
					StringKeyTable.Get(4164),
					(StringComparison)ConstantTable.Get(932)
				);
			}
		}
	}
}
