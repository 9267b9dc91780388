using System;
using Xunit;

namespace Velledex.FoundationFieldbus.Tests
{
    /// <summary>
    /// All "Hse" classes share one fixture and run one after another, so each test sees the device
    /// state left by the others.
    /// </summary>
    [Collection("Hse")]
    public class CommissioningTests
    {
        public CommissioningTests(HseFixture hse)
        {
        }

        private static Device Lt
        {
            get { return HseFixture.Device(HseFixture.LtId); }
        }

        [Fact]
        public void TheDeviceAtTheDefaultAddressIsCommissionedAndDecommissioned()
        {
            // The test needs LT untagged at 0xF8. It finishes with LT tagged LT-103 at 0x17 and
            // does not restore it.
            Assert.Equal(0xF8, Lt.Address);
            Assert.False(Lt.Commissioned);

            // Commissioning moves the device off the default range and gives it its device id as
            // tag.
            Lt.Commissioned = true;
            Assert.Equal(HseFixture.LtId, Lt.Name);
            Assert.False(Cfg770.IsDefaultAddress(Lt.Address));
            Assert.True(Lt.Commissioned);

            Lt.Commissioned = false;
            // Decommissioning sets the placeholder tag and a default address again.
            Assert.Equal("--- NO TAG ---", Lt.Name);
            Assert.True(Cfg770.IsDefaultAddress(Lt.Address));

            CmdResult result = DeviceCommissioner.CommissionDevice(Lt, "LT-103", 0x17);
            Assert.True(result.IsSuccess, result.Description);
            Assert.Equal("LT-103", Lt.Name);
            Assert.Equal(0x17, Lt.Address);
        }

        [Fact]
        public void ANullTagIsRejected()
        {
            // A null tag throws instead of returning a failed result.
            Assert.Throws<ArgumentException>(() => DeviceCommissioner.CommissionDevice(Lt, null, 0x17));
        }
    }
}
