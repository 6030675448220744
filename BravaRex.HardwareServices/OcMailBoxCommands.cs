namespace BravaRex.HardwareServices
{
    /// <summary>
    /// OC mailbox commands (MailboxData.Command).
    /// </summary>
    public enum OcMailBoxCommand : uint
    {
        /// <summary>Writes a domain's ratio and voltage operating point.</summary>
        GetSetOperatingPointCommand = 0x11
    }

    /// <summary>
    /// Values of MailboxData.Param1 that the service acts on.
    /// </summary>
    public enum OcMailBoxSubCommands : uint
    {
        /// <summary>A write to the graphics (GT) domain, MailboxDomain.Gt.</summary>
        WriteOcMailBoxCr = 1
    }
}
