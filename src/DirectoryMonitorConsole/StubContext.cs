/*
 * Starts the console program by running the assembly's strong-name check, then attaching
 * process-wide and task exception handlers that log each failure and submit it through
 * ExceptionlessHelper. The submission carries the build version and the value LineSite reads from
 * the unlock keys file. After the Exceptionless client starts, Main sets the console title and
 * width and prints the title between two padded rule lines. It hands the command line to CLAP's
 * Parser.Run<Commands> only when the LineSite check on the unlock keys file passes; otherwise it
 * prints a pro-only message. Queued Exceptionless events are processed as the last step.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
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
  /// <summary>
  /// Entry point for Directory Monitor Console.
  /// </summary>
  public static class StubContext
  {
    /// <summary>
    /// Holds one delegate instance for UnhandledExceptionReporting; Main creates it on first use
    /// and reuses it after that.
    /// </summary>
    private static EventHandler<UnhandledExceptionReportingEventArgs> exceptionlessUnhandledClientExceptionHandler;

    internal static readonly object activationLock = new object();

    [SuppressMessage(@"Microsoft.Globalization", @"CA1303:Do not pass literals as localized parameters",
      MessageId = @"System.Console.WriteLine(System.String)",
      Justification = @"Product name and version, will not be translated.")]
    private static void Main(string[] cmdline)
    {
      // This runs before any handler is attached, so a failed check leaves Main as an exception
      // that none of the handlers below log or submit.
      SymbolSerializer.ValidateStrongName();

      ConditionLoader.bo();

      // Both handlers are attached before the Exceptionless client starts, so failures from here
      // on are logged locally as well as submitted.
      AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
      TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

      ExceptionlessClient exceptionlessClient = ExceptionlessClient.Current;
      if (exceptionlessUnhandledClientExceptionHandler == null)
      {
        exceptionlessUnhandledClientExceptionHandler = OnUnhandledExceptionReporting;
      }
      exceptionlessClient.UnhandledExceptionReporting += exceptionlessUnhandledClientExceptionHandler;
      // Startup comes after the reporting hook is attached, so even the first reported exception
      // passes through OnUnhandledExceptionReporting.
      ExceptionlessClient.Current.Startup();

      LineSite.ReduceOutline(PathHelper.UnlockKeysFile);

      string currentWindowTitle = ReferenceResolver.DeployForm(string.Empty.PadLeft(StoreManager.DeployForm(280)), NodeEventArgs.TITLE,
                                  FormResolver.DeployForm(1521), Assembly.GetEntryAssembly().GetName().Version.ToString());
      Console.Title = currentWindowTitle;
      try
      {
        Console.WindowWidth = StoreManager.DeployForm(284);
      }
      catch (ArgumentException)
      {
        // IF the screen buffer area width or height are out of range.
        // or if the window width and height would be larger than the screen buffer.
        Console.WriteLine(NodeEventArgs.MSG_WINDOW_SIZE);
      }
      // The rule lines are sized from WindowWidth as read back after the try, so they still match
      // the window when setting the width failed.
      Console.WriteLine(string.Empty.PadLeft(Console.WindowWidth - StoreManager.DeployForm(288), (char)StoreManager.DeployForm(292)));
      Console.WriteLine(currentWindowTitle);
      Console.WriteLine(string.Empty.PadLeft(Console.WindowWidth - StoreManager.DeployForm(296), (char)StoreManager.DeployForm(300)));

      // The command routing runs only when this check on the unlock keys file passes.
      if (LineSite.DeployForm(PathHelper.UnlockKeysFile, StoreManager.DeployForm(304)))
      {
        // clap to handle route.
        int exitStatus = Parser.Run<Commands>(cmdline);
      }
      else
      {
        Console.WriteLine(NodeEventArgs.MSG_PRO_ONLY);
      }

      // Waiting for a key only under a debugger keeps the window open to read the output; normal
      // runs exit straight away.
      if (Debugger.IsAttached)
      {
        ConsoleKeyInfo cki = Console.ReadKey();
      }
      // Sends events queued during the run before Main returns and the process exits.
      ExceptionlessClient.Current.ProcessQueue();
    }

    /// <summary>
    /// Logs the exception and adds a terminating notice when the runtime is about to end the
    /// process. It then submits the error with the build version, the key read from the unlock keys
    /// file, and extra text whose second part is empty unless the process is terminating.
    /// </summary>
    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      Log.Error(
        MenuInvoker.DeployForm(e.ExceptionObject),
        FormResolver.DeployForm(1528),
        NodeDesigner.DeployForm(StoreManager.DeployForm(308)));

      if (e.IsTerminating)
      {
        Log.Error(NodeEventArgs.MSG_TERMINATING);
      }

      string buildVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();
      string registrationKey = LineSite.DeployForm(PathHelper.UnlockKeysFile);
      string extraInformation = ToolboxCollection.DeployForm(FormResolver.DeployForm(1625),
                                e.IsTerminating ? FormResolver.DeployForm(1682) : string.Empty);

      ExceptionlessHelper.SubmitError(buildVersion, registrationKey, extraInformation,
                                              MenuInvoker.DeployForm(e.ExceptionObject));
    }

    private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
      Log.Error(e.Exception, FormResolver.DeployForm(1699), NodeDesigner.DeployForm(StoreManager.DeployForm(312)));
      // Marking the exception observed after logging keeps the runtime's unobserved-task policy
      // from escalating it; submission then follows the same pattern as OnUnhandledException.
      e.SetObserved();

      ExceptionlessHelper.SubmitError(
        Assembly.GetEntryAssembly().GetName().Version.ToString(),
        LineSite.DeployForm(PathHelper.UnlockKeysFile),
        FormResolver.DeployForm(1808),
        e.Exception);
    }

    /// <summary>
    /// Any nonzero stored value here cancels the Exceptionless report; zero lets it through.
    /// </summary>
    private static void OnUnhandledExceptionReporting(object sender, UnhandledExceptionReportingEventArgs e)
    {
      // adjust this to see if you like the event being cancelled or not.
      e.Cancel = StoreManager.DeployForm(316) != 0;
    }
  }
}
