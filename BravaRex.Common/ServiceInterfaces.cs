namespace BravaRex.Common
{
    using System;

    /// <summary>
    /// Operating system calls that the tuning needs.
    /// </summary>
    public interface ISystemMethods
    {
        void Reboot();
    }

    /// <summary>
    /// Raised by the service host on stop, suspend and resume.
    /// </summary>
    public interface IServiceStateNotification
    {
        event EventHandler OnServiceShutDown;

        event EventHandler OnSystemEnteringSuspend;

        event EventHandler OnSystemResumingFromSuspend;
    }
}
