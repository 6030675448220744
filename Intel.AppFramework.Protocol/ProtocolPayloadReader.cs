using System;
using System.Net;
using System.Text;
namespace Intel.AppFramework.Protocol
{
    /// <summary>
    /// Reads the fields of a message payload in the encoding of <see cref="ProtocolPayloadWriter"/>
    /// </summary>
    internal sealed class ProtocolPayloadReader
    {
        private readonly byte[] payload;
        private int offset;

        public ProtocolPayloadReader(byte[] payload)
        {
            this.payload = payload;
        }

        /// <summary>
        /// Set, for good, when a field ran past the end of the payload
        /// </summary>
        public bool ReadError { get; private set; }

        public void ReadUInt32(out UInt32 value)
        {
            value = 0;
            if (this.ReadError || this.payload.Length - this.offset < 4)
            {
                this.ReadError = true;
                return;
            }

            value = (UInt32)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(this.payload, this.offset));
            this.offset += 4;
        }

        public void ReadString(out string value)
        {
            value = null;
            UInt32 length;
            this.ReadUInt32(out length);
            if (this.ReadError || this.payload.Length - this.offset < length)
            {
                this.ReadError = true;
                return;
            }

            value = Encoding.UTF8.GetString(this.payload, this.offset, (int)length);
            this.offset += (int)length;
        }
    }
}
