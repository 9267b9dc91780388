using System;
using System.Linq;
using Xunit;

namespace Velledex.FoundationFieldbus.Tests
{
    [Collection("Hse")]
    public class LiveListTests
    {
        private readonly HseFixture hse;

        public LiveListTests(HseFixture hse)
        {
            this.hse = hse;
        }

        /// <summary>
        /// Only events since fixture start or since the last ClearEvents are searched.
        /// </summary>
        private bool Reported(Func<IPhysicalDevice, bool> device, ChangeType change)
        {
            return hse.Events.Any(e => e.Change == change && device(e.ChangedDevice));
        }

        private bool ReportedAll(ChangeType change)
        {
            // "All" means the local host, its segment and the three devices.
            return Reported(d => d is Host && ((Host)d).IsLocal, change)
                && Reported(d => d is Segment, change)
                && new[] { HseFixture.PtId, HseFixture.TtId, HseFixture.LtId }.All(id => Reported(d => d.DeviceId == id, change));
        }

        [Fact]
        public void AnnouncedLocalHostSegmentAndDevicesAreReportedAdded()
        {
            // This passes whether the events came from the first announcement or from an earlier
            // test bringing the host back.
            Assert.True(ReportedAll(ChangeType.Added));
        }

        [Fact]
        public void IncludeLocalOffReportsThemDeletedAndOnReportsThemAddedAgain()
        {
            hse.ClearEvents();
            // IncludeLocal is static and shared by the collection, so the test sets it back to
            // true.
            Host.IncludeLocal = false;
            Assert.True(ReportedAll(ChangeType.Deleted));
            Assert.False(Reported(d => true, ChangeType.Added));

            hse.ClearEvents();
            Host.IncludeLocal = true;
            Assert.True(ReportedAll(ChangeType.Added));
        }

        [Fact]
        public void HostThatClosesItsSessionIsDeletedWithItsChildrenAndItsDevicesAreReadAgainWhenItIsBack()
        {
            // Blocks are read before the restart, so the last check shows they are read again
            // afterwards.
            Assert.NotEmpty(HseFixture.Device(HseFixture.PtId).FbapVfd.Children);
            hse.ClearEvents();
            hse.Server.Stop();
            hse.Server.Start();
            // The Deleted events may come after Start returns, hence the polling.
            Assert.True(HseFixture.Until(() => ReportedAll(ChangeType.Deleted), 30));
            Assert.True(hse.WaitForDevices());
            Assert.NotEmpty(HseFixture.Device(HseFixture.PtId).FbapVfd.Children);
        }

        [Fact]
        public void HostThatStopsAnnouncingIsDeletedWithItsChildrenAfterThreeRepeatTimes()
        {
            hse.ClearEvents();
            // The time is taken before announcing stops, so the measured wait cannot come out too
            // long.
            DateTime stopped = DateTime.Now;
            hse.Server.Announcing = false;
            try
            {
                Assert.True(HseFixture.Until(() => ReportedAll(ChangeType.Deleted), 30));
                // Deletion must wait at least three repeat times of 2000 ms, which is 6 seconds.
                Assert.True(DateTime.Now - stopped >= TimeSpan.FromMilliseconds(3 * 2000));
                Assert.Null(Host.LocalHost());
            }
            finally
            {
                // Announcing is turned back on even after a failed assert, so later tests still
                // find the devices.
                hse.Server.Announcing = true;
                Assert.True(hse.WaitForDevices());
            }
        }
    }
}
