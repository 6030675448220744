/*
 * ACPI control access. Five of its seven methods report a uint error code through an out parameter
 * alongside their result. Byte buffers come back raw, for the caller to decode.
 */
namespace BravaRex.HardwareServices
{
	public interface IAcpiHardwareService
	{
		void GetAvailableControls( out uint errorCode, out byte[] outBuffer );
		void GetSupportedDiscreteValues( uint implementationType, out uint errorCode, out byte[] outBuffer );
		void GetXmpData( uint profileId, out uint errorCode, out byte[] outBuffer );
		uint GetSmiCommandValue();
		byte[] Read( uint implementationType, out uint errorCode );
		uint Write( uint implementationType, uint value, out uint errorCode );

		uint GetInterfaceVersion();
	}
}
