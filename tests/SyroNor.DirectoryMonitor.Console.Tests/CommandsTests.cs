/*
 * Runs the command-line parser over the Commands verbs while TestSupport captures the console.
 * Empty arguments and the help switch must both list each verb, padded to a column, with its
 * localized description. An unknown verb must print the invalid-parameters line first and then the
 * help.
 */
namespace SyroNor.DirectoryMonitor.Console.Tests
{
    using System;
    using CLAP;
    using Xunit;

    public class CommandsTests
    {
        [Fact]
        public void NoArgumentsAndHelpSwitchPrintEachVerbWithItsDescription()
        {
            // Each argument set gets its own TestSupport, so output left by one run cannot satisfy
            // the other run's assertions.
            foreach (var args in new[] { new string[0], new[] { "-?" } })
            {
                using (var support = new TestSupport())
                {
                    Parser.Run<Commands>(args);

                    Assert.Contains("monitor     " + Locale.Locale.VERB_MONITOR, support.Output);
                    Assert.Contains("list        " + Locale.Locale.VERB_LIST, support.Output);
                    Assert.DoesNotContain(Locale.Locale.INVALID_PARAMETERS, support.Output);
                }
            }
        }

        [Fact]
        public void UnknownVerbPrintsInvalidParametersAndTheHelp()
        {
            using (var support = new TestSupport())
            {
                Parser.Run<Commands>(new[] { "frobnicate" });

                // The error line has to open the output and end in a newline, with the help text
                // after it.
                Assert.StartsWith(Locale.Locale.INVALID_PARAMETERS + Environment.NewLine, support.Output);
                Assert.Contains(Locale.Locale.VERB_MONITOR, support.Output);
            }
        }
    }
}
