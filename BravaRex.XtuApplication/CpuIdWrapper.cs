/*
 * Turns the register words of a processor feature query into three flag enums and a count of
 * logical processors per package. SetProcessorFeatureFlags reads the words at list indices 1, 2
 * and 3. It tests one bit for each feature with the three Check helpers and ORs their results into
 * each output. The shift constants choose the source bit, and the enum value chooses where that
 * bit lands in the result, so the two numbering schemes differ.
 */
using System.Collections.Generic;

using BravaRex.Common;

namespace BravaRex.XtuApplication
{
    public class CpuIdWrapper
    {
        #region Enums

        /// <summary>
        /// This enum has its own bit layout, which is independent of the register bit positions.
        /// For example, ECX bit 28 (shift 0x1c) is reported as AVX = 0x00100000.
        /// </summary>
        [System.Flags()]
        public enum ProcessorInstructionSets : uint
        {
            TSC = 0x00000001,    // Timestamp counter
            MMX = 0x00000010,    // MMX Instructions
            SSE = 0x00000040,    // SSE Instructions
            SSE2 = 0x00000080,    // SSE 2 Supported
            SSE3 = 0x00000100,    // SSE 3 Supported
            SSSE3 = 0x00000800,    // SSSE 3 Supported
            SSE4_1 = 0x00002000,    // SSE 4.1 Supported
            SSE4_2 = 0x00004000,    // SSE 4.2
            AESNI = 0x00020000,    // AES-NI Instructions Supported Processors
            AVX = 0x00100000,
        }

        /// <summary>
        /// Holds only the seven ECX features that SetProcessorFeatureFlags tests. Each one is
        /// tested at its Ecx shift constant, not at the bit its value occupies.
        /// </summary>
        [System.Flags()]
        public enum EcxProcessorFeatureFlags : uint
        {
            VMX = 0x0000004,   // Does the processor support the VMX Instructions
            SMX = 0x0000008,   // Does the processor support the SMX Instructions
            EIST = 0x0000010,  // Does the processor support Enhanced Speed Step (EIST)
            TM2 = 0x0000020,   // Does the processor support thermal monitor two (TM2)
            PCID = 0x0000200,   // Does the processor support process-context identifiers
            DCA = 0x0000400,   // Does the processor support Direct Cache Access
            x2APIC = 0x0000800,   // Does the processor support Extended APIC
        }

        /// <summary>
        /// Filled from the EDX word. EM64T and DEP are declared here, but SetProcessorFeatureFlags
        /// never sets them.
        /// </summary>
        [System.Flags()]
        public enum EdxProcessorFeatureFlags : uint
        {
            FPU = 0x0000001,
            VME = 0x0000002,
            PSE = 0x0000008,
            MSR = 0x0000010,
            PAE = 0x0000020,
            MCE = 0x0000040,
            APIC = 0x0000080,
            MTRR = 0x0000200,
            PAT = 0x0001000,
            PSE36 = 0x0002000,
            ACPI = 0x0010000,
            SS = 0x0020000,
            HTT = 0x0040000,
            TM = 0x0080000,
            EM64T = 0x0400000,
            DEP = 0x0800000,
        }

        #endregion

        #region Fields

        /// <summary>
        /// Bit positions used as right-shift counts on a 32-bit word, so each must be at most 31.
        /// For the count, 0x10 = 16 selects bits 16 to 23 of the EBX word.
        /// </summary>
        const byte ProcessorFeatureEbxShiftLogProcs = 0x10;
        const byte ProcessorFeatureEcxShiftAvx = 0x1c;
        const byte ProcessorFeatureEcxShiftAes = 0x19;
        const byte ProcessorFeatureEcxShiftNni = 0x14;
        const byte ProcessorFeatureEcxShiftApic = 0x15;
        const byte ProcessorFeatureEcxShiftSni = 0x13;
        const byte ProcessorFeatureEcxShiftDca = 0x12;
        const byte ProcessorFeatureEcxShiftPcid = 0x11;
        const byte ProcessorFeatureEcxShiftSsse3 = 0x09;
        const byte ProcessorFeatureEcxShiftTm2 = 0x08;
        const byte ProcessorFeatureEcxShiftEist = 0x07;
        const byte ProcessorFeatureEcxShiftSmx = 0x06;
        const byte ProcessorFeatureEcxShiftVmx = 0x05;
        const byte ProcessorFeatureEcxShiftSse3 = 0x00;
        const byte ProcessorFeatureEdxShiftTm = 0x1d;
        const byte ProcessorFeatureEdxShiftHtt = 0x1c;
        const byte ProcessorFeatureEdxShiftSs = 0x1b;
        const byte ProcessorFeatureEdxShiftSse2 = 0x1a;
        const byte ProcessorFeatureEdxShiftSse = 0x19;
        const byte ProcessorFeatureEdxShiftMmx = 0x17;
        const byte ProcessorFeatureEdxShiftAcpi = 0x16;
        const byte ProcessorFeatureEdxShiftPse36 = 0x11;
        const byte ProcessorFeatureEdxShiftPat = 0x10;
        const byte ProcessorFeatureEdxShiftMtrr = 0x0c;
        const byte ProcessorFeatureEdxShiftApic = 0x09;
        const byte ProcessorFeatureEdxShiftMce = 0x07;
        const byte ProcessorFeatureEdxShiftPae = 0x06;
        const byte ProcessorFeatureEdxShiftMsr = 0x05;
        const byte ProcessorFeatureEdxShiftTsc = 0x04;
        const byte ProcessorFeatureEdxShiftPse = 0x03;
        const byte ProcessorFeatureEdxShiftVme = 0x01;
        const byte ProcessorFeatureEdxShiftFpu = 0x00;
        const byte ProcessorExtFeatureEdxShiftX64 = 0x1d;
        const byte ProcessorExtFeatureEdxShiftDep = 0x14;

        #endregion

        /// <summary>
        /// Index 0 of cpuInfo is never read. A list with fewer than four entries throws
        /// ArgumentOutOfRangeException at the index access.
        /// </summary>
        public static void SetProcessorFeatureFlags(List<uint> cpuInfo, out ProcessorInstructionSets instrFlags, out EcxProcessorFeatureFlags ecxFlags, out EdxProcessorFeatureFlags edxFlags, out byte logicalProcsPerPackage)
        {
            Contract.Assert(cpuInfo != null, "CPU Info was null");

            // C# requires every out parameter to be assigned before returning, so a null list
            // yields all-zero flags and a count of 0.
            if (cpuInfo == null)
            {
                instrFlags = 0x0;
                ecxFlags = 0x0;
                edxFlags = 0x0;
                logicalProcsPerPackage = 0;

                return;
            }

            uint ecxChecks = cpuInfo[2];
            uint edxChecks = cpuInfo[3];

            // Mixes ECX and EDX bits into one enum. For example, ECX = 0x12000000 sets bits 28 and
            // 25. That gives (0x12000000 >> 28) & 1 = 1 for AVX and (0x12000000 >> 25) & 1 = 1 for
            // AESNI, so instrFlags = 0x00120000.
            instrFlags = CheckInstruction(ecxChecks, ProcessorFeatureEcxShiftAvx, ProcessorInstructionSets.AVX) |
                         CheckInstruction(ecxChecks, ProcessorFeatureEcxShiftAes, ProcessorInstructionSets.AESNI) |
                         CheckInstruction(ecxChecks, ProcessorFeatureEcxShiftNni, ProcessorInstructionSets.SSE4_2) |
                         CheckInstruction(ecxChecks, ProcessorFeatureEcxShiftSni, ProcessorInstructionSets.SSE4_1) |
                         CheckInstruction(ecxChecks, ProcessorFeatureEcxShiftSsse3, ProcessorInstructionSets.SSSE3) |
                         CheckInstruction(ecxChecks, ProcessorFeatureEcxShiftSse3, ProcessorInstructionSets.SSE3) |
                         CheckInstruction(edxChecks, ProcessorFeatureEdxShiftSse2, ProcessorInstructionSets.SSE2) |
                         CheckInstruction(edxChecks, ProcessorFeatureEdxShiftSse, ProcessorInstructionSets.SSE) |
                         CheckInstruction(edxChecks, ProcessorFeatureEdxShiftMmx, ProcessorInstructionSets.MMX) |
                         CheckInstruction(edxChecks, ProcessorFeatureEdxShiftTsc, ProcessorInstructionSets.TSC);


            // For example, ECX = 0x00000020 has bit 5 set, so (0x20 >> 5) & 1 = 1 and VMX (0x4) is
            // included. All other ECX flags stay clear.
            ecxFlags = CheckECXFeature(ecxChecks, ProcessorFeatureEcxShiftApic, EcxProcessorFeatureFlags.x2APIC) |
                       CheckECXFeature(ecxChecks, ProcessorFeatureEcxShiftDca, EcxProcessorFeatureFlags.DCA) |
                       CheckECXFeature(ecxChecks, ProcessorFeatureEcxShiftPcid, EcxProcessorFeatureFlags.PCID) |
                       CheckECXFeature(ecxChecks, ProcessorFeatureEcxShiftTm2, EcxProcessorFeatureFlags.TM2) |
                       CheckECXFeature(ecxChecks, ProcessorFeatureEcxShiftEist, EcxProcessorFeatureFlags.EIST) |
                       CheckECXFeature(ecxChecks, ProcessorFeatureEcxShiftSmx, EcxProcessorFeatureFlags.SMX) |
                       CheckECXFeature(ecxChecks, ProcessorFeatureEcxShiftVmx, EcxProcessorFeatureFlags.VMX);

            // For example, EDX = 0x10000000 has only bit 28 set, and only HTT is tested there. The
            // shift gives 1, so edxFlags = HTT (0x0040000).
            edxFlags = CheckEDXFeature(edxChecks, ProcessorFeatureEdxShiftTm, EdxProcessorFeatureFlags.TM) |
                       CheckEDXFeature(edxChecks, ProcessorFeatureEdxShiftHtt, EdxProcessorFeatureFlags.HTT) |
                       CheckEDXFeature(edxChecks, ProcessorFeatureEdxShiftSs, EdxProcessorFeatureFlags.SS) |
                       CheckEDXFeature(edxChecks, ProcessorFeatureEdxShiftAcpi, EdxProcessorFeatureFlags.ACPI) |
                       CheckEDXFeature(edxChecks, ProcessorFeatureEdxShiftPse36, EdxProcessorFeatureFlags.PSE36) |
                       CheckEDXFeature(edxChecks, ProcessorFeatureEdxShiftPat, EdxProcessorFeatureFlags.PAT) |
                       CheckEDXFeature(edxChecks, ProcessorFeatureEdxShiftMtrr, EdxProcessorFeatureFlags.MTRR) |
                       CheckEDXFeature(edxChecks, ProcessorFeatureEdxShiftApic, EdxProcessorFeatureFlags.APIC) |
                       CheckEDXFeature(edxChecks, ProcessorFeatureEdxShiftMce, EdxProcessorFeatureFlags.MCE) |
                       CheckEDXFeature(edxChecks, ProcessorFeatureEdxShiftPae, EdxProcessorFeatureFlags.PAE) |
                       CheckEDXFeature(edxChecks, ProcessorFeatureEdxShiftMsr, EdxProcessorFeatureFlags.MSR) |
                       CheckEDXFeature(edxChecks, ProcessorFeatureEdxShiftPse, EdxProcessorFeatureFlags.PSE) |
                       CheckEDXFeature(edxChecks, ProcessorFeatureEdxShiftVme, EdxProcessorFeatureFlags.VME) |
                       CheckEDXFeature(edxChecks, ProcessorFeatureEdxShiftFpu, EdxProcessorFeatureFlags.FPU);

            // Takes bits 16 to 23 of the EBX word. For EBX = 0x00100800, shifting right by 16
            // gives 0x0010, and masking with 0xff keeps 0x10, a count of 16.
            logicalProcsPerPackage = (byte)((cpuInfo[1] >> ProcessorFeatureEbxShiftLogProcs) & 0xff);
            Log.LogInformation("Logical Processors Per Package = {0}", logicalProcsPerPackage);
        }

        /// <summary>
        /// Returns the given flag when the bit at featureShift is set, and the zero value
        /// otherwise. The results can therefore be ORed together without further masking.
        /// </summary>
        static EcxProcessorFeatureFlags CheckECXFeature(uint featureRegister, byte featureShift, EcxProcessorFeatureFlags featureFlag)
        {
            // The shift binds tighter than &, so this reads (featureRegister >> featureShift) & 1
            // and isolates exactly one bit.
            if ((featureRegister >> featureShift & 0x1) == 0)
            {
                return 0x0;
            }

            return featureFlag;
        }

        /// <summary>
        /// The same test as CheckECXFeature, typed for the EDX enum.
        /// </summary>
        static EdxProcessorFeatureFlags CheckEDXFeature(uint featureRegister, byte featureShift, EdxProcessorFeatureFlags featureFlag)
        {
            if ((featureRegister >> featureShift & 0x1) == 0)
            {
                return 0x0;
            }

            return featureFlag;
        }

        /// <summary>
        /// The same single-bit test, used for both the ECX and the EDX word when building
        /// ProcessorInstructionSets.
        /// </summary>
        static ProcessorInstructionSets CheckInstruction(uint featureRegister, byte featureShift, ProcessorInstructionSets instrFlag)
        {
            if ((featureRegister >> (featureShift) & 0x1) == 0)
            {
                return 0x0;
            }

            return instrFlag;
        }
    }
}
