// Stand-in for the WCF members this program calls: Mono's NetNamedPipeBinding cannot make a client
// channel here. A call travels as a request and its reply over a local named pipe.
namespace System.ServiceModel
{
    using System.IO;
    using System.IO.Pipes;
    using System.Reflection;
    using System.Runtime.Remoting.Messaging;
    using System.Runtime.Remoting.Proxies;
    using System.Runtime.Serialization;

    /// <summary>
    /// Makes channels to the endpoints of a contract.
    /// </summary>
    /// <typeparam name="TChannel">The contract.</typeparam>
    public class ChannelFactory<TChannel> : ICommunicationObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChannelFactory{TChannel}"/> class.
        /// </summary>
        /// <param name="binding">The binding.</param>
        public ChannelFactory(NetNamedPipeBinding binding)
        {
        }

        /// <summary>
        /// Makes a channel to an endpoint; each call on it connects anew.
        /// </summary>
        /// <param name="address">The endpoint address.</param>
        /// <returns>The channel.</returns>
        public TChannel CreateChannel(EndpointAddress address)
        {
            return (TChannel)new PipeChannel(address.Uri).GetTransparentProxy();
        }

        /// <summary>
        /// Closes the factory; its channels hold no connection between calls.
        /// </summary>
        public void Close()
        {
        }

        /// <summary>
        /// Closes the factory at once.
        /// </summary>
        public void Abort()
        {
        }

        /// <summary>
        /// Sends each call on the contract to the endpoint's pipe and returns its reply.
        /// </summary>
        private sealed class PipeChannel : RealProxy
        {
            /// <summary>The endpoint address.</summary>
            private readonly Uri address;

            /// <summary>
            /// Initializes a new instance of the <see cref="PipeChannel"/> class.
            /// </summary>
            /// <param name="address">The endpoint address.</param>
            public PipeChannel(Uri address)
                : base(typeof(TChannel))
            {
                this.address = address;
            }

            /// <summary>
            /// Sends a call and reads its reply.
            /// </summary>
            /// <param name="msg">The call.</param>
            /// <returns>The reply, or the exception the call ends with.</returns>
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;

                try
                {
                    return new ReturnMessage(Send((MethodInfo)call.MethodBase), null, 0, call.LogicalCallContext, call);
                }
                catch (Exception exception)
                {
                    return new ReturnMessage(exception, call);
                }
            }

            /// <summary>
            /// Connects to the endpoint's pipe, sends the call and reads the reply.
            /// </summary>
            /// <param name="method">The operation.</param>
            /// <returns>The result.</returns>
            private object Send(MethodInfo method)
            {
                using (var pipe = new NamedPipeClientStream(".", PipeProtocol.GetPipeName(address), PipeDirection.InOut))
                {
                    try
                    {
                        pipe.Connect(PipeProtocol.ConnectTimeout);
                    }
                    catch (TimeoutException exception)
                    {
                        throw new EndpointNotFoundException("Nothing listens at " + address + ".", exception);
                    }

                    try
                    {
                        var writer = new BinaryWriter(pipe);
                        var reader = new BinaryReader(pipe);

                        writer.Write(method.Name);
                        writer.Flush();

                        if (!reader.ReadBoolean())
                        {
                            throw new CommunicationException(reader.ReadString(), null);
                        }

                        return PipeProtocol.ReadValue(reader, method.ReturnType);
                    }
                    catch (IOException exception)
                    {
                        throw new CommunicationException("The connection to " + address + " failed.", exception);
                    }
                    catch (SerializationException exception)
                    {
                        throw new CommunicationException("The reply of " + address + " could not be read.", exception);
                    }
                }
            }
        }
    }
}
