using System;
using System.Collections.Generic;
using System.Linq;
namespace Intel.AppFramework.Protocol
{
    /// <summary>
    /// Defines the client portion of the legacy APIs communication API
    /// </summary>
    public class ProtocolClient : IClient
    {
        /// <summary>
        /// Our private event delegate, this is the actual event object you are subscribing to
        /// </summary>
        Action<IClient> disconnectedEvent = delegate { };

        /// <summary>
        /// When the event (<see cref="ReceivedInterfaceContentRequest"/>) is actually
        /// raised, this is the method that will get called to actually dispatch it
        /// </summary>
        Action<IClient> receievedInterfaceContentRequest = delegate { };

        /// <summary>
        /// When the event (<see cref="ReceivedInvokeRequest"/>) is actually
        /// raised, this is the method that will get called to actually dispatch it
        /// </summary>
        Action<IClient, IEnumerable<string>> receivedInvokeRequest = delegate { };

        /// <summary>
        /// The framework client representing the connection between us and the
        /// remote client
        /// </summary>
        private readonly IFrameworkClient client;

        /// <summary>
        /// Class constructor for the client side of the legacy comms API
        /// </summary>
        /// <param name="client"></param>
        public ProtocolClient(IFrameworkClient client)
        {
            this.client = client;
            this.client.MessageReceived += OnMessageReceived;
            this.client.Disconnected += OnDisconnected;
        }

        /// <summary>
        /// <see cref="IClient.Disconnected"/>
        /// </summary>
        public event Action<IClient> Disconnected
        {
            add
            {
                Action<IClient> initialValue;
                Action<IClient> computedValue;
                do
                {
                    initialValue = disconnectedEvent;
                    computedValue = (Action<IClient>)Delegate.Combine(initialValue, value);
                } while (System.Threading.Interlocked.CompareExchange(ref disconnectedEvent, computedValue, initialValue) != initialValue);
            }

            remove
            {
                Action<IClient> initialValue;
                Action<IClient> computedValue;
                do
                {
                    initialValue = disconnectedEvent;
                    computedValue = (Action<IClient>)Delegate.Remove(initialValue, value);
                } while (System.Threading.Interlocked.CompareExchange(ref disconnectedEvent, computedValue, initialValue) != initialValue);
            }
        }

        /// <summary>
        /// <see cref="IClient.ReceivedInterfaceContentRequest"/>
        /// </summary>
        public event Action<IClient> ReceivedInterfaceContentRequest
        {
            add
            {
                Action<IClient> initialValue;
                Action<IClient> computedValue;
                do
                {
                    initialValue = receievedInterfaceContentRequest;
                    computedValue = (Action<IClient>)Delegate.Combine(initialValue, value);
                } while (System.Threading.Interlocked.CompareExchange(ref receievedInterfaceContentRequest, computedValue, initialValue) != initialValue);
            }

            remove
            {
                Action<IClient> initialValue;
                Action<IClient> computedValue;
                do
                {
                    initialValue = receievedInterfaceContentRequest;
                    computedValue = (Action<IClient>)Delegate.Remove(initialValue, value);
                } while (System.Threading.Interlocked.CompareExchange(ref receievedInterfaceContentRequest, computedValue, initialValue) != initialValue);
            }
        }

        /// <summary>
        /// <see cref="IClient.ReceivedInvokeRequest"/>
        /// </summary>
        public event Action<IClient, IEnumerable<string>> ReceivedInvokeRequest
        {
            add
            {
                Action<IClient, IEnumerable<string>> initialValue;
                Action<IClient, IEnumerable<string>> computedValue;
                do
                {
                    initialValue = receivedInvokeRequest;
                    computedValue = (Action<IClient, IEnumerable<string>>)Delegate.Combine(initialValue, value);
                } while (System.Threading.Interlocked.CompareExchange(ref receivedInvokeRequest, computedValue, initialValue) != initialValue);
            }

            remove
            {
                Action<IClient, IEnumerable<string>> initialValue;
                Action<IClient, IEnumerable<string>> computedValue;
                do
                {
                    initialValue = receivedInvokeRequest;
                    computedValue = (Action<IClient, IEnumerable<string>>)Delegate.Remove(initialValue, value);
                } while (System.Threading.Interlocked.CompareExchange(ref receivedInvokeRequest, computedValue, initialValue) != initialValue);
            }
        }

        /// <summary>
        /// <see cref="IClient.SendInterfaceContent"/>
        /// </summary>
        /// <param name="interfaceContent"><see cref="IClient.SendInterfaceContent"/></param>
        /// <param name="requiredFiles"><see cref="IClient.SendInterfaceContent"/></param>
        public void SendInterfaceContent(string interfaceContent, IEnumerable<ContentFile> requiredFiles)
        {
            if (requiredFiles == null)
            {
                requiredFiles = new ContentFile[] { };
            }

            using (var writer = ProtocolPayloadWriter.Build())
            {
                writer.WriteString(interfaceContent);
                writer.WriteInt32(requiredFiles.Count());
                foreach (var file in requiredFiles)
                {
                    // Send each file in turn
                    writer.WriteString(file.FileName);
                    writer.WriteBytes(file.Content);
                }

                // Client sends content
                client.EnqueueMessage(167772163u, writer.Data);
            }
        }

        /// <summary>
        /// <see cref="IClient.InvokeScript"/>
        /// </summary>
        /// <param name="script"><see cref="IClient.InvokeScript"/></param>
        public void InvokeScript(string script)
        {
            using (var writer = ProtocolPayloadWriter.Build())
            {
                writer.WriteString(script);
                // Client invokes script
                client.EnqueueMessage(184549377u, writer.Data);
            }
        }

        /// <summary>
        /// <see cref="IClient.Disconnect"/>
        /// </summary>
        public void Disconnect()
        {
            client.Disconnect();
        }

        /// <summary>
        /// Called when our <see cref="IFrameworkClient"/> fires its
        /// <see cref="IFrameworkClient.Disconnected"/> event.
        /// <para></para>
        /// Acts as the mediator between the IFrameworkClient and the
        /// <see cref="IClient"/> received by subscribers to our <see cref="ProtocolClient.Disconnected"/>
        /// event.
        /// </summary>
        /// <param name="client"></param>
        void OnDisconnected(IFrameworkClient client)
        {
            this.disconnectedEvent(this);
        }

        /// <summary>
        /// Called when our <see cref="IFrameworkClient"/> fires its
        /// <see cref="IFrameworkClient.MessageReceived"/> event.
        /// <para></para>
        /// Acts as the mediator between the IFrameworkClient and the
        /// <see cref="IClient"/> received by subscribers to our <see cref="ProtocolClient.ReceivedInterfaceContentRequest"/>
        /// and <see cref="ProtocolClient.ReceivedInvokeRequest"/> events.
        /// </summary>
        /// <param name="operationCode">The operation code associated with the received message</param>
        /// <param name="payload">The binary payload associated with the received message</param>
        private void OnMessageReceived(UInt32 operationCode, Byte[] payload)
        {
            switch (operationCode)
            {
                // The request from the server to send it the interface content
                case 167772161u:
                    this.receievedInterfaceContentRequest(this);
                    break;

                // We also expect to accept the server sending us a request to invoke a script
                // so we can parse and give back a protocol/service specific argin
                case 184549378u:
                    var invokeScriptArgs = this.ParseServerInvokeRequest(payload);
                    this.receivedInvokeRequest(this, invokeScriptArgs);
                    break;

                default:
                    // Unsupported messaged - ignore
                    break;
            }
        }

        private IEnumerable<string> ParseServerInvokeRequest(byte[] payload)
        {
            if (payload == null)
            {
                return new string[] { };
            }

            ProtocolPayloadReader reader = new ProtocolPayloadReader(payload);

            List<string> args = new List<string>();

            UInt32 numArgs = 0;
            reader.ReadUInt32(out numArgs);
            if (!reader.ReadError)
            {
                string temp = null;
                for (int x = 0; x < numArgs; ++x)
                {
                    reader.ReadString(out temp);
                    if (reader.ReadError)
                    {
                        break;
                    }

                    args.Add(temp);
                }
            }

            return args;
        }
    }
}
