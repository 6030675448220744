/*
 * Plain value type describing one drive by its model, serial number, firmware revision and a
 * numeric control code; the tuning contract's GetDrives returns a list of these.
 */
namespace BravaRex.Core
{
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Structs are currently not compared")]
    public struct CoreDrive
    {
        public string DriveModel { get; set; }

        public string SerialNum { get; set; }

        public string FirmwareRev { get; set; }

        public uint ControlCode { get; set; }
    }
}
