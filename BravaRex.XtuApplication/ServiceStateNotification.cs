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
            EventHandler handler = this.OnServiceShutDown;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void RaiseSystemEnteringSuspend()
        {
            EventHandler handler = this.OnSystemEnteringSuspend;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void RaiseSystemResumingFromSuspend()
        {
            EventHandler handler = this.OnSystemResumingFromSuspend;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
