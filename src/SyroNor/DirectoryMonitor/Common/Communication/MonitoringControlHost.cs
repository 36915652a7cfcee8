namespace SyroNor.DirectoryMonitor.Common.Communication
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;

    /// <summary>
    /// Answers the control channel of a host from its monitor manager.
    /// </summary>
    public sealed class MonitoringControlHost : IMonitoringControlService, IDisposable
    {
        /// <summary>The endpoint address.</summary>
        private readonly string address;

        /// <summary>The manager whose monitors are reported.</summary>
        private readonly MonitorManager monitorManager;

        /// <summary>The open service host, or <c>null</c>.</summary>
        private ServiceHost serviceHost;

        /// <summary>
        /// Initializes a new instance of the <see cref="MonitoringControlHost"/> class.
        /// </summary>
        /// <param name="address">The endpoint address.</param>
        /// <param name="monitorManager">The manager whose monitors are reported.</param>
        public MonitoringControlHost(string address, MonitorManager monitorManager)
        {
            this.address = address;
            this.monitorManager = monitorManager;
        }

        /// <summary>
        /// Opens the endpoint.
        /// </summary>
        public void StartControlHost()
        {
            serviceHost = new ServiceHost(this);
            serviceHost.AddServiceEndpoint(typeof(IMonitoringControlService), new NetNamedPipeBinding(NetNamedPipeSecurityMode.None), address);
            serviceHost.Open();
        }

        /// <summary>
        /// Tells that the host is running.
        /// </summary>
        /// <returns><c>true</c>.</returns>
        public bool Ping()
        {
            return true;
        }

        /// <summary>
        /// Gets the manager's monitors.
        /// </summary>
        /// <returns>One entry per monitor.</returns>
        public IEnumerable<MonitoringControlData> GetMonitorData()
        {
            return monitorManager.Monitors
                .Select((monitor, index) => new MonitoringControlData
                {
                    Id = index + 1,
                    Path = monitor.PathToMonitor,
                    IsRunning = monitor.IsMonitoring,
                    EventTypes = monitor.EventTypes
                })
                .ToArray();
        }

        /// <summary>
        /// Closes the endpoint.
        /// </summary>
        public void Dispose()
        {
            if (serviceHost != null)
            {
                serviceHost.Close();
                serviceHost = null;
            }
        }
    }
}
