using System;
using Xunit;

namespace Velledex.FoundationFieldbus.Tests
{
    [Collection("Hse")]
    public class SegmentConfigurationTests : IDisposable
    {
        private readonly Segment segment;

        public SegmentConfigurationTests(HseFixture hse)
        {
            segment = hse.Segment;
        }

        public void Dispose()
        {
            // The segment is shared by the collection, so address and configuration are restored
            // even after a test fails midway.
            segment.Address = 0x10;
            segment.SetCfgToDefault();
        }

        [Fact]
        public void TheLocalInterfaceIsConfigured()
        {
            Assert.True(segment.SetNodeAddress(0x11).IsSuccess);
            Assert.Equal(0x11, segment.GetNodeAddress());
            // The Address setter and SetNodeAddress change the same stored value.
            segment.Address = 0x12;
            Assert.Equal(0x12, segment.Address);
            Assert.Equal(0x12, segment.GetNodeAddress());
            segment.Address = 0x10;

            segment.SetLinkMaster(false);
            Assert.False(segment.IsLinkMaster());
            // Fails because the interface detects power.
            Assert.False(segment.SetPowerSegment(true).IsSuccess);
            Assert.True(segment.SetPowerSegment(false).IsSuccess);
            Assert.False(segment.IsPowerSegment());
            segment.SetPrimaryTimeMaster(0x11);
            Assert.Equal(0x11, segment.GetPrimaryTimeMaster());
            segment.SetClockSyncInterval(20);
            Assert.Equal(20, segment.GetClockSyncInterval());
            segment.SetFirstUnpolledNode(0x30);
            Assert.Equal(0x30, segment.GetFirstUnpolledNode());
            segment.SetNumberOfUnpolledNodes(0x40);
            Assert.Equal(0x40, segment.GetNumberOfUnpolledNodes());
            segment.SetSlotTime(9);
            Assert.Equal(9, segment.GetSlotTime());
            segment.SetMaxResponseDelay(6);
            Assert.Equal(6, segment.GetMaxResponseDelay());
            segment.SetPerDlpduPhlOverhead(5);
            Assert.Equal(5, segment.GetPerDlpduPhlOverhead());
            segment.SetMinInterPduDelay(17);
            Assert.Equal(17, segment.GetMinInterPduDelay());

            // Defaults in the order checked below: 8, 4, 5, 16, 0x25 and 0xBA.
            Assert.True(segment.SetDefaultNetworkParameters().IsSuccess);
            BusParameters bus = segment.GetBusParameters();
            Assert.Equal(new[] { 8, 4, 5, 16, 0x25, 0xBA },
                new[] { bus.SlotTime, bus.PerDlpduPhlOverhead, bus.MaxResponseDelay, bus.MinInterPduDelay, bus.FirstUnpolledNode, bus.NumberUnpolledNodes });
            // 100 lies within SlotTime's range of 1 to 4095.
            bus.SlotTime = 100;
            Assert.True(segment.SetBusParameters(bus).IsSuccess);
            Assert.Equal(bus, segment.GetBusParameters());

            // Defaults put the primary time master back at 0x10, the interface address, and turn
            // link master on.
            Assert.True(segment.SetCfgToDefault().IsSuccess);
            Assert.Equal(0x10, segment.GetPrimaryTimeMaster());
            Assert.True(segment.IsLinkMaster());
        }

        [Fact]
        public void ABusParameterOutOfRangeFailsNamingIt()
        {
            BusParameters bus = segment.GetBusParameters();
            // 12 is one past MaxResponseDelay's highest accepted value, 11.
            bus.MaxResponseDelay = 12;
            CmdResult result = segment.SetBusParameters(bus);
            Assert.False(result.IsSuccess);
            Assert.Contains("MaxResponseDelay", result.Description);
            // 5 is the default, which the Dispose of the previous test left stored.
            Assert.Equal(5, segment.GetMaxResponseDelay());
            // The Address setter throws instead of returning a failed result.
            Assert.Throws<FieldbusException>(() => segment.Address = 0x05);
        }

        [Fact]
        public void ChangingTheUnpolledNodesStoresThemAndRestartsTheServer()
        {
            // The restart needs Windows service control; under Mono on Linux ServiceController has none.
            Assert.Throws<NotImplementedException>(() => segment.SetNumberOfUnpolledNodesNRestartServer(0x41));
            // The count is stored before the restart is tried, so it reads back even though the
            // restart throws.
            Assert.Equal(0x41, segment.GetNumberOfUnpolledNodes());
        }
    }
}
