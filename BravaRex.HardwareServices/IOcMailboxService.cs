/*
 * Both calls take one MailboxData command and return a uint.
 */
namespace BravaRex.HardwareServices
{
	public interface IOcMailboxService
	{
		uint ReadMailbox( MailboxData command );

		uint WriteMailbox( MailboxData command );
    }
}
