using System;
using System.Linq;
using Xunit;

namespace Velledex.FoundationFieldbus.Tests
{
    [Collection("Hse")]
    public class SegmentDiagnosticsTests
    {
        private readonly Segment segment;

        public SegmentDiagnosticsTests(HseFixture hse)
        {
            segment = hse.Segment;
        }

        [Fact]
        public void TheLocalInterfaceDescribesItself()
        {
            LocalDeviceInfo info = segment.GetDeviceInfo();
            // A null ErrorDescription means the interface answered.
            Assert.Null(info.ErrorDescription);
            Assert.Equal("HSESIM0001", info.DeviceSerialNumber);
            // Power is detected, which is why SetPowerSegment(true) fails in the configuration
            // tests.
            Assert.True(info.DetectedPowerProvided);
            Assert.Equal("HSESIM0001", segment.SerialNumber);
            Assert.Equal("VELLEDEX-770-HSESIM0001", segment.Get_Details());
            Assert.Equal(0x10, segment.Address);
            // The interface at 0x10 is itself the current LAS.
            Assert.Equal(0x10, segment.GetCurrentLAS());
            Assert.True(segment.CanSetNetworkParameters());
        }

        [Fact]
        public void StatisticsAreReadAndCleared()
        {
            DiagnosticsEntry[] fieldbus = segment.GetFieldbusStatistic();
            Assert.Equal(Segment.FIELDBUS_STATISTICS_ELEMENTS, fieldbus.Length);
            segment.ClearFieldbusStatistic();
            DiagnosticsEntry[] cleared = segment.GetFieldbusStatistic();
            // Strictly less requires the counters to be above zero before clearing. Values are
            // decimal text.
            Assert.True(cleared.Sum(e => long.Parse(e.Value)) < fieldbus.Sum(e => long.Parse(e.Value)));

            DiagnosticsEntry[] serial = segment.GetSerialStatistic();
            Assert.NotEmpty(serial);
            segment.ClearSerialStatistic();
            Assert.True(segment.GetSerialStatistic().Sum(e => long.Parse(e.Value)) < serial.Sum(e => long.Parse(e.Value)));

            MMeWireStatistics[] wire = segment.GetMmeWireStatistics();
            Assert.NotEmpty(wire);
            Assert.Equal(6, wire[0].DataEntries.Length);
        }

        [Fact]
        public void DataLinkObjectsOfTheMibAreRead()
        {
            object[] basic = segment.GetDlmeBasicInfo();
            Assert.Equal(10, basic.Length);
            // Element 3 is the interface address as a byte.
            Assert.Equal((byte)0x10, basic[3]);
            Assert.Equal(Segment.DLME_LINK_MASTER_INFO_ELEMENTS, segment.GetDlmeLinkMasterInfo().Length);
            Assert.NotEqual(0, segment.GetDLMEStartOD());

            object[] link = segment.GetConfiguredLinkSettings();
            Assert.Equal(Segment.DLME_LINK_SETTING_ELEMENTS, link.Length);
            // Elements 3 and 6 hold the default first unpolled node 0x25 and count 0xBA.
            Assert.Equal((byte)0x25, link[3]);
            Assert.Equal((byte)0xBA, link[6]);

            object[] timers = segment.GetT1T2T3();
            Assert.Equal(3, timers.Length);
            // IsType requires each element to be exactly a boxed uint.
            Assert.All(timers, t => Assert.IsType<uint>(t));
            Assert.True(Math.Abs((segment.GetCurrentTime() - DateTime.Now).TotalMinutes) < 1);
        }

        [Fact]
        public void AvailableAddressesLeaveOutTheUsedAndUnpolledOnes()
        {
            byte[] available = segment.GetAvailableDeviceNodeAddresses();
            Assert.Equal(available, segment.GetAvailableNodeAddresses());
            Assert.Contains((byte)0x11, available);
            Assert.Contains((byte)0xF7, available);
            // 0x10 is the interface and 0x14 is PT. Unpolled nodes run from 0x25 to 0x25 + 0xBA -
            // 1 = 0xDE.
            Assert.DoesNotContain((byte)0x10, available);
            Assert.DoesNotContain((byte)0x14, available);
            Assert.DoesNotContain((byte)0x25, available);
            Assert.DoesNotContain((byte)0xDE, available);
            Assert.True(segment.IsDefaultNodeAddressesAvailable());
        }
    }
}
