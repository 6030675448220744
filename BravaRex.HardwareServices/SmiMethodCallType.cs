/*
 * Tells read entries from write entries in SmiMethodCallRecord.MethodCall.
 */
namespace BravaRex.HardwareServices
{
	public enum SmiMethodCallType
	{
		ReadValues,
		WriteValues,
	}
}
