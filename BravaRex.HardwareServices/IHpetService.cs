/*
 * Reads return bytes and writes return a uint; the data width is given in bytes.
 */
namespace BravaRex.HardwareServices
{
	public interface IHpetService
	{
		byte[] ReadHpetOffset( HpetOffset offset, uint dataWidthInBytes );
		uint WriteHpetOffset( HpetOffset offset, ulong value, uint dataWidthInBytes );
	}
}
