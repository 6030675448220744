namespace BravaRex.XtuApplication
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using BravaRex.Common;
    using BravaRex.HardwareAccess;
    using BravaRex.HardwareAccessInterfaces;
    using Unity;

    /// <summary>
    /// Implements operations that will be applied relative to the tuning aggregation interface
    /// </summary>
    public class XtuTuning : ITuning
    {
        /// <summary>
        /// Control id of the run-time turbo override control
        /// </summary>
        private const uint UnlockTurboControlId = ControlId.RatioProcessorCoreMax;

        /// <summary>
        /// Local store of each tuning control during runtime
        /// </summary>
        private List<ProposableTuningControl> tuningControls = new List<ProposableTuningControl>();

        /// <summary>
        /// Instance of the tuning aggregation interface used as a backend
        /// </summary>
        private ITuningAggregation tuningAggregator;

        /// <summary>
        /// Instance of the derived controls object used to multiplex derived controls
        /// </summary>
        private IDerivedControls derivedControls;

        /// <summary>
        /// Instance of System Method interface used to perform misc system level operations
        /// </summary>
        private ISystemMethods systemMethods;

        /// <summary>
        /// Instance of the dependency resolution interface used to track dependencies between controls.
        /// </summary>
        private IDependencyResolution dependencyResolution;

        /// <summary>
        /// Watchdog access interface used to gain access to watchdog controls
        /// </summary>
        private IWatchdogAccess watchdogAccess;

        /// <summary>
        /// Control activation ordering interface used to specify the order in which a set of changes will be activated
        /// </summary>
        private IActivationOrdering activationOrdering;

        /// <summary>
        /// Instance of XMP access interface used to determine what controls are available for XMP control
        /// </summary>
        private IXmpDataAccess xmpAccess;

        /// <summary>
        /// Platform information access interface
        /// </summary>
        private IPlatformInformation platformInfo;

        /// <summary>
        /// Ata Access Interface
        /// </summary>
        private IAtaAccess ataAccess;

        /// <summary>
        /// Tuning class constructor
        /// </summary>
        /// <param name="tuningAggregation">Tuning aggregation interface backend</param>
        /// <param name="dependencyResolution">Dependency Resolution interface</param>
        /// <param name="derivedControls">Instance of Derived Controls Interface</param>
        /// <param name="systemMethods">Instance of System Methods Interface</param>
        /// <param name="watchdogAccess">Instance of Watchdog Access Interface</param>
        /// <param name="activationOrdering">instance of Activation Ordering Interface</param>
        /// <param name="xmp">Instance of Xmp Access</param>
        /// <param name="platInfo">Instance of Platform Information including product line/SKU</param>
        /// <param name="ata">Instance of Ata Access</param>
        public XtuTuning(
            ITuningAggregation tuningAggregation, 
            IDependencyResolution dependencyResolution,
            IDerivedControls derivedControls,
            ISystemMethods systemMethods,
            IWatchdogAccess watchdogAccess,
            IActivationOrdering activationOrdering,
            IXmpDataAccess xmp,
            IPlatformInformation platInfo,
            IAtaAccess ata)
        {
            Contract.Assert(tuningAggregation != null, "tuningAggregation parameter must not be null");
            Contract.Assert(derivedControls != null, "derivedControls parameter must not be null");
            Contract.Assert(systemMethods != null, "systemMethods parameter must not be null");
            Contract.Assert(dependencyResolution != null, "dependencyResolution parameter must not be null");
            Contract.Assert(watchdogAccess != null, "watchdogAccess parameter must not be null");
            Contract.Assert(activationOrdering != null, "activationOrdering parameter must not be null");
            Contract.Assert(xmp != null, "XMP Access must not be null");
            Contract.Assert(platInfo != null, "Platform Information must not be null");
            Contract.Assert(ata != null, "AtaAccess must not be null");

            this.tuningAggregator = tuningAggregation;
            this.derivedControls = derivedControls;
            this.systemMethods = systemMethods;
            this.dependencyResolution = dependencyResolution;
            this.watchdogAccess = watchdogAccess;
            this.activationOrdering = activationOrdering;
            this.xmpAccess = xmp;
            this.platformInfo = platInfo;
            this.ataAccess = ata;
        }

        /// <summary>
        /// Gets a list of all available tuning controls at the current feature level
        /// </summary>
        public IEnumerable<ProposableTuningControl> AvailableControls
        {
            get { return this.tuningControls.Concat<ProposableTuningControl>(this.derivedControls.AvailableControls); }
        }

        /// <summary>
        /// Initializes the tuning system
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            Contract.Assert(this.tuningAggregator.TuningControls != null, "Tuning controls collection must not be null");
            Log.LogInformation("Initializing XTU tuning system");

            foreach (TuningControlData control in this.tuningAggregator.TuningControls)
            {
                Log.LogInformation("Found Control {0}", ControlIdHelper.ControlIdToString(control.ControlId));
                var value = new ProposableTuningControl()
                {
                    ControlId = control.ControlId,
                    Settable = control.Settable,
                    RebootRequired = control.RebootRequired,
                    Active = control.Active,
                    Proposed = control.Active,
                    Default = control.Default,
                    AtBoot = control.Active,
                    SupportedValues = new List<decimal>(control.SupportedValues),
                    Enabled = true
                };

                this.tuningControls.Add(value);
            }

            var turbo = this.tuningControls.FirstOrDefault(v => v.ControlId == UnlockTurboControlId);
            if (turbo != null)
            {
                if (turbo.RebootRequired == false)
                {
                    Log.LogInformation("Run-time turbo override present: removing all available turbo ratio controls.");
                    this.tuningControls.RemoveAll(v => ControlIdHelper.IsTurboRatioControl(v.ControlId));
                }
                else
                {
                    Log.LogInformation("Run-time turbo override present, but run-time is unavailable. Removing run-time turbo override persistence control.");
                    this.tuningControls.RemoveAll(v => v.ControlId == UnlockTurboControlId);
                }
            }

            Log.LogInformation("Running Dependency Check Now");
            var updates = this.dependencyResolution.ResolveDependencies(this.tuningControls, new TuningProposal[0]);

            if (updates.Count() > 0)
            {
                Log.LogInformation("The following dependency updates were made during initialization. Non-enable/disable updates will require user activation to resolve.");

                foreach (DependencyItem item in updates)
                {
                    var control = this.tuningControls.FirstOrDefault(v => v.ControlId == item.ControlId);

                    if (control != null)
                    {
                        Log.LogInformation("- {0}: {1} -> {2} ({3})", ControlIdHelper.ControlIdToString(item.ControlId), control.Active, item.Value, item.Enabled ? "Enabled" : "Disabled");
                    }
                    else
                    {
                        Log.LogWarning("- {0}: {1} ({2}) - This control was reported as updated, but was not found in the tunable controls collection", ControlIdHelper.ControlIdToString(item.ControlId), item.Value, item.Enabled ? "Enabled" : "Disabled");
                    }
                }
            }

            // Calculate the derived controls
            Log.LogInformation("Initializing derived controls");
            this.derivedControls.UpdateDerivedControls(this.tuningControls, this.xmpAccess, this.platformInfo);

            Log.LogInformation("Completed initialization of XTU tuning system");
        }

        /// <summary>
        /// Returns the XMP profiles available in the system
        /// </summary>
        /// <returns>A list of XMP profiles, which are represented as lists of proposed tuning controls</returns>
        public List<List<TuningProposal>> GetXmpProfiles()
        {
            List<List<TuningProposal>> profiles = new List<List<TuningProposal>>();

            if (this.xmpAccess.Profile1Values != null)
            {
                if (this.xmpAccess.Profile1Values.Count() > 0)
                {
                    List<TuningProposal> profile1 = new List<TuningProposal>();

                    foreach (XmpControlData value in this.xmpAccess.Profile1Values)
                    {
                        profile1.Add(
                            new TuningProposal()
                            {
                                ControlId = value.ControlId,
                                ProposedValue = value.FormattedValue
                            });
                    }

                    profiles.Add(profile1);
                }
            }

            if (this.xmpAccess.Profile2Values != null)
            {
                if (this.xmpAccess.Profile2Values.Count() > 0)
                {
                    List<TuningProposal> profile2 = new List<TuningProposal>();

                    foreach (XmpControlData value in this.xmpAccess.Profile2Values)
                    {
                        profile2.Add(
                            new TuningProposal()
                            {
                                ControlId = value.ControlId,
                                ProposedValue = value.FormattedValue
                            });
                    }

                    profiles.Add(profile2);
                }
            }

            return profiles;
        }

        /// <summary>
        /// Gets a list of connected ATA drives
        /// </summary>
        /// <returns>Collection of connected ATA drives</returns>
        public List<IAtaDrive> GetDrives()
        {
            return this.ataAccess.Drives;
        }

        /// <summary>
        /// Discards proposed changes and returns a list of changed controls
        /// </summary>
        /// <param name="changeList">Output parameter; receives the list of reverted entries</param>
        public void DiscardChanges(out IList<TuningProposalResult> changeList)
        {
            Log.LogInformation("Discarding Tuning Proposal");

            // Reset the tuning control list and then recalculate the dependency chain
            var discardedTune = this.tuningControls.Where(v => v.Proposed != v.Active).ToList();
            discardedTune.ForEach(v => v.Proposed = v.Active);
            var dependencyDiff = this.dependencyResolution.ResolveDependencies(this.tuningControls, new TuningProposal[0]);

            var updatedDerived = this.derivedControls.UpdateDerivedControls(this.tuningControls, this.xmpAccess, this.platformInfo); 

            changeList = discardedTune.Where(cli => !dependencyDiff.Contains(d => d.ControlId == cli.ControlId)).Select(v => new TuningProposalResult()
            {
                ControlId = v.ControlId,
                ProposedValue = v.Proposed,
                Enabled = v.Enabled
            }).Concat(
                dependencyDiff.Where(d => this.tuningControls.Contains(v => v.ControlId == d.ControlId)).Select(ddi => new TuningProposalResult()
            {
                ControlId = ddi.ControlId,
                ProposedValue = ddi.Value,
                Enabled = ddi.Enabled
            })).Concat(updatedDerived.Select(v => new TuningProposalResult()
            {
                ControlId = v.ControlId,
                ProposedValue = v.Proposed,
                Enabled = v.Enabled
            })).ToList();
        }

        /// <summary>
        /// Activates any proposed changes
        /// </summary>
        /// <param name="forceReboot">Indicates if the changes are to be applied at the next boot</param>
        /// <returns>True upon success, false otherwise</returns>
        public bool ActivateChanges(bool forceReboot)
        {
            Log.LogInformation("Activating Proposed Changes; ForceReboot = {0}", forceReboot);
            var changeList = this.tuningControls.Where(v => v.Proposed != v.Active && v.Settable);
            var rebootRequired = changeList.Contains(v => v.RebootRequired);

            if (changeList.Count() == 0)
            {
                return true;
            }

            var orderedActivation = activationOrdering.OrderActivation(changeList);

            // The parameter is the first and it is treated as a forced reboot. After the initial
            // value has been applied, realtime writes will be allowed
            var reboot = forceReboot || rebootRequired;

            if (reboot)
            {
                this.watchdogAccess.StartWatchdogTimerDuringNextBoot();
            }
            else
            {
                this.watchdogAccess.StartWatchdogTimer();
            }
            
            Log.LogInformation("Proposal changes {0} control(s), and {1} a reboot", changeList.Count(), reboot ? "requires" : "does not require");
            var writeSucceeded = true;
            
            foreach (var change in orderedActivation)
            {
                Log.LogInformation("- {0} -> {1}", ControlIdHelper.ControlIdToString(change.ControlId), change.Proposed);
                bool ret = this.tuningAggregator.Write(change.ControlId, change.Proposed, reboot);

                if (ret == false)
                {
                    Log.LogError("- Write Failed for {0}", ControlIdHelper.ControlIdToString(change.ControlId));
                }
                else
                {
                    change.Active = change.Proposed;
                }

                // Midway write fail && current write result.
                writeSucceeded = !writeSucceeded ? false : ret;
            }

            this.derivedControls.UpdateDerivedControls(this.tuningControls, this.xmpAccess, this.platformInfo); 
            return writeSucceeded;
        }

        /// <summary>
        /// Reboots the system
        /// </summary>
        public void Reboot()
        {
            this.systemMethods.Reboot();
        }

        /// <summary>
        /// Proposes a set of tuning changes and returns the changed value set
        /// </summary>
        /// <param name="proposal">Proposed set of tuning changes</param>
        /// <param name="proposalDelta">Change list containing all proposed changes and any derived value changes</param>
        /// <param name="requiresReboot">Indicates if the specified proposal requires a reboot</param>
        /// <returns>True if the proposal validates and results in a proposed change. False otherwise</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Handled by assertion")]
        public bool ProposeChange(IList<TuningProposal> proposal, out IList<TuningProposalResult> proposalDelta, out bool requiresReboot)
        {
            Contract.Assert(proposal != null, "Proposal must not be null");

            proposalDelta = null;
            requiresReboot = false;

            Log.LogInformation("Processing Tuning Proposal - {0} Entries", proposal.Count);
            var valid = ValidateProposal(this.tuningControls, proposal);

            if (valid == false)
            {
                Log.LogWarning("Proposal Validation Failed.");
                return false;
            }

            Log.LogInformation("Updating Proposal State");

            foreach (var entry in proposal)
            {
                var change = this.tuningControls.Single(v => v.ControlId == entry.ControlId);
                change.Proposed = entry.ProposedValue;
            }

            // Update any dependencies
            var updatedDependency = this.dependencyResolution.ResolveDependencies(this.tuningControls, proposal);

            var derived = this.derivedControls.UpdateDerivedControls(this.tuningControls, this.xmpAccess, this.platformInfo);
            var updatedDerived = derived.Select(v => new TuningProposalResult()
            {
                ControlId = v.ControlId,
                ProposedValue = v.Proposed,
                Enabled = v.Enabled
            });

            requiresReboot = this.tuningControls.Where(t => t.Active != t.Proposed).Contains(v => v.RebootRequired);

            // Map the set of changes back to the proposal controls
            proposalDelta = this.tuningControls
                .Where(t => proposal.Contains(p => p.ControlId == t.ControlId) || updatedDependency.Contains(d => d.ControlId == t.ControlId))
                .Select(s => new TuningProposalResult()
                {
                    ControlId = s.ControlId,
                    ProposedValue = s.Proposed,
                    Enabled = s.Enabled
                })
                .Concat(updatedDerived)
                .ToList();

            return true;
        }

        /// <summary>
        /// Validates the specified tuning proposal
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown if tuningControls is null or if a tuning control with a returned value for SupportedValues() is null</exception>
        /// <param name="tuningControls">Current state of tuning controls</param>
        /// <param name="proposal">Proposed tuning controls</param>
        /// <returns>True if the specified proposal validates. False otherwise</returns>
        internal static bool ValidateProposal(IList<ProposableTuningControl> tuningControls, IList<TuningProposal> proposal)
        {
            Contract.Assert(tuningControls != null, "Provided tuning controls must not be null");

            uint failures = 0;
            Log.LogInformation("Validating Proposal");

            foreach (var entry in proposal)
            {
                var control = tuningControls.FirstOrDefault(v => v.ControlId == entry.ControlId);

                if (control == null)
                {
                    Log.LogWarning("- Control {0} is not defined or is derived", ControlIdHelper.ControlIdToString(entry.ControlId));
                    failures++;
                    continue;
                }

                if (control.Settable == false)
                {
                    Log.LogWarning("- Control {0} is marked as not settable", ControlIdHelper.ControlIdToString(entry.ControlId));
                    failures++;
                    continue;
                }
                
                Contract.Assert(control.SupportedValues != null, "Supported values collection must not be null");

                if (control.SupportedValues.Contains(entry.ProposedValue) == false)
                {
                    Log.LogWarning("- Value {0} for control {1} is not defined as a supported value", entry.ProposedValue, ControlIdHelper.ControlIdToString(entry.ControlId));
                    failures++;
                    continue;
                }
            }

            return failures == 0;
        }
    }
}
