// Stand-in for the WCF members this program calls: Mono's NetNamedPipeBinding cannot make a client
// channel here. A call travels as a request and its reply over a local named pipe.
namespace System.ServiceModel
{
    /// <summary>
    /// Marks an interface as a service contract.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface, AllowMultiple = false)]
    public sealed class ServiceContractAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a method as an operation of a service contract.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class OperationContractAttribute : Attribute
    {
    }

    /// <summary>
    /// An object that takes part in communication.
    /// </summary>
    public interface ICommunicationObject
    {
        /// <summary>
        /// Closes the object.
        /// </summary>
        void Close();

        /// <summary>
        /// Closes the object at once.
        /// </summary>
        void Abort();
    }

    /// <summary>
    /// The security of a named pipe binding.
    /// </summary>
    public enum NetNamedPipeSecurityMode
    {
        /// <summary>No security.</summary>
        None
    }

    /// <summary>
    /// A binding over local named pipes.
    /// </summary>
    public class NetNamedPipeBinding
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NetNamedPipeBinding"/> class.
        /// </summary>
        /// <param name="securityMode">The security mode.</param>
        public NetNamedPipeBinding(NetNamedPipeSecurityMode securityMode)
        {
        }
    }

    /// <summary>
    /// The address of a service endpoint.
    /// </summary>
    public class EndpointAddress
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EndpointAddress"/> class.
        /// </summary>
        /// <param name="uri">The address.</param>
        public EndpointAddress(string uri)
        {
            Uri = new Uri(uri);
        }

        /// <summary>
        /// Gets the address.
        /// </summary>
        public Uri Uri { get; }
    }

    /// <summary>
    /// A failure to communicate with a service.
    /// </summary>
    [Serializable]
    public class CommunicationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommunicationException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The cause.</param>
        public CommunicationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Nothing listens at the address.
    /// </summary>
    [Serializable]
    public class EndpointNotFoundException : CommunicationException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EndpointNotFoundException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The cause.</param>
        public EndpointNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
