namespace BravaRex.Common
{
    using System.Collections.Generic;

    /// <summary>
    /// A drive reached through ATA commands.
    /// </summary>
    public interface IAtaDrive
    {
        string DriveModel { get; }

        string SerialNum { get; }

        bool Supports48Bit { get; }

        string FirmwareRev { get; }
    }

    /// <summary>
    /// A drive found by the ATA service. Its callers pass a list of control codes, which nothing reads.
    /// </summary>
    public class AtaDrive : IAtaDrive
    {
        public AtaDrive(string driveModel, string serialNum, bool supports48Bit, string firmwareRev, List<uint> controlCodes, uint driveIndex)
        {
            this.DriveModel = driveModel;
            this.SerialNum = serialNum;
            this.Supports48Bit = supports48Bit;
            this.FirmwareRev = firmwareRev;
            this.DriveIndex = driveIndex;
        }

        public string DriveModel { get; private set; }

        public string SerialNum { get; private set; }

        public bool Supports48Bit { get; private set; }

        public string FirmwareRev { get; private set; }

        public uint DriveIndex { get; private set; }
    }

    /// <summary>
    /// Named ATA fields.
    /// </summary>
    public enum AtaFieldId
    {
        Identify,
        DriveModel,
        SerialNum,
        Supports48Bit,
        Firmware
    }

    /// <summary>
    /// Where an ATA field lives: the read command, the address and sector count, and the bytes within.
    /// </summary>
    public class AtaFieldInfo
    {
        public byte ReadCommand { get; set; }

        public ulong Address { get; set; }

        public ushort SectorCount { get; set; }

        public int Offset { get; set; }

        public int Length { get; set; }
    }
}
