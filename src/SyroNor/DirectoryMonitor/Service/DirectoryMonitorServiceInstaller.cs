namespace SyroNor.DirectoryMonitor.Service
{
    using System.Collections;
    using System.ComponentModel;
    using System.Globalization;
    using System.ServiceProcess;

    /// <summary>
    /// Installs and uninstalls the directory monitor service.
    /// </summary>
    internal static class DirectoryMonitorServiceInstaller
    {
        /// <summary>
        /// Uninstalls the service.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <param name="message">What the uninstall did.</param>
        internal static void Uninstall(string serviceName, out string message)
        {
            var installer = new ServiceInstaller { ServiceName = serviceName };

            try
            {
                installer.Uninstall(new Hashtable());

                message = string.Format(CultureInfo.CurrentCulture, "Service {0} was uninstalled.", serviceName);
            }
            catch (Win32Exception exception)
            {
                message = string.Format(CultureInfo.CurrentCulture, "Service {0} could not be uninstalled: {1}", serviceName, exception.Message);
            }
        }
    }
}
