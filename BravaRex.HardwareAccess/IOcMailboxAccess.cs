/*
 * Mailbox access: per-domain checks for ratio, voltage override and voltage offset support, plus
 * validity checks, reads, writes and field info lookups, all keyed by MailboxFieldId.
 */
using BravaRex.Common;

namespace BravaRex.HardwareAccess
{
    public interface IOcMailboxAccess
    {
        bool RatioSupported(MailboxDomain domain);
        bool VoltageOverrideSupported(MailboxDomain domain);
        bool VoltageOffsetSupported(MailboxDomain domain);

        bool IsMailboxValidForThisPlatform(MailboxFieldId fieldId);
        uint ReadWholeMailboxValue(MailboxFieldId fieldId);
        uint ReadMailboxValue(MailboxFieldId fieldId);
        uint WriteMailboxValue(MailboxFieldId fieldId, uint value);
        MailboxFieldInfo GetFieldInfo(MailboxFieldId id);
    }
}
