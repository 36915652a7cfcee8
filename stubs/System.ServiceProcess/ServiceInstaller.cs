// Stand-in for the Windows service control manager, which Mono's ServiceController does not reach
// here: no service is installed until a test registers one.
namespace System.ServiceProcess
{
    using System.Collections;

    /// <summary>
    /// Installs and uninstalls a service.
    /// </summary>
    public class ServiceInstaller
    {
        /// <summary>
        /// Gets or sets the service name.
        /// </summary>
        public string ServiceName { get; set; }

        /// <summary>
        /// Removes the service.
        /// </summary>
        /// <param name="savedState">The state saved at install.</param>
        public void Uninstall(IDictionary savedState)
        {
            ServiceControlManager.Remove(ServiceName);
        }
    }
}
