/*
 * Watchdog access: presence, running and failed flags, and starting the timer now or during next
 * boot.
 */
namespace BravaRex.HardwareAccess
{
    public interface IWatchdogAccess
    {
        bool WatchdogPresent { get; }
        bool Running { get; } 
        bool Failed { get; }
        void StartWatchdogTimer();
        void StartWatchdogTimerDuringNextBoot();
    }
}
