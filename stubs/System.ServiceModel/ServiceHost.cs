// Stand-in for the WCF members this program calls: Mono's NetNamedPipeBinding cannot make a client
// channel here. A call travels as a request and its reply over a local named pipe.
namespace System.ServiceModel
{
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Pipes;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    /// Answers the calls sent to its endpoints with one service instance.
    /// </summary>
    public class ServiceHost
    {
        /// <summary>The service instance.</summary>
        private readonly object singletonInstance;

        /// <summary>The pipe name and contract of each endpoint.</summary>
        private readonly List<KeyValuePair<string, Type>> endpoints = new List<KeyValuePair<string, Type>>();

        /// <summary>The threads that listen on the endpoints.</summary>
        private readonly List<Thread> listeners = new List<Thread>();

        /// <summary>Set when the host closes.</summary>
        private volatile bool closed;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceHost"/> class.
        /// </summary>
        /// <param name="singletonInstance">The service instance.</param>
        public ServiceHost(object singletonInstance)
        {
            this.singletonInstance = singletonInstance;
        }

        /// <summary>
        /// Adds an endpoint.
        /// </summary>
        /// <param name="implementedContract">The contract.</param>
        /// <param name="binding">The binding.</param>
        /// <param name="address">The address.</param>
        public void AddServiceEndpoint(Type implementedContract, NetNamedPipeBinding binding, string address)
        {
            endpoints.Add(new KeyValuePair<string, Type>(PipeProtocol.GetPipeName(new Uri(address)), implementedContract));
        }

        /// <summary>
        /// Starts listening on the endpoints.
        /// </summary>
        public void Open()
        {
            foreach (var endpoint in endpoints)
            {
                var listener = new Thread(() => Listen(endpoint.Key, endpoint.Value)) { IsBackground = true };

                listener.Start();
                listeners.Add(listener);
            }
        }

        /// <summary>
        /// Stops listening: each listener is woken by a connection of its own and ends.
        /// </summary>
        public void Close()
        {
            closed = true;

            foreach (var endpoint in endpoints)
            {
                using (var wake = new NamedPipeClientStream(".", endpoint.Key, PipeDirection.InOut))
                {
                    try
                    {
                        wake.Connect(PipeProtocol.ConnectTimeout);
                    }
                    catch (TimeoutException)
                    {
                        // The listener has ended already.
                    }
                }
            }

            listeners.ForEach(listener => listener.Join());
            listeners.Clear();
        }

        /// <summary>
        /// Answers one call after another until the host closes. The next pipe instance is made
        /// before the answered one is closed, so that the pipe stays open between calls.
        /// </summary>
        /// <param name="pipeName">The pipe name.</param>
        /// <param name="contract">The contract.</param>
        private void Listen(string pipeName, Type contract)
        {
            var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);

            while (true)
            {
                pipe.WaitForConnection();

                if (closed)
                {
                    pipe.Dispose();
                    return;
                }

                var next = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);

                try
                {
                    Answer(pipe, contract);
                }
                catch (IOException)
                {
                    // The client went away; the next one is served.
                }

                pipe.Dispose();
                pipe = next;
            }
        }

        /// <summary>
        /// Reads a call, invokes it on the service instance and writes the reply.
        /// </summary>
        /// <param name="pipe">The connected pipe.</param>
        /// <param name="contract">The contract.</param>
        private void Answer(Stream pipe, Type contract)
        {
            var reader = new BinaryReader(pipe);
            var writer = new BinaryWriter(pipe);
            var method = contract.GetMethod(reader.ReadString());
            object result;

            try
            {
                result = method.Invoke(singletonInstance, null);
            }
            catch (TargetInvocationException exception)
            {
                writer.Write(false);
                writer.Write(exception.InnerException.Message);
                return;
            }

            writer.Write(true);
            PipeProtocol.WriteValue(writer, method.ReturnType, result);
            writer.Flush();
        }
    }
}
