using System;
using System.Security.Permissions;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Timers;
using System.Net.NetworkInformation;

namespace Velledex.FoundationFieldbus
{
    /// <summary>
    /// An <see cref="SMServices"/> object is a singleton which is a configuration tool used to parameterize devices on the network.
    /// </summary>
    ///
    /// <remarks>
    /// The <see cref="SMServices"/> class contains services which allow an application to discover the network topology, 
    /// and perform such tasks as setting a field device's address, PD Tag, and operational parameters.
    /// </remarks>

    internal sealed class SMServices : IFdaConnListener
    {
        #region Constants

        // SM Key
        private const byte SMK_SERVER_SELECTOR = 0x02;

        // SM Find Tag Services query type
        private const byte VFD_TAG_QUERY = 0x01;

        /// <summary>
        /// Destination port written into every outgoing SM request by SendMsg, as distinct from the
        /// local port the connection listens on.
        /// </summary>
        private const int smPort = 1091;

        /// <summary>
        /// Local port the UDP connection binds to for incoming annunciations, in both the multicast
        /// and the loopback case.
        /// </summary>
        private const int port = 1089;

        /// <summary>
        /// Multiplier on each host's own HSE repeat time: a host is removed once more than
        /// repeatTime × staleLimit ms have passed since its last annunciation, e.g. 5000 × 3 =
        /// 15000 ms.
        /// </summary>
        private const int staleLimit = 3;  // 3 is the default value

        /// <summary>
        /// Period of CheckHostsStatus, so queued messages can wait up to this long, and a stale
        /// host can survive up to this much past its limit.
        /// </summary>
        private const int updateInterval = 5000;  // in ms

        /// <summary>
        /// Reply timeout handed to LiveListUpdater.SendFdaMsg, so each request method can block its
        /// caller for up to 50 s.
        /// </summary>
        private const int smMsgTimeout = 50000;  // in ms

        public const UInt32 ANNUNCIATION_PERIOD = 15000;  // in ms

        /// <summary>
        /// Inclusive lower bound checked by SetHseRepeatTime; 5000 passes, 4999 throws.
        /// </summary>
        public const UInt32 MIN_HSE_REPEAT_TIME = 5000; // in ms

        /// <summary>
        /// Inclusive upper bound checked by SetHseRepeatTime; 60000 passes, 60001 throws.
        /// </summary>
        public const UInt32 MAX_HSE_REPEAT_TIME = 60000;  // in ms

        #endregion Constants

        #region Properties

        /// <summary>
        /// Get SMServices singleton.
        /// </summary>
        public static SMServices Instance
        {
            get
            {
                // Every access takes the lock, so two first callers cannot each build an instance;
                // only the call that creates it logs the start message.
                lock (SyncRoot)
                {
                    if (instance == null)
                    {
                        instance = new SMServices();
                        Logger.LogMsg(LogLevel.Info, "Started SMServices.");
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// True from the end of a successful Open until Close begins; read without locking, relying
        /// on the volatile field.
        /// </summary>
        public static bool IsStartServices
        {
            get 
            { 
                return bStartServices; 
            }
        }

        #endregion

        #region Members

        /// <summary>
        /// Queue for inbound URs/SMUrs that are destined for the internal Protocol Stack VFD.
        /// </summary>
        /// <remarks>
        /// Stored as a queue because we may have more than one message to process during a single timer event.
        /// Because the Queue class is NOT synchronized, the Enqueue() and Dequeue() methods MUST be called from within a synchronized block!
        /// </remarks>
        private Queue<FdaMsg> requestMsgs = new Queue<FdaMsg>();

        /// <summary>
        /// Stores all hosts on an OP network
        /// </summary>
        private List<HostStatus> liveHosts = new List<HostStatus>();

         /// <summary>
         /// Static lock shared by every instance member here: it guards creation of the singleton,
         /// requestMsgs, liveHosts, hostsStateTimer and the teardown of conn.
         /// </summary>
         private static Object SyncRoot = new Object();

         private static volatile SMServices instance;        

         /// <summary>
         /// Volatile because the reading thread, the timer thread and callers read it outside the
         /// lock and must see Close clearing it promptly.
         /// </summary>
         private static volatile bool bStartServices = false;

         /// <summary>
         /// Created by Open and set to null by Close; SendMsg uses it for every request.
         /// </summary>
         private UdpFdaConnection conn;
        
        /// <summary>
        /// Its Enabled flag doubles as the guard that keeps CheckHostsStatus runs from overlapping.
        /// </summary>
        private System.Timers.Timer hostsStateTimer;

        #endregion Members

        #region Methods

        /// <summary>
        /// Open System Management Service. 
        /// </summary>
        /// <remarks>
        /// Creates a UDP connection listening for HSE annunciation messages and starts the host status timer.
        /// </remarks>
        public void Open()
        {
            // Cheap unlocked test first; the same test is repeated under the lock so that two
            // concurrent Open calls create only one connection and timer.
            if (!bStartServices)
            {
                lock (SyncRoot)
                {
                    if (bStartServices)
                        return;

                    Logger.LogMsg(LogLevel.Info, "SMServices is creating a connection to listen HSE annunciation messages");                   

                    bool findValidIpAddr = false;
                    // Multicast is chosen only when the network is available, remote HSE access is
                    // configured, and an adapter qualifies; every other case falls back to
                    // loopback.
                    bool isHseRemoteAccessible = Cfg770.IsHseRemoteAccess();

                    if (NetworkInterface.GetIsNetworkAvailable() && isHseRemoteAccessible)
                    {
                        NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

                        foreach (NetworkInterface ni in nics)
                        {
                            // Interfaces that are down and loopback adapters are skipped; any
                            // remaining adapter with at least one unicast address is enough.
                            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                                continue;

                            IPInterfaceProperties ipProperties = ni.GetIPProperties();

                            UnicastIPAddressInformationCollection uc = ipProperties.UnicastAddresses;

                            if (uc.Count > 0)
                            {
                                findValidIpAddr = true;
                            }
                        }
                    }

                    if (findValidIpAddr)
                    {
                        // UdpFdaConnection binds to IPAddress.Any on this port and joins the
                        // group, so annunciations arriving on any adapter are received.
                        conn = new UdpFdaConnection("224.0.0.33", port, this);   // multicast on all adapters
                    }
                    else
                    {
                        conn = new UdpFdaConnection("127.0.0.1", port, this);  // on local host.
                    }

                    // processFdaRequest drops messages while this is false, so anything read
                    // before this point, including during the connection's constructor, is
                    // discarded.
                    bStartServices = true; //bStartServices is set when SM connection has been created.

                    hostsStateTimer = new System.Timers.Timer();
                    // System.Timers.Timer raises Elapsed on a thread-pool thread, so
                    // CheckHostsStatus runs concurrently with callers and with the reading thread.
                    hostsStateTimer.Interval = updateInterval; // SM update interval, if not get host annunciation, the host will be remove.
                    hostsStateTimer.Elapsed += new ElapsedEventHandler(CheckHostsStatus);
                    hostsStateTimer.Start();                    
                }
            }
        }

        /// <summary>
        /// Close System Management Service.
        /// </summary>
        public void Close()
        {
            // A second Close, or a Close without Open, does nothing.
            if (IsStartServices)
            {
                Logger.LogMsg(LogLevel.Info, "Closing SMServices.");

               // Cleared before the lock is taken so that a running ProcessReqs loop or
               // CheckHostsStatus sees it and stops early, and so that closeNotify fired by
               // conn.Close below does not report the close again.
               bStartServices = false; // bStartServices is set to false, the under listening thread will exit.

                lock (SyncRoot)
                {
                    if (hostsStateTimer != null)
                    {
                        hostsStateTimer.Enabled = false;
                        // After disposal the field is nulled, which also stops CheckHostsStatus
                        // from re-enabling a timer it finds missing.
                        hostsStateTimer.Dispose();
                        hostsStateTimer = null;
                    }
                    liveHosts.Clear();
                    // Unprocessed messages are dropped rather than processed on the next Open.
                    requestMsgs.Clear();
                    if (conn!= null)
                    {
                        conn.Close();
                        conn = null;
                    }
                }
            }
        }

        #region IFdaConnListener member functions

        /// <summary>
        /// Process the incoming FDA request messages from connection thread.
        /// </summary>
        void IFdaConnListener.processFdaRequest(FdaMsg req)
        {
            // Runs on the connection's reading thread and only queues the message; all real work
            // happens later on the timer thread in ProcessReqs.
            if(IsStartServices)
            {
                lock (SyncRoot)
                {
                    requestMsgs.Enqueue(req);
                }
            }                 
        }

        /// <summary>
        /// This function is called when the SMservice is closed.
        /// </summary>
        void IFdaConnListener.closeNotify(int reason, String detail)
        {
            bool notifyClose = false;

            // The Fieldbus singleton is told only when the connection closed while the service was
            // still running, not when Close itself closed it.
            if (IsStartServices)
            {
                notifyClose = true;
                Close();
            }

            if (notifyClose)
                Fieldbus.Instance.SmConnectionClosed(reason, detail); // Notify the Fieldbus singleton that the SM service has closed
        }

        #endregion

        #region Private member functions

        /// <summary>
        /// Sends the specified FMS message to the specified Host.
        /// </summary>
        private FdaMsg SendMsg(IPAddress host, FdaMsg msg, out bool success)
        {
            success = false;
            // Before Open, or after Close, no send is attempted: the result is null with success
            // false.
            if (!IsStartServices) return null;

            if (host == null) throw new ArgumentNullException( "IPAddress", "In SMServices sending message." );
            FdaMsg rtn = null;
            if (host != null)
            {
                // WriteMsg in UdpFdaConnection takes the destination from the message itself, so
                // address and port are set on it here.
                msg.Address = host;
                msg.Port = smPort;
                {
                    try
                    {
                        // Blocks until a reply arrives or smMsgTimeout expires.
                        rtn = LiveListUpdater.SendFdaMsg(conn, msg, smMsgTimeout, out success);
                    }
                    catch (SocketException e)
                    {
                        // Socket and I/O errors are logged but not rethrown; the caller gets null
                        // and reports the failure through its own response check.
                        Logger.LogMsg(LogLevel.Error, "SMServices send message has SocketException Errorcode:" + e.ErrorCode.ToString() + ", msg:" + e.Message);
                    }
                    catch (IOException e)
                    {
                        Logger.LogMsg(LogLevel.Error, "SMServices send message has IOException:" + e.Message);
                    }
                }
            }

            return rtn;
        }

        /// <summary>
        /// Sends an SM_Identify request (no IPC_SM_Indication will be received from stack).
        /// 
        /// Returns an SmAnnunciation class that is populated with the identify response information
        /// Returns null on failure.
        /// </summary>
        internal FdaMsg Identify(IPAddress host, ushort h1, byte node, out bool success)
        {
            SmIdentify req = new SmIdentify();
            // Addressed by link h1 and node, with the SM server selector.
            req.setFdaAddress(h1, node, SMServices.SMK_SERVER_SELECTOR);

            FdaMsg rsp = this.SendMsg(host, req, out success);

            if (success && (rsp != null))
            {
                // Only an annunciation-type reply counts as success; any other reply type, or none
                // at all, falls through to the error path.
                SmAnnunciation identifyRsp = rsp as SmAnnunciation;
                if (identifyRsp != null)
                    return identifyRsp;
            }

            // Builds an error from the reply, or from its absence; the null return is reached only
            // if this call returns instead of throwing.
            Utilities.ThrowFdaRspError(rsp, "Identify");

            return null;
        }

        /// <summary>
        /// Modify the local host's HSE repeat period.
        /// </summary>
        internal void SetHseRepeatTime(Host host, UInt32 repeatTime)
        {
            // Only the local host's repeat period may be changed here.
            if (!host.IsLocal)
            {
                throw new NotSupportedException(String.Format("Failed to set Hse Repeate Time. " + 
                        "{0} is not a local host.", host.Name));
            }

            if ((repeatTime < MIN_HSE_REPEAT_TIME) || (repeatTime > MAX_HSE_REPEAT_TIME))
            {
                throw new ArgumentException(String.Format("Invalid Hse Repeat Time. Valid range is from {0} to {1}.",
                                MIN_HSE_REPEAT_TIME, MAX_HSE_REPEAT_TIME));
            }

            // An unchanged value sends nothing, so repeated calls with the same period cost no
            // network traffic.
            if (host.HseRepeatTime == repeatTime)
                return;

            // Uses the set-assignment-info request, carrying the host's current DeviceId and
            // MaxDeviceIndex so that only the repeat time changes.
            SmSetAssignmentInfoReq sm = new SmSetAssignmentInfoReq();
            IFdaDevice device = (IFdaDevice)host;
            sm.setFdaAddress(device.LinkId, (byte)host.Address, SMK_SERVER_SELECTOR);
            sm.DeviceId = host.DeviceId;
            sm.MaxDeviceIndex = host.MaxDeviceIndex;
            sm.HseRepeatTime = repeatTime;

            bool success;
            // The success flag is not consulted; ValidateFdaResponse judges the outcome from the
            // reply's type alone.
            FdaMsg rsp = SendMsg(device.OpIpAddr, sm, out success);
            Utilities.ValidateFdaResponse(rsp, typeof(SmSetAssignmentInfoRsp), "Set Hse Repeat Time");
        }

        /// <summary>
        /// Search a device's VFD tag information to find VFD Ids.
        /// </summary>
        /// <remarks>
        /// Sends an SM_Find_Tag_Services query to a device
        /// </remarks>
        internal UInt16[] FindTag(Device d, string vfdTag)
        {
            SmFindTagQuery sm = new SmFindTagQuery();
            // Asks for the invoke ID in the trailer, which this request type needs and the other
            // requests here leave unset.
            sm.InvokeIdInTrlr = true;
            IFdaDevice device = (IFdaDevice)d;
            sm.setFdaAddress(device.LinkId, (byte)d.Address, SMServices.SMK_SERVER_SELECTOR);
            sm.QueryType = VFD_TAG_QUERY;
            sm.Reserved = new byte[3] { 0x00, 0x00, 0x00 }; // This is reserved, must be 0
            // An ID of 0 with VFD_TAG_QUERY asks the device to match against all of its VFD tags.
            sm.Id = 0x00000000; // query for all VFD tags in a device

            try
            {
                // These setters throw ArgumentException on over-long strings; the catch replaces
                // it with a fixed message and drops the original exception.
                sm.PdTag = d.Name;
                sm.VfdTag = vfdTag;
            }
            catch (ArgumentException e)
            {
                throw new ArgumentException(String.Format("pdTag and vfdTag must be less than 32 characters long in finding Tag."));
            }

            bool success;
            FdaMsg rsp = this.SendMsg(device.OpIpAddr, sm, out success);

            if ((success) && (rsp != null))
            {
                SmFindTagReply tagRsp = rsp as SmFindTagReply;
                // The selector list of the find-tag reply is returned; any other reply type goes
                // to the error path below.
                if (tagRsp != null)
                    return tagRsp.FdaSelectors;
            }

            Utilities.ThrowFdaRspError(rsp, "Find Tag");

            return null;
        }

        /// <summary>
        /// Set a device H1 address to undetermined.
        /// </summary>
        internal void ClearAddress(Device d)
        {
            // The parent must be a Segment or the cast throws; the explicit check only covers a
            // device with no parent.
            Segment segment = (Segment)d.Parent;
            if (segment == null)
                throw new FieldbusException(String.Format("Clear Address: Failed to find Device {0}'s parent.",
                                                d.Name));

            if (!(segment.CanSetNetworkParameters()))
            {
                throw new NotSupportedException(String.Format("Clear Address: Device {0} is not belong to a local "
                    + "host, or parent Segment is not a LAS.", d.Name));
            }

            // Clearing an address needs a free default node address for the device to fall back
            // to; without one, nothing is sent.
            if (!(segment.IsDefaultNodeAddressesAvailable()))
            {
                throw new FieldbusException(String.Format("Clear Address: No default node address available for "
                    + "Device {0}.", d.Name));
            }

            SmClearAddressReq sm = new SmClearAddressReq();
            IFdaDevice device = (IFdaDevice)d;
            sm.setFdaAddress(device.LinkId, (byte)d.Address, SMServices.SMK_SERVER_SELECTOR);

            try
            {
                sm.PdTag = d.Name;
                sm.DeviceId = d.DeviceId;
            }
            catch (ArgumentException e)
            {
                throw new ArgumentException("Clear Address: Device ID and pdTag must be less than 32 characters "
                    + "long in clearing address.");
            }

            bool success;
            FdaMsg rsp = this.SendMsg(device.OpIpAddr, sm, out success);
            Utilities.ValidateFdaResponse(rsp, typeof(SmClearAddressRsp), "Clear Address");
        }

        /// <summary>
        /// Set a device H1 address to a specific value
        /// </summary>
        internal void SetAddress(Device d, byte newAddress)
        {
            // Validated before any device or segment checks, so a bad address fails even for a
            // device without a parent.
            if (!Cfg770.IsValidNodeAddress(newAddress))
            {
                throw new ArgumentException("Set Address: Invalid node address.");
            }

            Segment segment = (Segment)d.Parent;
            if (segment == null)
                throw new FieldbusException(String.Format("Set Address: Failed to find Device {0}'s parent.",
                                                d.Name));

            if (!(segment.CanSetNetworkParameters()))
            {
                throw new NotSupportedException(String.Format("Set Address: Device {0} is not belong to a local host, "
                    +"or parent Segment is not a LAS.", d.Name));
            }

            //This request message only can be sent to LAS or backup LAS.
            SmSetAssignmentInfoReq sm = new SmSetAssignmentInfoReq();
            IFdaDevice device = (IFdaDevice)d;
            sm.setFdaAddress(device.LinkId, (byte)d.Address, SMServices.SMK_SERVER_SELECTOR);

            try
            {
                sm.DeviceId = d.DeviceId;
                sm.PdTag = d.Name;
            }
            catch (ArgumentException e)
            {
                throw new ArgumentException("Set Address: Device ID and pdTag must be less than 32 characters "
                    + "long in setting address.");
            }
            // Sent to the device's current address taken from d.Address, with the new address
            // carried in this field.
            sm.H1NewAddress = newAddress;

            bool success;
            FdaMsg rsp = this.SendMsg(device.OpIpAddr, sm, out success);
            Utilities.ValidateFdaResponse(rsp, typeof(SmSetAssignmentInfoRsp), "Set Address");
        }

        /// <summary>
        /// Sets a device PD Tag to undetermined.
        /// </summary>
        internal void ClearPdTag(Device d)
        {
            Segment segment = (Segment)d.Parent;
            if (segment == null)
                throw new FieldbusException(String.Format("Clear PdTag: Failed to find Device {0}'s parent.",
                                                d.Name));

            if (!(segment.CanSetNetworkParameters()))
            {
                throw new NotSupportedException(String.Format("Clear PdTag: Device {0} is not belong to a local host, "
                                + "or parent Segment is not a LAS.", d.Name));
            }

            SmClearAssignmentInfoReq sm = new SmClearAssignmentInfoReq();
            IFdaDevice device = (IFdaDevice)d;
            sm.setFdaAddress(device.LinkId, (byte)d.Address, SMServices.SMK_SERVER_SELECTOR);

            try
            {
                sm.DeviceId = d.DeviceId;
                sm.PdTag = d.Name;
            }
            catch (ArgumentException e)
            {
                throw new ArgumentException("Clear PdTag: Device ID and pdTag must be less than 32 characters "
                    + "long in clearing PdTag.");
            }

            bool success;
            FdaMsg rsp = this.SendMsg(device.OpIpAddr, sm, out success);
            Utilities.ValidateFdaResponse(rsp, typeof(SmClearAssignmentInfoRsp), "Clear PdTag");
        }

        /// <summary>
        /// Sets the device PD Tag to the specified value.
        /// </summary>
        internal void SetPdTag (Device d, string newPdTag)
        {
            // A null or invalid tag is rejected before any network or segment state is checked.
            if (newPdTag == null || !Utilities.IsValidTagName(newPdTag))
            {
                throw new ArgumentException (String.Format
                        ("Set PdTag: invalid PD Tag.", newPdTag));
            }

            Segment segment = (Segment)d.Parent;
            if (segment == null)
                throw new FieldbusException(String.Format("Set PdTag: Failed to find Device {0}'s parent.",
                                                d.Name));

            if (!(segment.CanSetNetworkParameters()))
            {
                throw new NotSupportedException(String.Format("Set PdTag: Device {0} is not belong to a local host, "
                    + "or parent Segment is not a LAS.", d.Name));
            }

            // A device already found under newPdTag in the same segment aborts the change, and the
            // exception carries that device in its duplicates list.
            Device duplicate = (Device)segment.GetChild(newPdTag);
            if (duplicate != null)
            {
                Collection<Node> matches = new Collection<Node>();
                matches.Add(duplicate);

                FieldbusDuplicateNameException e =
                            new FieldbusDuplicateNameException(String.Format("{0} is already in use in a Device.", newPdTag));
                e.SetDuplicatesList(matches);
                throw e;
            }
                        
            SmSetAssignmentInfoReq sm = new SmSetAssignmentInfoReq();
            IFdaDevice device = (IFdaDevice)d;
            sm.setFdaAddress(device.LinkId, (byte)d.Address, SMServices.SMK_SERVER_SELECTOR);

            try
            {
                sm.DeviceId = d.DeviceId;
                sm.PdTag = newPdTag;
            }
            catch (ArgumentException e)
            {
                throw new ArgumentException("Set PdTag: Device ID and pdTag must be less than 32 characters "
                    + "long in setting PdTag.");
            }
            // Only the PD tag is meant to change here, so the new-address field is left at 0.
            sm.H1NewAddress = 0; // This is the address of the H1 card. It may also be 0

            bool success;
            FdaMsg rsp = this.SendMsg(device.OpIpAddr, sm, out success);
            Utilities.ValidateFdaResponse(rsp, typeof(SmSetAssignmentInfoRsp), "Set PdTag");
        }

        /// <summary>
        /// Process incoming annunciatino messages
        /// </summary>
        private void ProcessReqs()
        {
            if (!IsStartServices)
                return;

            try
            {
                FdaMsg req = null;
                int count = 0;

                // Check smk service on every OP network.
                lock (SyncRoot)
                {
                    // The count is snapshotted so a tick processes only what was queued when it
                    // started: with 3 queued and 2 more arriving meanwhile, 3 are handled now and
                    // 2 wait for the next tick.
                    count = requestMsgs.Count;
                }

                while (count > 0 && IsStartServices)
                {
                    lock (SyncRoot)
                    {
                        // Close may have cleared the queue since the count was taken.
                        if (requestMsgs.Count == 0) return;

                        req = requestMsgs.Dequeue();
                        --count;
                    }
                    
                    if (req == null) continue;

                    // Messages other than annunciations are dequeued and discarded.
                    if (req is SmAnnunciation) {
                        {
                            long now = System.DateTime.Now.Ticks;
                            HostStatus newHost = new HostStatus(((SmAnnunciation)req).PdTag, ((SmAnnunciation)req).HseRepeatTime, now);
                            HostStatus theHost = null;

                            // Searches a copy of the list outside the lock; the lock below then
                            // edits the live list itself.
                            theHost = ContainHost(((SmAnnunciation)req).PdTag);

                            lock (SyncRoot)
                            {
                                if (theHost != null)
                                {
                                    // If the host was removed in the meantime, IndexOf returns -1
                                    // and the annunciation neither refreshes nor re-adds it.
                                    int pos = liveHosts.IndexOf(theHost);

                                    if (pos != -1)
                                    {
                                        // Only the timestamp is refreshed; the repeat time stored
                                        // when the host was first added is kept.
                                        liveHosts[pos].lastAnnunciation = now;
                                    }
                                }
                                else
                                {
                                    liveHosts.Add(newHost);
                                }
                            }

                            if (IsStartServices)
                            {
                                try
                                {
                                    // On FieldbusException, only the newHost object is removed,
                                    // and since HostStatus compares by reference, an already
                                    // listed host stays listed.
                                    LiveListUpdater.DeviceListUpdate((SmAnnunciation)req);
                                }
                                catch (FieldbusException e)
                                {
                                    Logger.LogMsg(LogLevel.Error, "SMServices process request has FieldbusException exception:" + e.Message);
                                    lock (SyncRoot)
                                    {
                                        liveHosts.Remove(newHost);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (InvalidOperationException e)
            {
                // Either outer catch ends the whole drain; the rest of the queue waits for the
                // next tick.
                Logger.LogMsg(LogLevel.Error, "SMServices process request has InvalidOperationException exception:" + e.Message);
            }
            catch (ArgumentException e)
            {
                Logger.LogMsg(LogLevel.Error, "SMServices process request has ArgumentException exception:" + e.Message);
            }
        }

        /// <summary>
        /// One entry per annunciating host, keyed by its PD tag and compared by reference.
        /// </summary>
        private class HostStatus
        {
            public String Name;
            public uint hseRepeatTime;
            /// <summary>
            /// DateTime.Now ticks of the most recent annunciation, compared with a later Now in
            /// CheckHostsStatus.
            /// </summary>
            public long lastAnnunciation;

            public HostStatus(String name, uint hseRepeatTime, long lastAnnunciation)
            {
                Name = name;
                this.hseRepeatTime = hseRepeatTime;
                this.lastAnnunciation = lastAnnunciation;
            }
        }

        /// <summary>
        /// Reads Count without taking the lock, so the value may already be out of date when
        /// returned.
        /// </summary>
        public int GetLiveHostListLength()
        {
            if (liveHosts != null)
                return liveHosts.Count;

            return 0;
        }

        /// <summary>
        /// to find whether host is a live host.
        /// </summary>
        private HostStatus ContainHost(string host)
        {
            // Linear, case-sensitive search over a snapshot; the first exact name match wins, and
            // null means not listed.
            HostStatus[] hosts = getHosts();
            if (hosts != null)
            {
                for (int i = 0; i < hosts.Length; i++)
                {
                    if (hosts[i].Name.Equals(host))
                    {
                        return hosts[i];
                    }
                }
            }
            return null;
        }

        private HostStatus[] getHosts()
        {
            HostStatus[] hosts = null;
            lock (SyncRoot)
            {
                // Returns null rather than an empty array when no host is listed, so callers must
                // test for null.
                if (liveHosts.Count > 0)
                {
                    hosts = new HostStatus[liveHosts.Count];
                    liveHosts.CopyTo(hosts, 0);
                }
            }
            return hosts;
        }

        /// <summary>
        /// Update hosts' announcement state.
        /// </summary>
        private void CheckHostsStatus(object stateInfo, ElapsedEventArgs e)
        {
            if (IsStartServices)
            {
                lock (SyncRoot)
                {
                    // A null timer means Close ran; a disabled one means another tick is still in
                    // progress, so this run quits at once.
                    if (hostsStateTimer == null || hostsStateTimer.Enabled == false)
                        return;

                    // Disabling stops further ticks while this one drains the queue and checks
                    // hosts, so runs never overlap.
                    hostsStateTimer.Enabled = false; // prevent overlapped.
                }

                // The queue is drained first so that annunciations already received refresh their
                // hosts before the staleness test.
                ProcessReqs();

                HostStatus[] hosts = getHosts();

                if (hosts != null)
                {
                    // One timestamp is used for all hosts in this pass.
                    long now = System.DateTime.Now.Ticks;

                    for (int i = 0; i < hosts.Length; i++)
                    {
                        if (!IsStartServices)
                            break;

                        // Ticks are converted to ms: a gap of 150,000,000 ticks is 15000 ms.
                        long elapsedMs = (now - hosts[i].lastAnnunciation) / TimeSpan.TicksPerMillisecond;
                        // uint times int promotes to long, so no overflow; with a 5000 ms repeat
                        // time, 15001 ms removes the host and 15000 does not.
                        if (hosts[i].hseRepeatTime * staleLimit < elapsedMs) // not receive it in x seconds
                        {
                            Logger.LogMsg(LogLevel.Info, "Host:" + hosts[i].Name + ", has been elapsed:" + elapsedMs + " without receiving an Annunciation.");

                            lock (SyncRoot)
                            {
                                liveHosts.Remove(hosts[i]);
                            }

                            // LiveListUpdater is told after the host leaves the list, outside the
                            // lock.
                            LiveListUpdater.DeleteHost(hosts[i].Name);
                        }
                    }
                }
            }
        
            // Re-enabled on every path, including when the service stopped; after Close the timer
            // is null, so no further tick occurs.
            lock (SyncRoot)
            {
                if (hostsStateTimer != null)
                {
                    hostsStateTimer.Enabled = true;
                }
            }
        }

    #endregion

    #endregion

    }
}
