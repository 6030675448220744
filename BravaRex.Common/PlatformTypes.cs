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
        MCH_BAR_PKG_POWER_SKU_UNIT_MSR
    }

    /// <summary>
    /// Where an MSR field lives: register address, first bit and width.
    /// </summary>
    public class MsrFieldInfo
    {
        public ulong Address { get; set; }

        public byte Offset { get; set; }

        public byte NumBits { get; set; }
    }

    /// <summary>
    /// Domains of the overclocking mailbox.
    /// </summary>
    public enum MailboxDomain
    {
        IaCore,
        Gt,
        Ring,
        SystemAgent
    }

    /// <summary>
    /// Named overclocking mailbox fields.
    /// </summary>
    public enum MailboxFieldId
    {
        RatioLimit
    }

    /// <summary>
    /// Where a mailbox field lives.
    /// </summary>
    public class MailboxFieldInfo
    {
        public MailboxDomain Domain { get; set; }
    }
}
