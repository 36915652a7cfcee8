namespace SyroNor.DirectoryMonitor.Common.Communication
{
    using System.Collections.Generic;
    using System.ServiceModel;

    /// <summary>
    /// The control channel of a monitoring host.
    /// </summary>
    [ServiceContract]
    public interface IMonitoringControlService
    {
        /// <summary>
        /// Tells that the host is running.
        /// </summary>
        /// <returns><c>true</c>.</returns>
        [OperationContract]
        bool Ping();

        /// <summary>
        /// Gets the host's monitors.
        /// </summary>
        /// <returns>One entry per monitor.</returns>
        [OperationContract]
        IEnumerable<MonitoringControlData> GetMonitorData();
    }
}
