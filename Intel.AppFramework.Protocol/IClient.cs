using System;
using System.Collections.Generic;
namespace Intel.AppFramework.Protocol
{
    /// <summary>
    /// The application's session with a paired remote device (the legacy API)
    /// </summary>
    public interface IClient
    {
        event Action<IClient> Disconnected;

        /// <summary>
        /// The remote device asks for the interface content; answer with <see cref="SendInterfaceContent"/>
        /// </summary>
        event Action<IClient> ReceivedInterfaceContentRequest;

        /// <summary>
        /// The remote device invokes the application with a list of arguments
        /// </summary>
        event Action<IClient, IEnumerable<string>> ReceivedInvokeRequest;

        /// <summary>
        /// Sends the interface content and the files it needs
        /// </summary>
        void SendInterfaceContent(string interfaceContent, IEnumerable<ContentFile> requiredFiles);

        /// <summary>
        /// Asks the remote device to run a script
        /// </summary>
        void InvokeScript(string script);

        void Disconnect();
    }
}
