// Stand-in for the Windows service control manager, which Mono's ServiceController does not reach
// here: no service is installed until a test registers one.
namespace System.ServiceProcess
{
    using System.Collections.Generic;

    /// <summary>
    /// The registered services and the custom commands each has received.
    /// </summary>
    internal static class ServiceControlManager
    {
        /// <summary>The commands of each registered service, by name.</summary>
        private static readonly Dictionary<string, List<int>> Services = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The names of the services whose registration is broken.</summary>
        private static readonly HashSet<string> Broken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Registers a running service.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <param name="broken">Whether the service cannot be opened.</param>
        internal static void Register(string serviceName, bool broken)
        {
            lock (Services)
            {
                Services[serviceName] = new List<int>();

                if (broken)
                {
                    Broken.Add(serviceName);
                }
            }
        }

        /// <summary>
        /// Gets the names of the registered services.
        /// </summary>
        /// <returns>The names.</returns>
        internal static string[] GetServiceNames()
        {
            lock (Services)
            {
                return new List<string>(Services.Keys).ToArray();
            }
        }

        /// <summary>
        /// Gets the custom commands a service has received.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <returns>The commands, in order.</returns>
        internal static int[] GetCommands(string serviceName)
        {
            lock (Services)
            {
                return Open(serviceName).ToArray();
            }
        }

        /// <summary>
        /// Records a custom command.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <param name="command">The command.</param>
        internal static void Send(string serviceName, int command)
        {
            lock (Services)
            {
                Open(serviceName).Add(command);
            }
        }

        /// <summary>
        /// Removes a service.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        internal static void Remove(string serviceName)
        {
            lock (Services)
            {
                Services.Remove(serviceName);
                Broken.Remove(serviceName);
            }
        }

        /// <summary>
        /// Opens a service, as reading its status or sending it a command does.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <returns>Its commands.</returns>
        private static List<int> Open(string serviceName)
        {
            List<int> commands;

            if (Broken.Contains(serviceName) || !Services.TryGetValue(serviceName, out commands))
            {
                throw new InvalidOperationException("Cannot open " + serviceName + " service on computer '.'.");
            }

            return commands;
        }
    }
}
