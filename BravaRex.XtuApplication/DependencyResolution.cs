/*
 * Works out the knock-on effects of a set of proposed tuning changes. ResolveDependencies
 * snapshots the current controls and marks every control enabled. It then runs each resolver in
 * the dependencyResolvers list, in list order, against the live control objects. Each resolver may
 * rewrite a dependent control's Proposed value or clear its Enabled flag, and later resolvers see
 * what earlier ones changed. Lock and enable bits read from MSRs in the constructor are held in
 * static fields and used by the resolvers when a matching control is absent. The result lists only
 * the controls whose proposal or enabled state ended up different from the snapshot.
 */
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareAccessInterfaces;
using PlatformDetection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaRex.XtuApplication
{
    /// <summary>
    /// Implements IDependencyResolution; one instance holds the platform information passed to
    /// every resolver, while the MSR values it reads are stored statically and so are shared by all
    /// instances.
    /// </summary>
    internal class DependencyResolution : IDependencyResolution
    {
        /// <summary>
        /// Value an on/off control's Proposed or Active field holds when switched on; resolvers
        /// compare against it with decimal equality, so 1.00 also matches.
        /// </summary>
        private static readonly decimal EnabledValue = 1.0M;

        /// <summary>
        /// Value an on/off control holds when switched off; also the value TurboEnable forces onto
        /// TURBO_ENABLE when EIST is off.
        /// </summary>
        private static readonly decimal DisabledValue = 0.0M;

        /// <summary>
        /// A memory reference clock proposal from 0.9 to 1.1 inclusive is treated as the "100" band
        /// by the memory resolvers.
        /// </summary>
        private static readonly decimal MemoryRatio100LowerTolerance = 0.9M;
        private static readonly decimal MemoryRatio100UpperTolerance = 1.1M;

        /// <summary>
        /// A memory reference clock proposal from 1.23 to 1.4 inclusive is treated as the "133"
        /// band; values between the two bands, such as 1.2, fall in neither.
        /// </summary>
        private static readonly decimal MemoryRatio133LowerTolerance = 1.23M;
        private static readonly decimal MemoryRatio133UpperTolerance = 1.4M;

        /// <summary>
        /// In the 100 band, memory multipliers below this are raised to it or above. In the 133
        /// band, multipliers above the next value are lowered to it or below.
        /// </summary>
        private static readonly decimal LowestMultiplierAvailableAt100 = 14;
        private static readonly decimal HighestMultiplierAvailableAt133 = 20;

        /// <summary>
        /// Controls reset to their defaults and disabled by TurboEnable whenever turbo ends up off,
        /// covering the per-core ratios and the power and current limits.
        /// </summary>
        private static uint[] turboDependentItems =
        {
            ControlId.CORE_FACTOR,
            ControlId.CORE_FACTOR2,
            ControlId.CORE_FACTOR3,
            ControlId.CORE_FACTOR4,
            ControlId.CORE_FACTOR5,
            ControlId.CORE_FACTOR6,
            ControlId.TDC_OVERRIDE,
            ControlId.TDP_OVERRIDE,
            ControlId.TDC_ENABLE,
            ControlId.DRAM_POWER_LIMIT,
            ControlId.CORE_IA_TDP_LIMIT,
            ControlId.AVX_OVERRIDE,
            ControlId.TDC_PL1,
            ControlId.TDC_PL2,
            ControlId.PKG_TDP_ENABLE,
            ControlId.ACCUMULATED_ENERGY_THROTTLING,
            ControlId.ERT_USER
        };

        /// <summary>
        /// The per-core turbo ratio controls in position order; an index into this array is the
        /// ratio's position in the arrays built by PopulateRatioArray and used by
        /// EnforceRatioArray.
        /// </summary>
        private static uint[] turboCoreRatios =
        {
            ControlId.CORE_FACTOR,
            ControlId.CORE_FACTOR2,
            ControlId.CORE_FACTOR3,
            ControlId.CORE_FACTOR4,
            ControlId.CORE_FACTOR5,
            ControlId.CORE_FACTOR6,
        };

        /// <summary>
        /// Run in this order on every resolution. Order matters because resolvers share controls.
        /// For example, RefClockRatioDisable may re-enable AVX_OVERRIDE, but TurboVoltageOverride
        /// and TurboEnable run later and can disable it again. HaswellVoltageAdaptiveMode runs
        /// before HaswellVoltageStaticMode.
        /// </summary>
        private List<Action
            <IEnumerable<ProposableTuningControl>, IEnumerable<TuningProposal>,
            IPlatformInformation>> dependencyResolvers =
            new List<Action
                <IEnumerable<ProposableTuningControl>, IEnumerable<TuningProposal>, 
                IPlatformInformation>>
            {
                TurboRatios,
                RefClockRatioEnable,
                RefClockRatioDisable,
                MemoryMultiplierLimits,
                TurboEnable,
                TurboVoltageOverride,
                SandybridgeIACoreLock,
                SandybridgeIACoreEnable,
                SandybridgeGfxCoreLock, 
                SandybridgeGfxCoreEnable, 
                SandybridgePackageShortEnable, 
                SandybridgeTdpWritable, 
                NehalemTdcEnable, 
                NehalemTdpEnable, 
                SandybridgeERuntimeTurboEnable,
                ConfigurableTdpEnable,
                HaswellSvidControlDisable,
                HaswellSvidControlEnable,
                HaswellVoltageAdaptiveMode,
                HaswellVoltageStaticMode
            };

        /// <summary>
        /// Raw MSR readings taken in the constructor. Being static, each construction overwrites
        /// them for every instance. The lock resolvers treat any nonzero value as locked, and the
        /// Nehalem resolvers treat zero as disabled.
        /// </summary>
        private static ulong pkgTdpLockValue;
        private static ulong coreIaTdpLockValue;
        private static ulong coreGfxTdpLockValue;
        private static ulong nhmTdpEnable;
        private static ulong nhmTdcEnable;

        private IPlatformInformation platformInformation;

        /// <summary>
        /// All three dependencies are asserted non-null before any MSR is read.
        /// </summary>
        public DependencyResolution(IPlatformInformation platformInformation, IMsrAccess msrAccess, IPlatformDetect platformDetection)
        {
            Contract.Assert(platformInformation != null, "platformInformation must not be null");
            Contract.Assert(msrAccess != null, "msrAccess must not be null");
            Contract.Assert(platformDetection != null, "platformDetection must not be null");
            this.platformInformation = platformInformation;
            pkgTdpLockValue = msrAccess.ReadMsr(MsrFieldId.PKG_TDP_LOCK);
            coreIaTdpLockValue = msrAccess.ReadMsr(MsrFieldId.PLATFORM_POWER_IA_LIMIT);
                // Starts nonzero, so without integrated graphics SandybridgeGfxCoreLock treats
                // graphics TDP as locked whenever CORE_GFX_TDP_LOCK is not among the controls.
                coreGfxTdpLockValue = 2;
            nhmTdcEnable = msrAccess.ReadMsr(MsrFieldId.MCH_BAR_TURBO_POWER_LIMIT_MSR);
            nhmTdpEnable = msrAccess.ReadMsr(MsrFieldId.MCH_BAR_PKG_POWER_SKU_UNIT_MSR);
            // The graphics power limit MSR is read only when integrated graphics is reported
            // present; otherwise the nonzero starting value stays.
            if (platformDetection.IsiGfxPresent)
            {
                coreGfxTdpLockValue = msrAccess.ReadMsr(MsrFieldId.PLATFORM_POWER_GFX_LIMIT);
            }
        }

        /// <summary>
        /// Mutates the passed controls in place and returns the differences. Controls are matched
        /// by ControlId with FirstOrDefault, so with duplicate ids only the first is compared.
        /// Controls absent from the snapshot are never reported.
        /// </summary>
        public IEnumerable<DependencyItem> ResolveDependencies(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal)
        {
            List<DependencyItem> returnItems = new List<DependencyItem>();

            // The snapshot must be copies taken before any changes; comparing against the live
            // objects afterwards would find no differences.
            List<ProposableTuningControl> originalItems = tuningState.Select(v => CopyComparableTuningControls(v)).ToList();

            // Every control starts enabled so that each resolver only has to disable what its rule
            // forbids. A control that was disabled and is disabled again with the same proposal is
            // therefore not reported.
            SetAllEnabled(tuningState);

            dependencyResolvers.ForEach(resolver => resolver.Invoke(tuningState, tuningProposal, platformInformation));

            foreach (var originalControl in originalItems)
            {
                ProposableTuningControl accesor = tuningState.FirstOrDefault(v => v.ControlId == originalControl.ControlId);
                if (accesor != null)
                {
                    // A control is reported when either field moved. For example, a core ratio
                    // raised from 30 to 32 by TurboRatios yields an item with Value 32 and the
                    // control's final Enabled state.
                    if (accesor.Proposed != originalControl.Proposed
                        || accesor.Enabled != originalControl.Enabled)
                    {
                        returnItems.Add(new DependencyItem()
                            {
                                ControlId = accesor.ControlId,
                                Value = accesor.Proposed,
                                Enabled = accesor.Enabled
                            });
                    }
                }
            }
            return returnItems;
        }

        /// <summary>
        /// Copies only the five fields the diff and resolvers rely on; SupportedValues and Active
        /// are not carried into the snapshot.
        /// </summary>
        internal static ProposableTuningControl CopyComparableTuningControls(ProposableTuningControl control)
        {
            return new ProposableTuningControl()
                {
                    ControlId = control.ControlId,
                    Default = control.Default,
                    Proposed = control.Proposed,
                    Enabled = control.Enabled,
                    Settable = control.Settable
                };
        }

        internal static void SetAllEnabled(IEnumerable<ProposableTuningControl> tuningState)
        {
            foreach (ProposableTuningControl controlUi in tuningState)
            {
                controlUi.Enabled = true;
            }
        }

        /// <summary>
        /// Disables a control and forces a given proposal; it does nothing when the id is not among
        /// the controls.
        /// </summary>
        internal static void SetDisabled(IEnumerable<ProposableTuningControl> tuningState, uint controlId, decimal newValue)
        {
            ProposableTuningControl dependentFound = tuningState.FirstOrDefault(v => v.ControlId == controlId);
            if (dependentFound != null)
            {
                dependentFound.Proposed = newValue;
                dependentFound.Enabled = false;
            }
        }

        /// <summary>
        /// Applies the single-id overload to each id, so missing ids are skipped and a repeated id
        /// is simply reset twice.
        /// </summary>
        internal static void SetDisabledDefault(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<uint> controlIds)
        {
                foreach (uint controlId in controlIds)
                {
                    SetDisabledDefault(tuningState, controlId);
                }
        }

        /// <summary>
        /// Puts the control back to its default proposal and disables it so it cannot be edited
        /// while its condition holds; unknown ids are ignored.
        /// </summary>
        internal static void SetDisabledDefault(IEnumerable<ProposableTuningControl> tuningState, uint controlId)
        {
            ProposableTuningControl dependentFound = tuningState.FirstOrDefault(v => v.ControlId == controlId);
            if (dependentFound != null)
            {
                dependentFound.Proposed = dependentFound.Default;
                dependentFound.Enabled = false;
            }
        }

        /// <summary>
        /// Collects the proposed per-core ratios in turboCoreRatios order, stopping at the first
        /// missing control. For example, if CORE_FACTOR3 is absent, the result has two entries even
        /// if CORE_FACTOR4 exists, so later positions are never touched.
        /// </summary>
        internal static decimal[] PopulateRatioArray(IEnumerable<ProposableTuningControl> tuningState)
        {
            decimal[] tempRatios = new decimal[turboCoreRatios.Length];
            int ratioCount = 0;

            while (ratioCount < turboCoreRatios.Length)
            {
                ProposableTuningControl controlFound = tuningState.FirstOrDefault(v => v.ControlId == turboCoreRatios[ratioCount]);
                if (controlFound == null)
                {
                    break;
                }
                else
                {
                    tempRatios[ratioCount] = controlFound.Proposed;
                }
                ratioCount++;
            }

            // Trims the working array to the number of controls actually found.
            decimal[] finalResults = new decimal[ratioCount];
            Array.Copy(tempRatios, finalResults, ratioCount);
            return finalResults;
        }

        /// <summary>
        /// Writes the array back by position, the inverse of PopulateRatioArray; index i always
        /// maps to turboCoreRatios[i].
        /// </summary>
        internal static void ProposeRatioArray(IEnumerable<ProposableTuningControl> tuningState, decimal[] ratioArray)
        {
            for (int i = 0; i < ratioArray.Length; i++)
            {
                ProposableTuningControl controlFound = tuningState.FirstOrDefault(v => v.ControlId == turboCoreRatios[i]);
                if (controlFound != null)
                {
                    controlFound.Proposed = ratioArray[i];
                }
            }
        }

        /// <summary>
        /// Makes the ratio array non-increasing around the anchor position lowestProposed. The
        /// first loop walks from the anchor down to index 1, raising each earlier entry to its
        /// successor. The second loop walks from the anchor to the end, lowering each later entry
        /// to its predecessor. For example, [30, 32, 28, 35] with anchor 1 becomes [32, 32, 28, 28]
        /// and returns true.
        /// </summary>
        internal static bool EnforceRatioArray(decimal[] ratioArray, uint lowestProposed)
        {
            // With fewer than two ratios there is no ordering to keep, so nothing changes and
            // false is returned.
            if(ratioArray.Length < 2)
            {
                return false;
            }
            bool changed = false;
            for (uint positionCounter = lowestProposed; positionCounter > 0; positionCounter--)
            {
                if (ratioArray[positionCounter - 1] < ratioArray[positionCounter])
                {
                    ratioArray[positionCounter - 1] = ratioArray[positionCounter];
                    changed = true;
                }
            }
            for (uint positionCounter = lowestProposed; positionCounter < ratioArray.Length - 1; positionCounter++)
            {
                if (ratioArray[positionCounter + 1] > ratioArray[positionCounter])
                {
                    ratioArray[positionCounter + 1] = ratioArray[positionCounter];
                    changed = true;
                }
            }
            // True only when some entry moved, which lets TurboRatios skip writing back unchanged
            // values.
            return changed;
        }

        /// <summary>
        /// When GRAPHICS_RATIO_LOG is proposed off, the graphics voltage offset is disabled and its
        /// proposal set back to the value currently active rather than its default.
        /// </summary>
        internal static void HaswellSvidControlDisable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            ProposableTuningControl graphicsRatioLogControl = tuningState.FirstOrDefault(v => v.ControlId == ControlId.GRAPHICS_RATIO_LOG);
            if (graphicsRatioLogControl != null && graphicsRatioLogControl.Proposed == DisabledValue)
            {
                ProposableTuningControl graphicsVoltageOffsetControl = tuningState.FirstOrDefault(v => v.ControlId == ControlId.GRAPHICS_VOLTAGE_OFFSET);
                if (graphicsVoltageOffsetControl != null)
                {
                    SetDisabled(tuningState, ControlId.GRAPHICS_VOLTAGE_OFFSET, graphicsVoltageOffsetControl.Active);
                }
            }
        }
        
        /// <summary>
        /// Counterpart of HaswellSvidControlDisable; it re-enables the offset when the log control
        /// is proposed on, and runs after it in the resolver list.
        /// </summary>
        internal static void HaswellSvidControlEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            ProposableTuningControl graphicsRatioLogControl = tuningState.FirstOrDefault(v => v.ControlId == ControlId.GRAPHICS_RATIO_LOG);
            if (graphicsRatioLogControl != null && graphicsRatioLogControl.Proposed == EnabledValue)
            {
                ProposableTuningControl graphicsVoltageOffsetControl = tuningState.FirstOrDefault(v => v.ControlId == ControlId.GRAPHICS_VOLTAGE_OFFSET);
                if (graphicsVoltageOffsetControl != null)
                {
                    graphicsVoltageOffsetControl.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Pairs each voltage mode control with the control it governs. When a mode is proposed as
        /// 1, the governed control is reset to its default and disabled. A missing mode or governed
        /// control leaves that pair untouched.
        /// </summary>
        internal static void HaswellVoltageStaticMode(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            var voltageControlIds = new Dictionary<uint, uint>
            {
                { ControlId.IACORE_VOLTAGE_MODE, ControlId.IACORE_VOLTAGE_OFFSET },
                { ControlId.RING_VOLTAGE_MODE, ControlId.RING_VOLTAGE_OFFSET },
                { ControlId.GRAPHICS_VOLTAGE_MODE, ControlId.GRAPHICS_VOLTAGE_OVERRIDE }
            };

            foreach (var pair in voltageControlIds)
            {
                ProposableTuningControl controlFound = tuningState.FirstOrDefault(v => v.ControlId == pair.Key);
                if (controlFound != null && controlFound.Proposed == EnabledValue)
                {
                    ProposableTuningControl dependentFound = tuningState.FirstOrDefault(v => v.ControlId == pair.Value);
                    if(dependentFound != null)
                    {
                        // Redundant with the call below, which also disables the control after
                        // restoring its default proposal.
                        dependentFound.Enabled = false;
                        SetDisabledDefault(tuningState, pair.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Same pairs as HaswellVoltageStaticMode. A mode proposed as 0 re-enables its governed
        /// control, while other values leave it as earlier resolvers set it.
        /// </summary>
        internal static void HaswellVoltageAdaptiveMode(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            var voltageControlIds = new Dictionary<uint, uint>
            {
                { ControlId.IACORE_VOLTAGE_MODE, ControlId.IACORE_VOLTAGE_OFFSET },
                { ControlId.RING_VOLTAGE_MODE, ControlId.RING_VOLTAGE_OFFSET },
                { ControlId.GRAPHICS_VOLTAGE_MODE, ControlId.GRAPHICS_VOLTAGE_OVERRIDE }
            };

            foreach (var pair in voltageControlIds)
            {
                ProposableTuningControl controlFound = tuningState.FirstOrDefault(v => v.ControlId == pair.Key);
                if (controlFound != null && controlFound.Proposed == DisabledValue)
                {
                    ProposableTuningControl dependentFound = tuningState.FirstOrDefault(v => v.ControlId == pair.Value);
                    if(dependentFound != null)
                    {
                        dependentFound.Enabled = true;
                    }
                }
            }
        }
        
        /// <summary>
        /// When configurable TDP boost is proposed on, the IA core TDP limit and DRAM power limit
        /// are held at their defaults.
        /// </summary>
        internal static void ConfigurableTdpEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            ProposableTuningControl configurableTdpBoostProposal = tuningState.FirstOrDefault(v => v.ControlId == ControlId.CONFIGURABLE_TDP_BOOST);
            if (configurableTdpBoostProposal != null && configurableTdpBoostProposal.Proposed == EnabledValue)
            {
                SetDisabledDefault(tuningState, ControlId.CORE_IA_TDP_LIMIT);
                SetDisabledDefault(tuningState, ControlId.DRAM_POWER_LIMIT);
            }
        }

        /// <summary>
        /// Any turbo voltage override that differs from its default holds AVX_OVERRIDE at its
        /// default and disabled.
        /// </summary>
        internal static void TurboVoltageOverride(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            ProposableTuningControl turboVoltageOverride = tuningState.FirstOrDefault(v => v.ControlId == ControlId.TURBO_VOLTAGE_OVERRIDE);
            if (turboVoltageOverride != null && turboVoltageOverride.Proposed != turboVoltageOverride.Default)
            {
                    SetDisabledDefault(tuningState, ControlId.AVX_OVERRIDE);
            }
        }

        /// <summary>
        /// Applies when RATIO_DEF_ENABLE is proposed away from its default. The AVX override and IA
        /// core voltage offset are held at defaults, the turbo voltage override is made editable,
        /// and the memory clock ratio is lifted to at least 1.0.
        /// </summary>
        internal static void RefClockRatioEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            uint[] heldControlIds =
            {
                ControlId.AVX_OVERRIDE,
                ControlId.IACORE_VOLTAGE_OFFSET,
            };

            ProposableTuningControl ratioDefEnableProposal = tuningState.FirstOrDefault(v => v.ControlId == ControlId.RATIO_DEF_ENABLE);
            if (ratioDefEnableProposal != null && ratioDefEnableProposal.Proposed != ratioDefEnableProposal.Default)
            {
                SetDisabledDefault(tuningState, heldControlIds);
                ProposableTuningControl memoryClockRatioProposal = tuningState.FirstOrDefault(v => v.ControlId == ControlId.MEMORY_CLOCK_RATIO);
                // Only adjusts ratios below 1.0 when supported values are known. It picks the
                // first supported value of 1.0 or more in list order, and yields 0 if none
                // qualifies.
                if (memoryClockRatioProposal != null && memoryClockRatioProposal.Proposed < 1.0M
                    && memoryClockRatioProposal.SupportedValues != null)
                {
                    memoryClockRatioProposal.Enabled = true;
                    memoryClockRatioProposal.Proposed = memoryClockRatioProposal.SupportedValues.FirstOrDefault(v => v >= 1.0M);
                }
                ProposableTuningControl turboVoltageOverride = tuningState.FirstOrDefault(v => v.ControlId == ControlId.TURBO_VOLTAGE_OVERRIDE);
                if (turboVoltageOverride != null)
                {
                    turboVoltageOverride.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Mirror of RefClockRatioEnable for when RATIO_DEF_ENABLE is at its default. The memory
        /// clock ratio goes back to its default and is disabled, and the two held controls are
        /// re-enabled.
        /// </summary>
        internal static void RefClockRatioDisable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            uint[] heldControlIds =
            {
                ControlId.AVX_OVERRIDE,
                ControlId.IACORE_VOLTAGE_OFFSET,
            };

            ProposableTuningControl ratioDefEnableProposal = tuningState.FirstOrDefault(v => v.ControlId == ControlId.RATIO_DEF_ENABLE);
            if (ratioDefEnableProposal != null && ratioDefEnableProposal.Proposed == ratioDefEnableProposal.Default)
            {
                SetDisabledDefault(tuningState, ControlId.MEMORY_CLOCK_RATIO);

                foreach (uint control in heldControlIds)
                {
                    ProposableTuningControl heldControl = tuningState.FirstOrDefault(v => v.ControlId == control);
                    if (heldControl != null)
                    {
                        heldControl.Enabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the multiplier within what the current reference clock band allows. For example,
        /// at ratio 1.0 with multiplier 12 and supported values {10, 12, 14, 16}, it proposes 14.
        /// At ratio 1.33 with multiplier 24 and supported values {18, 20, 22}, it proposes 20. With
        /// no qualifying supported value the multiplier is left alone.
        /// </summary>
        internal static void ProposeValidMemoryMultiplier(ProposableTuningControl memoryClockRatioControl, ProposableTuningControl memoryMultiplierControl)
        {
            IEnumerable<decimal> validMultipliers = null;

            bool is100 = memoryClockRatioControl.Proposed >= MemoryRatio100LowerTolerance && memoryClockRatioControl.Proposed <= MemoryRatio100UpperTolerance;
            bool is133 = memoryClockRatioControl.Proposed >= MemoryRatio133LowerTolerance && memoryClockRatioControl.Proposed <= MemoryRatio133UpperTolerance;

            // Take the lowest multiplier possible at 100
            if (is100 && memoryMultiplierControl.Proposed < LowestMultiplierAvailableAt100)
            {
                validMultipliers = memoryMultiplierControl.SupportedValues.Where(v => v >= LowestMultiplierAvailableAt100);
                if (validMultipliers.Any())
                {
                    memoryMultiplierControl.Proposed = validMultipliers.Min();
                }
            }

            // Take the highest multiplier possible at 133
            if (is133 && memoryMultiplierControl.Proposed > HighestMultiplierAvailableAt133)
            {
                validMultipliers = memoryMultiplierControl.SupportedValues.Where(v => v <= HighestMultiplierAvailableAt133);
                if (validMultipliers.Any())
                {
                    memoryMultiplierControl.Proposed = validMultipliers.Max();
                }
            }
        }

        /// <summary>
        /// The opposite adjustment to ProposeValidMemoryMultiplier: it keeps the multiplier and
        /// moves the reference clock to the band that allows it. It takes the first supported ratio
        /// in the target band in list order. If neither condition holds or no supported ratio fits,
        /// validRatios stays empty and nothing changes.
        /// </summary>
        internal static void ProposeValidMemoryClockRatio(ProposableTuningControl memoryClockRatioControl, ProposableTuningControl memoryMultiplierControl)
        {
            IEnumerable<decimal> validRatios = Enumerable.Empty<decimal>();

            bool is100 = memoryClockRatioControl.Proposed >= MemoryRatio100LowerTolerance && memoryClockRatioControl.Proposed <= MemoryRatio100UpperTolerance;
            bool is133 = memoryClockRatioControl.Proposed >= MemoryRatio133LowerTolerance && memoryClockRatioControl.Proposed <= MemoryRatio133UpperTolerance;

            // Take the 133 clock ratio with the given multiplier
            if (is100 && memoryMultiplierControl.Proposed < LowestMultiplierAvailableAt100)
            {
                validRatios = memoryClockRatioControl.SupportedValues.Where(v => v >= MemoryRatio133LowerTolerance && v <= MemoryRatio133UpperTolerance);
            }

            // Take the 100 clock ratio with the given multiplier
            if (is133 && memoryMultiplierControl.Proposed > HighestMultiplierAvailableAt133)
            {
                validRatios = memoryClockRatioControl.SupportedValues.Where(v => v >= MemoryRatio100LowerTolerance && v <= MemoryRatio100UpperTolerance);
            }
            if (validRatios.Any())
            {
                memoryClockRatioControl.Proposed = validRatios.First();
            }
        }

        /// <summary>
        /// Only acts when both controls exist and are settable, and only in response to the side
        /// that was actually proposed.
        /// </summary>
        internal static void MemoryMultiplierLimits(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            ProposableTuningControl memoryMultiplierControl = tuningState.FirstOrDefault(v => v.ControlId == ControlId.MEM_FACTOR);
            ProposableTuningControl memoryClockRatioControl = tuningState.FirstOrDefault(v => v.ControlId == ControlId.MEMORY_REFERENCE_CLOCK);
            if (memoryClockRatioControl == null || memoryMultiplierControl == null)
                return;
            if (!memoryMultiplierControl.Settable || !memoryClockRatioControl.Settable)
                return;

            // If both controls were proposed, the multiplier is adjusted first, so the clock ratio
            // check then sees the adjusted multiplier and usually finds nothing left to fix.
            if(tuningProposal.Any(v => v.ControlId == ControlId.MEMORY_REFERENCE_CLOCK))
            {
                ProposeValidMemoryMultiplier(memoryClockRatioControl, memoryMultiplierControl);
            }
            if(tuningProposal.Any(v => v.ControlId == ControlId.MEM_FACTOR))
            {
                ProposeValidMemoryClockRatio(memoryClockRatioControl, memoryMultiplierControl);
            }
        }  

        /// <summary>
        /// Uses only the MSR reading from construction: a zero reading holds TDP_OVERRIDE at its
        /// default and disabled.
        /// </summary>
        internal static void NehalemTdpEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            uint[] dependentControlIds =
            {
                ControlId.TDP_OVERRIDE, 
            };
            if (nhmTdpEnable == 0)
            {
                SetDisabledDefault(tuningState, dependentControlIds);
            }
        }

        /// <summary>
        /// The TDC_ENABLE control decides when present: proposed off disables TDC_OVERRIDE. Only
        /// when that control is absent does a zero MSR reading decide instead.
        /// </summary>
        internal static void NehalemTdcEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            uint[] dependentControlIds =
            {
                ControlId.TDC_OVERRIDE, 
            };
            ProposableTuningControl tdcEnableProposal = tuningState.FirstOrDefault(v => v.ControlId == ControlId.TDC_ENABLE);
            bool tdcIsDisabled = false;
            if(tdcEnableProposal != null)
            {
                tdcIsDisabled = tdcEnableProposal.Proposed == DisabledValue;
            }
            else if (nhmTdcEnable == 0)
            {
                 tdcIsDisabled = true;
            }

            if (tdcIsDisabled)
            {
                SetDisabledDefault(tuningState, dependentControlIds);
            }

        } 

        /// <summary>
        /// Handles the graphics TDP lock. With the lock control present, locked means its active
        /// value is 1. Without it, a nonzero stored lock value disables the dependents directly.
        /// </summary>
        internal static void SandybridgeGfxCoreLock(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            uint[] dependentControlIds =
            {
                ControlId.CORE_GT_TDP_ENABLE, 
                ControlId.GRAPHICS_RATIO
            };
            ProposableTuningControl gfxCoreTdpLockStatus = tuningState.FirstOrDefault(v => v.ControlId == ControlId.CORE_GFX_TDP_LOCK);
            bool isGfxTdpLocked = false;
            if (gfxCoreTdpLockStatus != null)
            {
                isGfxTdpLocked = (gfxCoreTdpLockStatus.Active == EnabledValue);
            }
            else if (coreGfxTdpLockValue > 0)
            {
                isGfxTdpLocked = true;
                SetDisabledDefault(tuningState, dependentControlIds);
            }

            // While locked, any dependent proposal that differs from its active value means the
            // user wants a change, so the lock is proposed off and made settable. The first such
            // dependent ends the check.
            if (isGfxTdpLocked && gfxCoreTdpLockStatus != null)
            {
                foreach (uint control in dependentControlIds)
                {
                    ProposableTuningControl accesor = tuningState.FirstOrDefault(v => v.ControlId == control);
                    if (accesor != null && accesor.Proposed != accesor.Active)
                    {
                        gfxCoreTdpLockStatus.Proposed = DisabledValue;
                        gfxCoreTdpLockStatus.Settable = true;
                        return;
                    }
                }
                return;
            }

            // Reached when unlocked, or when the lock control is absent; the lock control, if
            // present, is made unsettable.
            if (gfxCoreTdpLockStatus != null)
            {
                gfxCoreTdpLockStatus.Settable = false;
            }
            return;
        }

        /// <summary>
        /// When graphics TDP enable is proposed off, the graphics ratio is held at its default.
        /// </summary>
        internal static void SandybridgeGfxCoreEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            uint[] dependentControlIds =
            {
                ControlId.GRAPHICS_RATIO, 
            };
            ProposableTuningControl tdpEnableProposal = tuningState.FirstOrDefault(v => v.ControlId == ControlId.CORE_GT_TDP_ENABLE);
            if (tdpEnableProposal != null && tdpEnableProposal.Proposed == DisabledValue)
            {
                SetDisabledDefault(tuningState, dependentControlIds);
            }

        } 

        /// <summary>
        /// Same lock logic as SandybridgeGfxCoreLock, applied to the IA core TDP lock and its
        /// dependents CORE_TDP_ENABLE and FACTOR_OVERRIDE.
        /// </summary>
        internal static void SandybridgeIACoreLock(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            uint[] dependentControlIds =
            {
                ControlId.CORE_TDP_ENABLE, 
                ControlId.FACTOR_OVERRIDE,
            };
            ProposableTuningControl tdpCoreIaTdpLockStatus = tuningState.FirstOrDefault(v => v.ControlId == ControlId.CORE_IA_TDP_LOCK);
            bool isTdpLocked = false;
            if (tdpCoreIaTdpLockStatus != null)
            {
                isTdpLocked = (tdpCoreIaTdpLockStatus.Active == EnabledValue);
            }
            else if (coreIaTdpLockValue > 0)
            {
                isTdpLocked = true;
                SetDisabledDefault(tuningState, dependentControlIds);
            }

            // A dependent proposal that differs from its active value proposes the lock off and
            // makes it settable, so the dependent change can take effect.
            if (isTdpLocked && tdpCoreIaTdpLockStatus != null)
            {
                foreach (uint control in dependentControlIds)
                {
                    ProposableTuningControl accesor = tuningState.FirstOrDefault(v => v.ControlId == control);
                    if (accesor != null && accesor.Proposed != accesor.Active)
                    {
                        tdpCoreIaTdpLockStatus.Proposed = DisabledValue;
                        tdpCoreIaTdpLockStatus.Settable = true;
                        return;
                    }
                }
                return;
            }

            if (tdpCoreIaTdpLockStatus != null)
            {
                tdpCoreIaTdpLockStatus.Settable = false;
            }
            return;
        }

        /// <summary>
        /// When core TDP enable is proposed off, FACTOR_OVERRIDE is held at its default.
        /// </summary>
        internal static void SandybridgeIACoreEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            uint[] dependentControlIds =
            {
                ControlId.FACTOR_OVERRIDE, 
            };
            ProposableTuningControl tdpEnableProposal = tuningState.FirstOrDefault(v => v.ControlId == ControlId.CORE_TDP_ENABLE);
            if (tdpEnableProposal != null && tdpEnableProposal.Proposed == DisabledValue)
            {
                SetDisabledDefault(tuningState, dependentControlIds);
            }

        } 

        /// <summary>
        /// Package TDP enable proposed off holds the IA core TDP limit and PL1 at their defaults.
        /// </summary>
        internal static void SandybridgePackageShortEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            uint[] dependentControlIds =
            {
                ControlId.CORE_IA_TDP_LIMIT, 
                ControlId.TDC_PL1
            };
            ProposableTuningControl tdpPackageEnableProposal = tuningState.FirstOrDefault(v => v.ControlId == ControlId.PKG_TDP_ENABLE);
            if (tdpPackageEnableProposal != null && tdpPackageEnableProposal.Proposed == DisabledValue)
            {
                SetDisabledDefault(tuningState, dependentControlIds);
            }

        } 

        /// <summary>
        /// With the package lock control present, dependents are disabled only when the lock is
        /// both active and proposed on. Proposing it off therefore keeps them editable. Without the
        /// control, a nonzero stored lock value disables them.
        /// </summary>
        internal static void SandybridgeTdpWritable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            uint[] dependentControlIds =
            {
                ControlId.PKG_TDP_ENABLE, 
                ControlId.CORE_IA_TDP_LIMIT,
                ControlId.TDC_PL1,
                ControlId.DRAM_POWER_LIMIT,
                ControlId.TDC_PL2
            };
            ProposableTuningControl tdpPackageLockProposal = tuningState.FirstOrDefault(v => v.ControlId == ControlId.PKG_TDP_LOCK);
            bool isPackageLocked = false;

            if (tdpPackageLockProposal != null)
            {
                isPackageLocked = (tdpPackageLockProposal.Active == EnabledValue);
            }
            else if (pkgTdpLockValue > 0)
            {
                isPackageLocked = true;
                SetDisabledDefault(tuningState, dependentControlIds);
            }

            if (isPackageLocked && tdpPackageLockProposal != null)
            {
                if(tdpPackageLockProposal.Proposed == EnabledValue)
                {
                    SetDisabledDefault(tuningState, dependentControlIds);
                }
            }

        }

        /// <summary>
        /// Accumulated energy throttling proposed off holds ERT_USER at its default.
        /// </summary>
        internal static void SandybridgeERuntimeTurboEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            uint[] dependentControlIds =
            {
                ControlId.ERT_USER, 
            };
            ProposableTuningControl tdpRuntimeTurboProposal = tuningState.FirstOrDefault(v => v.ControlId == ControlId.ACCUMULATED_ENERGY_THROTTLING);
            if (tdpRuntimeTurboProposal != null && tdpRuntimeTurboProposal.Proposed == DisabledValue)
            {
                SetDisabledDefault(tuningState, dependentControlIds);
            }
        }

        /// <summary>
        /// Uses the proposed per-core ratio with the numerically smallest control id as the anchor.
        /// If no core ratio was proposed, the anchor is 0, so only the downward-lowering pass runs.
        /// </summary>
        internal static void TurboRatios(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            decimal[] tempRatios = PopulateRatioArray(tuningState);

            IEnumerable<uint> desiredRatios = tuningProposal.Where(v => turboCoreRatios.Contains(v.ControlId)).Select(s => s.ControlId);

            uint lowestPosition = 0;
            if(desiredRatios.Count() > 0)
            {
                // IndexOf maps the control id to its position in turboCoreRatios, which is also
                // its position in the array from PopulateRatioArray.
                lowestPosition = (uint)turboCoreRatios.ToList().IndexOf(desiredRatios.Min());
            }

            if (EnforceRatioArray(tempRatios, lowestPosition))
            {
                ProposeRatioArray(tuningState, tempRatios);
            }
        }

        /// <summary>
        /// The target uncore-to-memory factor is 2.0 for SANDYBRIDGE, 1.5 for IVYBRIDGE, HASWELL
        /// and BROADWELL, and 1.0 for other models.
        /// </summary>
        internal static void EnforceUncoreToMemoryMultiplierRatio(ProposableTuningControl uncoreMultiplier, ProposableTuningControl memoryMultiplier, bool useMemoryMultiplier, ProcessorModel processorModel)
        {
            decimal desiredRatio = 1.0M;
            switch (processorModel)
            {
                case ProcessorModel.SANDYBRIDGE:
                    desiredRatio = 2.0M;
                    break;
                case ProcessorModel.IVYBRIDGE:
                case ProcessorModel.HASWELL:
                case ProcessorModel.BROADWELL:
                    desiredRatio = 1.5M;
                    break;
                default:
                    break;
            }

            // Holding the memory multiplier raises uncore to at least memory × factor. For
            // example, on SANDYBRIDGE a memory value of 16 needs uncore of at least 32. Uncore is
            // only raised, never lowered.
            if (useMemoryMultiplier)
            {
                decimal valueToMeet = memoryMultiplier.Proposed * desiredRatio;

                if (uncoreMultiplier.Proposed < valueToMeet)
                {
                    uncoreMultiplier.Proposed = valueToMeet;
                }
            }
            else
            {
                // Holding uncore caps memory at uncore ÷ factor. For example, on SANDYBRIDGE an
                // uncore of 30 caps memory at 15. Memory is only lowered, never raised.
                decimal valueToMeet = uncoreMultiplier.Proposed * (1.0M / desiredRatio);

                if (memoryMultiplier.Proposed > valueToMeet)
                {
                    memoryMultiplier.Proposed = valueToMeet;
                }
            }
        }

        /// <summary>
        /// The side proposed last is the one the user changed, so it is held and the other side is
        /// adjusted to meet the ratio.
        /// </summary>
        internal static void UncoreToMemoryMultiplier(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            ProposableTuningControl uncoreMultiplier = tuningState.FirstOrDefault(v => v.ControlId == ControlId.UNCORE_PERFORMANCE_RATIO);
            ProposableTuningControl memoryMultiplier = tuningState.FirstOrDefault(v => v.ControlId == ControlId.MEM_FACTOR);

            if (uncoreMultiplier != null && memoryMultiplier != null)
            {
                uint tunedIndex = tuningProposal.LastOrDefault(v => v.ControlId == ControlId.UNCORE_PERFORMANCE_RATIO || v.ControlId == ControlId.MEM_FACTOR).ControlId;

                if (tunedIndex == ControlId.UNCORE_PERFORMANCE_RATIO)
                {
                    EnforceUncoreToMemoryMultiplierRatio(uncoreMultiplier, memoryMultiplier, false, platformInformation.ProcessorModel);
                }
                else
                {
                    EnforceUncoreToMemoryMultiplierRatio(uncoreMultiplier, memoryMultiplier, true, platformInformation.ProcessorModel);
                }
            }
        }

        /// <summary>
        /// Platform state is the baseline and proposals override it. EIST is checked first because
        /// turbo cannot stay on without it.
        /// </summary>
        internal static void TurboEnable(IEnumerable<ProposableTuningControl> tuningState, IEnumerable<TuningProposal> tuningProposal, IPlatformInformation platformInformation)
        {
            ProposableTuningControl turboEnableProposal = tuningState.FirstOrDefault(v => v.ControlId == ControlId.TURBO_ENABLE);
            ProposableTuningControl eistEnableProposal = tuningState.FirstOrDefault(v => v.ControlId == ControlId.EIST_ENABLE);

            bool turboIsEnabled = platformInformation.TurboIsEnabled;
            bool eistIsEnabled = platformInformation.EistIsEnabled;

            if (eistEnableProposal != null)
            {
                eistIsEnabled = (eistEnableProposal.Proposed == EnabledValue);
            }

            if(turboEnableProposal != null)
            {
                turboIsEnabled = turboEnableProposal.Proposed == EnabledValue;
            }

            // EIST off forces TURBO_ENABLE off and disabled, and then falls through to reset all
            // turbo-dependent controls.
            if (!eistIsEnabled)
            {
                SetDisabled(tuningState, ControlId.TURBO_ENABLE, DisabledValue);
                turboIsEnabled = false;
            }

            if (!turboIsEnabled)
            {
                SetDisabledDefault(tuningState, turboDependentItems);
            }
        }
    }
}
