/*
 * Console entry point that verifies the assembly, installs error reporting, prints a title banner,
 * and runs the command-line parser only when the PaneScope check on the unlock keys file passes.
 * Main keeps a fixed order: the strong-name check comes first so nothing else runs on a failed
 * assembly, the exception handlers are attached before Exceptionless starts, and the proxy
 * settings are loaded before the check. The two exception handlers log each failure and submit it
 * through ExceptionlessHelper.
 */
#define CODE_ANALYSIS
using System;
using System.Linq;
using System.Reflection;
using CLAP;
using SyroNor.Core.Logging;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.Utility;
using Exceptionless;

namespace DirectoryMonitorConsole
{
    public static class ToolbarTypeFileType
    {
        internal static readonly object ConsoleLock = new object();


        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)", Justification = "Product name and version, will not be translated.")]
        private static void Main(string[] args)
        {
            ConfigContextFileType.ResolveAssembly();
            StoreStreamFileType.bp();
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            ExceptionlessClient.Current.UnhandledExceptionReporting += OnUnhandledExceptionReporting;
            ExceptionlessClient.Current.Startup();
           
            PaneScope.DetachIcon(PathHelper.UnlockKeysFile);

            string consoleTitle = StoreOptionsFileType.ExtractActivator(string.Empty.PadLeft(CommandTreeFileType.ExtractActivator(284)), ProductInfo.ProductName, ToolboxLoaderFileType.ExtractActivator(1535), Assembly.GetEntryAssembly().GetName().Version.ToString());

            Console.Title = consoleTitle;

            try
            {
                // Setting the width throws ArgumentException when it exceeds what the screen
                // allows; the program then prints a notice and continues at the current width.
                Console.WindowWidth = CommandTreeFileType.ExtractActivator(288);
            }
            catch (ArgumentException)
            {
                Console.WriteLine(StubResolverFileType.MSG_WINDOW_SIZE);
            }

            // One column short of the window width so the dashes do not wrap onto a second line.
            Console.WriteLine(string.Empty.PadLeft(Console.WindowWidth - 1, '-'));
            Console.WriteLine(consoleTitle);
            Console.WriteLine(string.Empty.PadLeft(Console.WindowWidth - 1, '-'));

            //Get the windows username of logged in user. Since it is return in the format of "Domain\username", get the username only
            string username = IdentityHelper.GetCurrentUserName();
            username = username.Split(new char[] { '\\' }).Last();

            //When run as single user, the username used by the service is SingleUserName.
            //Need to use that username
            if (args != null)
            {
                if (args.Any(IsSingleUserArgument))
                {
                    username = Constants.SingleUserName;
                }
            }

            //The one time the proxy is loaded from the config file within this application is to validate the license
            //This is separate from all other connections that may be made, but ensures the license can be validated
            ProxyConfig.Load(new PathHelper(username).ProxySettingsFile);
            
            // Commands are parsed and run only when this check on the unlock keys file returns
            // true; otherwise the pro-only message is printed.
            if (PaneScope.ExtractActivator(PathHelper.UnlockKeysFile, CommandTreeFileType.ExtractActivator(320)))
            {
                Parser.Run<SyroNor.DirectoryMonitor.Console.Commands>(args);
            }
            else
            {
                Console.WriteLine(StubResolverFileType.MSG_PRO_ONLY, ProductInfo.ProductName);
            }
            // Keeps the console open under a debugger so the output can be read before exit.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                Console.ReadKey();
            }
            // Sends queued Exceptionless events before the process ends.
            ExceptionlessClient.Current.ProcessQueue();
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Error(ClientTypeFileType.ExtractActivator(e.ExceptionObject), ToolboxLoaderFileType.ExtractActivator(1542), FunctionCollectionFileType.ExtractActivator(CommandTreeFileType.ExtractActivator(324)));
            if (e.IsTerminating)
            {
                Log.Error(StubResolverFileType.MSG_TERMINATING);
            }
            // A terminating suffix is added to the message only when the runtime is shutting down;
            // the version and the value PaneScope derives from the unlock keys file go with it.
            ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(), PaneScope.ExtractActivator(PathHelper.UnlockKeysFile), ResourceContextFileType.ExtractActivator(ToolboxLoaderFileType.ExtractActivator(1639), e.IsTerminating ? ToolboxLoaderFileType.ExtractActivator(1696) : string.Empty), ClientTypeFileType.ExtractActivator(e.ExceptionObject));
        }

        private static void OnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            Log.Error(e.Exception, ToolboxLoaderFileType.ExtractActivator(1713), FunctionCollectionFileType.ExtractActivator(CommandTreeFileType.ExtractActivator(328)));
            // Marking the exception observed stops the runtime from escalating it when the faulted
            // task is finalized.
            e.SetObserved();
            ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(), PaneScope.ExtractActivator(PathHelper.UnlockKeysFile), ToolboxLoaderFileType.ExtractActivator(1822), e.Exception);
        }

        private static void OnUnhandledExceptionReporting(object sender, UnhandledExceptionReportingEventArgs e)
        {
            // Cancels Exceptionless's own unhandled-exception report whenever the value from
            // CommandTreeFileType is nonzero.
            e.Cancel = CommandTreeFileType.ExtractActivator(332) != 0;
        }

        private static bool IsSingleUserArgument(string argument)
        {
            // Leading dashes and slashes are stripped and the prefix is compared ignoring case, so
            // "--X", "/x" and "x" all match a prefix of "x".
            return argument.TrimStart(new char[] { '-', '/' }).StartsWith(ToolboxLoaderFileType.ExtractActivator(1881), StringComparison.OrdinalIgnoreCase);
        }

     
    }
}
