/*
 * Holds the Windows mandatory integrity level SIDs as strings, ordered from lowest to highest.
 */
namespace BravaRex.Core.Client.Utilities
{
	public static class Sid
	{
		public const string Untrusted = "S-1-16-0";
		public const string Low = "S-1-16-4096";
		public const string Medium = "S-1-16-8192";
		/// <summary>
		/// MediumPlus sits 256 above Medium, between the 4096 steps.
		/// </summary>
		public const string MediumPlus = "S-1-16-8448";
		public const string High = "S-1-16-12288";
		public const string System = "S-1-16-16384";
		public const string ProtectedAccess = "S-1-16-20480";
	}
}
