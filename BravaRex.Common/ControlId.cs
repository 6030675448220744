namespace BravaRex.Common
{
    /// <summary>
    /// Tuning control ids, shared by the devices, the service, the client, the knob metadata and the simulation file.
    /// Where two names mean one control they carry the same number.
    /// </summary>
    public static class ControlId
    {
        /// <summary>Reference clock (BCLK) frequency, MHz.</summary>
        public const uint BclkFreq = 1;

        /// <summary>Reference clock strap ratio (BCLK multiplier for the core, memory and DMI clocks).</summary>
        public const uint RatioBclkFreq = 2;

        /// <summary>Processor non-turbo (boot) ratio.</summary>
        public const uint RatioBootNon = 3;

        /// <summary>Turbo boost enable.</summary>
        public const uint TURBO_ENABLE = 4;

        /// <summary>Enhanced SpeedStep enable; turbo needs it.</summary>
        public const uint EIST_ENABLE = 5;

        /// <summary>DMI (QPI) link ratio.</summary>
        public const uint DmiRatio = 6;

        /// <summary>Uncore (ring) ratio.</summary>
        public const uint UNCORE_PERFORMANCE_RATIO = 7;

        /// <summary>Processor core ratio override; depends on the core (IA) power limit enable and lock.</summary>
        public const uint FACTOR_OVERRIDE = 8;

        /// <summary>Ratio definition enable; when changed, AVX override and core voltage offset are held.</summary>
        public const uint RATIO_DEF_ENABLE = 9;

        /// <summary>AVX ratio override.</summary>
        public const uint AVX_OVERRIDE = 10;

        /// <summary>Package power limit lock.</summary>
        public const uint PKG_TDP_LOCK = 11;

        /// <summary>Package power limit enable.</summary>
        public const uint PKG_TDP_ENABLE = 12;

        /// <summary>Package power limit 1 (long duration), W.</summary>
        public const uint TDC_PL1 = 13;

        /// <summary>Package power limit 2 (short duration), W.</summary>
        public const uint TDC_PL2 = 14;

        /// <summary>Processor core (IA) power limit lock.</summary>
        public const uint CORE_IA_TDP_LOCK = 15;

        /// <summary>Processor core (IA) power limit enable.</summary>
        public const uint CORE_TDP_ENABLE = 16;

        /// <summary>Processor core (IA) power limit, W.</summary>
        public const uint CORE_IA_TDP_LIMIT = 17;

        /// <summary>Graphics (GT) power limit lock.</summary>
        public const uint CORE_GFX_TDP_LOCK = 18;

        /// <summary>Graphics (GT) power limit enable.</summary>
        public const uint CORE_GT_TDP_ENABLE = 19;

        /// <summary>DRAM power limit, W.</summary>
        public const uint DRAM_POWER_LIMIT = 20;

        /// <summary>Turbo current limit (TDC) override enable.</summary>
        public const uint TDC_ENABLE = 21;

        /// <summary>Turbo current limit (TDC), A.</summary>
        public const uint TDC_OVERRIDE = 22;

        /// <summary>Turbo power limit (TDP), W.</summary>
        public const uint TDP_OVERRIDE = 23;

        /// <summary>Configurable TDP boost.</summary>
        public const uint CONFIGURABLE_TDP_BOOST = 24;

        /// <summary>Accumulated energy (runtime turbo) throttling enable.</summary>
        public const uint ACCUMULATED_ENERGY_THROTTLING = 25;

        /// <summary>Runtime turbo energy limit set by the user.</summary>
        public const uint ERT_USER = 26;

        /// <summary>Processor core voltage mode: 0 adaptive (offset applies), 1 static.</summary>
        public const uint IACORE_VOLTAGE_MODE = 27;

        /// <summary>Processor core voltage offset, mV.</summary>
        public const uint IACORE_VOLTAGE_OFFSET = 28;

        /// <summary>Turbo ratio limit, 1 active core.</summary>
        public const uint CORE_FACTOR = 29;

        /// <summary>Turbo ratio limit, 1 active core (the derived controls' name).</summary>
        public const uint RatioProcessorCore = CORE_FACTOR;

        /// <summary>Turbo ratio limit, 2 active cores.</summary>
        public const uint CORE_FACTOR2 = 30;

        /// <summary>Turbo ratio limit, 3 active cores.</summary>
        public const uint CORE_FACTOR3 = 31;

        /// <summary>Turbo ratio limit, 4 active cores.</summary>
        public const uint CORE_FACTOR4 = 32;

        /// <summary>Ring voltage mode: 0 adaptive (offset applies), 1 static.</summary>
        public const uint RING_VOLTAGE_MODE = 33;

        /// <summary>Ring voltage offset, mV.</summary>
        public const uint RING_VOLTAGE_OFFSET = 34;

        /// <summary>Graphics turbo ratio limit.</summary>
        public const uint GRAPHICS_RATIO = 35;

        /// <summary>Graphics turbo ratio limit (the derived controls' name).</summary>
        public const uint GtRatio = GRAPHICS_RATIO;

        /// <summary>Graphics SVID control; when disabled the graphics voltage offset is held.</summary>
        public const uint GRAPHICS_RATIO_LOG = 36;

        /// <summary>Graphics voltage mode: 0 adaptive (override applies), 1 static.</summary>
        public const uint GRAPHICS_VOLTAGE_MODE = 37;

        /// <summary>Graphics voltage override, V.</summary>
        public const uint GRAPHICS_VOLTAGE_OVERRIDE = 38;

        /// <summary>Graphics voltage offset, mV.</summary>
        public const uint GRAPHICS_VOLTAGE_OFFSET = 39;

        /// <summary>Memory multiplier.</summary>
        public const uint MEM_FACTOR = 40;

        /// <summary>Memory multiplier (the derived controls' and XMP name).</summary>
        public const uint RatioProcessorMaxNon = MEM_FACTOR;

        /// <summary>Memory reference clock ratio: 1.00 (100 MHz) or 1.33 (133 MHz).</summary>
        public const uint MEMORY_REFERENCE_CLOCK = 41;

        /// <summary>Memory reference clock ratio (the derived controls' and XMP name).</summary>
        public const uint MemoryClockMultiplier = MEMORY_REFERENCE_CLOCK;

        /// <summary>Turbo ratio limit, 5 active cores.</summary>
        public const uint CORE_FACTOR5 = 42;

        /// <summary>Turbo ratio limit, 6 active cores.</summary>
        public const uint CORE_FACTOR6 = 43;

        /// <summary>Memory clock ratio to the reference clock strap.</summary>
        public const uint MEMORY_CLOCK_RATIO = 44;

        /// <summary>Memory frequency, MHz, where the platform sets it directly.</summary>
        public const uint MaximumMemoryFrequency = 45;

        /// <summary>Additional turbo voltage, V; raised before and lowered after the ratios.</summary>
        public const uint TURBO_VOLTAGE_OVERRIDE = 46;

        /// <summary>Memory profile: 0 default, 1 custom, 2 XMP profile 1, 3 XMP profile 2.</summary>
        public const uint SelectMemoryProfile = 47;

        /// <summary>Run-time turbo override: one turbo ratio for any number of active cores.</summary>
        public const uint RatioProcessorCoreMax = 63;

        /// <summary>Turbo overclocking sync (hidden from clients by the control filter).</summary>
        public const uint TURBO_OC_SYNC = 72;
    }

    /// <summary>
    /// Ids of the read-only controls that the service computes from other controls.
    /// </summary>
    public static class DerivedControlConstants
    {
        /// <summary>Maximum non-turbo frequency, MHz.</summary>
        public const uint MaxFrequency = 1001;

        /// <summary>Maximum turbo frequency, MHz.</summary>
        public const uint MaxTurboFrequency = 1002;

        /// <summary>Memory frequency, MHz.</summary>
        public const uint MemoryFreq = 1003;

        /// <summary>DMI data rate, MT/s.</summary>
        public const uint DmiCustomRate = 1004;

        /// <summary>Maximum graphics turbo frequency, MHz.</summary>
        public const uint GraphicsTurbo = 1005;
    }
}
