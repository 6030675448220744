/*
 * Every value fits in one byte, matching MailboxReturn.CompletionCode; NotReady stands apart at
 * 0xFF.
 */
namespace BravaRex.HardwareServices
{
	public enum MailboxCompletionCode
	{
		Pass = 0,
		OCLocked = 1,
		UnsupportedDomain = 2,
		RatioExceedsLimits = 3,
		VoltageExceedsMax = 4,
		OCNotSupported = 5,
		UnsupportedCmd = 6,
		MailboxFailure = 7,
		NotReady = 0xFF,
	}
}
