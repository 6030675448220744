using Intel.AppFramework.Protocol;
using Intel.ApplicationPairing;

namespace Intel.AppFramework.WhiteCreek
{
    /// <summary>
    /// The application's entry: a driver-layer client on a new pairing connection to the remote device
    /// </summary>
    public static class WcClientFactory
    {
        /// <summary>
        /// Creates the client of a new pairing connection. Subscribe to <paramref name="client"/> and to the
        /// returned pairing, then call <see cref="IConnectingClient.StartPairing"/>.
        /// </summary>
        /// <param name="client">The session the application talks through once the pairing is accepted</param>
        public static IConnectingClient Create(out IClient client)
        {
            var wcClient = new WcClient(new Connection());
            client = new ProtocolClient(wcClient);
            return wcClient;
        }
    }
}
