namespace BravaRex.Core.Client.AutoTuning
{
    /// <summary>
    /// The AutoTune state
    /// </summary>
    public enum AutoTuneState
    {
        /// <summary>
        /// None comes first, so it has the value 0 and is what an AutoTuneState field holds before
        /// anything is assigned. Members are numbered 0 to 5 in the order declared, so inserting or
        /// reordering a member renumbers every member after it.
        /// </summary>
        None, 
        Setup, 
        Running, 
        Complete, 
        Canceled, 
        /// <summary>
        /// Casting an out-of-range integer to AutoTuneState does not throw, so a switch over these
        /// members needs a default branch to handle values above Error.
        /// </summary>
        Error
    }

    /// <summary>
    /// delegate for auto tune progress
    /// </summary>
    /// <param name="progress">An <see cref="AutoTuneProgress"/> class instance</param>
    public delegate void AutoTuneProgressHandler(AutoTuneProgress progress);

    /// <summary>
    /// Auto tune state delegate
    /// </summary>
    /// <param name="state">Auto tune state</param>
    public delegate void AutoTuneStateHandler(AutoTuneState state);
}

namespace BravaRex.Core.Client
{
    using System;
    using System.Collections.Generic;
    using BravaRex.Core.Client.AutoTuning;

    /// <summary>
    /// IAutoTuning sets up auto tuning and is used to initialize the tuning process.
    /// </summary>
    public interface IAutoTuning
    {
        /// <summary>
        /// Event representing the most recent progress item reported, the event returns an AutoTuneProgress object
        /// </summary>
        event AutoTuneProgressHandler OnProgress;

        /// <summary>
        /// Event representing the current progress of the stress tests
        /// </summary>
        event StressProgressHandler OnStressProgress;

        /// <summary>
        /// Fires off an <see cref="Action" /> to tell the UI we're restarting
        /// </summary>
        event Action OnRestart;

        /// <summary>
        /// Fires off if the state of the autotuning engine changes
        /// </summary>
        event AutoTuneStateHandler OnStateChanged;

        /// <summary>
        /// Occurs when [on auto tune failed].
        /// </summary>
        event Action OnAutoTuneFailed;

        /// <summary>
        /// Gets the supported auto tune targets for the current platform
        /// </summary>
        List<AutoTuneTarget> SupportedTargets { get; }

        /// <summary>
        /// Gets the state of the auto tune.
        /// </summary>
        AutoTuneState State { get; }

        /// <summary>
        /// Gets the current progress.
        /// </summary>
        List<AutoTuneProgress> CurrentProgressList { get; }

        /// <summary>
        /// Gets the current session.
        /// </summary>
        AutoTuneSession CurrentSession { get; }

        /// <summary>
        /// Resets controls on the core layer and gets them ready for the sweeper tests
        /// </summary>
        void Initialize();

        /// <summary>
        /// Begins the tuning loop
        /// </summary>
        /// <param name="target">The device to tune</param>
        /// <param name="stressTime">Duration of the stress test</param>
        /// <param name="startAtDefault">If set to <c>true</c> [start at default].</param>
        /// <returns>Returns true if the auto-tuning process was a success.</returns>
        bool StartTuning(AutoTuneTarget target, TimeSpan stressTime, bool startAtDefault);

        /// <summary>
        /// Returns changing to the default control values
        /// </summary>
        void ResetControls();

        /// <summary>
        /// Cancels the tuning process
        /// </summary>
        void Cancel();

        /// <summary>
        /// Gets the auto tune profile.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <param name="tuningValue">The tuning value.</param>
        /// <returns><see cref="ClientTuningProfile"/> with values set based on the sessionId supplied</returns>
        ClientTuningProfile GetAutoTuneProfile(string sessionId, decimal tuningValue);
    }
}
