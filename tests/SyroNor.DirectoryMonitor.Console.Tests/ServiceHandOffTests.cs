/*
 * Tests the hand-off between the console and an installed service, through the
 * ServiceControlManager calls made by the System.ServiceProcess ServiceController and
 * ServiceInstaller types. Each test registers the service under one fixed name. The first test
 * removes it and stops the heartbeat in finally, so later tests start with no service installed.
 */
namespace SyroNor.DirectoryMonitor.Console.Tests
{
    using System.ServiceProcess;
    using System.Threading;
    using SyroNor.DirectoryMonitor.Service;
    using Xunit;

    public class ServiceHandOffTests
    {
        private const string ServiceName = "TestMonitorService";

        [Fact]
        public void InstalledServiceTakesTheRequestAndHearsTheHeartbeatUntilItStops()
        {
            ServiceControlManager.Register(ServiceName, false);

            try
            {
                Assert.True(ConsoleHelper.RequiresElevatedRestart(ServiceName));
                // The service's first command is 128, the lowest value a custom command may take.
                Assert.Equal(128, ServiceControlManager.GetCommands(ServiceName)[0]);

                // Three or more commands means the request plus at least two heartbeats.
                TestSupport.WaitFor(() => ServiceControlManager.GetCommands(ServiceName).Length >= 3, "two heartbeats");
                ServiceHelper.StopServiceHeartbeat();
                // The short pause lets any heartbeat already under way arrive before the commands
                // are counted. After that, the count must not grow during 1.5 seconds.
                Thread.Sleep(200);
                var sent = ServiceControlManager.GetCommands(ServiceName).Length;
                Thread.Sleep(1500);

                Assert.Equal(sent, ServiceControlManager.GetCommands(ServiceName).Length);
            }
            finally
            {
                ServiceHelper.StopServiceHeartbeat();
                ServiceControlManager.Remove(ServiceName);
            }
        }

        [Fact]
        public void BrokenRegistrationIsUninstalledByAnElevatedProcess()
        {
            using (var support = new TestSupport())
            {
                ServiceControlManager.Register(ServiceName, true);

                // false is expected here even though a service is registered, because this
                // registration was made with the broken flag set.
                Assert.False(ConsoleHelper.RequiresElevatedRestart(ServiceName));

                // GetServices coming back empty shows the broken service was removed, and the
                // removal must be logged at Info level.
                Assert.Empty(ServiceController.GetServices());
                Assert.True(support.Logged("Info Service " + ServiceName + " was uninstalled."));
            }
        }
    }
}
