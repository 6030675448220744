/*
 * Reads and writes both take an MchBarOffset selector and a width in bytes.
 */
namespace BravaRex.HardwareServices
{
	public interface IMchBarService
	{
		uint ReadMchBarOffset( MchBarOffset offset, uint dataWidthInBytes );
		uint WriteMchBarOffset( MchBarOffset offset, uint value, uint dataWidthInBytes );
	}
}
