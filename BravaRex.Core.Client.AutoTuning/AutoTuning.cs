/*
 * Raises one tuning control through its supported values step by step, stress-testing after each
 * step, until a stress test fails, the values run out, an error occurs or the run is canceled. The
 * state and session id are kept in the auto-tune database, so a run can span a restart.
 * StartTuning records a session, the starting control values and a hidden profile, may apply the
 * default profile, and then either starts tuning or asks for a restart; Initialize, run again
 * after that restart, resumes a Setup session or closes a Running one. BeginTuningStep starts a
 * worker thread that runs TuneTurbo or TuneBclk, and both of these feed TuneGeneric's stress,
 * propose and apply loop, whose typed exceptions pick the final state. Initialize must run before
 * StartTuning, because it fills SupportedTargets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using System.Threading;
using BravaRex.Core.Client.StressTesting;
using System.Diagnostics.CodeAnalysis;

namespace BravaRex.Core.Client.AutoTuning
{
    /// <summary>
    /// Shared by the caller and one worker thread. The worker thread reads tuning, stressTesting
    /// and the canceled flag, and every state change goes through the database-backed State
    /// property.
    /// </summary>
    [SuppressMessage( "Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Classs is efectively a singleton" )]
    public class AutoTuning : IAutoTuning
    {
        /// <summary>
        /// Null until Initialize runs. StartTuning calls Contains on it without a check, so calling
        /// StartTuning first throws a NullReferenceException.
        /// </summary>
        public List<AutoTuneTarget> SupportedTargets { get; private set; }

        /// <summary>
        /// In-memory copy of the session's progress, sorted by EventTime when loaded in Initialize
        /// or ResetControls. StartTuning clears it, but UpdateProgress does not add to it; new
        /// entries go to the database and to OnProgress.
        /// </summary>
        public List<AutoTuneProgress> CurrentProgressList { get; private set; }

        /// <summary>
        /// Set by Initialize and StartTuning. BeginTuningStep ignores it and reads the session from
        /// the database, so resuming after a restart does not depend on it.
        /// </summary>
        public AutoTuneSession CurrentSession { get; private set; }

        /// <summary>
        /// Has no backing field. Every read queries the database, so a value seen after a restart
        /// is the one persisted before it.
        /// </summary>
        public AutoTuneState State
        {
            get
            {
                return autoTuneDb.GetCurrentState();
            }

            private set
            {
                // The value is persisted before listeners are told about it, so a handler that
                // reads State sees the new value.
                autoTuneDb.UpdateState( value );

                if( OnStateChanged != null )
                {
                    // Raised on whichever thread sets the state. During tuning that is the worker
                    // thread, not the caller's.
                    OnStateChanged( value );
                }
            }
        }

        /// <summary>
        /// Stored in the database, like State, so Initialize can find an unfinished session after a
        /// restart. An empty or null value means there is no session.
        /// </summary>
        public string CurrentSessionId
        {
            get
            {
                return autoTuneDb.GetCurrentSessionId();
            }

            private set
            {
                autoTuneDb.UpdateSessionId( value );
            }
        }

        public event AutoTuneProgressHandler OnProgress;

        /// <summary>
        /// Passed straight to StressTurbo, which calls it about once a second with the session id,
        /// the step number, the elapsed polls and the total test seconds.
        /// </summary>
        public event StressProgressHandler OnStressProgress;

        public event AutoTuneStateHandler OnStateChanged;

        /// <summary>
        /// Raised when StartTuning's setup needs a restart. After the restart, Initialize continues
        /// the session from the Setup state.
        /// </summary>
        public event Action OnRestart;

        /// <summary>
        /// Raised when tuning ends on a failing stress test or on a cancellation. It is not raised
        /// when the values run out or on an unexpected exception.
        /// </summary>
        public event Action OnAutoTuneFailed;

        /// <summary>
        /// Only stores the dependencies. Nothing is read from the connection until Initialize runs.
        /// </summary>
        public AutoTuning( ITuningConnection tuningConn, IClientStressTesting stress, IClientTuningProfiles profiles, IAutoTuneDb tuningDb )
        {
            Contract.Assert( tuningConn != null, "Tuning connection cannot be nulls" );
            Contract.Assert( stress != null, "Stress cannot be null" );
            Contract.Assert( tuningDb != null, "Tuning DB was null" );
            Contract.Assert( profiles != null, "Profiles was null" );

            stressTesting = stress;
            autoTuneDb = tuningDb;
            tuning = tuningConn;
            clientProfiles = profiles;
            CurrentProgressList = new List<AutoTuneProgress>();
            canceled = false;
        }

        /// <summary>
        /// Rebuilds the session's starting profile with the tuned control set to tuningValue.
        /// PersistStartingProfile saved that profile under the session id as its name. Returns null
        /// if the profile, the session, the control id or the control inside the profile cannot be
        /// found.
        /// </summary>
        public ClientTuningProfile GetAutoTuneProfile( string sessionId, decimal tuningValue )
        {
            Contract.Assert( clientProfiles != null, "Client profiles cannot be null" );
            Contract.Assert( sessionId != null, "SessionId must not be null" );

            // Profiles are matched by Name equal to the session id. This is how
            // PersistStartingProfile named the hidden profile, so if saving it failed, no profile
            // exists to match.
            var profile = ( from p in clientProfiles.GetProfiles() where p.Name == sessionId select p ).FirstOrDefault();

            if( profile == null )
            {
                Log.LogError( "No profile found for id: " + sessionId );
                return null;
            }

            var session = autoTuneDb.GetSession( sessionId );

            if( session == null )
            {
                Log.LogError( "No auto tune session found for id : " + sessionId );
                return null;
            }

            // Zero means no control was chosen. Any target other than Turbo or ReferenceClock
            // leaves it at zero, and the method then returns null.
            uint controlId = 0;

            switch( session.Target )
            {
            case "Turbo":
                // Pick max turbo
                var maxTurbo = GetMaxTurboCore( tuning );

                if( maxTurbo == null )
                {
                    Log.LogError( "Unable to find max turbo core to use" );
                    return null;
                }

                controlId = maxTurbo.Id;

                break;

            case "ReferenceClock":
                // PReference clock
                controlId = ControlId.BclkFreq;
                break;
            }

            if( controlId == 0 )
            {
                Log.LogError( "Unable to determine control id to use with profile" );
                return null;
            }

            // Find the control to change first
            var controlSetting = profile.ControlSettings.FirstOrDefault( p => p.Id == controlId );

            if( controlSetting == null )
            {
                Log.LogError( "No control found in profile for id: " + controlId );
                return null;
            }

            // Stored with ToString, so for example 45 becomes "45". The change is made only on the
            // returned profile object; this method makes no call that stores it.
            profile.ControlSettings.FirstOrDefault( p => p.Id == controlId ).Value = tuningValue.ToString();

            return profile;
        }

        [SuppressMessage( "Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Complex conditional" )]
        public void Initialize()
        {
            // Determine supported targets

            SupportedTargets = new List<AutoTuneTarget>();
            // Start with Turbo
            var ratio1 = ( from p in tuning.GetAvailableControls() where p.Id == ControlId.CORE_FACTOR select p ).FirstOrDefault();
            // A control counts as tunable only if it is writable, enabled, needs no reboot, and
            // has at least one supported value above its default. For example, with default 40 and
            // supported values 38 to 45 it qualifies; if the values stop at 40 it does not.
            if( ratio1 != null && !ratio1.ReadOnly && ratio1.Enabled && !ratio1.RequiresReboot &&
                ratio1.SupportedValues != null && ( from p in ratio1.SupportedValues where p > ratio1.DefaultValue select p ).Count() > 0 )
            {
                Log.LogInformation( "Turbo Ratio 1 is available for auto-tuning" );
                SupportedTargets.Add( AutoTuneTarget.Turbo );
            }
            else
            {
                // Determine if turbo ratio override is present and available for tuning
                var turboOverride = ( from p in tuning.GetAvailableControls() where p.Id == ControlId.RatioProcessorCoreMax select p ).FirstOrDefault();

                if( turboOverride != null && !turboOverride.ReadOnly && turboOverride.Enabled && !turboOverride.RequiresReboot &&
                    turboOverride.SupportedValues != null && ( from p in turboOverride.SupportedValues where p > turboOverride.DefaultValue select p ).Count() > 0 )
                {
                    Log.LogInformation( "Runtime turbo override is available for auto-tuning" );
                    SupportedTargets.Add( AutoTuneTarget.Turbo );
                }
            }

            // Get BCLK values
            var bclk = ( from p in tuning.GetAvailableControls() where p.Id == ControlId.BclkFreq select p ).FirstOrDefault();

            // BCLK is checked on its own, so both Turbo and ReferenceClock can be supported
            // together.
            if( bclk != null && !bclk.ReadOnly && bclk.Enabled && !bclk.RequiresReboot &&
                bclk.SupportedValues != null && ( from p in bclk.SupportedValues where p > bclk.DefaultValue select p ).Count() > 0 )
            {
                Log.LogInformation( "BCLK is available for auto-tuning" );
                SupportedTargets.Add( AutoTuneTarget.ReferenceClock );
            }

            var sessionId = CurrentSessionId;

            // Check file system to see if there is a progress and session
            if( !string.IsNullOrEmpty( sessionId ) )
            {
                Log.LogInformation( "Found AutoTuneSessionId: " + sessionId );

                CurrentSession = autoTuneDb.GetSession( sessionId );

                var list = autoTuneDb.GetProgressBySessionId( sessionId );

                if( list != null )
                {
                    // The entries are sorted by event time before being appended, so the list
                    // reads in the order they happened.
                    list.OrderBy( p => p.EventTime ).ToList().ForEach(p=>CurrentProgressList.Add(p));
                }
            }
            
            Log.LogInformation( "Auto tune starting state is: " + State );

            switch( State )
            {
            case AutoTuneState.Setup:
                Log.LogInformation( "Found setup step, starting tuning phase" );
                // Setup survives only when StartTuning asked for a restart, or when the process
                // stopped before BeginTuningStep changed the state. Tuning therefore starts here
                // on the new boot.
                UpdateProgress( new AutoTuneProgress
                {
                    State = AutoTuneState.Setup,
                    EventTime = DateTime.Now,
                    SessionId = CurrentSessionId,
                    Message = "Resuming autotune after reboot"
                } );

                // Continue with the setup
                BeginTuningStep();
                break;

            case AutoTuneState.Running:
                // The tuning thread does not survive a restart, so a persisted Running state
                // cannot be resumed. The session is closed as Complete instead, and its recorded
                // progress is kept.
                State = AutoTuneState.Complete;
                UpdateProgress( AutoTuneState.Complete, "Auto tune has completed after recovering from a restart" );
                break; // If found in running, then we are restoring, 
            }
        }

        public void Cancel()
        {
            Log.LogInformation( "Cancel has been called on Autotune" );
            // Only a Running session has a worker thread to stop. In Setup or any other state the
            // call only logs.
            if( State == AutoTuneState.Running )
            {
                Log.LogInformation( "Auto tune was running, performing cancel" );
                StopTuning();
            }
            else
            {
                Log.LogInformation( "Auto tune is not running, ignoring cancellation" );
            }
        }

        /// <summary>
        /// Returns false without starting if the target is unsupported, if a session is already in
        /// Setup or Running, if the state cannot be persisted, or if the default profile cannot be
        /// applied. Returns true once tuning has started or a restart has been requested.
        /// </summary>
        public bool StartTuning( AutoTuneTarget target, TimeSpan stressTime, bool startAtDefault )
        {
            Contract.Assert( stressTesting != null, "Stress test cannot be null in start tuning" );

            // Cancel existing stress test since AT is probably more important
            stressTesting.CancelTest();

            if( !SupportedTargets.Contains( target ) )
            {
                UpdateProgress( new AutoTuneProgress { State = AutoTuneState.Error,
                    EventTime = DateTime.Now, SessionId = CurrentSessionId,
                    Message = "Unsupported auto tune target selected" } );
                Log.LogError( "Attempt to start unsupported auto tune target, target: " + target );
                return false;
            }

            Log.LogInformation( "Start Autotuning called for target: " + target );

            // Each State read is a database read. Setup counts as busy too, so a second start
            // cannot begin while a restart is pending.
            if( State == AutoTuneState.Running || State == AutoTuneState.Setup )
            {
                UpdateProgress( new AutoTuneProgress
                {
                    State = AutoTuneState.Error,
                    EventTime = DateTime.Now,
                    SessionId = CurrentSessionId,
                    Message = "Cannot start autotune when it is already running"
                } );

                Log.LogError( "Start tuning when tuning was already running, current state: " + State );

                return false;
            }
            else
            {
                // Clears a cancel flag that a previous StopTuning may have left set. Otherwise the
                // new loop would stop after its first stress test.
                canceled = false;
                // A new GUID becomes the session id. It is also the name of the hidden starting
                // profile and the key for every progress entry.
                var sessionId = Guid.NewGuid().ToString();

                CurrentSessionId = sessionId;

                autoTuneDb.UpdateSessionId( sessionId );
                
                var session = new AutoTuneSession
                {
                    SessionId = sessionId,
                    StartTime = DateTime.Now,
                    Target = ( target ).ToString(),
                    StressDuration = (int)stressTime.TotalSeconds
                };
                
                autoTuneDb.CreateSession( session );
                CurrentSession = session;
                CurrentProgressList.Clear();
                
                State = AutoTuneState.Setup;

                // State is read back from the database, so this check confirms that the Setup
                // state was actually persisted.
                Contract.Assert( State == AutoTuneState.Setup, "State must persist correctly" );

                if( State != AutoTuneState.Setup )
                {
                    Log.LogError( "Unable to persist auto tune state to database" );
                    UpdateProgress( new AutoTuneProgress
                    {
                        State = AutoTuneState.Error,
                        EventTime = DateTime.Now,
                        SessionId = CurrentSessionId,
                        Message = "An unknown error occurred starting autotune, unable to persist AT state"
                    } );
                    return false;
                }

                UpdateProgress( new AutoTuneProgress
                {
                    EventTime = DateTime.Now,
                    SessionId = sessionId,
                    State = AutoTuneState.Setup,
                    Message = "Starting AutoTune"
                } );

                bool requiresReboot = false;

                if( startAtDefault )
                {
                    // Applying the default profile can itself set requiresReboot. That flag alone
                    // decides between tuning now and raising OnRestart.
                    if( !ApplyDefaultProfile( tuning, clientProfiles, out requiresReboot ) )
                    {
                        Log.LogError( "Applying default profile failed" );
                        UpdateProgress( new AutoTuneProgress
                        {
                            State = AutoTuneState.Error,
                            EventTime = DateTime.Now,
                            SessionId = CurrentSessionId,
                            Message = "Default profile cannot be proposed"
                        } );
                        State = AutoTuneState.Error;
                        return false;
                    }
                }

                // Snapshots the proposed values before any tuning step changes them. Failures are
                // only logged inside, so startup continues even without the profile.
                PersistStartingProfile( CurrentSessionId, tuning,
                    clientProfiles );

                // Controls whose ControlType is "ReadOnly" are skipped. Each remaining control
                // gets one progress entry holding its ActiveValue and ControlId. Of the entries
                // this class writes, only these set a ControlId, and ResetControls uses them to
                // restore the start values.
                var allControls = from c in tuning.GetAvailableControls() where c.ControlType != "ReadOnly" select c;

                foreach( var control in allControls )
                {
                    UpdateProgress( new AutoTuneProgress
                    {
                        EventTime = DateTime.Now,
                        SessionId = sessionId,
                        State = AutoTuneState.Setup,
                        Message = "Saving starting control values",
                        TuningValue = control.ActiveValue,
                        ControlId = control.Id
                    } );
                }

                if( !requiresReboot )
                {
                    UpdateProgress( new AutoTuneProgress
                    {
                        EventTime = DateTime.Now,
                        SessionId = sessionId,
                        State = AutoTuneState.Setup,
                        Message = "No Restart Required for setup, shiting to tuning phase"
                    } );

                    // Without a restart, tuning starts at once on a new thread and this call
                    // returns true right away.
                    BeginTuningStep();
                }
                else
                {
                    Log.LogInformation( "Starting restart sequence in auto tune" );
                    Contract.Assert( OnRestart != null, "Restart handler must be subscribed to for auto tuning" );
                    UpdateProgress( new AutoTuneProgress
                    {
                        EventTime = DateTime.Now,
                        SessionId = sessionId,
                        State = AutoTuneState.Setup,
                        Message = "Restarting System"
                    } );

                    if( OnRestart != null )
                    {
                        // This class only raises the event and returns true. Performing the
                        // restart is left to the subscriber, and Initialize continues the session
                        // afterwards.
                        OnRestart();
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Signals the worker to stop and then blocks the caller until the worker thread exits. If
        /// no tuning step has started, the thread or event is missing and the call only logs.
        /// </summary>
        public void StopTuning()
        {
            Log.LogInformation( "Stop tuning has been called" );

            if( cancelEvent != null && tuningThread != null )
            {
                Log.LogInformation( "Stopping tuning" );
                // The flag is set before the event. StressTurbo reacts to the event while a stress
                // test runs, and TuneGeneric checks the flag after each stress test, so a cancel
                // that arrives as a test ends is still seen.
                canceled = true;
                cancelEvent.Set();

                Log.LogInformation( "Waiting for tuning thread to exit" );
                tuningThread.Join();
                Log.LogInformation( "tuning thread exited" );
            }
            else
            {
                if( cancelEvent == null )
                {
                    Log.LogError( "Cancel event was null in AT stop tuning" );
                }

                if( tuningThread == null )
                {
                    Log.LogError( "There was no tuning thread to cancel" );
                }
            }
        }
        /// <summary>
        /// Restores the starting control values recorded by StartTuning, then applies them without
        /// a reboot. Does nothing if there is no progress for the current session. Throws
        /// AutoTuneApplyException if the final apply fails.
        /// </summary>
        public void ResetControls()
        {
            var progress = autoTuneDb.GetProgressBySessionId( CurrentSessionId );

            if( progress != null )
            {
                // Load all progress
                CurrentProgressList.Clear();
                progress.OrderBy( p => p.EventTime ).ToList().ForEach( p => CurrentProgressList.Add( p ) );

                // Only entries with a non-zero ControlId count. Among the entries this class
                // writes, those are the starting-value records.
                var controlProgress = from p in progress where p.ControlId != 0 select p;

                var availableControls = tuning.GetAvailableControls();

                // Pairs each recorded entry with the live control that has the same id and keeps
                // it only if the value differs. For example, a saved 40 against an active 44 is
                // proposed again, while a saved 40 against an active 40 is skipped.
                var finalApply = from p in controlProgress
                                from a in availableControls
                                select new { p, a } into z
                                where z.p.ControlId == z.a.Id && ( z.p.TuningValue != z.a.ActiveValue )
                                select z.p;

                // Each control is proposed on its own. A failed or throwing proposal is logged and
                // the loop moves on to the next control.
                foreach( var control in finalApply )
                {
                    bool result = true;

                    bool requiresReboot = false;

                    try
                    {
                        var changes = new List<ClientTuningProposal>();

                        changes.Add( new ClientTuningProposal { Id = control.ControlId, Value = control.TuningValue } );

                        Log.LogInformation( "Proposing change" );

                        result = tuning.ProposeChange( changes, out List<ClientTuningProposalResult> proposalResult, out requiresReboot );
                    }
                    catch( Exception e )
                    {
                        Log.LogError( e, "Exception occurred proposing change" );
                    }

                    if( !result )
                    {
                        Log.LogError( "Unknown error as proposal failed" );

                        // Don't throw here since we are shutting down
                    }
                }

                // Runs even if some proposals failed, so every accepted change is applied. A
                // failure here is thrown to the caller.
                ApplyChange( tuning );
            }
        }

        /// <summary>
        /// The typed exceptions below carry the reason the tuning loop stopped, and each catch in
        /// TuneGeneric maps one of them to a final state and message. This one means a cancel was
        /// seen, and it leads to the Canceled state.
        /// </summary>
        [Serializable]
        public class AutoTuneStressCanceledException : Exception
        {
            public AutoTuneStressCanceledException() : base() { }
        }

        /// <summary>
        /// Thrown when a stress test cannot start or ends as Failed or FrequencyReqdNotMet. The run
        /// is then treated as finished, with the state Complete.
        /// </summary>
        [Serializable]
        [SuppressMessage( "Microsoft.Usage", "CA2240:ImplementISerializableCorrectly", Justification = "Not using getobjectdata" )]
        public class AutoTuneStressFailedException : Exception
        {
            public AutoTuneStressFailedException() : base() { }

            /// <summary>
            /// Holds the stress test's final state, which is copied into the last progress entry.
            /// It keeps its default value when the test could not start at all.
            /// </summary>
            public StressTestState State { get; set; }
        }

        /// <summary>
        /// Thrown when no supported value is left above the requested offset. It ends the run
        /// normally, with the state Complete.
        /// </summary>
        [Serializable]
        public class AutoTuneEndRangeException : Exception
        {
            public AutoTuneEndRangeException() : base() { }
        }

        /// <summary>
        /// Thrown when a proposal fails or needs a reboot. It falls to TuneGeneric's general catch,
        /// which sets the state to Error.
        /// </summary>
        [Serializable]
        public class AutoTuneProposalException : Exception
        {
            public AutoTuneProposalException() : base() { }
        }

        /// <summary>
        /// Thrown by ApplyChange when applying fails. Inside the loop it leads to the Error state;
        /// from ResetControls it reaches the caller.
        /// </summary>
        [Serializable]
        public class AutoTuneApplyException : Exception
        {
            public AutoTuneApplyException() : base() { }
        }

        /// <summary>
        /// Proposes the platform's default value for every writable control it knows, then applies
        /// the result. Returns false only when profiles is null or the proposal is rejected, and
        /// reports through requiresReboot whether the apply included a reboot.
        /// </summary>
        static bool ApplyDefaultProfile( ITuningConnection tuning, IClientTuningProfiles profiles, out bool requiresReboot )
        {
            requiresReboot = false;
            Contract.Assert( profiles != null, "Profiles was null" );

            if( profiles == null )
            {
                return false;
            }

            var profile = tuning.GetDefaultProfile();

            var settingList = profile.ControlSettings;

            var proposalChanges = new List<ClientTuningProposal>();

            var availableControls = tuning.GetAvailableControls();

            foreach( var curItem in settingList )
            {
                ClientTuningControl currentControl = availableControls.FirstOrDefault( p => p.Id == curItem.Id );

                // Settings whose control is missing or read-only are skipped and logged. The name
                // is left empty when no control matched.
                if( currentControl != null && !currentControl.ReadOnly )
                {
                    // The stored string is converted with Convert.ToDecimal, which follows the
                    // current culture's number format.
                    proposalChanges.Add( new ClientTuningProposal { Id = curItem.Id, Value = Convert.ToDecimal( curItem.Value ) } );
                }
                else
                {
                    var name = string.Empty;
                    if( currentControl != null )
                    {
                        name = currentControl.Name; // Avoid null ref exception on error message :)
                    }
                    Log.LogInformation( "Skipping proposal for item: " + curItem.Id + ": " + name );
                }
            }

            List<ClientTuningProposalResult> proposalResult;
            bool result = tuning.ProposeChange( proposalChanges, out proposalResult, out requiresReboot );

            if( !result )
            {
                Log.LogError( "Proposal failed, cannot continue" );
                return false;
            }

            // Need to detect if there are any toggled to require a apply, but not a reboot
            if( proposalResult != null && proposalResult.Count > 0 && !requiresReboot )
            {
                Log.LogInformation( "An apply is needed, but not a reboot" );
                tuning.ApplyChanges( false );
            }

            if( requiresReboot )
            {
                // Apply the changes
                Log.LogInformation( "Applying changes with a reboot" );
                // This apply is requested with the reboot flag. StartTuning then raises OnRestart,
                // and tuning continues after the restart.
                tuning.ApplyChanges( true );
            }

            return true;
        }

        /// <summary>
        /// Saves the current proposed values of all writable controls as a hidden profile named
        /// after the session, for GetAutoTuneProfile to rebuild later. Any exception is logged and
        /// swallowed, so the caller never sees a failure here.
        /// </summary>
        static void PersistStartingProfile( string sessionId, ITuningConnection tuning, IClientTuningProfiles profiles )
        {
            try
            {
                Contract.Assert( tuning != null, "Tuning connection cannot be null" );
                Contract.Assert( profiles != null, "Profiles cannot be null" );

                var availableControls = tuning.GetAvailableControls();

                Contract.Assert( availableControls != null, "Available control list should not be null" );

                var profileSettings = from t in availableControls where !t.ReadOnly
                                      select new ClientTuningProfile.ControlSetting { Id = t.Id, Value = t.ProposedValue.ToString() };

                var newProfile = new ClientTuningProfile();

                newProfile.IsUserVisible = false;
                newProfile.CreationDate = DateTime.Now;
                newProfile.ModifiedDate = DateTime.Now;
                newProfile.Name = sessionId;
                profileSettings.ToList().ForEach( p => newProfile.ControlSettings.Add( p ) );

                profiles.CreateProfile( newProfile );
            }
            catch( Exception e )
            {
                Log.LogError( e, "Exception occurred creating starting profile" );
            }
        }

        /// <summary>
        /// Picks the turbo control to tune. It prefers the runtime turbo override; otherwise it
        /// takes the highest-numbered core ratio control, counting CORE_FACTOR through CORE_FACTOR4
        /// plus CORE_FACTOR5 and CORE_FACTOR6. Returns null when none exists or when reading the
        /// controls throws.
        /// </summary>
        static ClientTuningControl GetMaxTurboCore( ITuningConnection conn )
        {
            try
            {
                var availableControls = conn.GetAvailableControls();
                var turboOverride = ( from p in availableControls where p.Id == ControlId.RatioProcessorCoreMax select p ).FirstOrDefault();

                if( turboOverride != null )
                {
                    // Always use turbo override if it's available (extremem or otherwise)
                    return turboOverride;
                }

                // Pick max turbo.
                var maxTurbo = ( from p in availableControls
                                    where ( p.Id >= ControlId.CORE_FACTOR && p.Id <= ControlId.CORE_FACTOR4 ) ||
                                            p.Id == ControlId.CORE_FACTOR5 || p.Id == ControlId.CORE_FACTOR6
                                    orderby p.Id
                                    select p ).LastOrDefault();

                return maxTurbo;
            }
            catch( Exception e )
            {
                Log.LogError( e, "Exception getting turbo core to tune" );
                return null;
            }
        }

        /// <summary>
        /// Applies pending proposals without a reboot. A thrown exception and a false result are
        /// treated the same way, as AutoTuneApplyException.
        /// </summary>
        static void ApplyChange( ITuningConnection tuning )
        {
            Log.LogInformation( "Applying tuning change" );

            var result = false;

            try
            {
                result = tuning.ApplyChanges( false );
            }
            catch( Exception e )
            {
                Log.LogError( e, "Exception occurred applying changes" );
            }

            if( !result )
            {
                Log.LogError( "Unknown error apply failed" );
                // Throw here, since we applied
                throw new AutoTuneApplyException();
            }
        }

        /// <summary>
        /// The control must exist, have at least two supported values, and have at least one
        /// supported value above its current active value. For example, with active 45 and
        /// supported values 38 to 45, no higher value exists and the check fails.
        /// </summary>
        static bool CheckTuningPreconditions( ClientTuningControl maxCoreTurbo )
        {
            // Base case for any issues found
            if( maxCoreTurbo == null )
            {
                Log.LogError( "Max turbo core was null or not found" );
                return false;
            }

            if( maxCoreTurbo.SupportedValues == null || maxCoreTurbo.SupportedValues.Count <= 1 )
            {
                Log.LogError( "Control lacks tunable supported values" );
                return false;
            }

            // Verify we have more room to tune
            var count = ( from p in maxCoreTurbo.SupportedValues where p > maxCoreTurbo.ActiveValue select p ).Count();

            if( count == 0 )
            {
                Log.LogError( "No higher values to tune the system to are available" );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs one stress test and blocks until it stops running. Returns normally only if it ends
        /// in a state other than Failed or FrequencyReqdNotMet. Throws the failed exception if the
        /// test cannot start, and the canceled exception if cancelEvent is signalled first.
        /// </summary>
        static void StressTurbo( IClientStressTesting stressTest, bool testMemory, TimeSpan testDuration, EventWaitHandle cancelEvent,
            StressProgressHandler progressHandler, string sessionId, int step )
        {
            // The tuning loop always passes false here, so it always runs the CPU test.
            var stressTestType = StressTestType.CpuTest;

            if( testMemory )
            {
                stressTestType = StressTestType.MemoryTest;
            }

            var success = stressTest.StartTest( stressTestType, testDuration, true );

            if( !success )
            {
                throw new AutoTuneStressFailedException();
            }

            // The loop waits about one second per pass, so pollingTime counts roughly the elapsed
            // seconds. For example, a 60 second test reports polls 0, 1, 2 and so on against a
            // total of 60.
            int pollingTime = 0;
            int totalTestTime = (int)testDuration.TotalSeconds;

            while( stressTest.CurrentStatus.TestState == StressTestState.Running )
            {
                // Must cancel and low starves UI Thread from quick feedback
                if( cancelEvent.WaitOne( 1000, true ) )
                {
                    // The stress test is stopped before the exception leaves, so no test keeps
                    // running after a cancel.
                    stressTest.CancelTest();
                    throw new AutoTuneStressCanceledException();
                }

                // Call progress
                if( progressHandler != null )
                {
                    progressHandler( sessionId, step, pollingTime, totalTestTime );
                }
                pollingTime++;
            }

            // Only these two end states count as failure. Any other state after the loop lets
            // tuning go on to the next value.
            if( stressTest.CurrentStatus.TestState == StressTestState.Failed ||
                stressTest.CurrentStatus.TestState == StressTestState.FrequencyReqdNotMet )
            {
                throw new AutoTuneStressFailedException() { State = stressTest.CurrentStatus.TestState };
            }
        }

        /// <summary>
        /// Proposes the smallest supported value at or above ActiveValue plus nextValueOffset, and
        /// returns it without applying it. For example, with active 40, offset 1 and supported
        /// values 39, 41 and 42, it proposes 41.
        /// </summary>
        decimal ProposeNextValue( ClientTuningControl control, decimal nextValueOffset )
        {
            Log.LogInformation( "Proposing next turbo value offset is : " + nextValueOffset );

            // Now find next value above current value
            var nextValues = ( from p in ( control.SupportedValues ) where p >= ( control.ActiveValue + nextValueOffset ) orderby p select p );

            decimal nextValue = 0;

            if( nextValues != null && nextValues.Count() > 0 )
            {
                nextValue = nextValues.First();
            }
            else
            {
                Log.LogError( "Next value is not within the supported values list" );
                // Running out of values is how an ordinary tuning run ends. TuneGeneric catches
                // this and completes the session.
                throw new AutoTuneEndRangeException();
            }

            bool requiresReboot = false;
            bool result = false;

            // Now attempt to set
            try
            {
                var changes = new List<ClientTuningProposal>();

                changes.Add( new ClientTuningProposal { Id = control.Id, Value = nextValue } );
                Log.LogInformation( "Proposing change" );
                result = tuning.ProposeChange( changes, out List<ClientTuningProposalResult> proposalResult, out requiresReboot );
            }
            catch( Exception e )
            {
                Log.LogError( e, "Exception occurred proposing change" );
            }

            if( !result )
            {
                Log.LogError( "Unknown error as proposal failed" );
                throw new AutoTuneProposalException();
            }

            // Tuning steps must apply at runtime. A step that needs a reboot is rejected as a
            // proposal failure.
            if( requiresReboot )
            {
                Log.LogError( "Auto tune turbo proposal resulted in a requires reboot change, this should not happen" );

                throw new AutoTuneProposalException();
            }

            return nextValue;

        }

        /// <summary>
        /// Shorthand that fills in the current session id and the current time.
        /// </summary>
        void UpdateProgress( AutoTuneState state, string message )
        {
            UpdateProgress( new AutoTuneProgress { State = state, SessionId = CurrentSessionId, EventTime = DateTime.Now, Message = message } );
        }

        /// <summary>
        /// Every entry is stored in the database before OnProgress is raised, so listeners can rely
        /// on it already being stored.
        /// </summary>
        void UpdateProgress( AutoTuneProgress progress )
        {
            autoTuneDb.AddProgress( progress );

            if( OnProgress != null )
            {
                OnProgress( progress );
            }
        }

        /// <summary>
        /// Reads the session from the database, so it works both directly after StartTuning and
        /// after a restart. It sets Running and starts one worker thread for the stored target. A
        /// missing session or a None target ends in the Error state.
        /// </summary>
        void BeginTuningStep()
        {
            Log.LogInformation( "Beginning tuning step" );
            // Retrieve state to determine tuning target (which our persisted

            var sessionId = CurrentSessionId;

            Log.LogInformation( "Session id for tuning step is: " + sessionId );

            var sessionInfo = autoTuneDb.GetSession( sessionId );

            if( sessionInfo == null )
            {
                Log.LogError( "Unable to retrieve AT Session" );
                UpdateProgress( new AutoTuneProgress
                {
                    State = AutoTuneState.Error,
                    EventTime = DateTime.Now,
                    SessionId = sessionId,
                    Message = "Unable to retrieve AT Session Id"
                } );
                State = AutoTuneState.Error;
                return;
            }

            // The target is stored as the enum's name, so it is compared by string here.
            if( sessionInfo.Target == AutoTuneTarget.None.ToString() )
            {
                Log.LogError( "No valid auto tune target found" );
                UpdateProgress( new AutoTuneProgress
                {
                    State = AutoTuneState.Error,
                    EventTime = DateTime.Now,
                    SessionId = sessionId,
                    Message = "Unable to retrieve AT target"
                } );
                State = AutoTuneState.Error;
                return;
            }

            // Must be running at this point
            if( sessionInfo.Target == AutoTuneTarget.Turbo.ToString() )
            {
                State = AutoTuneState.Running;

                UpdateProgress( new AutoTuneProgress
                {
                    State = AutoTuneState.Running,
                    EventTime = DateTime.Now,
                    SessionId = sessionId,
                    Message = "Beginning tuning phase"
                } );

                Log.LogInformation( "Auto tuning target turbo started" );
                // The lambda captures sessionInfo, so the worker uses the stress duration stored
                // in the session.
                tuningThread = new Thread( () => TuneTurbo( new TimeSpan( 0, 0, sessionInfo.StressDuration ) ) );
                // The cancel event is created before Start. It exists before the worker can begin
                // waiting on it, and it is then available to StopTuning.
                cancelEvent = new EventWaitHandle( false, EventResetMode.ManualReset );
                tuningThread.Start();
                return;
            }
            else if( sessionInfo.Target == AutoTuneTarget.ReferenceClock.ToString() )
            {
                State = AutoTuneState.Running;

                UpdateProgress( new AutoTuneProgress
                {
                    State = AutoTuneState.Running,
                    EventTime = DateTime.Now,
                    SessionId = sessionId,
                    Message = "Beginning tuning phase"
                } );

                Log.LogInformation( "Auto tuning target turbo started" );
                tuningThread = new Thread( () => TuneBclk( new TimeSpan( 0, 0, sessionInfo.StressDuration ) ) );
                cancelEvent = new EventWaitHandle( false, EventResetMode.ManualReset );
                tuningThread.Start();
                return;
            }

            // Reached only when the stored target string matches no known target. Nothing is
            // started, and the state stays as it was.
            Log.LogError( "Should not ever reach this state in AT" );
        }

        /// <summary>
        /// Tuning loop run on the worker thread. It stress-tests the current value, checks for a
        /// cancel, proposes the next higher value and applies it, and repeats. The loop has no exit
        /// of its own; it ends only through exceptions, which the catches below turn into Complete,
        /// Canceled or Error.
        /// </summary>
        void TuneGeneric( TimeSpan stressDuration, ClientTuningControl controlToTune, decimal multiplier )
        {
            Log.LogInformation( "Starting Tuning, stress duration: " + stressDuration );

            // If the control has no higher value to move to, the run ends in Error before any
            // stress test.
            if( !CheckTuningPreconditions( controlToTune ) )
            {
                Log.LogError( "Control precondition check failed" );
                State = AutoTuneState.Error;
                UpdateProgress( new AutoTuneProgress
                {
                    State = AutoTuneState.Error,
                    EventTime = DateTime.Now,
                    SessionId = CurrentSessionId,
                    Message = "Control preconditions not met"
                } );

                return;
            }

            Log.LogInformation( "Found valid control to tune" );

            try
            {
                Log.LogInformation( "Starting Stress test loop" );
                // Start the test loop
                // 
                // 1) Stress 
                // 2) Propose change
                // 3) Apply change
                // This works under the assumption that we should always stress first before proposing the next change
                // The initial case being the proposal is what we tuned to

                var startingValue = controlToTune.ActiveValue;

                int step = 0;

                // Step 0 records the untouched starting value, together with the multiplier passed
                // in.
                UpdateProgress( new AutoTuneProgress
                {
                    State = AutoTuneState.Running,
                    EventTime = DateTime.Now,
                    StepNumber = step,
                    Step = AutoTuneStep.Starting,
                    Message = "Starting default ATStep",
                    SessionId = CurrentSessionId,
                    TuningValue = startingValue,
                    Multiplier = multiplier
                } );

                while( true )
                {
                    Log.LogInformation( "About to stress cpu" );

                    UpdateProgress( new AutoTuneProgress
                    {
                        State = AutoTuneState.Running,
                        EventTime = DateTime.Now,
                        StepNumber = step,
                        Step = AutoTuneStep.Stressing,
                        Message = "Stressing new value",
                        SessionId = CurrentSessionId
                    } );

                    StressTurbo( stressTesting, false, stressDuration, cancelEvent, OnStressProgress, CurrentSessionId, step );
                    
                    UpdateProgress( new AutoTuneProgress
                    {
                        State = AutoTuneState.Running,
                        EventTime = DateTime.Now,
                        StepNumber = step,
                        Step = AutoTuneStep.Complete,
                        Message = "Auto tune step complete",
                        SessionId = CurrentSessionId
                    } );

                    Log.LogInformation( "About to propose next value" );

                    // A cancel that arrived after the stress test ended is caught here, before
                    // anything new is proposed.
                    if( canceled )
                    {
                        throw new AutoTuneStressCanceledException();
                    }

                    step++;

                    UpdateProgress( new AutoTuneProgress
                    {
                        State = AutoTuneState.Running,
                        EventTime = DateTime.Now,
                        StepNumber = step,
                        Step = AutoTuneStep.Starting,
                        Message = "Starting new ATStep",
                        SessionId = CurrentSessionId
                    } );
                    
                    // Short pause between a finished stress test and the next proposal.
                    Thread.Sleep( 500 );
                    // The step number doubles as the offset. For example, step 1 asks for a value
                    // at least one above the active value.
                    var newValue = ProposeNextValue( controlToTune, step );
                    
                    UpdateProgress( new AutoTuneProgress
                    {
                        State = AutoTuneState.Running,
                        EventTime = DateTime.Now,
                        StepNumber = step,
                        Step = AutoTuneStep.Applying,
                        Message = "Applying new value: " + newValue,
                        SessionId = CurrentSessionId,
                        TuningValue = newValue,
                        Multiplier = multiplier
                    } );

                    // Inside the loop, an apply failure throws AutoTuneApplyException, which the
                    // general catch turns into the Error state.
                    ApplyChange( tuning );
                }
            }
            catch( AutoTuneStressFailedException e )
            {
                Log.LogError( e, "Auto tune stress test failed, this is the end of the at progress" );
                // A failing stress test is the normal end of a search, so the state is Complete
                // rather than Error. The stress result is kept in the entry.
                State = AutoTuneState.Complete;
                UpdateProgress( new AutoTuneProgress
                {
                    StressState = e.State,
                    State = AutoTuneState.Complete,
                    EventTime = DateTime.Now,
                    Message = "Auto tune completed due to a failing stress test",
                    SessionId = CurrentSessionId
                } );

                if( OnAutoTuneFailed != null )
                {
                    OnAutoTuneFailed();
                }
            }
            catch( AutoTuneEndRangeException e )
            {
                Log.LogError( e, "End of tuning range reached during autotuning, completing session" );

                // No higher supported value is left, so the session is complete.
                State = AutoTuneState.Complete;

                UpdateProgress( new AutoTuneProgress
                {
                    State = AutoTuneState.Complete,
                    EventTime = DateTime.Now,
                    Message = "Auto tune completed due to no more values to apply",
                    SessionId = CurrentSessionId
                } );
            }
            catch( AutoTuneStressCanceledException e )
            {
                Log.LogError( e, "Auto tune was canceled" );

                State = AutoTuneState.Canceled;

                UpdateProgress( new AutoTuneProgress
                {
                    State = AutoTuneState.Canceled,
                    EventTime = DateTime.Now,
                    Message = "Auto Tune was cancelled",
                    SessionId = CurrentSessionId
                } );

                if( OnAutoTuneFailed != null )
                {
                    OnAutoTuneFailed();
                }
            }
            catch( Exception e )
            {
                // Catches everything else, including proposal and apply failures. It sets the
                // Error state and does not raise OnAutoTuneFailed.
                Log.LogError( e, "Exception occurred during AutoTuning" );
                State = AutoTuneState.Error;
                UpdateProgress( new AutoTuneProgress
                {
                    State = AutoTuneState.Error,
                    EventTime = DateTime.Now,
                    Message = "Auto Tune failed with an unknown error",
                    SessionId = CurrentSessionId
                } );
            }
        }

        /// <summary>
        /// Tunes the BCLK control. The multiplier recorded with each value is the default of the
        /// chosen turbo control, or 0 if there is none.
        /// </summary>
        void TuneBclk( TimeSpan stressDuration )
        {
            Log.LogInformation( "Starting Tuning BCLK, stress duration: " + stressDuration ); 

            // Just do everything sequentially in this thread
            var bclkControl = ( from p in tuning.GetAvailableControls() where p.Id == ControlId.BclkFreq select p ).FirstOrDefault();
            var maxCoreTurbo = GetMaxTurboCore( tuning );

            TuneGeneric( stressDuration, bclkControl, maxCoreTurbo == null ? 0 : maxCoreTurbo.DefaultValue );
        }

        /// <summary>
        /// Tunes the turbo control chosen by GetMaxTurboCore. The multiplier recorded with each
        /// value is the BCLK default, or 100 when no BCLK control exists.
        /// </summary>
        void TuneTurbo( TimeSpan stressDuration )
        {
            Log.LogInformation( "Starting Tuning turbo, stress duration: " + stressDuration );

            // Just do everything sequentially in this thread
            var maxCoreTurbo = GetMaxTurboCore( tuning );

            decimal multiplier = 100M;

            var bclkControl = ( from p in tuning.GetAvailableControls() where p.Id == ControlId.BclkFreq select p ).FirstOrDefault();

            if( bclkControl != null )
            {
                multiplier = bclkControl.DefaultValue;
            }

            TuneGeneric( stressDuration, maxCoreTurbo, multiplier );
        }

        readonly IAutoTuneDb autoTuneDb;
        readonly ITuningConnection tuning;
        readonly IClientStressTesting stressTesting;
        readonly IClientTuningProfiles clientProfiles;
        /// <summary>
        /// Set by BeginTuningStep and joined by StopTuning. It stays null until a tuning step
        /// starts.
        /// </summary>
        Thread tuningThread;
        /// <summary>
        /// Manual-reset event created together with the thread. StopTuning sets it, and StressTurbo
        /// waits on it.
        /// </summary>
        EventWaitHandle cancelEvent;
        /// <summary>
        /// Reset by StartTuning, set by StopTuning on the calling thread, and read by TuneGeneric
        /// on the worker thread after each stress test.
        /// </summary>
        bool canceled;
    }
}
