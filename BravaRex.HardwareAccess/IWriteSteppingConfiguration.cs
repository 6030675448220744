/*
 * Tells whether a control needs stepped writes, giving the step size through an out parameter.
 */
namespace BravaRex.HardwareAccess
{
    public interface IWriteSteppingConfiguration
    {
        bool ControlRequiresStepping(uint controlId, out decimal stepSize);
    }
}
