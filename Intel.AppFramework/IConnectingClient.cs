using System;
namespace Intel.AppFramework
{
    /// <summary>
    /// The pairing of a remote device as the application sees it
    /// </summary>
    public interface IConnectingClient
    {
        /// <summary>
        /// Raised when <see cref="AuthenticationKey"/> is ready to be shown and accepted or cancelled
        /// </summary>
        event Action<IConnectingClient> Pairing;

        /// <summary>
        /// Raised when the pairing attempt has ended, whatever its outcome
        /// </summary>
        event Action<IConnectingClient> Completed;

        /// <summary>
        /// The passcode to compare with the one the remote device shows
        /// </summary>
        string AuthenticationKey { get; }

        void AcceptConnection();

        void CancelConnection();

        void StartPairing();
    }
}
