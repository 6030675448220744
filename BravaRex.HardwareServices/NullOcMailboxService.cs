/*
 * Stands in for the mailbox service without touching hardware: both read and write fail at once
 * with DriverAccessException.
 */
using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Null implementation for OcMbx.
    /// </summary>
    public class NullOcMailboxService : IOcMailboxService
    {
        /// <see cref="IOcMailboxService.ReadMailbox(MailboxData)"/>
        public uint ReadMailbox(MailboxData command)
        {
            // No value is ever returned, so callers must handle this exception.
            throw new DriverAccessException("Cannot access OC Mailbox");
        }

        /// <see cref="IOcMailboxService.WriteMailbox(MailboxData)"/>
        public uint WriteMailbox(MailboxData command)
        {
            throw new DriverAccessException("Cannot access OC Mailbox");
        }
    }
}
