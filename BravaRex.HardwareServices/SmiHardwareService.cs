using System;
using System.Collections.Generic;
using BravaRex.Common;
using BravaRex.Common.Privileges;

namespace BravaRex.HardwareServices
{
    public class SmiHardwareServiceRecorder : ISmiHardwareService, ISmiHardwareRecording
    {
        private ISmiHardwareService smiHardwareService;
        private List<SmiMethodCallRecord> smiHardwareRecord = new List<SmiMethodCallRecord>();

        public SmiHardwareServiceRecorder(ISmiHardwareService smiHardwareService)
        {
            Contract.Assert(smiHardwareService != null, "smiHardwareService must not be null");
            this.smiHardwareService = smiHardwareService;
        }

        public List<SmiDriverRecord> HardwareRecords
        {
            get { return smiHardwareService.HardwareRecords; }
        }

        public IList<SmiMethodCallRecord> SmiHardwareRecord
        {
            get
            {
                return smiHardwareRecord;
            }
        }

        public void SetSmiAddress(uint smiAddress)
        {
            smiHardwareService.SetSmiAddress(smiAddress);
        }

        public byte[] ReadValues()
        {
            SmiMethodCallRecord record = new SmiMethodCallRecord { MethodCall = SmiMethodCallType.ReadValues, TimeStamp = DateTime.Now, DataValue = null };

            try
            {
                record.DataValue = smiHardwareService.ReadValues();
            }
            catch (Exception ex)
            {
                record.ExceptionThrown = ex;
                throw;
            }
            finally
            {
                smiHardwareRecord.Add(record);
            }

            return record.DataValue;
        }

        public uint WriteValues(byte[] writeBuffer)
        {
            SmiMethodCallRecord record = new SmiMethodCallRecord { MethodCall = SmiMethodCallType.WriteValues, TimeStamp = DateTime.Now, DataValue = null };

            // Copy the buffer to allow it to be changed
            if (writeBuffer != null)
            {
                record.DataValue = new byte[writeBuffer.Length];
                System.Array.Copy(writeBuffer, record.DataValue, writeBuffer.Length);
            }

            try
            {
                record.ReturnCode = smiHardwareService.WriteValues(writeBuffer);
            }
            catch (Exception ex)
            {
                record.ExceptionThrown = ex;
                throw;
            }
            finally
            {
                smiHardwareRecord.Add(record);
            }

            return record.ReturnCode;
        }
    } 

    public class SmiHardwareService : ISmiHardwareService
    {
        #region Member Variables

        private List<SmiDriverRecord> smiRecords = new List<SmiDriverRecord>();

        private byte smiPortAddress = 0xB2;

        private byte smiPortValue;

        private IDriverWrapper driverWrapper;

        private byte[] signature = null;

        private UInt16 majorRevision = 0;

        private UInt16 minorRevision = 0;

        private UInt32 smiRequestLength = 0;

        private bool validHeader = false;

        #endregion

        #region Construction

        public SmiHardwareService()
        {
        }

        /// <summary>
        /// The driver is used to read and write the SMI settings
        /// </summary>
        /// <param name="driver">Driver to use to read values</param>
        public SmiHardwareService(IDriverWrapper driver)
        {
            this.driverWrapper = driver;
        }

        #endregion

        #region Methods

        #region Public API

        #region ISmiHardwareService Members

        public List<SmiDriverRecord> HardwareRecords
        {
            get { return smiRecords; }
        }

        /// <summary>
        /// Reads the current setting values from the smi interface, if null is
        /// returned then there were errors, other wise the whole buffer is returned 
        /// </summary>
        /// <returns>Raw byte array returned from smi, parsing must be done by caller</returns>
        public byte[] ReadValues()
        {
            return ReadValues(false);
        }

        public void SetSmiAddress(uint smiAddress)
        {
            Log.LogInformation("Setting smi port address to: " + smiAddress);

            if (smiAddress > 255)
            {
                Log.LogError("SMI Address will not downcast to a byte correctly: " + smiAddress);
            }

            smiPortValue = (byte)smiAddress;
        }

        /// <summary>
        /// Writes the set of values out to the SMI interface.
        /// </summary>
        /// <returns>Zero if writes are successful, otherwise an error code</returns>
        public UInt32 WriteValues(byte[] writeBuffer)
        {
            // Validate we have a valid request length before writing, 
            // This will cause a read to be done first to obtain a valid 
            // signature and request length.
            if (signature == null ||
                signature.Length != 4 ||
                majorRevision == 0)
            {
                Log.LogError("No signature or major version available, has read been called to initilize the object?");
                return 100;
            }

            if (driverWrapper == null || !driverWrapper.IsValid)
            {
                Log.LogError("Attempt to write SMI with null or closed driver");
                return 1;
            }

            // Driver write control code
            UInt32 controlCode = DriverHelpers.CreateCode(0x807);
            int structSize = 16;

            if (majorRevision == 1)
            {
                structSize = 14;
                Log.LogInformation("Using revision 1 header to write settings");
                writeBuffer = CreateV1WriteRequest(writeBuffer);
                if (writeBuffer == null)
                {
                    Log.LogError("Revision 1 settings could not be read so did not perform SMI write");
                    return 1;
                }
            }

            // 4 bytes for the revision
            // 2 bytes for the size 
            // number of members to read
            // The smi request structure as expected by smi kernel interface
            // The reserved area 
            int headerSize = 6;
            byte[] combinedBuffer = new byte[writeBuffer.Length + headerSize + 1]; // Plus one for the spare byte required by this revision of smi?

            SmiReadWriteRequest request = new SmiReadWriteRequest();
            request.Length = (UInt32)writeBuffer.Length;
            request.WritePortAddress = smiPortAddress; // (Hex) B2; // The SMI port address
            request.WritePortValue = smiPortValue; // We never expect this value to change
            request.RequestLength = (UInt32)writeBuffer.Length;
            request.MajorRevision = majorRevision;
            request.MinorRevision = minorRevision;
            request.Signature0 = signature[0];
            request.Signature1 = signature[1];
            request.Signature2 = signature[2];
            request.Signature3 = signature[3];

            System.Buffer.BlockCopy(writeBuffer, 0, combinedBuffer, headerSize, writeBuffer.Length);
            System.Buffer.BlockCopy(StructSerializer.RawSerialize(request), 0, combinedBuffer, 0, structSize);

            UInt32 returnSize = 0;
            int status = 0;
            string[] privileges = { "SeSystemEnvironmentPrivilege" };
            long returnValue = 0;

            Log.LogInformation("About to elevate privileges prior to SMI Write");
            using (Privilege p = Privilege.ElevatePrivileges(privileges)) 
            {
                if (p.IsElevated)
                {
                    byte[] outputData = BitConverter.GetBytes(status);
                    returnValue = driverWrapper.DeviceIoControl(controlCode, combinedBuffer, (uint)combinedBuffer.Length, ref outputData, (uint)outputData.Length, ref returnSize, IntPtr.Zero);
                    Log.LogInformation("SMI Write status: " + returnValue);
                    Log.LogInformation("SMI Write return byte size: " + returnSize);
                }
                else
                {
                    Log.LogError("Eleveate priv failed so did not perform SMI write");
                    return 3;
                }
            }

            if (returnValue == 0)
            {
                SmiBiosError errorCode = GetBiosError();
                Log.LogInformation("Get Bios Error returned: " + errorCode);
                return (errorCode == SmiBiosError.Success) ? 0u : 2u;
            }

            return 1;
        }

        #endregion

        #endregion

        #region Private Implementation

        /// <summary>
        /// Handles SMI version one inconsistency mapping between previous values and V1 buffer types
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private static UInt32 GetMappedIndex(UInt32 index)
        {
            // Note the platform detection is handling the same mapping for ReadValues.  This 
            // mapping was performed here as well due to need for checking consistency between V1
            // and @1.5 drivers during 3.0 Dev.  Future versions might remove this logic if 
            // determined no longer needed.
            if (index >= 7 && index <= 14)
            {
                return index + 1;
            }

            if (index >= 26 && index <= 35)
            {
                return index - 1;
            }

            if (index == 6)
            {
                return 7;
            }

            if (index == 25)
            {
                return 53;
            }

            return index;
        }

        /// <summary>
        /// Parses the incoming buffer as an SMI v1 flavor buffer
        /// </summary>
        /// <param name="buffer">Input buffer to be processed</param>
        /// <returns>Normalized buffer format as expected by upper layers</returns>
        private static byte[] ParseV1Buffer(byte[] buffer)
        {
            // Create a dictionary to store the settings for sorting
            Dictionary<int, UInt16> v2Settings = new Dictionary<int, UInt16>();

            // Skip the header bytes of the value buffer, the stride to the actual index/value
            // + 12 further down.  We know this is a "long" buffer width must be XDC due to length
            // check in outer method
            UInt16 v1Index = 0;
            UInt16 value = 0;
            for (int index = 12; index < buffer.Length; index += sizeof(UInt16))
            {
                value = (UInt16)BitConverter.ToInt16(buffer, index);

                // Match the same APIs names first
                if (v1Index <= 5 || // BCLK SSC
                    (v1Index >= 14 && v1Index <= 24) || // Various
                    (v1Index >= 36 && v1Index <= 43)) // Memory Details
                {
                    v2Settings[v1Index] = value;
                }

                // Process moved down 1
                if (v1Index >= 8 && v1Index <= 15)
                {
                    v2Settings[v1Index - 1] = value;
                }

                // Process moved up 1
                if (v1Index >= 25 && v1Index <= 34)
                {
                    v2Settings[v1Index + 1] = value;
                }

                // Process is index 7 - 6
                if (v1Index == 7)
                {
                    v2Settings[6] = value;
                }

                // Process is index 53 - 25
                if (v1Index == 53)
                {
                    v2Settings[25] = value;
                }

                v1Index++;
            }

            List<SmiSettingEntry> settingsList = new List<SmiSettingEntry>();
            foreach (int key in v2Settings.Keys)
            {
                // We are going to skip any values that are set to 65535, these will be treated 
                // as if they are nonsupported features, we will however take the lower 255 bits
                // of the value which is used by the API to give a more specific reason for the 
                // failure.
                if (v2Settings[key] != UInt16.MaxValue)
                {
                    SmiSettingEntry entry = new SmiSettingEntry { ControlId = (uint)key, SettingValue = v2Settings[key] };
                    settingsList.Add(entry);
                }
            }

            SmiSettingsHeader header = new SmiSettingsHeader 
            { 
                MajorRevision = 2,
                MinorRevision = 0
            };

            return SmiHardwareSerialization.ToReadValues(settingsList);
        }

        /// <summary>
        /// SMI supports two flavors of its API, we normalize the buffer comming in from 
        /// V1 here to match the 2.0 format as expected by upper layers.
        /// </summary>
        /// <param name="inputBuffer">Buffer from 2.0 format from upper layers</param>
        /// <returns>1.5 buffer format as expected by SMI V1 underneath, null when the current settings cannot be read</returns>
        private byte[] CreateV1WriteRequest(byte[] inputBuffer)
        {
            // Obtain the current settings as read from 1.5 SMI, there is not a 
            // way to write just the values supported in 1.5.  
            byte[] v1Settings = this.ReadValues(true);
            if (v1Settings == null)
            {
                return null;
            }

            // Modify these with the new values remapped to the V1 indican
            IEnumerable<SmiSettingEntry> v2Settings = SmiHardwareSerialization.FromReadValues(inputBuffer);

            foreach (SmiSettingEntry v2Setting in v2Settings)
            {
                uint mappedIndex = GetMappedIndex(v2Setting.ControlId);

                // Convert this mapped index into the byte offset of the setting in the v1 buffer,
                // skipping the 12 header bytes
                uint v1Offset = mappedIndex * 2 + 12;

                if (v1Offset + sizeof(UInt16) <= v1Settings.Length)
                {
                    UInt16 v1Value = (UInt16)v2Setting.SettingValue;

                    // Copy the collected v2 setting on top of the existing v1 settings
                    Buffer.BlockCopy(BitConverter.GetBytes(v1Value), 0, v1Settings, (int)v1Offset, sizeof(UInt16));
                }
            }

            return v1Settings;
        }

        /// <summary>
        /// SMI Read body, reads the current settings from the smi interface, if null is
        /// returned then there were errors, other wise the whole buffer is returned 
        /// </summary>
        /// <param name="forceReturnRaw">Force the return to not parsed value from v1 buffer</param>
        /// <returns>Raw byte array returned from smi, parsing must be done by caller</returns>
        private byte[] ReadValues(bool forceReturnRaw)
        {
            if (driverWrapper == null || !driverWrapper.IsValid)
            {
                Log.LogError("Attempt to read SMI with null or closed driver");
                return null;
            }

            try
            {
                if (!DetermineSmiVersion())
                {
                    Log.LogError("No valid SMI header");
                    return null;
                }

                if (signature == null || signature.Length != 4)
                {
                    Log.LogError("Invalid signature length");
                    return null;
                }

                if (smiRequestLength > 51200)
                {
                    Log.LogError("Request length was larger than 50 kb, it must be invalid");
                    return null;
                }

                string[] privileges = { "SeSystemEnvironmentPrivilege" };
                using (Privilege p = Privilege.ElevatePrivileges(privileges)) 
                {
                    // Driver read control code
                    UInt32 controlCode = DriverHelpers.CreateCode(0x806);
                    SmiReadWriteRequest request = new SmiReadWriteRequest();
                    request.Length = smiRequestLength;
                    request.RequestLength = request.Length;
                    request.MajorRevision = majorRevision;
                    request.MinorRevision = minorRevision;
                    request.WritePortAddress = smiPortAddress;
                    request.WritePortValue = smiPortValue;
                    request.Signature0 = signature[0];
                    request.Signature1 = signature[1];
                    request.Signature2 = signature[2];
                    request.Signature3 = signature[3];

                    byte[] outputBuffer = new byte[request.Length];

                    // this works and the system is happy to get a 0xff filled buffer

                    // Success if header length is correct, currently seems to need a 0xff filled 
                    // buffer, other output buffer data causes the smi to not like
                    byte[] inputBuffer = StructSerializer.RawSerialize(request);
                    byte[] completeBuffer = new byte[request.Length + 6];

                    for (int index = 0; index < completeBuffer.Length; index++)
                    {
                        completeBuffer[index] = 0xFF;
                    }

                    System.Buffer.BlockCopy(inputBuffer, 0, completeBuffer, 0, inputBuffer.Length);

                    UInt32 returnSize = 0;
                    SmiDriverRecord driverRequest = new SmiDriverRecord { ControlCode = 0x806, InputData = completeBuffer, SmiPortValue = smiPortValue };
                    long returnValue = driverWrapper.DeviceIoControl(controlCode, completeBuffer, (uint)completeBuffer.Length, ref outputBuffer, (uint)outputBuffer.Length, ref returnSize, IntPtr.Zero);

                    driverRequest.ReturnValue = returnValue;
                    driverRequest.OutputData = outputBuffer;

                    // Capture last bios error for request purposes
                    SmiBiosError errorCode = GetBiosError();
                    driverRequest.ErrorCode = (int)errorCode;

                    smiRecords.Add(driverRequest);

                    if (returnValue == 0)
                    {
                        // If V1 parse the buffer to make it match the 2.0 return values
                        if (majorRevision == 1 && !forceReturnRaw)
                        {
                            return ParseV1Buffer(outputBuffer);
                        }

                        // All OK, return the output buffer
                        return outputBuffer;
                    }
                    else
                    {
                        Log.LogError("Invalid status returned from DeviceIOControl, status: " + returnValue);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception occurred querying smi read");
            }

            return null;
        }

        /// <summary>
        /// To read the header information from SMI requires that we make
        /// a DeviceIo control request and expect to receive a buffer
        /// too small error.  The returned data includes the expected SMI buffer
        /// size, signature and revision numbers
        /// </summary>
        /// <return>Returns true if the version value has been obtained</return>
        private bool DetermineSmiVersion()
        {
            if (this.validHeader)
            {
                return true;
            }

            try
            {
                // Read the header
                string[] privileges = { "SeSystemEnvironmentPrivilege" };
                using (Privilege p = Privilege.ElevatePrivileges(privileges))
                {
                    SmiReadWriteRequest request = new SmiReadWriteRequest();
                    request.MajorRevision = 2;
                    request.Signature0 = 36;
                    request.Signature1 = 66;
                    request.Signature2 = 68;
                    request.Signature3 = 50;
                    request.Length = 12;
                    request.RequestLength = 12;
                    request.WritePortAddress = 0xB2; // B2
                    request.WritePortValue = smiPortValue;

                    UInt32 controlCode = DriverHelpers.CreateCode(0x806);
                    Log.LogInformation("About to make SMI Read RequestL Port Addr: " + request.WritePortAddress + " Port Value: " + smiPortValue);

                    SmiSettingsHeader output;
                    SmiDriverRecord driverRequest = new SmiDriverRecord { ControlCode = 0x806, InputData = StructSerializer.RawSerialize(request), SmiPortValue = smiPortValue };

                    driverRequest.ReturnValue = driverWrapper.DeviceIoControl(controlCode, request, out output);

                    if (driverRequest.ReturnValue != 0)
                    {
                        // Record unsuccesful driver request (for recording purposes only)
                        smiRecords.Add(driverRequest);
                    }
                    else
                    {
                        Log.LogInformation("SMI Read request succeeded");

                        // Should be the last call
                        SmiBiosError status = GetBiosError();

                        Log.LogInformation("Last BIOS error returned: " + status);

                        driverRequest.ErrorCode = (int)status;
                        driverRequest.OutputData = StructSerializer.RawSerialize(output);

                        // Record successful driver request
                        smiRecords.Add(driverRequest);

                        if (status == SmiBiosError.TooSmall || status == SmiBiosError.BadSignature)
                        {
                            // After the GetBiosError during the version check, this is now the actual read status
                            Log.LogInformation("Buffer too small (Or bad signature) received, this is expected, we have a valid header");
                        }
                        else
                        {
                            // Something is wrong if we didn't receive this error instead
                            Log.LogError("Buffer too small not received when expected");
                            return false;
                        }

                        Log.LogInformation("SMI Major Version found: " + output.MajorRevision);
                        Log.LogInformation("SMI Minor Version found: " + output.MinorRevision);
                        Log.LogInformation("SMI Length found: " + output.Length);
                        Log.LogInformation("Signature Found: " + request.Signature0 + "." + request.Signature1 + "."  
                            + request.Signature2 + "." + request.Signature3);

                        // Alt configuration, always last call per BIOS error info, check if "bad signature" was received
                        if (status == SmiBiosError.BadSignature)
                        {
                            Log.LogInformation("SMI Bad signature found");

                            request.Signature0 = 50;
                            request.Signature1 = 68;
                            request.Signature2 = 66;
                            request.Signature3 = 36;

                            SmiDriverRecord driverRequestBs = new SmiDriverRecord { ControlCode = 0x806, InputData = StructSerializer.RawSerialize(request), SmiPortValue = smiPortValue };
                            driverRequestBs.ReturnValue = driverWrapper.DeviceIoControl(controlCode, request, out output);
                            driverRequestBs.OutputData = StructSerializer.RawSerialize(output);

                            // Should be the last call
                            status = GetBiosError();

                            driverRequestBs.ErrorCode = (int)status;

                            // Record bad signature (because this is likely to happen again and we will skip this step) driver request
                            smiRecords.Add(driverRequestBs);
                        }

                        // Assumming we received the buffer too small code we will 
                        // set the major number and length
                        if (status == SmiBiosError.TooSmall)
                        {
                            this.majorRevision = output.MajorRevision;
                            this.minorRevision = output.MinorRevision;
                            this.smiRequestLength = output.Length;
                            this.signature = new byte[4];
                            this.signature[0] = request.Signature0;
                            this.signature[1] = request.Signature1;
                            this.signature[2] = request.Signature2;
                            this.signature[3] = request.Signature3;
                            this.validHeader = true;
                        }
                    }

                    if (majorRevision >= 3)
                    {
                        Log.LogError("Invalid SMI Major version obtained");
                        this.validHeader = false;
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception occurred querying smi version");
                this.validHeader = false;
            }

            return this.validHeader;
        }

        /// <summary>
        /// Queries the last bios error received from the driver
        /// </summary>
        /// <returns></returns>
        private SmiBiosError GetBiosError()
        {
            try
            {
                string[] privileges = { "SeSystemEnvironmentPrivilege" };
                using (Privilege p = Privilege.ElevatePrivileges(privileges))
                {
                    BiosErrorInfo output;
                    // Driver last error control code
                    UInt32 controlCode = DriverHelpers.CreateCode(0x90B);
                    driverWrapper.DeviceIoControl(controlCode, null, out output);

                    if (output.EbxValue == 0x8001)
                    {
                        return SmiBiosError.BadSignature;
                    }

                    if (output.EbxValue == 0x8002)
                    {
                        return SmiBiosError.TooSmall;
                    }

                    if (output.EbxValue == 0x0002)
                    {
                        return SmiBiosError.Success;
                    }

                    return SmiBiosError.UnknownError;
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception occurred querying last bios error");
            }

            return SmiBiosError.UnknownError;
        }

        #endregion

        #endregion
    }
}
