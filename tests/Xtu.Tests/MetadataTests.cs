using System.Linq;
using BravaRex.Common;
using Xunit;
using XtuMetadata;

namespace Xtu.Tests
{
    public class MetadataTests
    {
        [Fact]
        public void KnobLookupGivesTheControlsMetadata()
        {
            var knobs = new KnobMetadataManager();
            knobs.Initialize();

            KnobMetadata knob;
            Assert.True(knobs.TryGetKnob(ControlId.BclkFreq, out knob));
            Assert.Equal("Reference Clock", knob.Name);
            Assert.Equal("MHz", knob.Units);
            Assert.Equal("Range", knob.ControlType);
            Assert.False(knobs.TryGetKnob(999u, out knob));
            Assert.Null(knob.Name);
        }

        [Fact]
        public void FanControllerIdsFindTheirCoolingClass()
        {
            var knobs = new KnobMetadataManager();
            knobs.Initialize();

            KnobMetadata knob;
            Assert.True(knobs.TryGetKnob(0xC0000103u, out knob));
            Assert.Equal(0xC0000100u, knob.ControlId);
            Assert.False(knobs.TryGetKnob(0xC0007701u, out knob));
        }

        [Fact]
        public void EveryControlIdHasOneKnob()
        {
            var knobs = new KnobMetadataManager();
            knobs.Initialize();

            var ids = typeof(ControlId).GetFields().Concat(typeof(DerivedControlConstants).GetFields())
                .Select(f => (uint)f.GetValue(null));
            KnobMetadata knob;
            Assert.All(ids, id => Assert.True(knobs.TryGetKnob(id, out knob), id.ControlIdToString()));
        }

        [Fact]
        public void MonitorLookupGivesTheMonitorsMetadata()
        {
            var monitors = new MonitorMetadataManager();
            monitors.Initialize();

            MonitorMetadata monitor;
            Assert.True(monitors.TryGetMonitor(0xA1000001u, out monitor));
            Assert.Equal("Package Temperature", monitor.Name);
            Assert.Equal("\u00b0C", monitor.Units);
            Assert.True(monitors.TryGetMonitor(5u, out monitor));
            Assert.Equal("Hz", monitor.Units);
            Assert.False(monitors.TryGetMonitor(999u, out monitor));
        }
    }
}
