/*
 * Checks Log's formatting. Named placeholders take the arguments in order ({Name} gets "a",
 * {Other} gets "b"), {0} takes "a" by position, and {2}, which has no argument, stays as written.
 * An error's exception message follows the text after a space, and each captured line starts with
 * its level.
 */
namespace SyroNor.DirectoryMonitor.Console.Tests
{
    using System;
    using SyroNor.Core.Logging;
    using Xunit;

    public class LogTests
    {
        [Fact]
        public void PlaceholdersTakeTheArgumentsInOrderAndTheExceptionMessageIsAdded()
        {
            using (var support = new TestSupport())
            {
                Log.Warn("{Name}, {Other}, {0} and {2}", "a", "b");
                Log.Error(new InvalidOperationException("boom"), "Failed for {Path}.", "/x");

                Assert.Equal(new[] { "Warn a, b, a and {2}", "Error Failed for /x. boom" }, support.LogLines);
            }
        }
    }
}
