namespace BravaRex.Common
{
    /// <summary>
    /// Processor families that the tuning rules tell apart.
    /// </summary>
    public enum ProcessorFamily
    {
        Unknown,
        SandyBridge,
        SandyBridgeE,
        IvyBridge,
        Haswell
    }

    /// <summary>
    /// Processor models that the dependency rules tell apart.
    /// </summary>
    public enum ProcessorModel
    {
        UNKNOWN,
        SANDYBRIDGE,
        IVYBRIDGE,
        HASWELL,
        BROADWELL
    }

    /// <summary>
    /// Named MSR fields.
    /// </summary>
    public enum MsrFieldId
    {
        PKG_TDP_LOCK,
        PLATFORM_POWER_IA_LIMIT,
        PLATFORM_POWER_GFX_LIMIT,
        MCH_BAR_TURBO_POWER_LIMIT_MSR,
        MCH_BAR_PKG_POWER_SKU_UNIT_MSR,
        CORE_THREAD_COUNT_THREADS,
        CORE_THREAD_COUNT_CORES,
        BIOS_SIGN_ID_MICROCODE,
        PLATFORM_INFO_MAX_NON_TURBO_RATIO,
        PLATFORM_INFO_PROGRAMMABLE_RATIO_LIMIT,
        PLATFORM_INFO_CONFIG_TDP_LEVELS,
        FLEX_RATIO_OC_BINS,
        PERF_STATUS_RATIO,
        PERF_STATUS_VOLTAGE,
        THERM_STATUS_READOUT,
        MISC_ENABLE_EIST,
        MISC_ENABLE_TURBO_DISABLE,
        TEMPERATURE_TARGET_TJ_MAX,
        TURBO_RATIO_LIMIT_1C,
        TURBO_RATIO_LIMIT_2C,
        TURBO_RATIO_LIMIT_3C,
        TURBO_RATIO_LIMIT_4C,
        TURBO_RATIO_LIMIT_5C,
        TURBO_RATIO_LIMIT_6C
    }

    /// <summary>
    /// Where an MSR field lives: register address, first bit and width.
    /// </summary>
    public class MsrFieldInfo
    {
        public ulong Address { get; set; }

        public byte Offset { get; set; }

        public byte NumBits { get; set; }

        /// <summary>
        /// The first processor model that has the field (UNKNOWN: every processor).
        /// </summary>
        public ProcessorModel FirstModel { get; set; }
    }

    /// <summary>
    /// Domains of the overclocking mailbox.
    /// </summary>
    public enum MailboxDomain
    {
        IaCore,
        Gt,
        Ring
    }

    /// <summary>
    /// Named overclocking mailbox fields: each domain's ratio and voltage settings.
    /// </summary>
    public enum MailboxFieldId
    {
        IaCoreVoltageMode,
        IaCoreVoltageOffset,
        GtOcRatioLimit,
        GtMaxRatio,
        GtVoltageTarget,
        GtVoltageMode,
        GtVoltageOffset,
        RingOcRatioLimit,
        RingMaxRatio,
        RingVoltageMode,
        RingVoltageOffset
    }

    /// <summary>
    /// Where a mailbox field lives: the domain (the command's first parameter), the read and write commands, the
    /// bits within the data, and the capability bit that says whether the domain has the field.
    /// </summary>
    public class MailboxFieldInfo
    {
        public MailboxDomain Domain { get; set; }

        public byte ReadCommand { get; set; }

        public byte WriteCommand { get; set; }

        public byte Offset { get; set; }

        public byte NumBits { get; set; }

        public byte CapabilityBit { get; set; }
    }
}
