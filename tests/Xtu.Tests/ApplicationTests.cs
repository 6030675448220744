using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.XtuApplication;
using Xunit;

namespace Xtu.Tests
{
    public class ApplicationTests
    {
        class Platform : IPlatformInformation
        {
            public ProcessorFamily ProcessorFamily { get; set; }
            public int NumAllowedOCTurboBins => -1;
            public void Initialize() { }
            public bool IsUnlockedPart => true;
            public bool IsTurboCapable => true;
            public bool EistIsEnabled => true;
            public bool TurboIsEnabled => true;
            public bool IsConfigTdpSupported => false;
            public bool IsMemoryRatioMultiplierSupported => false;
            public ProcessorModel ProcessorModel => ProcessorModel.UNKNOWN;
            public uint NumPhysicalCpuCores => 4;
            public uint NumLogicalCpuCores => 8;
            public int MicrocodeUpdate => 0;
        }

        /// <summary>
        /// One real-time device with the one-core turbo ratio, 30 to 45.
        /// </summary>
        class RatioDevice : IHardwareAccessDevice
        {
            public bool SuppliesDefaultValue => true;
            public bool IsRealTimeDevice => true;
            public bool PromiscuousListener => false;
            public IEnumerable<TuningControlData> TuningControls => new[]
            {
                new TuningControlData { ControlId = ControlId.CORE_FACTOR, Active = 35, Default = 35, Settable = true, SupportedValues = Enumerable.Range(30, 16).Select(i => (decimal)i).ToList() }
            };

            public WriteResult Write(uint controlId, decimal value) => WriteResult.Success;
        }

        static TuningAggregation Aggregate(ProcessorFamily family, ApplicationPersistenceDevice persistence)
        {
            var aggregation = new TuningAggregation(new ControlFilter(new Platform { ProcessorFamily = family }));
            aggregation.Initialize(new IHardwareAccessDevice[] { new RatioDevice(), persistence });
            return aggregation;
        }

        [Fact]
        public void WriteSucceedsWhileThePersistenceDeviceIsLockedAndRecordsNothing()
        {
            var persistence = new ApplicationPersistenceDevice();
            persistence.LockWriteChanges();
            var aggregation = Aggregate(ProcessorFamily.Haswell, persistence);

            Assert.True(aggregation.Write(ControlId.CORE_FACTOR, 40, false));
            Assert.Equal(40, aggregation.TuningControls.Single().Active);
            Assert.Empty(persistence.PlatformChanges);
        }

        [Fact]
        public void UnknownProcessorFamilyKeepsTheTurboRatioValues()
        {
            var aggregation = Aggregate(ProcessorFamily.Unknown, new ApplicationPersistenceDevice());

            Assert.Equal(16, aggregation.TuningControls.Single().SupportedValues.Count());
        }
    }
}
