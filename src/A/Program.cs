/*
 * Console entry point and its helpers. Main installs global exception handlers, configures and
 * registers the Exceptionless client, sets up the console title and width, picks the user name
 * that scopes proxy settings, and runs the CLAP command parser only when the check through HLQ.T
 * passes. The ConsoleHelper methods relaunch elevated when a service is registered, probe three
 * named-pipe control hosts in fixed order for monitor data, and print colored log lines under
 * Program.ConsoleLock. The three Localized attributes feed CLAP help text from a ResourceManager.
 * Defining CODE_ANALYSIS keeps the SuppressMessage attributes, which are conditional on that
 * symbol, in the compiled assembly.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Resources;
using System.ServiceModel;
using System.Threading.Tasks;
using CLAP;
using SyroNor.Core.Logging;
using SyroNor.Core.Plugin;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.DirectoryMonitor.Common.Communication;
using SyroNor.DirectoryMonitor.Console;
using SyroNor.DirectoryMonitor.Service;
using SyroNor.Utility;
using Exceptionless;

namespace A
{
    static class ConsoleHelper
    {
        /// <summary>
        /// If the named service exists, relaunches elevated and, on success, sends a service
        /// command and starts the heartbeat; an InvalidOperationException leads to uninstalling the
        /// service when already elevated, or to an elevated relaunch when not.
        /// </summary>
        internal static bool HandleInstalledService(string serviceName)
        {
            // Arguments after the program path are joined unquoted, with VUN.T(618) as the
            // separator.
            string arguments = string.Join(VUN.T(618), Environment.GetCommandLineArgs().Skip(BUN.T(184)));

            bool restarted;

            try
            {
                if (ServiceHelper.ServiceExists(serviceName))
                {
                    // The relaunch result becomes 1 or 0 and is compared with BUN.T(188); that
                    // comparison, not RestartElevated's bool itself, decides restarted.
                    restarted = (UacHelper.RestartElevated(arguments) ? 1 : 0) == BUN.T(188);

                    if (restarted)
                    {
                        ServiceHelper.SendServiceCommand(serviceName, BUN.T(192));
                        ServiceHelper.StartServiceHeartbeat(serviceName);
                    }

                    return restarted;
                }
            }
            catch (InvalidOperationException e)
            {
                // Any InvalidOperationException from the try block, including one from the
                // relaunch or the service calls, is logged and handled here.
                Log.Error(VUN.T(981), new[] { e });

                if (UacHelper.IsProcessElevated())
                {
                    Log.Warn(VUN.T(1092));
                    ServiceHelper.StopServiceHeartbeat();

                    var _ = string.Empty;

                    // The variable _ receives Uninstall's result message, which is logged only
                    // when non-empty.
                    DirectoryMonitorServiceInstaller.Uninstall(serviceName, out _);

                    if (!string.IsNullOrEmpty(_))
                    {
                        Log.Info(_);
                    }

                    // This return and those below come from comparing BUN.T results, not from
                    // literal true or false.
                    return BUN.T(204) != 0;
                }
                else
                {
                    return (UacHelper.RestartElevated(arguments) ? 1 : 0) == BUN.T(208);
                }
            }

            return BUN.T(212) != 0;
        }

        /// <summary>
        /// A null channel or EndpointNotFoundException yields the BUN.T(224) comparison result;
        /// other Ping exceptions propagate to the caller, where Use handles them.
        /// </summary>
        internal static bool IsHostReachable(IMonitoringControlService service, MonitoringControlHostType hostType)
        {
            if (service != null)
            {
                try
                {
                    return service.Ping();
                }
                catch (EndpointNotFoundException e)
                {
                    Log.Warn(e, VUN.T(1390), new object[] { hostType });
                }
            }

            return BUN.T(224) != 0;
        }

        /// <summary>
        /// Closes the client after action succeeds and aborts it on any exception;
        /// CommunicationException and TimeoutException are logged and swallowed, others logged and
        /// rethrown. A null client skips action entirely.
        /// </summary>
        internal static void Use<T>(T client, Action<T> action) where T : ICommunicationObject
        {
            if (client != null)
            {
                try
                {
                    action(client);
                    // Close sits inside the try, so a failing Close also ends in Abort.
                    client.Close();
                }
                catch (CommunicationException e)
                {
                    Log.Warn(e, VUN.T(1465), CUN.T(BUN.T(228)));
                    client.Abort();
                }
                catch (TimeoutException e)
                {
                    Log.Warn(e, VUN.T(1465), CUN.T(BUN.T(232)));
                    client.Abort();
                }
                catch (Exception e)
                {
                    Log.Error(e, VUN.T(1465), CUN.T(BUN.T(236)));
                    client.Abort();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns null when no host answers, or when a communication or timeout failure is
        /// swallowed by Use before monitorData is set.
        /// </summary>
        internal static IEnumerable<MonitoringControlData> GetMonitorData(string userName)
        {
            IMonitoringControlService service = null;
            IEnumerable<MonitoringControlData> monitorData = null;

            Use(new ChannelFactory<IMonitoringControlService>(new NetNamedPipeBinding((NetNamedPipeSecurityMode)BUN.T(240))), factory =>
            {
                // Each address concatenates VUN.T(3969), a host type, VUN.T(4046) and userName;
                // the three channels differ only in host type.
                var h1 = factory.CreateChannel(new EndpointAddress(VUN.T(3969) + (MonitoringControlHostType)BUN.T(892) + VUN.T(4046) + userName));
                var h2 = factory.CreateChannel(new EndpointAddress(VUN.T(3969) + (MonitoringControlHostType)BUN.T(916) + VUN.T(4046) + userName));

                var h3 = factory.CreateChannel(new EndpointAddress(VUN.T(3969) + (MonitoringControlHostType)BUN.T(940) + VUN.T(4046) + userName));

                // The first host that answers Ping is used, in the order h1, h2, h3; later ones
                // are not pinged.
                if (IsHostReachable(h1, (MonitoringControlHostType)BUN.T(952)))
                {
                    service = h1;
                }
                else if (IsHostReachable(h2, (MonitoringControlHostType)BUN.T(956)))
                {
                    service = h2;
                }
                else if (IsHostReachable(h3, (MonitoringControlHostType)BUN.T(960)))
                {
                    service = h3;
                }

                if (service != null)
                {
                    monitorData = service.GetMonitorData();
                }
            });

            return monitorData;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)", Justification = "Colon separator.")]
        internal static void OnLogMessage(object sender, LogEventArgs e)
        {
            // Program.ConsoleLock keeps one entry's colored level name and its message together
            // when several threads log.
            lock (Program.ConsoleLock)
            {
                // Resetting first means a level with no case keeps the default color rather than
                // the previous one.
                Console.ResetColor();

                switch (e.Level)
                {
                    case LogLevel.Fatal:
                        Console.ForegroundColor = (ConsoleColor)BUN.T(248);
                        break;
                    case LogLevel.Error:
                        Console.ForegroundColor = (ConsoleColor)BUN.T(252);
                        break;
                    case LogLevel.Warn:
                        Console.ForegroundColor = (ConsoleColor)BUN.T(256);
                        break;
                    case LogLevel.Debug:
                        Console.ForegroundColor = (ConsoleColor)BUN.T(260);
                        break;
                    case LogLevel.Info:
                        Console.ForegroundColor = (ConsoleColor)BUN.T(264);
                        break;
                    case LogLevel.Trace:
                        Console.ForegroundColor = (ConsoleColor)BUN.T(268);
                        break;
                }

                // Only the uppercase level name is colored; the message line is built by IUN.T
                // from VUN.T(690) and the message.
                Console.Write(e.Level.ToString().ToUpperInvariant());
                Console.ResetColor();
                Console.WriteLine(IUN.T(VUN.T(690), e.Message));
            }
        }

        /// <summary>
        /// Swaps each of five enum names in the ToString text for a VUN.T string by substring
        /// replacement; names not in the chain stay as they are.
        /// </summary>
        internal static string FormatEventType(MonitoringEventTypes eventType)
        {
            return eventType.ToString().Replace(((MonitoringEventTypes)BUN.T(272)).ToString(), VUN.T(1506)).Replace(((MonitoringEventTypes)BUN.T(276)).ToString(), VUN.T(1509)).Replace(((MonitoringEventTypes)BUN.T(280)).ToString(), VUN.T(1512)).Replace(((MonitoringEventTypes)BUN.T(284)).ToString(), VUN.T(1515)).Replace(((MonitoringEventTypes)BUN.T(288)).ToString(), VUN.T(1518));
        }
    }

	/// <summary>Specifies a alternative resource key for a specific method argument.</summary>
	[AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
	sealed class LocalizedDescriptionAttribute : DescriptionAttribute {
		static readonly ResourceManager Manager = new ResourceManager(VUN.T(1521), typeof(LocalizedDescriptionAttribute).Assembly);

		readonly string description = string.Empty;

		/// <summary>Initializes a new instance of the <see cref="LocalizedDescriptionAttribute"/> class.</summary>
		/// <param name="resourceKey">The Resource Manager Key.</param>
		public LocalizedDescriptionAttribute(string resourceKey)
            : base(resourceKey)
		{
			// The key is resolved once, with the culture current at construction;
			// ResourceManager.GetString returns null for a missing key, and that null is what
			// Description then returns.
			description = Manager.GetString(resourceKey, CultureInfo.CurrentCulture);
		}

		/// <summary>Gets the description stored in this attribute.</summary>
		/// <returns>The description stored in the attribute.</returns>
		/// <docid>System.ComponentModel.DescriptionAttribute.Description</docid>
		public override string Description
		{
			get { return description; }
		}
	}

	/// <summary>
	/// Specifies the method used for executing a console command.
	/// </summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
	sealed class LocalizedVerbAttribute : VerbAttribute {
		static readonly ResourceManager Manager = new ResourceManager(VUN.T(1521), typeof(LocalizedVerbAttribute).Assembly);

		/// <summary>Gets or sets the description resource key.</summary>
		/// <value>The description resource key.</value>
		public string DescriptionResourceKey { get; set; }

		/// <summary>Gets the Verb description.</summary>
		/// <value>The description.</value>
		public override string Description
		{
			get
			{
				// Looked up on every read, so a later culture change shows in help output; with no
				// key the base VerbAttribute description is used.
				if (!string.IsNullOrEmpty(DescriptionResourceKey))
				{
					return Manager.GetString(DescriptionResourceKey, CultureInfo.CurrentCulture);
				}

				return base.Description;
			}
		}
	}

	/// <summary>
	/// Specifies the method used for executing a console command.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
	sealed class LocalizedGlobalAttribute : GlobalAttribute {
		static readonly ResourceManager Manager = new ResourceManager(VUN.T(1521), typeof(LocalizedGlobalAttribute).Assembly);

		/// <summary>Gets or sets the description resource key.</summary>
		/// <value>The description resource key.</value>
		public string DescriptionResourceKey { get; set; }

		/// <summary>Gets the Global description.</summary>
		/// <value>The description.</value>
		public override string Description
		{
			get
			{
				// A non-empty key is looked up in the current culture on each read; otherwise the
				// base GlobalAttribute description is returned.
				if (!string.IsNullOrEmpty(DescriptionResourceKey))
				{
					return Manager.GetString(DescriptionResourceKey, CultureInfo.CurrentCulture);
				}

				return base.Description;
			}
		}
	}

    /// <summary>Console main entry point class.</summary>
    public static class Program
    {
        /// <summary>
        /// Shared console lock; ConsoleHelper.OnLogMessage takes it before writing.
        /// </summary>
        internal static readonly object ConsoleLock = new object();

        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)", Justification = "Product name and version, will not be translated.")]
        static void Main(string[] args)
        {
            KUN.YT();

            WUN.ck();

			// Handlers are attached before Exceptionless setup and command parsing, so failures in
			// those steps reach them.
			AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            // Exceptionless settings are read from attributes on the assembly of the type WAN.T()
            // returns, then the client is registered.
            ExceptionlessClient.Default.Configuration.ReadFromAttributes(new[] { Type.GetTypeFromHandle(WAN.T()).Assembly });

            ExceptionlessClient.Default.Register();

            CheckForClickOnce();

            HLQ.T(PathHelper.UnlockKeysFile);

            // YAN.T builds the title from BUN.T(300) spaces (string.Empty.PadLeft(n) yields n
            // spaces), the product name, VUN.T(1532) and the entry assembly's version.
            var title = YAN.T(string.Empty.PadLeft(BUN.T(300)), ProductInfo.ProductName, VUN.T(1532), Assembly.GetEntryAssembly().GetName().Version.ToString());

            Console.Title = title;

            try
            {
                // Setting WindowWidth throws ArgumentOutOfRangeException, an ArgumentException,
                // when the width doesn't fit; startup then prints a notice and continues at the
                // current width.
                Console.WindowWidth = BUN.T(304);
            }
            catch (ArgumentException)
            {
                Console.WriteLine(PON.MSG_WINDOW_SIZE);
            }

            // Rule lines use the actual WindowWidth, whether or not the resize succeeded, reduced
            // by BUN.T(308) or BUN.T(316) and filled with a character from BUN.T.
            Console.WriteLine(string.Empty.PadLeft(Console.WindowWidth - BUN.T(308), (char)BUN.T(312)));

            Console.WriteLine(title);

            Console.WriteLine(string.Empty.PadLeft(Console.WindowWidth - BUN.T(316), (char)BUN.T(320)));
            
            string userOrSingleName, currentUserName = IdentityHelper.GetCurrentUserName();

            // The current user name is split on one character and the last piece kept; a name
            // without that character stays whole.
            var userMName = currentUserName.Split(new[] { (char)BUN.T(332) });

            userOrSingleName = userMName.Last<string>();

            var singleUser = false;

            if (args != null)
            {
                // Any argument accepted by IsSingleUserArgument replaces the user name with
                // Constants.SingleUserName; a null args keeps the current user.
                singleUser = args.Any(IsSingleUserArgument);
            }

            if (singleUser)
            {
                userOrSingleName = Constants.SingleUserName;
            }

            // Proxy settings are loaded from that name's PathHelper before any command runs.
            ProxyConfig.Load(new PathHelper(userOrSingleName).ProxySettingsFile);

            // Commands run only when HLQ.T returns true; otherwise PON.MSG_PRO_ONLY is printed
            // with the product name and Main goes on to its closing steps.
            if (HLQ.T(PathHelper.UnlockKeysFile, BUN.T(336)))
            {
                Parser.Run<Commands>(args);
            }
            else
            {
                Console.WriteLine(PON.MSG_PRO_ONLY, ProductInfo.ProductName);
            }

            if (Debugger.IsAttached)
            {
                // Waits for a key when a debugger is attached, keeping the window open.
                Console.ReadKey();
            }

            // Flushes queued Exceptionless events before Main returns.
            ExceptionlessClient.Default.ProcessQueue();
        }

        static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The exception object passes through LAN.T both for logging and for the report.
            Log.Error(LAN.T(e.ExceptionObject), VUN.T(1539), CUN.T(BUN.T(340)));

            if (e.IsTerminating)
            {
                Log.Error(PON.MSG_TERMINATING);
            }

            ManagementException managementException = JAN.T(e.ExceptionObject);

            // A report is submitted unless JAN.T gives a ManagementException whose ErrorCode
            // equals BUN.T(344); a null result always submits.
            if (managementException == null || (int)managementException.ErrorCode != BUN.T(344))
            {
                // The report text includes VUN.T(1693) only when the runtime is terminating.
                ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(), HLQ.T(PathHelper.UnlockKeysFile), IUN.T(VUN.T(1636), e.IsTerminating ? VUN.T(1693) : string.Empty), LAN.T(e.ExceptionObject));
            }
        }

        static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Log.Error(e.Exception, VUN.T(1710), CUN.T(BUN.T(348)));

            // Marking the exception observed keeps the runtime's unobserved-task policy from
            // escalating it; the report is still submitted afterwards.
            e.SetObserved();

            ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(), HLQ.T(PathHelper.UnlockKeysFile), VUN.T(1819), e.Exception);
        }

        static void CheckForClickOnce()
        {
            SUN.T();
        }

        static bool IsSingleUserArgument(string argument)
        {
            // Any run of the BUN.T(364) and BUN.T(372) characters at the start is trimmed before
            // comparing the start with VUN.T(1878) under the StringComparison that BUN.T(376)
            // selects.
            return argument.TrimStart(new[] { (char)BUN.T(364), (char)BUN.T(372) }).StartsWith(VUN.T(1878), (StringComparison)BUN.T(376));
        }
    }
}
