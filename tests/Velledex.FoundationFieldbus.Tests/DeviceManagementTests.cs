using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace Velledex.FoundationFieldbus.Tests
{
    [Collection("Hse")]
    public class DeviceManagementTests
    {
        /// <summary>
        /// Tag and address changes show only once the live list reads the device again, so each
        /// check polls for up to this long.
        /// </summary>
        private const int SECONDS = 30;

        public DeviceManagementTests(HseFixture hse)
        {
        }

        private static Device Tt
        {
            get { return HseFixture.Device(HseFixture.TtId); }
        }

        private static bool TtIs(string name, Func<int, bool> address)
        {
            return HseFixture.Until(() => Tt.Name == name && address(Tt.Address), SECONDS);
        }

        [Fact]
        public void TagAndAddressAreSetAndTheLiveListShowsTheDeviceUnderThem()
        {
            Tt.SetPdTag("TT-102A");
            Assert.True(TtIs("TT-102A", a => a == 0x15));
            Assert.Same(Tt, Fieldbus.Instance.FindDevice("TT-102A"));

            Tt.Name = "TT-102";
            Assert.True(TtIs("TT-102", a => a == 0x15));

            Tt.SetAddress(0x20);
            Assert.True(TtIs("TT-102", a => a == 0x20));
            // After the move, the segment finds the device under its new address.
            Assert.Same(Tt, ((Segment)Tt.Parent).FindDevice(0x20));

            // TT goes back to 0x15, where the other tests expect it.
            Tt.Address = 0x15;
            Assert.True(TtIs("TT-102", a => a == 0x15));
        }

        [Fact]
        public void TagAndAddressAreClearedAndTheLiveListShowsIt()
        {
            // Blocks read: the host aborts the open FB VFD when the address changes, while ClearAddress waits for replies.
            Assert.NotEmpty(Tt.FbapVfd.Children);
            Tt.Address = 0x21;
            Tt.ClearAddress();
            // A cleared address may be any of 0xF8 to 0xFB, so the check accepts the whole range.
            Assert.True(TtIs("TT-102", a => a >= 0xF8 && a <= 0xFB));
            Tt.ClearPdTag();
            Assert.True(TtIs("--- NO TAG ---", a => a >= 0xF8 && a <= 0xFB));

            Tt.SetPdTag("TT-102");
            Assert.True(TtIs("TT-102", a => a >= 0xF8 && a <= 0xFB));
            // TT ends as TT-102 at 0x15, the state the other tests start from.
            Tt.SetAddress(0x15);
            Assert.True(TtIs("TT-102", a => a == 0x15));
        }

        [Fact]
        public void AnInvalidTagOrAddressIsRejected()
        {
            // A dot, the separator GetPath uses, is refused in a tag.
            Assert.Throws<ArgumentException>(() => Tt.SetPdTag("TT.102"));
            Assert.Throws<ArgumentException>(() => Tt.Name = "");
            // 0x05 lies below the valid range, and 0xFC lies past the default range.
            Assert.Throws<ArgumentException>(() => Tt.SetAddress(0x05));
            Assert.Throws<ArgumentException>(() => Tt.Address = 0xFC);
            new BinaryFormatter().Serialize(new MemoryStream(), new FieldbusDuplicateNameException("TT-102 is already in use in a Device."));
        }
    }
}
