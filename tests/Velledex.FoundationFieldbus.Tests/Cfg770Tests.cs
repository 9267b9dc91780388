using System;
using Xunit;

namespace Velledex.FoundationFieldbus.Tests
{
    /// <summary>
    /// xUnit makes a new instance for every test and calls Dispose after each one, so values a test
    /// stores under Serial never reach the next test.
    /// </summary>
    public class Cfg770Tests : IDisposable
    {
        /// <summary>
        /// Configuration is stored per serial number. The interface in the integration tests
        /// reports another serial, so these values stay apart from it.
        /// </summary>
        private const string Serial = "CFG770-TEST";

        public void Dispose()
        {
            Cfg770.SetCfgToDefault(Serial);
        }

        [Fact]
        public void AnUnsetValueReadsItsDefaultAndASetValueReadsBack()
        {
            Assert.Equal(0xBA, Cfg770.GetNumberOfUnpolledNodes(Serial));
            Assert.True(Cfg770.IsLinkMaster(Serial));
            Cfg770.SetNumberOfUnpolledNodes(Serial, 0x20);
            Cfg770.SetLinkMaster(Serial, false);
            Assert.Equal(0x20, Cfg770.GetNumberOfUnpolledNodes(Serial));
            Assert.False(Cfg770.IsLinkMaster(Serial));
            // An unknown serial still reads the default, which shows values are kept per serial.
            Assert.Equal(0xBA, Cfg770.GetNumberOfUnpolledNodes(Serial + "-OTHER"));

            Assert.True(Cfg770.SetCfgToDefault(Serial).IsSuccess);
            Assert.Equal(0xBA, Cfg770.GetNumberOfUnpolledNodes(Serial));
            Assert.True(Cfg770.IsLinkMaster(Serial));
        }

        [Fact]
        public void EachBusParameterJustOutOfRangeFailsNamingItAndStoresNothing()
        {
            // Each row holds a name, its lowest accepted value and its highest. The name must also
            // appear in the failure description.
            object[][] ranges =
            {
                new object[] { "SlotTime", 1, 4095 }, new object[] { "PerDlpduPhlOverhead", 2, 63 },
                new object[] { "MaxResponseDelay", 1, 11 }, new object[] { "MinInterPduDelay", 0, 120 },
                new object[] { "FirstUnpolledNode", 0x14, 0xF7 }, new object[] { "NumberOfUnpolledNodes", 0, 0xE4 }
            };
            foreach (object[] range in ranges)
            {
                string name = (string)range[0];
                // edges collects the accepted edge values for this row. Every rejected write below
                // must leave exactly this stored.
                BusParameters edges = Cfg770.GetBusParameters(Serial);
                foreach (int value in new[] { (int)range[1], (int)range[2] })
                {
                    Set(edges, name, value);
                    Assert.True(Cfg770.SetBusParameters(Serial, edges).IsSuccess, name);
                }

                foreach (int value in new[] { (int)range[1] - 1, (int)range[2] + 1 })
                {
                    BusParameters bad = Cfg770.GetBusParameters(Serial);
                    // For every row but SlotTime, a valid change goes along with the bad one. The
                    // equality check then proves that nothing was stored, not only the bad field.
                    bad.SlotTime = 100;
                    Set(bad, name, value);
                    CmdResult result = Cfg770.SetBusParameters(Serial, bad);
                    Assert.False(result.IsSuccess, name);
                    Assert.Contains(name, result.Description);
                    Assert.Equal(edges, Cfg770.GetBusParameters(Serial));
                }
            }
        }

        private static void Set(BusParameters p, string name, int value)
        {
            switch (name)
            {
                case "SlotTime": p.SlotTime = value; break;
                case "PerDlpduPhlOverhead": p.PerDlpduPhlOverhead = value; break;
                case "MaxResponseDelay": p.MaxResponseDelay = value; break;
                case "MinInterPduDelay": p.MinInterPduDelay = value; break;
                case "FirstUnpolledNode": p.FirstUnpolledNode = value; break;
                // The table calls this NumberOfUnpolledNodes, while the property is
                // NumberUnpolledNodes.
                default: p.NumberUnpolledNodes = value; break;
            }
        }

        [Fact]
        public void AddressRulesHoldAtTheirEdges()
        {
            // Node addresses are valid from 0x10 to 0xF7, and default addresses run from 0xF8 to
            // 0xFB.
            Assert.False(Cfg770.IsValidNodeAddress(0x0F));
            Assert.True(Cfg770.IsValidNodeAddress(0x10));
            Assert.True(Cfg770.IsValidNodeAddress(0xF7));
            Assert.False(Cfg770.IsValidNodeAddress(0xF8));
            Assert.False(Cfg770.IsDefaultAddress(0xF7));
            Assert.True(Cfg770.IsDefaultAddress(0xF8));
            Assert.True(Cfg770.IsDefaultAddress(0xFB));
            Assert.False(Cfg770.IsDefaultAddress(0xFC));

            Assert.False(Cfg770.SetNodeAddress(Serial, 0xF8).IsSuccess);
            // 0x110 does not fit a byte. Its low byte is 0x10, the value read next, so only the
            // failed result shows it was not cut and stored.
            Assert.False(Cfg770.SetNodeAddress(Serial, 0x110).IsSuccess);
            Assert.Equal(0x10, Cfg770.GetNodeAddress(Serial));
            Assert.True(Cfg770.SetNodeAddress(Serial, 0xF7).IsSuccess);
            Assert.Equal(0xF7, Cfg770.GetNodeAddress(Serial));
        }

        [Fact]
        public void AnInterfaceWithAnErrorOrAPowerSupplyIsNotMadeAPowerSegment()
        {
            LocalDeviceInfo info = new LocalDeviceInfo();
            info.ErrorDescription = "no interface";
            // An interface error comes back unchanged as the result's description.
            Assert.Equal("no interface", Cfg770.SetPowerSegment(info, Serial, "S", false).Description);

            info = new LocalDeviceInfo();
            Assert.True(Cfg770.SetPowerSegment(info, Serial, "S", true).IsSuccess);
            Assert.True(Cfg770.IsPowerSegment(Serial));
            // When the interface detects power, making it a power segment fails and the stored
            // flag stays as it was.
            info.DetectedPowerProvided = true;
            Assert.False(Cfg770.SetPowerSegment(info, Serial, "S", true).IsSuccess);
            Assert.True(Cfg770.IsPowerSegment(Serial));
        }
    }
}
