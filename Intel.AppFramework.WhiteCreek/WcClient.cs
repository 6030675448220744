/*
 * Wraps a pairing Connection so the rest of the app sees one client that pairs, connects and
 * exchanges framed messages. The constructor subscribes to the connection's events. When
 * authorization is required, an AuthorizationListener is installed whose callbacks store the
 * pairing key, raise Pairing or Completed, or disconnect. Once connected, the stream is opened and
 * a chain of asynchronous reads parses each 8-byte header and its payload, then raises
 * MessageReceived in arrival order. Outgoing messages use the same framing and are written one
 * after another. Events are raised on thread-pool threads, and Disconnect acts only once because
 * of the closed flag.
 */
using System;
using System.Net;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Intel.ApplicationPairing;

namespace Intel.AppFramework.WhiteCreek
{
    // This is a driver layer class that will be responsible for communication with the remote host device (or devices).
    // It will abstract the underlying transport mechanism from the rest of the system.
    internal class WcClient : IFrameworkClient, IConnectingClient
    {
        /// <summary>
        /// All authorization commands, the handle and the data stream are reached through this
        /// connection, whose events the constructor subscribes to.
        /// </summary>
        private readonly Connection connection;
        /// <summary>
        /// Held from OnAuthorizationRequired until OnConnected clears it; it is also cleared if
        /// setting up the listener throws.
        /// </summary>
        private AuthorizationListener authListener;
        /// <summary>
        /// Guards the closed flag, the authorization command calls and appends to the sending
        /// chain.
        /// </summary>
        private readonly object synchLock = new object();
        /// <summary>
        /// Lets only one read callback at a time change the read state fields below.
        /// </summary>
        private readonly object readSynchLock = new object();

        /// <summary>
        /// Assigned only in OnConnected; both the write path and the read loop use it.
        /// </summary>
        private Stream dataStream;

        /// <summary>
        /// Holds either the 8-byte header buffer or a buffer sized to the current payload,
        /// depending on readingPayload.
        /// </summary>
        private byte[] readBuffer;
        /// <summary>
        /// Counts the bytes already filled in readBuffer when a read returns fewer bytes than
        /// requested.
        /// </summary>
        private int readDataOffset;
        private bool readingPayload;
        /// <summary>
        /// Op code from the last header; it is kept until that header's payload has been fully
        /// read.
        /// </summary>
        private uint currentOpId;

        /// <summary>
        /// Set once by the first Disconnect call; later calls return early, and queued writes that
        /// see it are dropped.
        /// </summary>
        private bool closed;
        /// <summary>
        /// Both chains start as completed tasks, so the first ContinueWith runs at once and each
        /// later item runs after the one before it.
        /// </summary>
        private Task sending = Task.FromResult(0);
        private Task receiving = Task.FromResult(0);

        /// <summary>
        /// Four bytes of operation code followed by four bytes of payload length, both big-endian.
        /// </summary>
        private const int HeaderSize = 8;

        #region Events & Accessors

        /// <summary>
        /// Each event field starts with a no-op handler, so raising it with no subscribers still
        /// calls a delegate instead of a null one.
        /// </summary>
        private Action<IFrameworkClient> disconnected = new Action<IFrameworkClient>(v => { });
        /// <summary>
        /// The add and remove accessors build the new delegate and swap it in only if the field
        /// still holds the value they started from; otherwise they retry with the newer value, so
        /// concurrent subscriptions are not lost. The other four events use the same pattern.
        /// </summary>
        public event Action<IFrameworkClient> Disconnected
        {
            add
            {
                var current = disconnected;
                while (true)
                {
                    var comparand = current;
                    // CompareExchange returns the value it found; if another thread changed the
                    // field first, the loop goes around again with that value.
                    var original = Interlocked.CompareExchange(ref disconnected, (Action<IFrameworkClient>)System.Delegate.Combine(comparand, value), comparand);
                    if (original == comparand)
                    {
                        return;
                    }

                    current = original;
                }
            }
            remove
            {
                var current = disconnected;
                while (true)
                {
                    var comparand = current;
                    var original = Interlocked.CompareExchange(ref disconnected, (Action<IFrameworkClient>)System.Delegate.Remove(comparand, value), comparand);
                    if (original == comparand)
                    {
                        return;
                    }

                    current = original;
                }
            }
        }

        /// <summary>
        /// Raised from ProcessPacket with the operation code and payload of each received packet.
        /// </summary>
        private Action<UInt32, byte[]> messageReceived = new Action<uint, byte[]>((v, u) => { });
        public event Action<UInt32, byte[]> MessageReceived
        {
            add
            {
                var current = messageReceived;
                while (true)
                {
                    var comparand = current;
                    var original = Interlocked.CompareExchange(ref messageReceived, (Action<uint, byte[]>)System.Delegate.Combine(comparand, value), comparand);
                    if (original == comparand)
                    {
                        return;
                    }

                    current = original;
                }
            }
            remove
            {
                var current = messageReceived;
                while (true)
                {
                    var comparand = current;
                    var original = Interlocked.CompareExchange(ref messageReceived, (Action<uint, byte[]>)System.Delegate.Remove(comparand, value), comparand);
                    if (original == comparand)
                    {
                        return;
                    }

                    current = original;
                }
            }
        }

        /// <summary>
        /// Raised when a passcode or visual pairing key has been stored in AuthenticationKey.
        /// </summary>
        private Action<IConnectingClient> pairing = new Action<IConnectingClient>(v => { });
        public event Action<IConnectingClient> Pairing
        {
            add
            {
                var current = pairing;
                while (true)
                {
                    var comparand = current;
                    var original = Interlocked.CompareExchange(ref pairing, (Action<IConnectingClient>)System.Delegate.Combine(comparand, value), comparand);
                    if (original == comparand)
                    {
                        return;
                    }

                    current = original;
                }
            }
            remove
            {
                var current = pairing;
                while (true)
                {
                    var comparand = current;
                    var original = Interlocked.CompareExchange(ref pairing, (Action<IConnectingClient>)System.Delegate.Remove(comparand, value), comparand);
                    if (original == comparand)
                    {
                        return;
                    }

                    current = original;
                }
            }
        }

        /// <summary>
        /// Raised after the stream is opened and the first header read has been started.
        /// </summary>
        private Action<IFrameworkClient> connected = new Action<IFrameworkClient>(v => { });
        public event Action<IFrameworkClient> Connected
        {
            add
            {
                var current = connected;
                while (true)
                {
                    var comparand = current;
                    var original = Interlocked.CompareExchange(ref connected, (Action<IFrameworkClient>)System.Delegate.Combine(comparand, value), comparand);
                    if (original == comparand)
                    {
                        return;
                    }

                    current = original;
                }
            }
            remove
            {
                var current = connected;
                while (true)
                {
                    var comparand = current;
                    var original = Interlocked.CompareExchange(ref connected, (Action<IFrameworkClient>)System.Delegate.Remove(comparand, value), comparand);
                    if (original == comparand)
                    {
                        return;
                    }

                    current = original;
                }
            }
        }

        /// <summary>
        /// Raised when authorization succeeds, fails, is denied or is canceled.
        /// </summary>
        private Action<IConnectingClient> completed = new Action<IConnectingClient>(v => { });
        public event Action<IConnectingClient> Completed
        {
            add
            {
                var current = completed;
                while (true)
                {
                    var comparand = current;
                    var original = Interlocked.CompareExchange(ref completed, (Action<IConnectingClient>)System.Delegate.Combine(comparand, value), comparand);
                    if (original == comparand)
                    {
                        return;
                    }

                    current = original;
                }
            }
            remove
            {
                var current = completed;
                while (true)
                {
                    var comparand = current;
                    var original = Interlocked.CompareExchange(ref completed, (Action<IConnectingClient>)System.Delegate.Remove(comparand, value), comparand);
                    if (original == comparand)
                    {
                        return;
                    }

                    current = original;
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Offers only the pairing methods in PairingMethods and hooks the connection callbacks; no
        /// event is raised here.
        /// </summary>
        public WcClient(Connection connection)
        {
            this.connection = connection;

            this.connection.SetPairingMethods(PairingMethods);
            this.connection.OnAuthorizationRequired += OnAuthorizationRequired;
            this.connection.OnConnected += OnConnected;
            this.connection.OnError += OnError;
            this.connection.OnProgress += OnProgress;
        }

        /// <summary>
        /// Filled by OnPasscodeDisplay, OnVisualPairing and OnVisualPairingPending, so Pairing
        /// subscribers can read the key to show.
        /// </summary>
        public string AuthenticationKey { get; private set; }

        /// <summary>
        /// Checks that the commands and the handle exist under the lock, then queues Allow on the
        /// thread pool. The handle is read again when the work item runs, not when it is queued.
        /// </summary>
        public void AcceptConnection()
        {
            Trace.TraceInformation("WcClient->AcceptConnection");

            lock (this.synchLock)
            {
                if (this.connection.AuthorizationCommands != null &&
                    this.connection.ConnectionHandle != null)
                {
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        this.connection.AuthorizationCommands.Allow(this.connection.ConnectionHandle.DangerousGetHandle());
                    });
                }
            }
        }

        /// <summary>
        /// Unlike AcceptConnection, this calls Cancel at once while holding the lock, and it also
        /// checks the Cancel delegate for null.
        /// </summary>
        public void CancelConnection()
        {
            Trace.TraceInformation("WcClient->CancelConnection");

            lock (this.synchLock)
            {
                if (this.connection.AuthorizationCommands != null &&
                    this.connection.AuthorizationCommands.Cancel != null &&
                    this.connection.ConnectionHandle != null)
                {
                    this.connection.AuthorizationCommands.Cancel(this.connection.ConnectionHandle.DangerousGetHandle());
                }
            }
        }

        public void StartPairing()
        {
            lock (this.synchLock)
            {
                this.connection.Pair();
            }
        }

        /// <summary>
        /// Only the first caller gets past the flag check. Close and the Disconnected event run
        /// outside the lock. If SetAuthorizationListener or Close throws, the error is logged,
        /// Disconnected is not raised, and closed stays true.
        /// </summary>
        public void Disconnect()
        {
            Trace.TraceInformation("WcClient->Disconnect");
            lock (this.synchLock)
            {
                if (this.closed)
                {
                    return;
                }

                this.closed = true;
            }

            try
            {
                this.connection.SetAuthorizationListener(null);
                this.connection.Close();

                // Disconnected is queued, so handlers never run on the thread that called
                // Disconnect.
                ThreadPool.QueueUserWorkItem(obj => this.disconnected(this));
            }
            catch (Exception e)
            {
                Trace.TraceError("WcClient->Disconnect - Exception caught during disconnect");
                Trace.TraceError(e.ToString());
            }
        }

        /// <summary>
        /// A null payload is allowed; it is logged as size 0 and sent as an empty payload.
        /// </summary>
        public void EnqueueMessage(uint commandCode, byte[] payload)
        {
            Trace.TraceInformation("WcClient->EnqueueMessage - Op: 0x{0:X8}, Payload Size: {1} byte(s)",
                        commandCode, (payload == null) ? "0" : payload.Length.ToString());

            NetworkData  messageData = new NetworkData { OperationCode = commandCode, Payload = payload };
            lock (this.synchLock)
            {
                // Appending under the lock keeps messages from different threads in one chain, so
                // packets are written in the order they were enqueued. ContinueWith runs the next
                // write even if the previous task faulted.
                this.sending = this.sending.ContinueWith(t => this.BeginWriteNetworkData(messageData));
            }
        }

        #endregion

        #region Data Transfer

        /// <summary>
        /// Builds one packet: op code, then payload length, then payload. For example, op
        /// 0x00000102 with a 3-byte payload becomes 00 00 01 02 00 00 00 03 followed by the 3
        /// bytes.
        /// </summary>
        private void BeginWriteNetworkData(NetworkData networkData)
        {
            // Writes still waiting in the sending chain after Disconnect stop here.
            if (this.closed)
            {
                Trace.TraceWarning("WcClient->BeginWriteNetworkData - Aborted - Connection Closed");
                return;
            }

            var payload = ((networkData.Payload == null) ? (new byte[0]) : networkData.Payload);
            var packetData = new byte[HeaderSize + payload.Length];
            // Casting to int for HostToNetworkOrder and back to UInt32 keeps the bit pattern, so
            // op codes above int.MaxValue keep their bits.
            var header = BitConverter.GetBytes((UInt32)IPAddress.HostToNetworkOrder((int)networkData.OperationCode));
            var payloadLength = BitConverter.GetBytes((UInt32)IPAddress.HostToNetworkOrder(payload.Length));

            Array.Copy(header, 0, packetData, 0, header.Length);
            Array.Copy(payloadLength, 0, packetData, header.Length, payloadLength.Length);

            if (payload.Length > 0)
            {
                Array.Copy(payload, 0, packetData, HeaderSize, payload.Length);
            }

            try
            {
                // A blocking write that runs on the task of the sending chain, so the next queued
                // message waits until it returns.
                this.dataStream.Write(packetData, 0, packetData.Length);
            }
            catch (Exception)
            {
                // Assume that if we are unable to write to the data stream, we have lost connection.
                Trace.TraceWarning("WcClient - Write operation failed, probably lost connection");
                this.Disconnect();
            }

        }

        #endregion

        #region Connection Callbacks

        /// <summary>
        /// Only logs progress; it does not change any state.
        /// </summary>
        private void OnProgress(object sender, ConnectionProgressEventArgs args)
        {
            Trace.TraceInformation("WcClient - Connection OnProgress Event - State: {0}, Status: {1}", args.State, args.Status);
        }

        private void OnError(object sender, ConnectionStatusEventArgs args)
        {
            Trace.TraceInformation("WcClient - Connection OnError Event - Status: {0}, Error: {1}", args.Status, args.Error);

            try
            {
                // Error'd - so no need for auth listener anymore
                // Closing on same thread causes deadlock from Connection closing.
                this.connection.SetAuthorizationListener(null);
                // Because of the closed flag, repeated errors still lead to only one disconnect.
                ThreadPool.QueueUserWorkItem(obj => this.Disconnect());
            }
            catch (IapStatusException e)
            {
                Trace.TraceError("WcClient - Exception caught on SetAuthorizationListener");
                Trace.TraceError(e.ToString());
            }
        }

        /// <summary>
        /// PasscodeConfirm is the only pairing method offered to the connection.
        /// </summary>
        static readonly PairingMethod[] PairingMethods = new[] { PairingMethod.PasscodeConfirm };

        /// <summary>
        /// Clears the listener, opens the stream, starts the read loop and then raises Connected,
        /// all under synchLock.
        /// </summary>
        private void OnConnected(object sender, ConnectionStatusEventArgs args)
        {
            Trace.TraceInformation("WcClient - Connection OnConnected Event - Status: {0}, Error: {1}", args.Status, args.Error);
            lock (this.synchLock)
            {
                // The auth listener will be being used to keep track of a pairing status'd connection, so with that complete, we no longer need it.
                this.connection.SetAuthorizationListener(null);
                this.authListener = null;


                // Create the network stream, which will allow for the communication between host and client.
                // Setup an asynch data read.
                this.readBuffer = new byte[HeaderSize];
                this.dataStream = this.connection.GetStream();
                // The first read asks for one header; ProcessAsynchRead starts every later read.
                this.dataStream.BeginRead(this.readBuffer, 0, this.readBuffer.Length, this.ProcessAsynchRead, null);

                // Queued so Connected handlers do not run while synchLock is held.
                ThreadPool.QueueUserWorkItem(state => this.connected(this));
            }
        }

        #endregion

        #region Authorization Callbacks

        /// <summary>
        /// Creates a new listener each time it is called, replacing any earlier one, and routes
        /// each authorization callback to a method below.
        /// </summary>
        private void OnAuthorizationRequired(object sender, EventArgs args)
        {
            Trace.TraceInformation("WcClient - Connection OnAuthorizationRequired Event");

            lock (this.synchLock)
            {
                try
                {
                    // Set a listener for connection progress events.
                    this.authListener = new AuthorizationListener();
                    this.authListener.OnVisual = this.OnVisualPairing;

                    this.authListener.OnVisualPending = this.OnVisualPairingPending;

                    this.authListener.OnFailed = this.OnAuthFailed;
                    this.authListener.OnPasscodeDisplay = this.OnPasscodeDisplay;
                    this.authListener.OnPasscodeDisplayPending = this.OnPasscodeDisplayPending;
                    this.authListener.OnPasscodeEntry = this.OnPasscodeEntry;
                    this.authListener.OnPasscodeEntryPending = this.OnPasscodeEntryPending;
                    this.authListener.OnDenied = this.OnAuthDenied;
                    this.authListener.OnCanceled = this.OnAuthCanceled;
                    this.authListener.OnSuccess = this.OnAuthSuccess;
                    this.authListener.OnLogin = this.OnLogin;

                    // The listener takes effect only once it is handed to the connection; if
                    // anything before this throws, authListener is reset to null.
                    this.connection.SetAuthorizationListener(this.authListener);
                }
                catch (Exception e)
                {
                    Trace.TraceError("WcClient - Setting up the authorization listener failed with an exception");
                    Trace.TraceError(e.ToString());
                    this.authListener = null;
                }
            }
        }

        /// <summary>
        /// Only logs; no login handling is done here.
        /// </summary>
        private void OnLogin(string username, int attempt, int attemptLimit, bool remember)
        {
            Trace.TraceInformation("WcClient - AuthListener OnLogin - Username: {0}, Attempt: {1}, Limit: {2}, Remember: {3}", username, attempt, attemptLimit, remember);
        }

        /// <summary>
        /// Raises Completed without disconnecting, so the connection can go on to OnConnected.
        /// </summary>
        private void OnAuthSuccess()
        {
            Trace.TraceInformation("WcClient - AuthListener OnSuccess");

            ThreadPool.QueueUserWorkItem(obj => this.completed(this));
        }

        /// <summary>
        /// Completed and Disconnect are queued as separate work items, so there is no set order
        /// between the Completed handlers and the disconnect.
        /// </summary>
        private void OnAuthCanceled()
        {
            Trace.TraceInformation("WcClient - AuthListener OnCanceled");

            ThreadPool.QueueUserWorkItem(obj => this.completed(this));
            ThreadPool.QueueUserWorkItem(obj => this.Disconnect());
        }

        private void OnAuthDenied()
        {
            Trace.TraceInformation("WcClient - AuthListener OnDenied");

            ThreadPool.QueueUserWorkItem(obj => this.completed(this));
            ThreadPool.QueueUserWorkItem(obj => this.Disconnect());
        }

        /// <summary>
        /// Only logs; the passcode argument is not stored.
        /// </summary>
        private void OnPasscodeEntryPending(string passcode)
        {
            Trace.TraceInformation("WcClient - AuthListener OnPasscodeEntryPending");
        }

        /// <summary>
        /// Only logs the attempt counts.
        /// </summary>
        private void OnPasscodeEntry(int attempt, int attemptLimit)
        {
            Trace.TraceInformation("WcClient - AuthListener OnPasscodeEntry - Attempt: {0}, Limit: {1}", attempt, attemptLimit);
        }

        /// <summary>
        /// Allows the pending connection at once, without raising an event.
        /// </summary>
        private void OnPasscodeDisplayPending(string passcode)
        {
            Trace.TraceInformation("WcClient - AuthListener OnPasscodeDisplayPending");
            
            ThreadPool.QueueUserWorkItem(obj => this.connection.AuthorizationCommands.Allow(this.connection.AuthorizationCommands.GetConnection()));
        }

        /// <summary>
        /// Stores the passcode first and then queues Pairing, so handlers can read
        /// AuthenticationKey.
        /// </summary>
        private void OnPasscodeDisplay(string passcode)
        {
            Trace.TraceInformation("WcClient - AuthListener OnPasscodeDisplay");

            this.AuthenticationKey = passcode;
            ThreadPool.QueueUserWorkItem(state => this.pairing(this));
        }

        /// <summary>
        /// Unlike denied or canceled, a failure raises Completed but does not disconnect.
        /// </summary>
        private void OnAuthFailed(AuthorizationError error)
        {
            Trace.TraceInformation("WcClient - AuthListener OnFailed - Error: {0}", error);
            ThreadPool.QueueUserWorkItem(obj => this.completed(this));
        }

        /// <summary>
        /// Stores the key but, unlike OnVisualPairing, does not raise Pairing.
        /// </summary>
        private void OnVisualPairingPending(string pairingData)
        {
            Trace.TraceInformation("WcClient - AuthListener OnVisualPairingPending Event");
            this.AuthenticationKey = pairingData;
        }

        private void OnVisualPairing(string pairingData)
        {
            Trace.TraceInformation("WcClient - AuthListener OnVisualPairing Event");
            this.AuthenticationKey = pairingData;

            ThreadPool.QueueUserWorkItem(state => this.pairing(this));
        }

#endregion

        #region Read

        /// <summary>
        /// Runs on the receiving chain, so subscribers get packets one at a time in the order they
        /// were read.
        /// </summary>
        private void ProcessPacket(UInt32 operationId, byte[] payloadData)
        {
            Trace.TraceInformation("WcClient->ProcessPacket - Op: 0x{0:X8}, Payload Size: {1} byte(s)",
                        operationId, payloadData.Length);

            this.messageReceived(operationId, payloadData);
        }

        /// <summary>
        /// Read state machine. It fills the header, then any payload, and may take several partial
        /// reads for each. It queues each finished packet and starts the next header read. A
        /// zero-byte read or any exception ends in Disconnect.
        /// </summary>
        private void ProcessAsynchRead(IAsyncResult readResult)
        {
            lock (this.readSynchLock)
            {
                try
                {
                    var bytesRead = this.dataStream.EndRead(readResult);
                    // EndRead returning 0 means the stream has no more data.
                    if (bytesRead == 0)
                    {
                        // Probably terminated connection.
                        Trace.TraceInformation("WcClient->ProcessAsynchRead - Data stream appears to be shut down");
                        this.Disconnect();
                        return;
                    }

                    // Example: the header read returns 5 of 8 bytes, so the offset becomes 5 and
                    // the next read asks for the 3 remaining bytes at offset 5.
                    var fullReadComplete = ((this.readDataOffset + bytesRead) == this.readBuffer.Length);
                    // If we have not read all of the data we wanted to yet, continue to read until the buffer is full.
                    if (!fullReadComplete)
                    {
                        this.readDataOffset += bytesRead;
                        this.dataStream.BeginRead(this.readBuffer, this.readDataOffset, (this.readBuffer.Length - this.readDataOffset),
                                                    this.ProcessAsynchRead, null);
                        return;
                    }

                    var noPayload = false;
                    if (!this.readingPayload)
                    {
                        // We have the header. Get the header information.
                        this.currentOpId = (UInt32)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(this.readBuffer, 0));
                        // Bytes 4 to 7 hold the payload length; for example 00 00 00 10 gives 16,
                        // and a 16-byte payload buffer is allocated.
                        var payloadLength = (UInt32)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(this.readBuffer, 4));
                        // A zero length skips the payload phase, and the packet is delivered at
                        // once with an empty array.
                        noPayload = payloadLength == 0;

                        // If there is a payload, we need to make a new data reader.
                        if (!noPayload)
                        {
                            this.readDataOffset = 0;

                            // The payload buffer replaces the header buffer; readingPayload tells
                            // the next callback which phase it is in.
                            this.readBuffer = new byte[payloadLength];
                            this.readingPayload = true;
                            this.dataStream.BeginRead(this.readBuffer, 0, this.readBuffer.Length, this.ProcessAsynchRead, null);

                            return;
                        }
                    }


                    // Reached either when a payload buffer is full or when a header announced no
                    // payload.
                    if (this.readingPayload || noPayload)
                    {
                        // Done reading
                        var payloadData = this.readBuffer;
                        if (noPayload)
                        {
                            payloadData = new byte[0];
                        }

                        // Copied to a local so the queued continuation keeps this packet's op code
                        // even after a later header overwrites currentOpId.
                        var operationId = this.currentOpId;
                        // Delivery is chained instead of run inline, so the read loop can continue
                        // while handlers run.
                        this.receiving = this.receiving.ContinueWith(t => this.ProcessPacket(operationId, payloadData));

                        this.readingPayload = false;
                        this.readDataOffset = 0;
                        // A new header buffer is allocated because the old buffer may still be the
                        // payload array passed to ProcessPacket.
                        this.readBuffer = new byte[HeaderSize];
                        this.dataStream.BeginRead(this.readBuffer, 0, this.readBuffer.Length, this.ProcessAsynchRead, null);
                    }
                }
                catch (Exception e)
                {
                    // Assume that if we cannot read from the data stream, we have lost contact with the other device.
                    Trace.TraceError("WcClient->ProcessAsynchRead - Exception caught during data stream read");
                    Trace.TraceError(e.ToString());
                    // Any read or parse failure is treated as a lost link; Disconnect ignores
                    // repeated calls.
                    this.Disconnect();
                }
            }
        }
        #endregion
    }
}
