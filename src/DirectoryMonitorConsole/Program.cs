/*
 * Starts the console tool by checking the executable's strong name, then hooks three exception
 * events so that crashes are logged and sent through Exceptionless. It sets and prints a title
 * banner. It hands the command-line arguments to the CLAP parser only when a check against the
 * unlock keys file passes, and it flushes the Exceptionless queue before exiting.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using CLAP;
using SyroNor.Core.Logging;
using SyroNor.DirectoryMonitor.Common;
using SyroNor.DirectoryMonitor.Console;
using SyroNor.Utility;
using Exceptionless;

namespace DirectoryMonitorConsole
{
    #region Program

    public static class Program
    {
        internal static readonly object lockob = new object();

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.Console.WriteLine(System.String)", Justification = "Product name and version, will not be translated.")]
        private static void Main(string[] args)
        {
            // This runs before any handler is hooked, so a failed validation throws straight out
            // of Main without being logged or reported by the handlers below.
            SelectionHelper.ValidateStrongName();
            EmulatorTable.bo();

            // Each of the three events gets its own DoExpHandle overload, and the compiler picks
            // the right one from the event's delegate type.
            AppDomain.CurrentDomain.UnhandledException += DoExpHandle;
            TaskScheduler.UnobservedTaskException += DoExpHandle;
            ExceptionlessClient.Current.UnhandledExceptionReporting += DoExpHandle;
            ExceptionlessClient.Current.Startup();

            WindowCollection.DetachAddin(PathHelper.UnlockKeysFile);

            // The title is 45 spaces of padding, then the product title, another text part and the
            // entry assembly's version, in that order.
            string title = string.Empty.PadLeft(45) + BitmapSettings.TITLE + ServerSet.GenerateCondition(1523) + Assembly.GetEntryAssembly().GetName().Version;
            Console.Title = title;

            try
            {
                // Setting the width throws ArgumentException when the screen can't fit 80 columns;
                // the catch only prints a notice, and the program carries on with the current
                // width.
                Console.WindowWidth = 80;
            }
            catch (ArgumentException)
            {
                Console.WriteLine(BitmapSettings.MSG_WINDOW_SIZE);
            }
            // The rule is one character shorter than the window, for example 79 '=' characters in
            // an 80-column window.
            Console.WriteLine(string.Empty.PadLeft(Console.WindowWidth - 1, '='));
            Console.WriteLine(title);
            Console.WriteLine(string.Empty.PadLeft(Console.WindowWidth - 1, '='));

            // Only when this check on the unlock keys file passes are the arguments parsed by CLAP
            // and dispatched to the Commands verbs; otherwise only a notice is printed.
            if (WindowCollection.GenerateCondition(PathHelper.UnlockKeysFile, 2))
            {
                Parser.Run<Commands>(args);
            }
            else
            {
                Console.WriteLine(BitmapSettings.MSG_PRO_ONLY);
            }

            // Waits for a key press while a debugger is attached, which keeps the console window
            // open.
            if (System.Diagnostics.Debugger.IsAttached)
                Console.ReadKey();

            // Sends any queued Exceptionless events before the process ends.
            ExceptionlessClient.Current.ProcessQueue();
        }


        private static void DoExpHandle(object sender, UnhandledExceptionEventArgs e)
        {
            // The exception object arrives untyped, so it goes through ConditionHelper both for
            // the log entry and for the submitted report.
            Log.Error(ConditionHelper.GenerateCondition(e.ExceptionObject), ServerSet.GenerateCondition(1530), ComponentType.GenerateCondition(ToolbarStream.GenerateCondition(308)));

            if (e.IsTerminating)
            {
                Log.Error(BitmapSettings.MSG_TERMINATING);
            }

            ExceptionlessHelper.SubmitError(
                Assembly.GetEntryAssembly().GetName().Version.ToString(),
                WindowCollection.GenerateCondition(PathHelper.UnlockKeysFile),
                ServerSet.GenerateCondition(1627) + (e.IsTerminating ? ServerSet.GenerateCondition(1684) : string.Empty),
                ConditionHelper.GenerateCondition(e.ExceptionObject)
                );
        }


        private static void DoExpHandle(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Log.Error(e.Exception, ServerSet.GenerateCondition(1701), ComponentType.GenerateCondition(ToolbarStream.GenerateCondition(312)));
            // Marking the exception observed stops the runtime from escalating it as an unhandled
            // error once the faulted task is collected.
            e.SetObserved();
            ExceptionlessHelper.SubmitError(Assembly.GetEntryAssembly().GetName().Version.ToString(),
                WindowCollection.GenerateCondition(PathHelper.UnlockKeysFile),
                ServerSet.GenerateCondition(1810),
                e.Exception
                );
        }

        private static void DoExpHandle(object sender, UnhandledExceptionReportingEventArgs e)
        {
            // Leaves reporting enabled, so Exceptionless sends each unhandled exception it raises
            // this event for.
            e.Cancel = false;
        }
    }

    #endregion
}
