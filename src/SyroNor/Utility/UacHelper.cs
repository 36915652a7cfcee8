namespace SyroNor.Utility
{
    using System.Diagnostics;
    using System.Security.Principal;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Tells whether the process runs elevated and restarts it elevated.
    /// </summary>
    internal static class UacHelper
    {
        /// <summary>
        /// Tells whether the process runs in the Administrator role.
        /// </summary>
        /// <returns><c>true</c> if the process is elevated.</returns>
        internal static bool IsProcessElevated()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Starts this executable again, elevated, unless this process is elevated already.
        /// </summary>
        /// <param name="arguments">The command-line arguments for the new process.</param>
        /// <returns><c>true</c> if an elevated process was started; <c>false</c> if this one is elevated.</returns>
        internal static bool RestartElevated(string arguments)
        {
            if (IsProcessElevated())
            {
                return false;
            }

            Process.Start(new ProcessStartInfo(typeof(UacHelper).Assembly.Location, arguments) { UseShellExecute = true, Verb = "runas" });

            return true;
        }

        /// <summary>
        /// Quotes one command-line argument so that the new process reads it back whole: backslashes
        /// before a quote or at the end are doubled and each quote is escaped.
        /// </summary>
        /// <param name="argument">The argument.</param>
        /// <returns>The argument in quotes.</returns>
        internal static string QuoteArgument(string argument)
        {
            return "\"" + Regex.Replace(Regex.Replace(argument, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
        }
    }
}
