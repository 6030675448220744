// Stand-in for the pairing SDK's authorization callbacks and small types (Intel.ApplicationPairing).
using System;

namespace Intel.ApplicationPairing
{
    /// <summary>
    /// Callbacks of the pairing handshake; this stand-in calls the passcode-confirmation ones
    /// </summary>
    public class AuthorizationListener
    {
        public Action<string> OnVisual;
        public Action<string> OnVisualPending;
        public Action<AuthorizationError> OnFailed;
        public Action<string> OnPasscodeDisplay;
        public Action<string> OnPasscodeDisplayPending;
        public Action<int, int> OnPasscodeEntry;
        public Action<string> OnPasscodeEntryPending;
        public Action OnDenied;
        public Action OnCanceled;
        public Action OnSuccess;
        public Action<string, int, int, bool> OnLogin;
    }

    public enum PairingMethod
    {
        PasscodeConfirm
    }

    /// <summary>
    /// Why an authorization failed; this stand-in reports failures through Connection.OnError instead
    /// </summary>
    public enum AuthorizationError
    {
    }

    public class ConnectionStatusEventArgs : EventArgs
    {
        public ConnectionStatusEventArgs(string status, string error)
        {
            this.Status = status;
            this.Error = error;
        }

        public string Status { get; }

        public string Error { get; }
    }

    public class ConnectionProgressEventArgs : EventArgs
    {
        public ConnectionProgressEventArgs(string state, string status)
        {
            this.State = state;
            this.Status = status;
        }

        public string State { get; }

        public string Status { get; }
    }

    /// <summary>
    /// A failed SDK call; the stand-in's calls do not fail
    /// </summary>
    public class IapStatusException : Exception
    {
    }
}
