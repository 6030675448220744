using System;
namespace Intel.AppFramework
{
    /// <summary>
    /// The driver-layer link to a remote device: framed messages (operation code and payload) both ways
    /// </summary>
    public interface IFrameworkClient
    {
        /// <summary>
        /// Raised once when the link is closed, by either side
        /// </summary>
        event Action<IFrameworkClient> Disconnected;

        /// <summary>
        /// Raised once per message received, with its operation code and payload
        /// </summary>
        event Action<UInt32, byte[]> MessageReceived;

        void Disconnect();

        /// <summary>
        /// Sends a message; messages go out in the order they were enqueued
        /// </summary>
        void EnqueueMessage(uint commandCode, byte[] payload);
    }
}
