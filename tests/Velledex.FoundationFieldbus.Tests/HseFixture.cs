using System;
using System.Collections.Generic;
using System.Threading;
using Velledex.FoundationFieldbus.Stubs;
using Xunit;

namespace Velledex.FoundationFieldbus.Tests
{
    /// <summary>
    /// Starts the stand-in HSE host in-process and the live list once for all integration tests;
    /// Fieldbus and LiveList are singletons, disposed once at the end.
    /// </summary>
    public sealed class HseFixture : IDisposable
    {
        /// <summary>
        /// Tests look devices up by id, because their tags and addresses change during the run.
        /// </summary>
        public const string PtId = "VELLEDEX-PT-0001";
        public const string TtId = "VELLEDEX-TT-0002";
        public const string LtId = "VELLEDEX-LT-0003";

        private readonly HseServer server = new HseServer();
        /// <summary>
        /// The event handler adds to this list while tests read it, so every access locks it.
        /// </summary>
        private readonly List<LiveListEventArgs> events = new List<LiveListEventArgs>();

        public HseFixture()
        {
            // The handler is subscribed before Start, so the Added events of the first
            // announcement are recorded too.
            LiveList.Instance.LiveListChanges += (sender, e) => { lock (events) events.Add(e); };
            server.Start();
            Assert.True(WaitForDevices(), "The stand-in's devices did not arrive in the live list.");
        }

        public HseServer Server
        {
            get { return server; }
        }

        public LiveListEventArgs[] Events
        {
            // A copy taken under the lock lets tests enumerate it while events keep arriving.
            get { lock (events) return events.ToArray(); }
        }

        public void ClearEvents()
        {
            lock (events) events.Clear();
        }

        public Segment Segment
        {
            // This throws while the local host is absent from the live list.
            get { return (Segment)Host.LocalHost().Children[0]; }
        }

        public static Device Device(string id)
        {
            return Fieldbus.Instance.FindDeviceById(id);
        }

        public bool WaitForDevices()
        {
            return Until(() => Device(PtId) != null && Device(TtId) != null && Device(LtId) != null, 60);
        }

        /// <summary>
        /// Polls until the condition holds or the time is up; a condition that throws counts as false.
        /// </summary>
        public static bool Until(Func<bool> condition, int seconds)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                try
                {
                    // Hosts and devices vanish and return while a test polls, so a condition that
                    // throws is simply tried again.
                    if (condition())
                        return true;
                }
                catch (Exception)
                {
                }
                // The condition is checked before the deadline, so it runs at least once even when
                // seconds is 0.
                if (DateTime.Now > deadline)
                    return false;
                // A 200 ms pause gives about 300 tries in 60 seconds.
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            // Once this returns, the live list must be stopped and the local host gone.
            LiveList.Dispose();
            server.Stop();
            Assert.False(LiveList.IsAlive());
            Assert.Null(Host.LocalHost());
        }
    }

    /// <summary>
    /// Every class in the "Hse" collection gets the same HseFixture instance.
    /// </summary>
    [CollectionDefinition("Hse")]
    public class HseCollection : ICollectionFixture<HseFixture>
    {
    }
}
