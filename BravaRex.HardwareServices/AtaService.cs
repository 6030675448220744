using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using BravaRex.Common;
using BravaRex.HardwareServices;
using BravaRex.HardwareServicesInterfaces;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// This is the DD wrapper.   We go through this with our headers and constants.
    /// </summary>
    public class AtaService : IAtaService
    {
        #region Constants
        private const uint IOCTLSCSIBASE = 0x00000004;

        // Define the method codes for how buffers are passed for I/O and FS controls.
        private const uint METHODBUFFERED = 0x00000000;

        // Define the access check value for any access. The Access Check field in the request tells the I/O system the type of 
        // access check to do before sending the request to the driver. FILEREADACCESS Causes Base APIs to check for read access. 
        // FILEWRITEACCESS Causes Base APIs to check for write access. FILEANYACCESS Causes Base APIs to pass the request to the
        // driver without verifying the type of access. 

        private const uint FILEREADACCESS = (0x00000001);
        private const uint FILEWRITEACCESS = (0x00000002);

        private const ushort DRDYREQUIRED = 0x0001;
        private const ushort DATAIN = 0x0002;
        private const ushort DATAOUT = 0x0004;
        private const ushort COMMAND48BIT = 0x0008;
        private const ushort USEDMA = 0x0010;
        private const ushort NOMULTIPLE = 0x0020; // Needed to turn DMAs off in preparation for an Access Pass Through command.
        #endregion Constants

        #region Struct

        // Allows for exact(ish) size creation of a buffer to pass to SendControlCode
        [StructLayout(LayoutKind.Explicit)]
        struct Int48toBytes
        {
            [FieldOffset(0)]
            [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Value is used to push number into bytes")]
            public ulong Value;
            [FieldOffset(0)]
            public byte Byte1;
            [FieldOffset(1)]
            public byte Byte2;
            [FieldOffset(2)]
            public byte Byte3;
            [FieldOffset(3)]
            public byte Byte4;
            [FieldOffset(4)]
            public byte Byte5;
            [FieldOffset(5)]
            public byte Byte6;

            public Int48toBytes(ulong value)
            {
                this.Byte6 = this.Byte5 = this.Byte4 = this.Byte3 = this.Byte2 = this.Byte1 = 0;
                this.Value = value;
            }
        }
        #endregion Struct

        private BravaRex.Common.INativeMethodsWrapper wrapper;

        /// <summary>
        /// Default constructor, resolves the INativeMethodsWrapper to use
        /// </summary>
        public AtaService()
            : this(IoC.Resolve<INativeMethodsWrapper>())
        { }

        /// <summary>
        /// Constructor, requires an established INativeMethodsWrapper
        /// </summary>
        /// <param name="wrapper">An INativeMethodsWrapper instance</param>
        public AtaService(BravaRex.Common.INativeMethodsWrapper wrapper)
        {
            this.wrapper = wrapper;
        }

        private Dictionary<string, SafeFileHandle> DriveHandles
        {
            get;
            set;
        }

        private uint IOCTL_ATA_PASS_THROUGH
        {
            get
            {
                return CTL_CODE(IOCTLSCSIBASE, 1035, METHODBUFFERED, FILEREADACCESS | FILEWRITEACCESS);
            }
        }

        #region IAtaService Members

        /// <summary>
        /// Retrieves all SATA drives available on the platform, populating for each a File Handle
        /// <param name="identify">Field Info for the ATA IDENTIFY command</param>
        /// <param name="driveModel">Field Info for the Drive Mode field</param>
        /// <param name="serialNum">Field Info for the Serial Number field</param>
        /// <param name="supports48">Field Info for 48 bit addressing support</param>
        /// <returns>A list of IAtaDrive instances representing the drives found on the platform.</returns>
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification="Assertion covers this.")]
        public List<IAtaDrive> GetAllDrives(AtaFieldInfo identify, AtaFieldInfo driveModel, AtaFieldInfo serialNum, AtaFieldInfo supports48, AtaFieldInfo firmware)
        {
            Contract.Assert(identify != null, "identify must not be null");
            Contract.Assert(driveModel != null, "driveModel must not be null");
            Contract.Assert(serialNum != null, "serialNum must not be null");
            Contract.Assert(supports48 != null, "supports48 must not be null");
            Contract.Assert(firmware != null, "firmware must not be null");

            DriveHandles = new Dictionary<string, SafeFileHandle>();
            SafeFileHandle fileHandle;
            List<IAtaDrive> list = new List<IAtaDrive>();

            int driveIndex = 0;

            do
            {
                string drivePath = string.Format(@"\\.\PhysicalDrive{0}", driveIndex);

                fileHandle = this.wrapper.CreateFile(drivePath, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite, IntPtr.Zero, System.IO.FileMode.Open, System.IO.FileAttributes.Normal, IntPtr.Zero);

                if (fileHandle != null && !fileHandle.IsInvalid)
                {
                    byte[] output;

                    int returnValue = SubmitCommand(fileHandle, identify.ReadCommand, identify.Address, identify.SectorCount, new byte[identify.SectorCount * 512], true, false, out output);

                    if (returnValue == 0)
                    {
                        byte val = output[supports48.Offset];
                        bool x48Support = false;

                        if ((val & 0x0064) != 0)
                        {
                            x48Support = true;
                        }

                        string drvMod = WordsToString(output, driveModel.Offset, driveModel.Length / 2);
                        
                        string serialNumber = WordsToString(output, serialNum.Offset, serialNum.Length / 2);
                        
                        string fw = WordsToString(output, firmware.Offset, firmware.Length / 2);

                        Log.LogInformation("Found Ata drive {0}: {1}", driveIndex, drvMod);

                        AtaDrive drive = new AtaDrive(drvMod, serialNumber, x48Support, fw, new List<uint>(), (uint)driveIndex);

                        if (!this.DriveHandles.ContainsKey(serialNumber))
                        {
                            this.DriveHandles.Add(serialNumber, fileHandle);
                            list.Add(drive);
                        }
                        else
                        {
                            Log.LogError("A drive with serial number {0} has already been added.", serialNumber);
                            fileHandle.Close();
                        }
                    }
                    else
                    {
                        Log.LogError("ATA Identify failed, not adding drive {0}", driveIndex);
                        fileHandle.Close();
                    }
                }
                else
                {
                    Log.LogInformation("Found invalid drive handle with driveIndex {0}. Exiting initialization of drives routine.", driveIndex);
                    fileHandle.Close();
                }

                driveIndex++;
            }
            while ((fileHandle != null) && !fileHandle.IsInvalid);

            return list;
        }

        /// <summary>
        /// Submits a command to the ATA drive via the File Handle.
        /// </summary>
        /// <param name="drive">The drive IAtaDrive instance</param>  
        /// <param name="command">The command op code</param>
        /// <param name="address">The address to read or write to on disk</param>
        /// <param name="numSectors">The number of sectors to read.  This accommodates sectors up to 512 bytes in length.</param>
        /// <param name="input">An input value as a byte array</param>
        /// <param name="readFlag">Set value to true if the command is to read; otherwise false.</param>
        /// <param name="length">The number of bytes to retrieve from the output</param>
        /// <param name="offset">The starting offset to retireve the bytes from in the output buffer</param>
        /// <param name="value">[out] The resultant value from the read</param> 
        /// <returns>The value of the status taks file from the return operation of the command to the ATA drive</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification="Assertion covers this.")]
        public int SubmitCommand(IAtaDrive drive, byte command, ulong address, ushort numSectors, ulong input, bool readFlag, int length, int offset, out ulong value)
        {
            Contract.Assert(drive!= null, "drive must not be null");

            value = 0;

            byte[] output;

            int numBytes = numSectors == 63 ? 0 : numSectors * 512; 

            byte[] inputBuffer = new byte[numBytes];

            byte[] tmpArray = BitConverter.GetBytes(input);

            Buffer.BlockCopy(tmpArray, 0, inputBuffer, offset, tmpArray.Length);

            if (!this.DriveHandles.ContainsKey(drive.SerialNum))
            {
                throw new DriveNotFoundException("The drive {0} cannot be found.  This should NEVER happen!");
            }


            int returnValue = SubmitCommand(this.DriveHandles[drive.SerialNum], command, address, numSectors, inputBuffer, readFlag, drive.Supports48Bit, out output);

            if (returnValue == 0) 
            {
                if (readFlag)
                {
                    byte[] copy = new byte[length];

                    Buffer.BlockCopy(output, offset, copy, 0, length);

                    if (copy.Length > 8)
                    {
                        throw new DriverAccessException("Field resolver returned length too long for ulong SSD value");        
                    }
  
                    byte[] resized = new byte[8];
                    Buffer.BlockCopy(copy, 0, resized, 0, copy.Length);
                    value = BitConverter.ToUInt64(resized, 0);
                }
            }
                return returnValue;
        }

        /// <summary>
        /// Confirms that the drive supports the Device Statistics log.
        /// </summary>
        /// <param name="drive">The ATA drive to be checked for support.</param>
        /// <param name="logDir">The log directory info.</param>
        /// <param name="supports48">Whether this drive supports 48 bit addressing.</param>
        /// <returns>True if Log supported; otherwise false.</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification="Assertion covers this.")]
        public bool VerifySupportsOC(IAtaDrive drive, AtaFieldInfo logDir, bool supports48)
        {         
            Contract.Assert(drive != null, "drive must not be null");
            Contract.Assert(logDir != null, "logDir must not be null");

            if (!this.DriveHandles.ContainsKey(drive.SerialNum))
            {
                throw new DriveNotFoundException("The drive {0} cannot be found.  This should NEVER happen!");
            }

               byte[] output;

               int returnValue = SubmitCommand(this.DriveHandles[drive.SerialNum], logDir.ReadCommand, logDir.Address, logDir.SectorCount, new byte[logDir.SectorCount * 512], true, supports48, out output);
            
               if (returnValue != 0)
               {
                   Log.LogError("Read Log Directory failed with error: {0}", returnValue);
                   return false;
               }

               var number = new Int48toBytes();

               number.Byte1 = output[logDir.Offset];
               number.Byte2 = output[logDir.Offset + 1];

               if (number.Value > 0)
               {
                   Log.LogInformation("{0} supports the Device Statistics Log.", drive.DriveModel);
                   return true;
               }
               else
               {
                   Log.LogInformation("{0} does not support the Device Statistics Log.", drive.DriveModel);
                   return false;
               }
        }

        /// <summary>
        /// Removes an ATA drive from the AtaService
        /// </summary>
        /// <param name="drive">The IAtaDrive instance to remove.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification="Assertion covers this.")]
        public void RemoveFileHandle(IAtaDrive drive)
        {
            Contract.Assert(drive != null, "drive must not be null");

            if (!this.DriveHandles.ContainsKey(drive.SerialNum))
            {
                throw new DriveNotFoundException("The drive {0} cannot be found.  This should NEVER happen!");
            }

            this.DriveHandles[drive.SerialNum].Close(); 
            this.DriveHandles.Remove(drive.SerialNum);

            Log.LogInformation("Ignoring Ata drive {0}", drive.DriveModel);
        }
        #endregion

        private static uint CTL_CODE(uint deviceType, uint function, uint method, uint access)
        {
            return ((deviceType << 16) | (access << 14) | (function << 2) | method);
        }

        /// <summary>
        /// Submits a command to the ATA drive via the File Handle.
        /// </summary>
        /// <param name="deviceHandle">The device handle</param>        
        /// <param name="command">The command op code</param>
        /// <param name="address">The address to read or write to on disk</param>
        /// <param name="numSectors">The number of sectors to read.  This accommodates sectors up to 512 bytes in length.</param>
        /// <param name="input">An input value as a byte array</param>
        /// <param name="readFlag">Set value to true if the command is to read; otherwise false.</param>
        /// <param name="supports48">Whether this device needs to handle 48bit addressing.</param>
        /// <param name="output">[out] The resultant value from the read</param> 
        /// <returns>The error code from the ATA driver operation.</returns>
        private int SubmitCommand(SafeFileHandle deviceHandle, byte command, ulong address, ushort numSectors, byte[] input, bool readFlag, bool supports48, out byte[] output)
        {            
            int returnValue = 0; // Success
            ATA_PASS_THROUGH_EX pass_Through = new ATA_PASS_THROUGH_EX();
            uint numBytesReturned = 0;
            NativeOverlapped Overlapped = new NativeOverlapped();
                       
            pass_Through.Length = (ushort)(Marshal.SizeOf(pass_Through));
            
            if(supports48)
            {
              pass_Through.AtaFlags = (ushort)((readFlag ? DATAIN : DATAOUT) | COMMAND48BIT);
            }
           else
           {
              pass_Through.AtaFlags = readFlag ? DATAIN : DATAOUT;
           }

            pass_Through.DataTransferLength = numSectors * 512u;

            // Give the system some time to execute the command - not positive this is needed, but it won't hurt
            pass_Through.TimeOutValue = 10;
            pass_Through.DataBufferOffset = pass_Through.Length;

            byte sectorCountLow = (byte)(numSectors & 0xFF);
            byte sectorCountHigh = (byte)(numSectors >> 8 & 0xFF);

            pass_Through.CurrentTaskFile.SectorCountReg = sectorCountLow;
            pass_Through.PreviousTaskFile.SectorCountReg = sectorCountHigh;

            // Put the sector address in the task file registers in little-endian order

            Int48toBytes bytes = new Int48toBytes(address);
            
            pass_Through.CurrentTaskFile.SectorNumberReg = bytes.Byte1;
            pass_Through.CurrentTaskFile.CylLowReg = bytes.Byte2;
            pass_Through.CurrentTaskFile.CylHighReg = bytes.Byte3;

            pass_Through.PreviousTaskFile.SectorNumberReg = bytes.Byte4;
            pass_Through.PreviousTaskFile.CylLowReg = bytes.Byte5;
            pass_Through.PreviousTaskFile.CylHighReg = bytes.Byte6;

            // Set the Drive register. 
            // This sets the correct drive bit and
            // ALSO sets the LBA bit. This means we are using LBA addresses

            pass_Through.CurrentTaskFile.DriveHeadReg = 0x40;

            // Put the command in the command register.
            pass_Through.CurrentTaskFile.CommandReg = command;

            byte[] aptBuffer = StructSerializer.RawSerialize(pass_Through);
            byte[] buffer = new byte[pass_Through.Length + pass_Through.DataTransferLength];

            Buffer.BlockCopy(aptBuffer, 0, buffer, 0, aptBuffer.Length);
            Buffer.BlockCopy(input, 0, buffer, pass_Through.Length, input.Length); 

            uint length = (uint)buffer.Length;

            long ioctlResult = this.wrapper.DeviceIoControl(deviceHandle,
                                             IOCTL_ATA_PASS_THROUGH,
                                             buffer,
                                             length,
                                             ref buffer,
                                             length,
                                             ref numBytesReturned,
                                             ref Overlapped);                                       

            output = new byte[pass_Through.DataTransferLength];
            Buffer.BlockCopy(buffer, pass_Through.Length, output, 0, output.Length);
            
            if (ioctlResult != 0)
            {
                Log.LogError("Submission of command {0} failed with error {1}", command, ioctlResult);
                return (int)ioctlResult;
            }

            ATA_PASS_THROUGH_EX resultPassThrough = StructSerializer.RawDeserialize<ATA_PASS_THROUGH_EX>(buffer, 0);
            
            if ((resultPassThrough.CurrentTaskFile.CommandReg & DRDYREQUIRED) == DRDYREQUIRED)
            {
                Log.LogError("Command {0} was submitted but returned error code {1}", command, resultPassThrough.CurrentTaskFile.FeaturesReg);
                return resultPassThrough.CurrentTaskFile.FeaturesReg;
            }

            Log.LogInformation("Command {0} was successful.", command);
            return returnValue;
        }

        private string WordsToString(byte[] inputBuffer, int startingOffset, int wordsToConvert)
        {
            int i = 0;
            int bytesToConvert = wordsToConvert * 2;

            byte[] arrEndian = new byte[bytesToConvert];

            for (i = 0; i < bytesToConvert; i += 2)
            {
                arrEndian[i] = inputBuffer[startingOffset + i + 1];
                arrEndian[i + 1] = inputBuffer[startingOffset + i];
            }

            char[] asciiChars = Encoding.ASCII.GetString(arrEndian).ToCharArray();
            return new string(asciiChars).Trim();
        }
    }
}
