namespace BravaRex.Core.Client
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.ServiceModel;
    using BravaRex.Common;

    /// <summary>
    /// Connects to the service info server, which provides information about the system
    /// along with watchdog checking utilities.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "No")]
    public class ServiceInfoConnection : IServiceInfoConnection
    {
        /// <summary>
        /// The system info connection
        /// </summary>
        private IXtuServiceInfo systemInfoConnection;

        /// <summary>
        /// The system info channel factory
        /// </summary>
        private ChannelFactory<IXtuServiceInfo> systemInfoChannelFactory;

        /// <summary>
        /// True in app simulation mode.
        /// </summary>
        private bool directConnect;

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Initialize(bool directConnect)
        {
            this.directConnect = directConnect;
            if (directConnect)
            {
                this.systemInfoConnection = DirectConnect();
            }
            else
            {
                this.systemInfoConnection = Connect();
            }
        }

        /// <summary>
        /// Tries to lookup a system info item by its string id.  String id is declared in the Xtu.ini and used on the server.
        /// </summary>
        /// <param name="itemId">The item id.</param>
        /// <param name="value">The value.</param>
        /// <returns>Returns true if value has been sucessfully found.</returns>
        public bool TryLookupItem(string itemId, out string value)
        {
            value = string.Empty;
            this.FollowDirectServer();
            if (this.systemInfoConnection == null)
            {
                Log.LogError("System info connection was null");
                return false;
            }

            value = this.systemInfoConnection.LookupItem(itemId);
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tries to lookup a system info item and convert it to an int.
        /// </summary>
        /// <param name="itemId">The item id.</param>
        /// <param name="value">The value.</param>
        /// <returns>Returns true if value was found and converted to an int</returns>
        public bool TryLookupIntItem(string itemId, out int value)
        {
            value = 0;
            this.FollowDirectServer();
            if (this.systemInfoConnection == null)
            {
                Log.LogError("System info connection was null");
                return false;
            }

            return int.TryParse(this.systemInfoConnection.LookupItem(itemId), out value);
        }

        /// <summary>
        /// Determines whether the watchdog is running.
        /// </summary>
        /// <returns>Returns true if watchdog is running, otherwise returns false.</returns>
        public bool IsWatchdogRunning()
        {
            this.FollowDirectServer();
            if (this.systemInfoConnection == null)
            {
                return false;
            }

            return this.systemInfoConnection.IsWatchdogRunning();
        }

        /// <summary>
        /// Attempts a direct service connection, bypasses the services and directly interfaces with the service code.  Used in app
        /// simulation mode.
        /// </summary>
        /// <returns>The Xtu system info object for further use in retrieving system information.</returns>
        private static IXtuServiceInfo DirectConnect()
        {
            return IoC.Resolve<IDirectServerConnection>().ServiceInfo;
        }

        /// <summary>
        /// In app simulation mode, reaches the server in this process again once the simulated reboot has restarted it.
        /// </summary>
        private void FollowDirectServer()
        {
            if (this.directConnect)
            {
                this.systemInfoConnection = DirectConnect();
            }
        }

        /// <summary>
        /// Attempts to create a service connection, additionally creates the proxy objects needed for named pipe service communication.
        /// </summary>
        /// <returns>Returns the connected service, or null if no connection was established.</returns>
        private IXtuServiceInfo Connect()
        {
            IXtuServiceInfo theService = null;

            lock (this.synchObject)
            {
                if (this.systemInfoChannelFactory == null)
                {
                    this.systemInfoChannelFactory = new ChannelFactory<IXtuServiceInfo>(new NetNamedPipeBinding(), "net.pipe://localhost/ExtremeTuningUtility/ServiceInfo");
                }

                theService = this.systemInfoChannelFactory.CreateChannel();
            }

            // Attempts to make the connect call may fail if the XTU server hasn't been started yet
            try
            {
                if (theService.Connect())
                {
                    Log.LogInformation("Connection established to server");
                    return theService;
                }

                Log.LogError("Connection attempt to XTU server returned false");
            }
            catch (Exception e)
            {
                Log.LogError(e, "Exception occurred attempting to connect to XTU server");
            }

            ((ICommunicationObject)theService).Abort();
            return null;
        }

        /// <summary>
        /// Used for locking, filler object
        /// </summary>
        private object synchObject = new object();
    }
}
