using System.Collections.Generic;
using BravaRex.Common;
using BravaRex.HardwareServicesInterfaces;

namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// ATA drives and their fields over the ATA service; the field table follows the ATA command set
    /// (IDENTIFY DEVICE words).
    /// </summary>
    public class AtaAccess : IAtaAccess
    {
        private const byte IdentifyDevice = 0xEC;

        private static readonly Dictionary<AtaFieldId, AtaFieldInfo> Fields = new Dictionary<AtaFieldId, AtaFieldInfo>
        {
            { AtaFieldId.Identify, Field(IdentifyDevice, 0, 0, 512) },
            { AtaFieldId.SerialNum, Field(IdentifyDevice, 0, 20, 20) },
            { AtaFieldId.Firmware, Field(IdentifyDevice, 0, 46, 8) },
            { AtaFieldId.DriveModel, Field(IdentifyDevice, 0, 54, 40) },
            { AtaFieldId.Supports48Bit, Field(IdentifyDevice, 0, 167, 1) },
        };

        private readonly IAtaService ataService;
        private List<IAtaDrive> drives;

        public AtaAccess(IAtaService ataService)
        {
            this.ataService = ataService;
        }

        /// <summary>
        /// The drives found on first use.
        /// </summary>
        public List<IAtaDrive> Drives
        {
            get
            {
                return this.drives ?? (this.drives = this.ataService.GetAllDrives(
                    Fields[AtaFieldId.Identify],
                    Fields[AtaFieldId.DriveModel],
                    Fields[AtaFieldId.SerialNum],
                    Fields[AtaFieldId.Supports48Bit],
                    Fields[AtaFieldId.Firmware]));
            }
        }

        /// <summary>
        /// Reads a field (at most 8 bytes); 0 when the command fails.
        /// </summary>
        public ulong ReadAtaField(IAtaDrive drive, AtaFieldId id)
        {
            AtaFieldInfo info = Fields[id];
            ulong value;
            int status = this.ataService.SubmitCommand(drive, info.ReadCommand, info.Address, info.SectorCount, 0, true, info.Length, info.Offset, out value);
            return status == 0 ? value : 0;
        }

        /// <summary>
        /// Every field of the table is identification data that a drive does not let be written: -1.
        /// </summary>
        public int WriteAtaField(IAtaDrive drive, AtaFieldId id, ulong value)
        {
            Log.LogWarning("ATA field {0} of drive {1} is read-only", id, drive.SerialNum);
            return -1;
        }

        public AtaFieldInfo GetFieldInfo(AtaFieldId id)
        {
            return Fields[id];
        }

        private static AtaFieldInfo Field(byte command, ulong address, int offset, int length)
        {
            return new AtaFieldInfo { ReadCommand = command, Address = address, SectorCount = 1, Offset = offset, Length = length };
        }
    }
}
