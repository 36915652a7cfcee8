// Stand-in for the Windows service control manager, which Mono's ServiceController does not reach
// here: no service is installed until a test registers one.
namespace System.ServiceProcess
{
    using System.Linq;

    /// <summary>
    /// The states of a service.
    /// </summary>
    public enum ServiceControllerStatus
    {
        /// <summary>The service is running.</summary>
        Running
    }

    /// <summary>
    /// Controls one installed service.
    /// </summary>
    public class ServiceController : IDisposable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceController"/> class.
        /// </summary>
        /// <param name="name">The service name.</param>
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        /// <summary>
        /// Gets the service name.
        /// </summary>
        public string ServiceName { get; }

        /// <summary>
        /// Gets the status; opening a service that is not there, or whose registration is broken,
        /// throws <see cref="InvalidOperationException"/>.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                ServiceControlManager.GetCommands(ServiceName);

                return ServiceControllerStatus.Running;
            }
        }

        /// <summary>
        /// Gets the installed services.
        /// </summary>
        /// <returns>A controller for each.</returns>
        public static ServiceController[] GetServices()
        {
            return ServiceControlManager.GetServiceNames().Select(name => new ServiceController(name)).ToArray();
        }

        /// <summary>
        /// Sends the service a custom command.
        /// </summary>
        /// <param name="command">The command, from 128 to 255.</param>
        public void ExecuteCommand(int command)
        {
            ServiceControlManager.Send(ServiceName, command);
        }

        /// <summary>
        /// Releases the controller.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
