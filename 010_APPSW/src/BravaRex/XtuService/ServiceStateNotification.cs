namespace BravaRex.XtuApplication
{
    using System;
    using BravaRex.Common;

    /// <summary>
    /// The service's stop, suspend and resume notifications; the service host raises them.
    /// </summary>
    public class ServiceStateNotification : IServiceStateNotification
    {
        public event EventHandler OnServiceShutDown;

        public event EventHandler OnSystemEnteringSuspend;

        public event EventHandler OnSystemResumingFromSuspend;

        public void RaiseServiceShutDown()
        {
            this.OnServiceShutDown?.Invoke(this, EventArgs.Empty);
        }

        public void RaiseSystemEnteringSuspend()
        {
            this.OnSystemEnteringSuspend?.Invoke(this, EventArgs.Empty);
        }

        public void RaiseSystemResumingFromSuspend()
        {
            this.OnSystemResumingFromSuspend?.Invoke(this, EventArgs.Empty);
        }
    }
}
