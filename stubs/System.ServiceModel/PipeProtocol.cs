// Stand-in for the WCF members this program calls: Mono's NetNamedPipeBinding cannot make a client
// channel here. A call travels as a request and its reply over a local named pipe.
namespace System.ServiceModel
{
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// The wire format shared by the channels and the service host. A request is the name of an
    /// operation, which takes no arguments; a reply is a success flag, then the result or the error
    /// message. A result travels as its length and its data contract XML.
    /// </summary>
    internal static class PipeProtocol
    {
        /// <summary>
        /// How long a client waits for the pipe, in milliseconds.
        /// </summary>
        internal const int ConnectTimeout = 500;

        /// <summary>
        /// Names the pipe of an address: a hash, as an address holds characters that a pipe name
        /// cannot.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <returns>The pipe name.</returns>
        internal static string GetPipeName(Uri address)
        {
            using (var sha1 = SHA1.Create())
            {
                var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(address.AbsoluteUri));

                return "ServiceModel." + string.Concat(hash.Select(value => value.ToString("x2")));
            }
        }

        /// <summary>
        /// Writes a value of the given type.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="type">The declared type.</param>
        /// <param name="value">The value.</param>
        internal static void WriteValue(BinaryWriter writer, Type type, object value)
        {
            using (var buffer = new MemoryStream())
            {
                new DataContractSerializer(type).WriteObject(buffer, value);

                writer.Write((int)buffer.Length);
                writer.Write(buffer.ToArray());
            }
        }

        /// <summary>
        /// Reads a value of the given type.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="type">The declared type.</param>
        /// <returns>The value.</returns>
        internal static object ReadValue(BinaryReader reader, Type type)
        {
            using (var buffer = new MemoryStream(reader.ReadBytes(reader.ReadInt32())))
            {
                return new DataContractSerializer(type).ReadObject(buffer);
            }
        }
    }
}
