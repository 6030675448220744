using System;
using System.IO;
using System.Net;
using System.Text;
namespace Intel.AppFramework.Protocol
{
    /// <summary>
    /// Writes the fields of a message payload in order: integers as 4 bytes in network byte order,
    /// byte arrays as their length then the bytes, strings as their UTF-8 bytes
    /// </summary>
    internal sealed class ProtocolPayloadWriter : IDisposable
    {
        private readonly MemoryStream stream = new MemoryStream();

        public static ProtocolPayloadWriter Build()
        {
            return new ProtocolPayloadWriter();
        }

        /// <summary>
        /// The payload written so far
        /// </summary>
        public byte[] Data
        {
            get { return this.stream.ToArray(); }
        }

        public void WriteInt32(Int32 value)
        {
            this.stream.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)), 0, 4);
        }

        public void WriteBytes(byte[] value)
        {
            this.WriteInt32(value.Length);
            this.stream.Write(value, 0, value.Length);
        }

        public void WriteString(string value)
        {
            this.WriteBytes(Encoding.UTF8.GetBytes(value));
        }

        public void Dispose()
        {
            this.stream.Dispose();
        }
    }
}
