/*
 * Computes read-only tuning controls whose values are products of other tuning controls, mostly
 * clock frequencies made by multiplying the reference clock, its ratio and a per-domain ratio.
 * UpdateDerivedControls runs each generator in derivedGenerators over the current control set. It
 * keeps the non-null results as the new cache exposed by AvailableControls and returns only those
 * results that differ from the previous cache. Each generator applies the same formula to all four
 * value slots (Proposed, Active, Default, AtBoot) and returns null when an input it needs is
 * missing. The memory generator also substitutes values from the XMP profile chosen by the
 * SelectMemoryProfile control, through the multiplexing helpers further down.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BravaRex.Common;
using BravaRex.HardwareAccess;

namespace BravaRex.XtuApplication
{
    /// <summary>
    /// Implementation of generated controls.
    /// </summary>
    public class DerivedControls : IDerivedControls
    {
        /// <summary>
        /// Backing field for our list of stored/cached derived controls.
        /// </summary>
        private List<ProposableTuningControl> derivedControls = new List<ProposableTuningControl>();

        /// <summary>
        /// Cached Generator Methods
        /// </summary>
        private List<Func<IEnumerable<ProposableTuningControl>, IXmpDataAccess, IPlatformInformation, ProposableTuningControl>> derivedGenerators = new List<Func<IEnumerable<ProposableTuningControl>, IXmpDataAccess, IPlatformInformation, ProposableTuningControl>>
            {
                // Store and Call Derived Generator methods.
                MaximumNonTurboClockSpeed,
                MemoryFrequency,
                MaxTurboFrequency,
                QpiDataRate,
                MaxGraphicsTurboFrequency,
            };

        /// <summary>
        /// Gets the available controls.
        /// </summary>
        /// <value>The available controls.</value>
        public IEnumerable<ProposableTuningControl> AvailableControls
        {
            get
            {
                // Holds the list stored by the last UpdateDerivedControls call; it is empty until
                // that method has run once.
                return this.derivedControls;
            }
        }

        /// <summary>
        /// Updates the state of the derived control implementations.
        /// </summary>
        /// <returns>New/updated control state.</returns>
        /// <param name="tuningControls">Tuning Controls.</param>
        /// <param name="xmpAccess">XMP access to add result of multiplex.</param>
        /// <param name="platformInfo">platform info.</param>
        public IEnumerable<ProposableTuningControl> UpdateDerivedControls(IEnumerable<ProposableTuningControl> tuningControls, IXmpDataAccess xmpAccess, IPlatformInformation platformInfo)
        {
            Contract.Assert(tuningControls != null, "tuningControls parameter must not be null");
            Contract.Assert(derivedGenerators != null, "derivedGenerators must not be null");

            // Generators run in the order they appear in derivedGenerators, so both the cache and
            // the returned list follow that order. Every generator receives the same inputs and
            // none sees another generator's output.
            List<ProposableTuningControl> generatedControls = new List<ProposableTuningControl>();
            derivedGenerators.ForEach(v =>
            {
                // A generator returns null instead of a control when a value it multiplies is
                // absent from tuningControls.
                generatedControls.Add(v(tuningControls, xmpAccess, platformInfo));
            });
            // Dropping the nulls means a derived control exists only while its inputs do. For
            // example, with no BclkFreq control every generator yields null except the memory one,
            // which can still fall back to MaximumMemoryFrequency.
            generatedControls.RemoveAll(v => v == null);              

            var derivedControlsChanged = new List<ProposableTuningControl>();
            foreach (var ctrl in generatedControls)
            {
                // A control counts as unchanged only when the cache holds an entry with the same
                // ControlId and identical Proposed, Active, Default and AtBoot. Any single
                // difference, or an id not yet cached, puts the new control in the result. On the
                // first call the cache is empty, so every generated control is returned.
                var storedControl = derivedControls.FirstOrDefault(v => v.ControlId == ctrl.ControlId && v.Proposed == ctrl.Proposed && v.Active == ctrl.Active && v.Default == ctrl.Default && v.AtBoot == ctrl.AtBoot);
                if (storedControl == null)
                {
                    derivedControlsChanged.Add(ctrl);
                }
            }

            // The returned list can report new and changed controls but has no way to report a
            // removed one, so the new count is checked against the old cache before it is
            // replaced. The check compares counts only.
            Contract.Assert(generatedControls.Count >= derivedControls.Count, "After updating the derived controls, one or more control has disappeared. This is not supported.");
            // The whole cache is replaced rather than merged, so AvailableControls reflects only
            // this call's results.
            derivedControls = generatedControls;

            return derivedControlsChanged;
        }

        /// <summary>
        /// Creates the derived control data.
        /// </summary>
        /// <returns>The derived control with the values provided.</returns>
        /// <param name="controlId">ControlId of returned control.</param>
        /// <param name="proposedValue">Resulting proposed value.</param>
        /// <param name="activeValue">Resulting active value.</param>
        /// <param name="defaultValue">Resulting default value.</param>
        /// <param name="bootValue">resulting boot value.</param>
        internal static ProposableTuningControl CreateDerivedControlData(
            uint controlId,
            decimal proposedValue,
            decimal activeValue,
            decimal defaultValue,
            decimal bootValue)
        {
            // Settable is false on every control built here, marking the values as computed
            // outputs. The same factory also builds the intermediate multiplexed ratio controls in
            // GetMemoryMultiplier and GetMemoryClockMultiplier, which keep the original
            // ControlIds.
            return new ProposableTuningControl()
            {
                Settable = false,
                ControlId = controlId,
                Proposed = proposedValue,
                Active = activeValue,
                Default = defaultValue,
                AtBoot = bootValue,
            };
        }

        // *****************************************************************
        // Derived Control generation methods
        // *****************************************************************

        /// <summary>
        /// Calculates the DMI data rate factored from other controls.
        /// </summary>
        /// <returns>Mutated control tree that now contains the Derived control for DMI Data Rate.</returns>
        /// <param name="tuningControls">Controls to consider when calculating DMIDataRate.</param>
        /// <param name="xmpAccess">XmpAccess (not used in method).</param>
        /// <param name="platformInfo">Platform To query information about cpu - not used in method.</param>
        internal static ProposableTuningControl QpiDataRate(IEnumerable<ProposableTuningControl> tuningControls, IXmpDataAccess xmpAccess, IPlatformInformation platformInfo)
        {
            // Each slot is BclkFreq × RatioBclkFreq × DmiRatio, reported under
            // DerivedControlConstants.DmiCustomRate; for example 100 × 1 × 8 gives 800.
            var qpiRatio = tuningControls.FirstOrDefault(v => v.ControlId == ControlId.DmiRatio);
            var referenceClock = tuningControls.FirstOrDefault(v => v.ControlId == ControlId.BclkFreq);
            var refClockRatio = GetReferenceClockRatio(tuningControls);

            // refClockRatio is never null because GetReferenceClockRatio supplies a stub of ones,
            // so only the reference clock and the DMI ratio decide whether a control is produced.
            if ((referenceClock != null) && (refClockRatio != null) && (qpiRatio != null))
            {
                return CreateDerivedControlData(
                DerivedControlConstants.DmiCustomRate,
                referenceClock.Proposed * refClockRatio.Proposed * qpiRatio.Proposed,
                referenceClock.Active * refClockRatio.Active * qpiRatio.Active,
                referenceClock.Default * refClockRatio.Default * qpiRatio.Default,
                referenceClock.AtBoot * refClockRatio.AtBoot * qpiRatio.AtBoot);
            }

            return null;
        }

        /// <summary>
        /// Computes the maximum graphics turbo frequency.
        /// </summary>
        /// <returns>Maximum GT Turbo Frequency.</returns>
        /// <param name="tuningControls">Control representing GT Ratio.</param>
        /// <param name="xmpAccess">XmpAccess (not used in method).</param>
        /// <param name="platformInfo">Platform To query information about cpu - not used in method.</param>
        internal static ProposableTuningControl MaxGraphicsTurboFrequency(IEnumerable<ProposableTuningControl> tuningControls, IXmpDataAccess xmpAccess, IPlatformInformation platformInfo)
        {
            // Same product as the other clock generators, with GtRatio as the third factor and
            // DerivedControlConstants.GraphicsTurbo as the id.
            var referenceClock = tuningControls.FirstOrDefault(v => v.ControlId == ControlId.BclkFreq);
            var graphicsTurboRatio = tuningControls.FirstOrDefault(v => v.ControlId == ControlId.GtRatio);
            var refClockRatio = GetReferenceClockRatio(tuningControls);

            if ((referenceClock != null) && (refClockRatio != null) && (graphicsTurboRatio != null))
            {
                return CreateDerivedControlData(
                DerivedControlConstants.GraphicsTurbo,
                referenceClock.Proposed * refClockRatio.Proposed * graphicsTurboRatio.Proposed,
                referenceClock.Active * refClockRatio.Active * graphicsTurboRatio.Active,
                referenceClock.Default * refClockRatio.Default * graphicsTurboRatio.Default,
                referenceClock.AtBoot * refClockRatio.AtBoot * graphicsTurboRatio.AtBoot);
            }

            return null;
        }

        /// <summary>
        /// Computes the maximum turbo frequency.
        /// </summary>
        /// <returns>Maximum turbo frequency.</returns>
        /// <param name="tuningControls">Controls to consider in derived control value.</param>
        /// <param name="xmpAccess">XmpAccess (not used in method).</param>
        /// <param name="platformInfo">Platform To query information about cpu - not used in method.</param>
        internal static ProposableTuningControl MaxTurboFrequency(IEnumerable<ProposableTuningControl> tuningControls, IXmpDataAccess xmpAccess, IPlatformInformation platformInfo)
        {
            // Both flags must be true, otherwise no MaxTurboFrequency control is produced even
            // when every ratio control exists. platformInfo must not be null for this generator,
            // since it is read before any lookup.
            var processorTurboCapable = platformInfo.IsTurboCapable && platformInfo.TurboIsEnabled;
            var referenceClock = tuningControls.FirstOrDefault(v => v.ControlId == ControlId.BclkFreq);
            var processorTurboMulitplier = tuningControls.FirstOrDefault(v => v.ControlId == ControlId.RatioProcessorCore);
            var refClockRatio = GetReferenceClockRatio(tuningControls);
            // RatioProcessorCore is preferred; RatioProcessorCoreMax is used only when
            // RatioProcessorCore is absent.
            if (processorTurboMulitplier == null)
            {
                processorTurboMulitplier = tuningControls.FirstOrDefault(v => v.ControlId == ControlId.RatioProcessorCoreMax);
            }

            var turboAvailable = (processorTurboCapable &&
                                  referenceClock != null &&
                                  refClockRatio != null &&
                                  processorTurboMulitplier != null);

            if (turboAvailable)
            {
                return CreateDerivedControlData(
                DerivedControlConstants.MaxTurboFrequency,
                referenceClock.Proposed * refClockRatio.Proposed * processorTurboMulitplier.Proposed,
                referenceClock.Active * refClockRatio.Active * processorTurboMulitplier.Active,
                referenceClock.Default * refClockRatio.Default * processorTurboMulitplier.Default,
                referenceClock.AtBoot * refClockRatio.AtBoot * processorTurboMulitplier.AtBoot);
            }

            return null;
        }

        /// <summary>
        /// Replaces any ratio in the half-open range [1.3, 1.34) with 1.33333333333333 and returns
        /// every other value unchanged. For example, 1.33 becomes 1.33333333333333, while 1.29 and
        /// 1.34 pass through. MemoryFrequency applies it to each memory clock multiplier slot
        /// before multiplying.
        /// </summary>
        internal static decimal ExtendMemoryClockRatio(decimal memoryClockRatio)
        {
            if ((memoryClockRatio >= 1.3m) && (memoryClockRatio < 1.34m))
            {
                return 1.33333333333333m;
            }        

            return memoryClockRatio;
        }

        /// <summary>
        /// Calculates the memory frequency
        /// </summary>
        /// <returns>Memory Frequency value.</returns>
        /// <param name="tuningControls">Controls to consider in derived control value.</param>
        /// <param name="xmpAccess">XmpAccess to multiplex XMP profiles</param>
        /// <param name="platformInfo">Platform To query information about cpu - not used in method.</param>
        internal static ProposableTuningControl MemoryFrequency(IEnumerable<ProposableTuningControl> tuningControls, IXmpDataAccess xmpAccess, IPlatformInformation platformInfo)
        {
            // Returns early for an empty set; every lookup below would find nothing in that case
            // anyway.
            if (tuningControls.Count() == 0)
            {
                return null;
            }

            var referenceClock = tuningControls.FirstOrDefault(v => v.ControlId == ControlId.BclkFreq);
            // Its Proposed may come from the selected XMP profile rather than from the control
            // itself. It is null when RatioProcessorMaxNon is absent.
            var maxNonTurboRatio = GetMemoryMultiplier(tuningControls, xmpAccess);
            var memorySpeedMultiplier = tuningControls.FirstOrDefault(v => v.ControlId == ControlId.MaximumMemoryFrequency);
            var refClockRatio = GetReferenceClockRatio(tuningControls);
            // Never null, because a stub of ones is used when MemoryClockMultiplier is absent. Its
            // Proposed may also be replaced by a value from the XMP profile.
            var memoryClockMultipler = GetMemoryClockMultiplier(tuningControls, xmpAccess);

            // The computed path requires both raw ratio controls to be present in tuningControls
            // itself. Without them the method falls back to the MaximumMemoryFrequency control.
            var memoryRatiosPresent = tuningControls.Any(v => v.ControlId == ControlId.MemoryClockMultiplier) &&
                                      tuningControls.Any(v => v.ControlId == ControlId.RatioProcessorMaxNon);
            if (memoryRatiosPresent && referenceClock != null && refClockRatio != null && maxNonTurboRatio != null)
            {
                // Proposed is BCLK × BCLK ratio × non-turbo ratio × adjusted memory multiplier.
                // For example, 100 × 1 × 20 × 1.33 is computed as 100 × 1 × 20 × 1.33333333333333
                // = 2666.66666666666.
                var proposedFrequency = referenceClock.Proposed * refClockRatio.Proposed * maxNonTurboRatio.Proposed * ExtendMemoryClockRatio(memoryClockMultipler.Proposed);
                bool xmpProposed = false;
                bool xmpFrequencyAvailable = false;
                FrequencyAvailableInProposedXmp(tuningControls, xmpAccess, out xmpProposed, out xmpFrequencyAvailable);
                // A different profile has been proposed, but it lacks one of the two ratios, so
                // the helpers kept the controls' own Proposed values, which do not come from that
                // profile. The proposed frequency is therefore set to the one computed from the
                // Active values.
                if (xmpProposed && !xmpFrequencyAvailable)
                {
                    proposedFrequency = referenceClock.Active * refClockRatio.Active * maxNonTurboRatio.Active * ExtendMemoryClockRatio(memoryClockMultipler.Active);
                }

                return CreateDerivedControlData(
                    DerivedControlConstants.MemoryFreq,
                    proposedFrequency,
                    referenceClock.Active * refClockRatio.Active * maxNonTurboRatio.Active * ExtendMemoryClockRatio(memoryClockMultipler.Active),
                    referenceClock.Default * refClockRatio.Default * maxNonTurboRatio.Default * ExtendMemoryClockRatio(memoryClockMultipler.Default),
                    referenceClock.AtBoot * refClockRatio.AtBoot * maxNonTurboRatio.AtBoot * ExtendMemoryClockRatio(memoryClockMultipler.AtBoot));
            }

            // Fallback when the ratio-based computation is not possible: the
            // MaximumMemoryFrequency control's four values are copied unchanged under the
            // MemoryFreq id.
            if (memorySpeedMultiplier != null)
            {
                return CreateDerivedControlData(
                    DerivedControlConstants.MemoryFreq,
                    memorySpeedMultiplier.Proposed,
                    memorySpeedMultiplier.Active,
                    memorySpeedMultiplier.Default,
                    memorySpeedMultiplier.AtBoot);
            }

            return null;
        }

        /// <summary>
        /// Reports through two out flags whether a change of memory profile is pending, and whether
        /// the target profile supplies both ratios needed for the memory frequency. Both flags are
        /// false when SelectMemoryProfile is absent, when its Active equals its Proposed, or when
        /// the proposed selection is anything other than 2 or 3.
        /// </summary>
        internal static void FrequencyAvailableInProposedXmp(IEnumerable<ProposableTuningControl> tuningControls, IXmpDataAccess xmpAccess, out bool xmpProposed, out bool xmpFrequencyAvailable)
        {
            var selectXmpProfile = tuningControls.FirstOrDefault(v => v.ControlId == ControlId.SelectMemoryProfile);
            if (selectXmpProfile == null)
            {
                xmpProposed = false;
                xmpFrequencyAvailable = false;
                return;
            }

            if (selectXmpProfile.Active != selectXmpProfile.Proposed)
            {
                // Selection 2 reads Profile1Values and selection 3 reads Profile2Values, the same
                // mapping MultiplexXmpProfileValue uses.
                if (selectXmpProfile.Proposed == new Decimal(2)) 
                {
                    xmpProposed = true;
                    // Both MemoryClockMultiplier and RatioProcessorMaxNon must be present in the
                    // profile; if only one is present, xmpFrequencyAvailable stays false.
                    xmpFrequencyAvailable = xmpAccess.Profile1Values.Any(v => v.ControlId == ControlId.MemoryClockMultiplier) &&
                                            xmpAccess.Profile1Values.Any(v => v.ControlId == ControlId.RatioProcessorMaxNon);
                    return;
                }

                if (selectXmpProfile.Proposed == new Decimal(3))
                {
                    xmpProposed = true;
                    xmpFrequencyAvailable = xmpAccess.Profile2Values.Any(v => v.ControlId == ControlId.MemoryClockMultiplier) &&
                                            xmpAccess.Profile2Values.Any(v => v.ControlId == ControlId.RatioProcessorMaxNon);
                    return;
                }

                xmpProposed = false;
                xmpFrequencyAvailable = false;
                return;
            }

            xmpProposed = false;
            xmpFrequencyAvailable = false;
        }

        /// <summary>
        /// Compute Non Turbo Max frequency.
        /// </summary>
        /// <returns>The compute value.</returns>
        /// <param name="tuningControls">Tuning Controls.</param>
        /// <param name="xmpAccess">XmpAccess - not used in method.</param>
        /// <param name="platformInfo">Platform To query information about cpu - not used in method.</param>
        internal static ProposableTuningControl MaximumNonTurboClockSpeed(IEnumerable<ProposableTuningControl> tuningControls, IXmpDataAccess xmpAccess, IPlatformInformation platformInfo)
        {
            // Same product as the other clock generators, with RatioBootNon as the third factor
            // and DerivedControlConstants.MaxFrequency as the id. Any missing input yields null.
            var referenceClock = tuningControls.FirstOrDefault(v => v.ControlId == ControlId.BclkFreq);
            var staticRatio = tuningControls.FirstOrDefault(v => v.ControlId == ControlId.RatioBootNon);
            var refClockRatio = GetReferenceClockRatio(tuningControls);
            if ((referenceClock == null) ||
                (refClockRatio == null) ||
                (staticRatio == null))
            {
                return null;
            }

            return CreateDerivedControlData(
                DerivedControlConstants.MaxFrequency,
                referenceClock.Proposed * refClockRatio.Proposed * staticRatio.Proposed,
                referenceClock.Active * refClockRatio.Active * staticRatio.Active,
                referenceClock.Default * refClockRatio.Default * staticRatio.Default,
                referenceClock.AtBoot * refClockRatio.AtBoot * staticRatio.AtBoot);           
        }

        /// <summary>
        /// Gets the multiplexed memory ratio control.
        /// </summary>
        /// <returns>The memory multiplier.</returns>
        /// <param name="tuningControls">Tuning controls.</param>
        /// <param name="xmpAccess">Xmp access to retrieve XMP ratio values.</param>
        private static ProposableTuningControl GetMemoryMultiplier(IEnumerable<ProposableTuningControl> tuningControls, IXmpDataAccess xmpAccess)
        {
            // Builds the non-turbo ratio used by MemoryFrequency from the RatioProcessorMaxNon
            // control in tuningControls. Only its Proposed value may be replaced, by the value the
            // proposed profile selection picks out. Returns null when that control is absent.
            var selectMemoryProfile = tuningControls.FirstOrDefault(v => v.ControlId == ControlId.SelectMemoryProfile);
            var staticRatio = tuningControls.FirstOrDefault(v => v.ControlId == ControlId.RatioProcessorMaxNon);
            var maxNonTurboRatio = staticRatio;
            if (maxNonTurboRatio == null)
            {
                return null;
            }

            // Without a SelectMemoryProfile control or XMP access, the control is returned
            // unchanged.
            if (selectMemoryProfile != null && xmpAccess != null)
            {
                var newFormattedValue = MultiplexXmpProfileValue(ControlId.RatioProcessorMaxNon, selectMemoryProfile.Proposed, maxNonTurboRatio.Default, maxNonTurboRatio.Proposed, xmpAccess);
                // Zero is the helper's result when no value is found (an unknown selection, or a
                // profile without this control), so the original control is kept. A zero taken
                // from the default or custom slot takes the same path.
                if (newFormattedValue == 0) 
                {
                    return maxNonTurboRatio;
                }

                // Only Proposed comes from the multiplexed value; Active, Default and AtBoot keep
                // the control's own values, so the change shows only in the proposed frequency.
                return CreateDerivedControlData(
                    ControlId.RatioProcessorMaxNon,
                            newFormattedValue,
                            staticRatio.Active,
                            staticRatio.Default,
                            staticRatio.AtBoot);
            }

            return staticRatio;
        }

        /// <summary>
        /// Maps a profile selection to a value. Selection 0 returns defaultValue and 1 returns
        /// customSelectionValue. Selections 2 and 3 look up controlType in Profile1Values and
        /// Profile2Values respectively and return its FormattedValue. A null profile list, a
        /// missing entry or any other selection, including fractional ones, falls through to 0.
        /// </summary>
        private static decimal MultiplexXmpProfileValue(uint controlType, decimal profileSelection, decimal defaultValue, decimal customSelectionValue, IXmpDataAccess xmpAccess)
        {
            if (profileSelection == new Decimal(0))
            {
                return defaultValue;
            }

            if (profileSelection == new Decimal(1))
            {
                return customSelectionValue;
            }

            if (profileSelection == new Decimal(2) && xmpAccess.Profile1Values != null)
            {
                var controlValue = xmpAccess.Profile1Values.FirstOrDefault(v => v.ControlId == controlType);
                if (controlValue != null)
                {
                    return controlValue.FormattedValue;
                }
            }

            if (profileSelection == new Decimal(3) && xmpAccess.Profile2Values != null)
            {
                var controlValue = xmpAccess.Profile2Values.FirstOrDefault(v => v.ControlId == controlType);
                if (controlValue != null)
                {
                    return controlValue.FormattedValue;
                }
            }

            return 0;
        }

        /// <summary>
        /// Gets the memory clock multiplier.
        /// </summary>
        /// <returns>The memory clock multiplier.</returns>
        /// <param name="tuningControls">Controls to consider.</param>
        /// <param name="xmpAccess">xmp access to use to multiplex value.</param>
        private static ProposableTuningControl GetMemoryClockMultiplier(IEnumerable<ProposableTuningControl> tuningControls, IXmpDataAccess xmpAccess)
        {
            // Never returns null: a stub with all four values set to 1 stands in when
            // MemoryClockMultiplier is absent, so multiplying by it leaves a product unchanged.
            var selectXmpProfile = tuningControls.FirstOrDefault(v => v.ControlId == ControlId.SelectMemoryProfile);
            var memoryClockMultipler = tuningControls.FirstOrDefault(v => v.ControlId == ControlId.MemoryClockMultiplier);
            if (memoryClockMultipler == null)
            {
                memoryClockMultipler = new ProposableTuningControl()
                {
                    Proposed = 1,
                    Active = 1,
                    Default = 1,
                    AtBoot = 1
                };
            }

            Contract.Assert(memoryClockMultipler != null, "GetMemoryClockMultiplier must never return null");
            if (selectXmpProfile != null && xmpAccess != null)
            {
                var newFormattedValue = MultiplexXmpProfileValue(ControlId.MemoryClockMultiplier, selectXmpProfile.Proposed, memoryClockMultipler.Default, memoryClockMultipler.Proposed, xmpAccess);
                // Only a non-zero multiplexed value replaces Proposed. For example, selection 2
                // with Profile1Values holding a MemoryClockMultiplier of 1.33 gives a control
                // whose Proposed is 1.33 and whose other three values are the original ones.
                if (newFormattedValue != 0)
                {
                    return CreateDerivedControlData(
                            ControlId.MemoryClockMultiplier,
                            newFormattedValue,
                            memoryClockMultipler.Active,
                            memoryClockMultipler.Default,
                            memoryClockMultipler.AtBoot);
                }
            }
               
            return memoryClockMultipler;       
        }

        /// <summary>
        /// Returns the RatioBclkFreq control, or a stub whose four values are 1 when it is absent.
        /// Every generator can therefore multiply by it unconditionally, and a system without that
        /// control gets frequencies computed from BclkFreq and the per-domain ratio alone.
        /// </summary>
        private static ProposableTuningControl GetReferenceClockRatio(IEnumerable<ProposableTuningControl> tuningControls)
        {
            var ratio = tuningControls.FirstOrDefault(v => v.ControlId == ControlId.RatioBclkFreq);
            if (ratio == null)
            {
                ratio = new ProposableTuningControl()
                {
                    Proposed = 1,
                    Active = 1,
                    Default = 1,
                    AtBoot = 1
                };
            }

            Contract.Assert(ratio != null, "GetReferenceClockRatio must never return null; in the case where it is not present, a stub with 1.0 values should be provided");
            return ratio;
        }
    }
}
