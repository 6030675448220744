/*
 * Watchdog timer control with state flags and a current countdown. The TimeSpan passed to Start
 * and StartAtBoot can be checked against the minimum timeout, maximum timeout and resolution
 * properties.
 */
using System;

namespace BravaRex.HardwareServices
{
	public interface IWatchdogService
	{
		bool IsEnabled { get; }
		bool IsRunning { get; }
		bool IsPostSupportEnabled { get; }
		bool Failed { get; }
		TimeSpan CurrentCountdownTime { get; }

		TimeSpan MaximumTimeoutPeriod { get; }
		TimeSpan MinimumTimeoutPeriod { get; }

		TimeSpan TimeoutResolution { get; }

		void Clear();
		void Lock();
		void Ping();
		void Start( TimeSpan timeout );
		void StartAtBoot( TimeSpan timeout );
		void Stop();
		void Unlock();
	}
}
