namespace SyroNor.DirectoryMonitor.Service
{
    using System;
    using System.Linq;
    using System.ServiceProcess;
    using System.Threading;
    using SyroNor.Core.Logging;

    /// <summary>
    /// Talks to the installed directory monitor service.
    /// </summary>
    internal static class ServiceHelper
    {
        /// <summary>The custom command that tells the service that the console is there.</summary>
        private const int HeartbeatCommand = 129;

        /// <summary>How often the heartbeat is sent, in milliseconds.</summary>
        private const int HeartbeatInterval = 1000;

        /// <summary>Guards the heartbeat.</summary>
        private static readonly object SyncRoot = new object();

        /// <summary>Sends the heartbeat, while it runs.</summary>
        private static Timer heartbeat;

        /// <summary>
        /// Tells whether the service is installed and running.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <returns><c>true</c> if the service can take a request.</returns>
        /// <exception cref="InvalidOperationException">The service registration is broken.</exception>
        internal static bool ServiceExists(string serviceName)
        {
            var service = ServiceController.GetServices().FirstOrDefault(installed => string.Equals(installed.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));

            if (service == null)
            {
                return false;
            }

            using (service)
            {
                // Reading the status opens the service, which fails for a broken registration.
                return service.Status == ServiceControllerStatus.Running;
            }
        }

        /// <summary>
        /// Sends the service a custom command.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <param name="command">The command.</param>
        internal static void SendServiceCommand(string serviceName, int command)
        {
            using (var service = new ServiceController(serviceName))
            {
                service.ExecuteCommand(command);
            }
        }

        /// <summary>
        /// Keeps telling the service that the console is there until
        /// <see cref="StopServiceHeartbeat"/>.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        internal static void StartServiceHeartbeat(string serviceName)
        {
            lock (SyncRoot)
            {
                StopServiceHeartbeat();

                heartbeat = new Timer(state => SendHeartbeat(serviceName), null, HeartbeatInterval, HeartbeatInterval);
            }
        }

        /// <summary>
        /// Stops the heartbeat.
        /// </summary>
        internal static void StopServiceHeartbeat()
        {
            lock (SyncRoot)
            {
                if (heartbeat != null)
                {
                    heartbeat.Dispose();
                    heartbeat = null;
                }
            }
        }

        /// <summary>
        /// Sends one heartbeat; a service that has gone is logged, as nothing above this timer
        /// could catch it.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        private static void SendHeartbeat(string serviceName)
        {
            try
            {
                SendServiceCommand(serviceName, HeartbeatCommand);
            }
            catch (InvalidOperationException exception)
            {
                Log.Warn(exception, "Could not send the heartbeat to service {Service}.", serviceName);
            }
        }
    }
}
