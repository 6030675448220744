using System;
namespace Intel.AppFramework
{
    /// <summary>
    /// Encapsulates an operation (e.g. command) and its payload
    /// </summary>
    class NetworkData
    {
        public UInt32 OperationCode { get; set; }
        /// <summary>
        /// Payload has no initializer, so it stays null until assigned.
        /// </summary>
        public byte[] Payload { get; set; }
    }
}
