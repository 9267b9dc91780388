using System;
using Xunit;

namespace Velledex.FoundationFieldbus.Tests
{
    [Collection("Hse")]
    public class NavigationTests
    {
        public NavigationTests(HseFixture hse)
        {
        }

        [Fact]
        public void DevicesAndBlocksAreFoundByTagIdAddressAndPath()
        {
            Fieldbus fieldbus = Fieldbus.Instance;
            // PT is tagged PT-101 at 0x14, and no test changes either.
            Device pt = fieldbus.FindDevice("PT-101");
            Assert.Equal(HseFixture.PtId, pt.DeviceId);
            Assert.Same(pt, fieldbus.FindDeviceById(HseFixture.PtId));

            Host host = (Host)pt.GetAncestor(typeof(Host));
            Segment segment = (Segment)pt.GetAncestor(typeof(Segment));
            Assert.Same(Host.LocalHost(), host);
            Assert.Same(pt, segment.FindDevice(0x14));
            Assert.Same(pt, host.FindDevice("PT-101"));
            // A device path is the host name, segment name and tag joined by dots.
            Assert.Equal(host.Name + "." + segment.Name + ".PT-101", pt.GetPath());
            Assert.Same(pt, fieldbus.FindPath(pt.GetPath()));

            Block rb = fieldbus.FindBlock("RB-0001");
            Assert.Same(pt, rb.GetAncestor(typeof(Device)));
            Assert.Same(rb, segment.FindBlock("RB-0001"));
            Assert.Same(rb, fieldbus.FindPath(rb.GetPath()));
            // GetPath(segment) drops the host name and its dot, that is host.Name.Length + 1
            // characters.
            Assert.Equal(rb.GetPath().Substring(host.Name.Length + 1), rb.GetPath(segment));
            // An unknown path gives null, not an exception.
            Assert.Null(fieldbus.FindPath(pt.GetPath() + ".NO SUCH VFD"));
        }

        [Fact]
        public void AnEmptyNameOrIdIsRejected()
        {
            // Empty names are refused, and so are whitespace-only ids.
            Assert.Throws<ArgumentException>(() => Fieldbus.Instance.FindDevice(""));
            Assert.Throws<ArgumentException>(() => Fieldbus.Instance.FindDeviceById(" "));
            Assert.Throws<ArgumentException>(() => Fieldbus.Instance.FindBlock(""));
            Assert.Throws<ArgumentException>(() => Fieldbus.Instance.FindPath(""));
        }
    }
}
