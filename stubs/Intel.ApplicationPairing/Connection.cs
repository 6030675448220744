// Stand-in for the pairing SDK's Connection (Intel.ApplicationPairing): one remote device reached over TCP at the
// address in the REMOTE_DEVICE setting (environment variable, "host:port", default 127.0.0.1:47810).
// Pairing by passcode confirmation: the PC sends the 6-digit passcode, the device answers 'Y' (confirmed),
// the PC answers 'A' (accepted) or 'C' (cancelled); after 'A' the same stream carries the application's data.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Intel.ApplicationPairing
{
    /// <summary>
    /// A connection to one remote device: the pairing handshake, then a byte stream
    /// </summary>
    public class Connection
    {
        /// <summary>
        /// The device address used when the REMOTE_DEVICE setting is not given
        /// </summary>
        private const string DefaultAddress = "127.0.0.1:47810";

        private readonly TcpClient tcpClient = new TcpClient();
        private readonly BlockingCollection<bool> decisions = new BlockingCollection<bool>();
        private AuthorizationListener listener;

        public Connection()
        {
            this.ConnectionHandle = new Handle();
            this.AuthorizationCommands = new AuthorizationCommands(this.ConnectionHandle.DangerousGetHandle(),
                handle => this.decisions.Add(true), handle => this.decisions.Add(false));
        }

        public event EventHandler OnAuthorizationRequired;
        public event EventHandler<ConnectionStatusEventArgs> OnConnected;
        public event EventHandler<ConnectionStatusEventArgs> OnError;
        public event EventHandler<ConnectionProgressEventArgs> OnProgress;

        public AuthorizationCommands AuthorizationCommands { get; }

        public SafeHandle ConnectionHandle { get; }

        /// <summary>
        /// Passcode confirmation is the only method of this stand-in
        /// </summary>
        public void SetPairingMethods(PairingMethod[] methods)
        {
        }

        public void SetAuthorizationListener(AuthorizationListener listener)
        {
            this.listener = listener;
        }

        /// <summary>
        /// Starts the pairing handshake on a thread of its own
        /// </summary>
        public void Pair()
        {
            new Thread(this.RunPairing) { IsBackground = true }.Start();
        }

        public Stream GetStream()
        {
            return this.tcpClient.GetStream();
        }

        public void Close()
        {
            this.tcpClient.Close();
        }

        private void RunPairing()
        {
            try
            {
                var address = (Environment.GetEnvironmentVariable("REMOTE_DEVICE") ?? DefaultAddress).Split(':');
                this.tcpClient.Connect(address[0], int.Parse(address[1]));
                this.OnProgress?.Invoke(this, new ConnectionProgressEventArgs("Authorizing", "Reached " + this.tcpClient.Client.RemoteEndPoint));
                this.OnAuthorizationRequired?.Invoke(this, EventArgs.Empty);

                var stream = this.tcpClient.GetStream();
                var passcode = new Random().Next(1000000).ToString("D6");
                stream.Write(Encoding.ASCII.GetBytes(passcode), 0, passcode.Length);

                var authListener = this.listener;
                authListener.OnPasscodeDisplayPending(passcode);
                var accepted = this.decisions.Take();
                if (accepted)
                {
                    authListener.OnPasscodeDisplay(passcode);
                    accepted = this.decisions.Take();
                }

                stream.WriteByte((byte)(accepted ? 'A' : 'C'));
                if (!accepted)
                {
                    this.Close();
                    authListener.OnCanceled();
                }
                else if (stream.ReadByte() != 'Y')
                {
                    this.Close();
                    authListener.OnDenied();
                }
                else
                {
                    authListener.OnSuccess();
                    this.OnConnected?.Invoke(this, new ConnectionStatusEventArgs("Connected", "None"));
                }
            }
            catch (Exception e)
            {
                this.Close();
                this.OnError?.Invoke(this, new ConnectionStatusEventArgs("Failed", e.Message));
            }
        }

        /// <summary>
        /// The handle of the connection; the stand-in has no native side behind it
        /// </summary>
        private sealed class Handle : SafeHandle
        {
            public Handle() : base(new IntPtr(1), false)
            {
            }

            public override bool IsInvalid => false;

            protected override bool ReleaseHandle() => true;
        }
    }

    /// <summary>
    /// The answers to a pending authorization of one connection
    /// </summary>
    public class AuthorizationCommands
    {
        private readonly IntPtr connection;

        internal AuthorizationCommands(IntPtr connection, Action<IntPtr> allow, Action<IntPtr> cancel)
        {
            this.connection = connection;
            this.Allow = allow;
            this.Cancel = cancel;
        }

        public Action<IntPtr> Allow { get; }

        public Action<IntPtr> Cancel { get; }

        public IntPtr GetConnection() => this.connection;
    }
}
