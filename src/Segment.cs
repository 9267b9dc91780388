/*
 * Models a fieldbus segment that sits under a Host node and owns Device children. A segment is
 * built from an SmAnnunciation, whose packed version words are split into two parallel arrays:
 * node addresses and per-node version bytes. Update later replaces those arrays and prunes devices
 * whose addresses vanished, while GetOutdatedDevices and IsNodeUpToDate compare the arrays with
 * the children's versions. Diagnostic reads go through a lazily created MibVfd and are decoded
 * from byte buffers, while configuration reads and writes go to Cfg770, keyed by the serial
 * number. Almost every operation requires a local parent Host, many also need a nonzero node
 * address filled in by UpdateInit, Get_Details or the Address setter, and network-parameter
 * setters further require this segment to be the current LAS.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;

namespace Velledex.FoundationFieldbus
{
    /// <summary>
    /// Represents a FF segment.
    /// </summary>
    public class Segment : Node, IPhysicalDevice, IFdaDevice
    {
        /// <summary>
        /// Link ID taken from the annunciation. The constructor rejects zero, and the field is
        /// never assigned again.
        /// </summary>
        private ushort m_linkId;
        /// <summary>
        /// Backing byte for Address. It must be zero when the constructor checks it. The Address
        /// setter, UpdateInit and Get_Details overwrite it later, and the address-gated methods
        /// treat zero as "not initialized".
        /// </summary>
        private byte m_node;
        private string m_deviceId;
        private byte m_version;
        /// <summary>
        /// Node addresses listed by the annunciation, parallel to m_h1VersNo: index i of both
        /// arrays describes the same node. The constructor filters out zero addresses, and Update
        /// replaces both arrays together, so their lengths stay equal.
        /// </summary>
        private byte[] m_nodes;
        /// <summary>
        /// Version byte for each entry in m_nodes. GetH1NodeVersNo and GetOutdatedDevices rely on
        /// the two arrays sharing indexes.
        /// </summary>
        private byte[] m_h1VersNo;
        /// <summary>
        /// Created on first use by the Mibvfd property and then reused for every diagnostic read
        /// and write of this segment.
        /// </summary>
        private MibVfd mibvfd;
        /// <summary>
        /// Filled only by GetDeviceInfo on a local host, the first time a serial number is decoded.
        /// Until then it is null.
        /// </summary>
        private string m_serialNumber;
        /// <summary>
        /// Static, so every Segment shares it. It holds the text of the annunciation passed to the
        /// most recent constructor call.
        /// </summary>
        static public string sma_Value;

        /// <summary>
        /// Number of elements in fieldbus statistics.
        /// </summary>
        public const int FIELDBUS_STATISTICS_ELEMENTS = 7;

        /// <summary>
        /// Number of elements in Active Link Schedule table.
        /// </summary>
        public const int DLME_LINK_SETTING_ELEMENTS = 11;

        /// <summary>
        /// Number of elements in DLME Link Master Info.
        /// </summary>
        public const int DLME_LINK_MASTER_INFO_ELEMENTS = 8;

        /// <summary>
        /// Guards the cached fields, the child list and the lazily built MibVfd. Locked methods
        /// call other locked members such as GetDeviceInfo, GetCurrentLAS or AddChild. This works
        /// because a C# lock is re-entrant for the thread that already holds it.
        /// </summary>
        private object SyncRoot = new Object();

        /// <summary>
        /// Builds the segment from an annunciation. The node name is the PD tag, a hyphen and the
        /// link ID, so a tag of A with link ID 4 gives the name A-4.
        /// </summary>
        internal Segment(SmAnnunciation sma, Host parent) : base(sma.PdTag + "-" + sma.getLinkId(), parent)
        {
            sma_Value = sma.ToString();
            m_linkId = sma.getLinkId();
            m_node = sma.getNode();
            // The annunciation must carry a nonzero link ID and node 0. Address reads m_node,
            // which was just copied from the annunciation, so any other node value or a zero link
            // ID aborts construction with ArgumentException.
            if (((IFdaDevice)this).LinkId == 0 || this.Address != 0)
            {
                throw new ArgumentException(string.Format(
                    "Invalid node address or link ID in creating segment from Annuncication message, link id: {0}, node: {1}.",
                    ((IFdaDevice)this).LinkId, this.Address));
            }
            // Taken from the annunciation. UpdateInit may later replace it with the device ID read
            // from the device.
            m_deviceId = sma.DeviceId;

            // Each 32-bit version word describes two nodes: bits 24-31 and 8-15 are node
            // addresses, and bits 16-23 and 0-7 are their version bytes. For example, 0x11021403
            // yields nodes 0x11 and 0x14 with versions 0x02 and 0x03. The arrays are first sized
            // for two entries per word.
            uint[] versionNumber = sma.VersionNumber;
            m_nodes = new byte[versionNumber.Length * 2];
            m_h1VersNo = new byte[versionNumber.Length * 2];
            uint v;
            // Counts node bytes that are zero so both arrays can be shrunk afterwards. A word such
            // as 0x11020000 contributes one zero entry, from its second node byte.
            uint zeroNodeNo = 0;
            for (int i = 0; i < versionNumber.Length; i++)
            {
                v = versionNumber[i];
                m_nodes[2 * i] = (byte)(v >> 24);
                m_nodes[2 * i + 1] = (byte)(v >> 8);
                if (m_nodes[2 * i] == 0)
                    zeroNodeNo++;
                if (m_nodes[2 * i + 1] == 0)
                    zeroNodeNo++;
                m_h1VersNo[2 * i] = (byte)(v >> 16);
                m_h1VersNo[2 * i + 1] = (byte)(v);
            }

            // Compacts both arrays in step, dropping every zero node together with its version
            // byte and keeping the order. With nodes {0x11, 0, 0x14, 0} and versions {2, 0, 3, 0},
            // the result is nodes {0x11, 0x14} and versions {2, 3}.
            if (zeroNodeNo != 0)
            { 
                // remove zero nodes
                byte[] newNodes = new byte[m_nodes.Length - zeroNodeNo];
                byte[] newH1VersNo = new byte[newNodes.Length];

                // j is the next free slot in the compacted arrays. It ends equal to their length,
                // which is m_nodes.Length minus zeroNodeNo.
                int j = 0;
                for (int i = 0; i < m_nodes.Length; i++)
                {
                    if (m_nodes[i] != 0)
                    {
                        newNodes[j] = m_nodes[i];
                        newH1VersNo[j] = m_h1VersNo[i];
                        j++;
                    }
                }
                m_nodes = newNodes;
                m_h1VersNo = newH1VersNo;
            }
        }

        #region IPhysicalDevice Members

        /// <summary>
        /// Gets or sets the node address of the segment.
        /// </summary>
        public int Address
        {
            // Returns the cached byte without querying the device, so it shows 0 until UpdateInit,
            // Get_Details or this setter has run.
            get { return m_node; }
            set
            {
                // Only a local host can be reconfigured. The device is written first through
                // Cfg770, using SerialNumber, which may itself read the device info. The cached
                // node changes only when the command succeeds; otherwise a FieldbusException is
                // thrown and the old address stays.
                lock (SyncRoot)
                {
                    if (!((Host)this.Parent).IsLocal)
                    {
                        throw new NotSupportedException(string.Format(
                            "Invalid segment in set Address. {0}'s parent is not a local 770 device.", this.Name));
                    }

                    CmdResult result = Cfg770.SetNodeAddress(this.SerialNumber, value);
                    if (!result.IsSuccess)
                    {
                        throw new FieldbusException("Failed to set Segment Address, error: " + result.Description);
                    }
                    // The cast keeps only the low 8 bits of the value, so 300 would be cached as
                    // 44.
                    m_node = (byte)value;
                }
            }
        }

        /// <summary>
        /// Gets the physical device id.
        /// </summary>
        /// 
        public string DeviceId
        {
            // Set by the constructor and replaced by UpdateInit. Get_Details reads the same value
            // from the device but does not store it here.
            get { return m_deviceId; }
        }

        /// <summary>
        /// Gets the serial number of the device.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                lock (SyncRoot)
                {
                    // On a local host, the first read calls GetDeviceInfo, which caches the serial
                    // number as a side effect; a reported error becomes a FieldbusException. For a
                    // non-local host nothing is fetched, and the cached value is returned as it
                    // is, null unless GetDeviceInfo filled it earlier.
                    if (((Host)this.Parent).IsLocal && m_serialNumber == null)
                    {
                        LocalDeviceInfo info = GetDeviceInfo();
                        if (info.ErrorDescription != null)
                        {
                            throw new FieldbusException(info.ErrorDescription);
                        }
                    }
                    return m_serialNumber;
                }
            }
        }

        /// <summary>
        /// Gets or sets the phy layer macro cycle.
        /// </summary>
        public TimeSpan MacroCycle
        {
            // The getter reports a zero-length span and the setter stores nothing, so reading back
            // after an assignment still yields zero.
            get
            {
                lock (SyncRoot)
                {
                    return new TimeSpan(0);
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    value.Ticks.ToString();
                }
            }
        }

        /// <summary>
        /// True if commissioning will be done automatically.
        /// </summary>
        public bool CommissionAutomatically
        {
            // Reports false regardless of any value assigned, because the setter keeps nothing.
            get
            {
                return false;
            }
            set
            {
            }
        }

        /// <summary>
        /// Gets the link id for this segment.
        /// </summary>
        ushort IFdaDevice.LinkId
        {
            get { return m_linkId; }
        }

        /// <summary>
        /// Taken from the parent, so a segment reports its host's value.
        /// </summary>
        string IFdaDevice.LdPdTag
        {
            get { return ((IFdaDevice)this.Parent).LdPdTag; }
        }

        /// <summary>
        /// Gets the operator IP address
        /// </summary>
        System.Net.IPAddress IFdaDevice.OpIpAddr
        {
            // Yields null when the segment has no parent, instead of delegating.
            get { return this.Parent == null ? null : ((IFdaDevice)this.Parent).OpIpAddr; }
        }
        #endregion

        /// <summary>
        /// Gets or sets the revision number of the segment.
        /// </summary>
        internal byte Version
        {
            // Assigned only through this property, for example by Update copying it from a freshly
            // built segment. The constructor leaves it at 0.
            get { return m_version; }
            set { m_version = value; }
        }

        /// <summary>
        /// Hands out the array itself, not a copy. The private setter is used only by Update.
        /// </summary>
        internal byte[] Nodes
        {
            get { return m_nodes; }
            private set { m_nodes = value; }
        }

        /// <summary>
        /// Gets the MIB MVFD for management.
        /// </summary>
        private MibVfd Mibvfd
        {
            get
            {
                // Builds the MibVfd from element [0][0] of this segment's own VFD list the first
                // time it is needed. The lock makes concurrent first calls share a single
                // instance, and later calls reuse it.
                lock (SyncRoot)
                {
                    if (this.mibvfd == null)
                    {
                        Vfd[][] vfdLists = ((IFdaDevice)this).GetVfdList();
                        this.mibvfd = new MibVfd(vfdLists[0][0]);
                    }
                    return mibvfd;
                }
            }
        }

        /// <summary>
        /// For a Device child, first removes the existing child with the same device ID and the
        /// existing child at the same node address, so the new device displaces both. Non-Device
        /// nodes are passed straight to the base class.
        /// </summary>
        internal override void AddChild(Node childNode)
        {
            lock (SyncRoot)
            {
                Device device = childNode as Device;
                if (device == null)
                {
                    base.AddChild(childNode);
                    return;
                }

                // find device with the same id or address, and remove it.
                Device d = this.FindDeviceById(device.DeviceId);
                // The old entry is removed in every case. LiveList gets a Deleted notice only when
                // the old entry is not Equal to the incoming device, so re-adding the same device
                // does not look like a removal.
                if (d != null)
                {
                    RemoveChild(d);
                    if (!device.Equals(d))
                    {
                        LiveList.Instance.Update(d, ChangeType.Deleted);
                    }
                }
                // normally the device with the same id is also with the same address
                d = this.FindDevice(device.Address);
                // Repeated by address, so that a different device already holding the new device's
                // address is also displaced and, unless Equal, announced as deleted.
                if (d != null)
                {
                    RemoveChild(d);
                    if (!device.Equals(d))
                    {
                        LiveList.Instance.Update(d, ChangeType.Deleted);
                    }
                }

                // Device children are appended to ChildrenList directly. base.AddChild is used
                // only for the non-Device case above.
                ChildrenList.Add(childNode);
            }
        }

        /// <summary>
        /// Gets list of VFD provided by this host.
        /// Each VFD is provided as an array, which represents the vfd, its sub vfds and ODs.
        /// </summary>
        /// <returns></returns>
        public Vfd[][] GetVfdList1()
        {
            // Produces the same shape as the interface GetVfdList: an outer array with one inner
            // array holding a single VFD for this segment with index 0. Each call creates new Vfd
            // objects.
            Vfd[][] ret = new Vfd[1][];

            // SM NM
            ret[0] = new Vfd[1];
            ret[0][0] = new Vfd(this, "SM NM VFD", 0);

            return ret;
        }

        /// <summary>
        /// Gets list of VFD provided by this host.
        /// Each VFD is provided as an array, which represents the vfd, its sub vfds and ODs.
        /// </summary>
        /// <returns></returns>
        Vfd[][] IFdaDevice.GetVfdList()
        {
            // Mibvfd reads element [0][0] of this result, so the outer and inner arrays must each
            // keep at least one element.
            Vfd[][] ret = new Vfd[1][];

            // SM NM
            ret[0] = new Vfd[1];
            ret[0][0] = new Vfd(this, "SM NM VFD", 0);

            return ret;
        }

        /// <summary>
        /// Gets the local device information.
        /// </summary>
        /// <returns></returns>
        public LocalDeviceInfo GetDeviceInfo()
        {
            // Collects device information into a LocalDeviceInfo and reports problems through
            // ErrorDescription instead of throwing. This covers a non-local host, a null buffer, a
            // truncated buffer and a FieldbusException from Read; other exception types pass
            // through to the caller.
            LocalDeviceInfo info = new LocalDeviceInfo();
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    info.ErrorDescription = string.Format(
                        "Invalid segment. {0}'s parent is not a local USB FF device in getting device info.", this.Name);
                    return info;
                }

                try
                {
                    // The buffer is decoded at fixed widths: 32 bytes of server revision, 32 bytes
                    // of serial number, one power-flag byte, 32 bytes of stack version and 32
                    // bytes of stack serial number, 129 bytes in all.
                    byte[] buff = Mibvfd.Read(0x80000000u);
                    if (buff != null)
                    {
                        MemoryStream ms = null;
                        BinaryReader br = null;
                        try
                        {
                            ms = new MemoryStream(buff);
                            br = new BinaryReader(ms);
                            br.BaseStream.Position = 0;

                            // Trim() removes whitespace only, so NUL padding inside a 32-byte
                            // field stays in the string. ReadBytes returns fewer bytes instead of
                            // throwing when the buffer runs out.
                            info.HseServerRevision = Encoding.UTF8.GetString(br.ReadBytes(32)).Trim();
                            info.DeviceSerialNumber = Encoding.UTF8.GetString(br.ReadBytes(32)).Trim();
                            // Only the first decoded serial number is cached; later calls refresh
                            // info but never overwrite m_serialNumber. Even a buffer too short for
                            // the remaining fields caches the serial number before ReadByte fails.
                            if (m_serialNumber == null)
                            {
                                m_serialNumber = info.DeviceSerialNumber;
                            }
                            // Any nonzero byte means power was detected. On a short buffer this
                            // ReadByte is the first read that throws EndOfStreamException. A
                            // 40-byte buffer, for example, yields an 8-byte serial number and then
                            // an error in ErrorDescription.
                            info.DetectedPowerProvided = br.ReadByte() != 0;
                            info.HostStackVersion = Encoding.UTF8.GetString(br.ReadBytes(32)).Trim();
                            info.HostStackSerialNumber = Encoding.UTF8.GetString(br.ReadBytes(32)).Trim();
                        }
                        catch (EndOfStreamException eose)
                        {
                            // EndOfStreamException derives from IOException, so it is matched here
                            // first. The next clause handles any other stream error.
                            info.ErrorDescription = eose.Message;
                        }
                        catch (IOException ioe)
                        {
                            info.ErrorDescription = ioe.Message;
                        }
                        finally
                        {
                            // Closes the reader and then the stream. The null checks cover a
                            // failure while constructing either one.
                            if (br != null)
                            {
                                br.Close();
                            }
                            if (ms != null)
                            {
                                ms.Close();
                            }
                        }
                    }
                    else
                    {
                        info.ErrorDescription = "Failed reading the segment " + this.Name + " information.";
                    }
                }
                catch (FieldbusException fe)
                {
                    info.ErrorDescription = fe.Message;
                }
            }
            return info;
        }

        /// <summary>
        /// Reads the node byte and the device ID from the same index as UpdateInit. It updates the
        /// cached node address as a side effect but only returns the device ID, leaving m_deviceId
        /// unchanged. It returns an empty string for a non-local host, a null buffer or a
        /// FieldbusException, which is logged. An empty buffer makes ReadByte throw
        /// EndOfStreamException, which is not caught here.
        /// </summary>
        public string Get_Details()
        {
            string deviceId;

            deviceId = "";
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    deviceId = "";
                    return deviceId;
                }

                try
                {
                    byte[] buff = Mibvfd.Read(0x80000002u);
                    if (buff != null)
                    {
                        MemoryStream ms = null;
                        BinaryReader br = null;
                        try
                        {
                            ms = new MemoryStream(buff);
                            br = new BinaryReader(ms);
                            br.BaseStream.Position = 0;

                            m_node = br.ReadByte();
                            deviceId = Encoding.UTF8.GetString(br.ReadBytes(32)).Trim();
                        }
                        finally
                        {
                            if (br != null)
                            {
                                br.Close();
                            }
                            if (ms != null)
                            {
                                ms.Close();
                            }
                        }
                    }
                    return deviceId;
                }
                catch (FieldbusException ex)
                {
                    Logger.LogMsg(LogLevel.Error, "Segment update initial values has FieldbusException exception:" + ex.Message);
                    return deviceId;
                }
            }
        }


        /// <summary>
        /// Update initial values of Segment
        /// </summary>
        internal void UpdateInit()
        {
            // Gives a freshly constructed segment its node address and device ID from the device.
            // Until this or the Address setter runs, Address is 0 and the address-gated methods
            // throw. Non-local hosts are skipped silently, and a null buffer leaves both fields
            // unchanged.
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    return;
                }

                try
                {
                    byte[] buff = Mibvfd.Read(0x80000002u);
                    if (buff != null)
                    {
                        MemoryStream ms = null;
                        BinaryReader br = null;
                        try
                        {
                            ms = new MemoryStream(buff);
                            br = new BinaryReader(ms);
                            br.BaseStream.Position = 0;

                            // Layout: one node byte followed by a 32-byte device ID field, whose
                            // surrounding whitespace is trimmed.
                            m_node = br.ReadByte();
                            m_deviceId = Encoding.UTF8.GetString(br.ReadBytes(32)).Trim();
                        }
                        finally
                        {
                            if (br != null)
                            {
                                br.Close();
                            }
                            if (ms != null)
                            {
                                ms.Close();
                            }
                        }
                    }
                    return;
                }
                catch (FieldbusException fe)
                {
                    // Read failures are logged and swallowed, so a caller cannot tell from this
                    // method whether the fields were refreshed.
                    Logger.LogMsg(LogLevel.Error, "Segment update initial values has FieldbusException exception:" + fe.Message);
                    return;
                }
            }
        }

        /// <summary>
        /// Gets the current LAS.
        /// </summary>
        /// <returns><code>0</code> for no LAS</returns>
        public int GetCurrentLAS()
        {
            // Reads a single byte from the device and returns 0 when Read gives no buffer. Unlike
            // GetDeviceInfo, it throws for a non-local host, and a FieldbusException from Read
            // propagates. An empty buffer makes ReadByte throw EndOfStreamException.
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    throw new NotSupportedException(string.Format(
                        "Invalid segment. {0}'s parent is not a local USB FF device in getting current LAS.",
                        this.Name));
                }

                int currentLAS = 0;

                byte[] buff = Mibvfd.Read(0x80000001u);
                if (buff != null)
                {
                    MemoryStream ms = null;
                    BinaryReader br = null;
                    try
                    {
                        ms = new MemoryStream(buff);
                        br = new BinaryReader(ms);
                        br.BaseStream.Position = 0;

                        currentLAS = br.ReadByte();
                    }
                    finally
                    {
                        if (br != null)
                        {
                            br.Close();
                        }
                        if (ms != null)
                        {
                            ms.Close();
                        }
                    }
                }

                return currentLAS;
            }
        }

        /// <summary>
        /// Gets the fieldbus statistics of this node.
        /// </summary>
        /// <returns></returns>
        public DiagnosticsEntry[] GetFieldbusStatistic()
        {
            // The fieldbus and serial statistics share one decoder and one clear routine and
            // differ only in the index passed: 0x80000003 here and 0x80000004 for the serial
            // variants.
            lock (SyncRoot)
            {
                return GetStatisticData(0x80000003u);
            }
        }

        /// <summary>
        /// Clears fieldbus statistic.
        /// </summary>
        public void ClearFieldbusStatistic()
        {
            // Clearing writes an empty payload to the same index that GetFieldbusStatistic reads.
            lock (SyncRoot)
            {
                ClearStatistic(0x80000003u);
            }
        }

        /// <summary>
        /// Gets Serial Statistic
        /// </summary>
        /// <returns></returns>
        public DiagnosticsEntry[] GetSerialStatistic()
        {
            lock (SyncRoot)
            {
                return GetStatisticData(0x80000004u);
            }
        }

        /// <summary>
        /// Serial counterpart of ClearFieldbusStatistic. It writes an empty payload to the serial
        /// statistics index under the same lock.
        /// </summary>
        public void ClearSerialStatistic()
        {
            lock (SyncRoot)
            {
                ClearStatistic(0x80000004u);
            }
        }

        /// <summary>
        /// Decodes a length-prefixed list of statistics. It takes no lock itself; every caller
        /// already holds SyncRoot. It needs a local host and a nonzero address, and returns null
        /// when Read gives no buffer.
        /// </summary>
        private DiagnosticsEntry[] GetStatisticData(uint index)
        {
            if (!((Host)this.Parent).IsLocal)
            {
                throw new NotSupportedException(string.Format(
                       "Invalid segment. {0}'s parent is not a local USB FF device in getting statistic data.",
                       this.Name));
            }
            if (this.Address == 0)
            {
                // not configured yet
                throw new FieldbusException(string.Format(
                    "Failed to get segment statistic. {0} is not initialized.", this.Name));
            }
            DiagnosticsEntry[] statisticsEntries = null;

            byte[] buff = Mibvfd.Read(index);
            if (buff != null)
            {
                MemoryStream ms = null;
                BinaryReader br = null;
                try
                {
                    ms = new MemoryStream(buff);
                    br = new BinaryReader(ms);

                    br.BaseStream.Position = 0;
                    // All counts and lengths are big-endian in the buffer and are converted with
                    // NetworkToHostOrder. Layout: a 32-bit entry count, then per entry a 16-bit
                    // name length, the UTF-8 name, a 32-bit value count and, per value, a 16-bit
                    // length and UTF-8 text.
                    int number = IPAddress.NetworkToHostOrder(br.ReadInt32());
                    statisticsEntries = new DiagnosticsEntry[number];
                    // Worked example: the bytes 00 00 00 01, 00 02 'A' 'B', 00 00 00 01, 00 01 'x'
                    // decode to one entry named AB whose values are [x].
                    for (int i = 0; i < number; i++)
                    {
                        // The length is read unsigned, byte-swapped as a short and cast back,
                        // which keeps lengths above 32767 intact. For example, the bytes 80 00
                        // give 32768.
                        ushort nameSize = (ushort)(IPAddress.NetworkToHostOrder((short)br.ReadUInt16()));
                        string statisticsName = Encoding.UTF8.GetString(br.ReadBytes(nameSize));
                        int subStrNum = IPAddress.NetworkToHostOrder(br.ReadInt32());
                        string[] values = new string[subStrNum];
                        for (int j = 0; j < subStrNum; j++)
                        {
                            ushort size = (ushort)(IPAddress.NetworkToHostOrder((short)br.ReadUInt16()));
                            values[j] = Encoding.UTF8.GetString(br.ReadBytes(size));
                        }
                        statisticsEntries[i] = new DiagnosticsEntry(statisticsName, values);
                    }
                }
                finally
                {
                    if (br != null)
                    {
                        br.Close();
                    }

                    if (ms != null)
                    {
                        ms.Close();
                    }
                }
            }
            return statisticsEntries;
        }

        /// <summary>
        /// Applies the same local-host and address checks as the read path. The write itself is
        /// delegated to MibVfd with a zero-length buffer, and its failures are not caught here.
        /// </summary>
        private void ClearStatistic(uint index)
        {
            if (!((Host)this.Parent).IsLocal)
            {
                throw new NotSupportedException(string.Format(
                "Invalid segment. {0}'s parent is not a local USB FF device in clearing statistic.",
                this.Name));
            }

            if (this.Address == 0)
            {
                // not configured yet
                throw new FieldbusException(string.Format(
                    "Failed to clear segment statistic. {0} is not initialized.", this.Name));
            }
            Mibvfd.Write(index, new byte[0]);
        }

        /// <summary>
        /// Get MME Wire Statistics of the Segment, it includes Segment and Nodes.
        /// </summary>
        /// <returns></returns>
        public MMeWireStatistics[] GetMmeWireStatistics()
        {
            // The MibVfd accessors from here on share one pattern. They check for a local host and
            // a nonzero address before taking the lock, then delegate to MibVfd while holding it.
            // The result is whatever MibVfd returns.
            if (!((Host)this.Parent).IsLocal)
            {
                throw new NotSupportedException(string.Format(
                    "Invalid segment. {0}'s parent is not a local USB FF device in getting MME Wire Statistics.",
                    this.Name));
            }
            if (this.Address == 0)
            {
                // not configured yet
                throw new FieldbusException(string.Format(
                    "Failed to get segment MME Wire Statistics. {0} is not initialized.", this.Name));
            }

            lock (SyncRoot)
            {
                return Mibvfd.GetMmeWireStatistics();
            }
        }

        /// <summary>
        /// Get DLME Basic Info of the Segment.
        /// </summary>
        /// <returns></returns>
        public object[] GetDlmeBasicInfo()
        {
            // Same gating as GetMmeWireStatistics. The object array is produced entirely by
            // MibVfd.
            if (!((Host)this.Parent).IsLocal)
            {
                throw new NotSupportedException(string.Format(
                    "Invalid segment. {0}'s parent is not a local USB FF device in getting DLME Basic Info.",
                    this.Name));
            }
            if (this.Address == 0)
            {
                // not configured yet
                throw new FieldbusException(string.Format(
                    "Failed to get segment DLME Basic Info. {0} is not initialized.", this.Name));
            }

            lock (SyncRoot)
            {
                return Mibvfd.GetDlmeBasicInfo();
            }
        }

        /// <summary>
        /// Gets DLME Link Master Info of the segment.
        /// </summary>
        /// <returns></returns>
        public object[] GetDlmeLinkMasterInfo()
        {
            // Same gating as GetMmeWireStatistics. The returned object array comes straight from
            // MibVfd.
            if (!((Host)this.Parent).IsLocal)
            {
                throw new NotSupportedException(string.Format(
                    "Invalid segment. {0}'s parent is not a local USB FF device in getting DLME Link Master Info.",
                    this.Name));
            }
            if (this.Address == 0)
            {
                // not configured yet
                throw new FieldbusException(string.Format(
                    "Failed to get segment DLME Link Master Info. {0} is not initialized.", this.Name));
            }

            lock (SyncRoot)
            {
                return Mibvfd.GetDlmeLinkMasterInfo();
            }
        }

        /// <summary>
        /// Gets DLME Eelement [DLME Start OD Index] of the segment.
        /// For E-CF version 2.x
        /// </summary>
        /// <returns></returns>
        [CLSCompliant(false)]
        public ushort GetDLMEStartOD()
        {
            // Unlike the neighbouring accessors, it performs no local-host or address check before
            // building or using the MibVfd.
            lock (SyncRoot)
            {
                return Mibvfd.GetStartOD();
            }
        }

        /// <summary>
        /// Gets DLME Sub Index 46 of Configured Link Settings of the segment.
        /// For E-CF version 2.x
        /// </summary>
        /// <returns></returns>
        /// 
        public object[] GetT1T2T3()
        {
            // Same local-host and address gating as the other DLME accessors. The returned object
            // array comes directly from MibVfd.
            if (!((Host)this.Parent).IsLocal)
            {
                throw new NotSupportedException(string.Format(
                    "Invalid segment. {0}'s parent is not a local USB FF device in getting T1, T2, and T3.",
                    this.Name));
            }
            if (this.Address == 0)
            {
                // not configured yet
                throw new FieldbusException(string.Format(
                    "Failed to get segment T1, T2, and T3. {0} is not initialized.", this.Name));
            }

            lock (SyncRoot)
            {
                return Mibvfd.GetT1T2T3();
            }
        }
        /// <summary>
        /// Gets Current clock time
        /// </summary>
        /// <returns></returns>
        /// 
        public DateTime GetCurrentTime()
        {
            // Same gating as the DLME accessors. The clock value is taken from MibVfd, not from
            // the local machine.
            if (!((Host)this.Parent).IsLocal)
            {
                throw new NotSupportedException(string.Format(
                    "Invalid segment. {0}'s parent is not a local USB FF device in getting curretn time.",
                    this.Name));
            }
            if (this.Address == 0)
            {
                // not configured yet
                throw new FieldbusException(string.Format(
                    "Failed to get curretn time. {0} is not initialized.", this.Name));
            }

            lock (SyncRoot)
            {
                return Mibvfd.GetCurrentTime();
            }
        }

        /// <summary>
        /// Get configured link settings of the Segment.
        /// </summary>
        /// <returns></returns>
        public object[] GetConfiguredLinkSettings()
        {
            // Same gating as the other accessors. The link settings array is produced by MibVfd.
            if (!((Host)this.Parent).IsLocal)
            {
                throw new NotSupportedException(string.Format(
                    "Invalid segment. {0}'s parent is not a local USB FF device in getting configured link settings.",
                    this.Name));
            }
            if (this.Address == 0)
            {
                // not configured yet
                throw new FieldbusException(string.Format(
                    "Failed to get segment configured link settings. {0} is not initialized.", this.Name));
            }

            lock (SyncRoot)
            {
                return Mibvfd.GetConfiguredLinkSettings();
            }
        }

        /// <summary>
        /// Checks if the segment Network Parameters can be set.
        /// </summary>
        /// <returns></returns>
        public bool CanSetNetworkParameters()
        {
            // Network parameters may be written only when the host is local, the address is
            // configured and the device reports this segment as the current LAS. With Address
            // 0x10, a LAS byte of 0x10 returns true and 0x14 returns false. A missing buffer gives
            // LAS 0, which never matches because Address is nonzero here. Exceptions from
            // GetCurrentLAS propagate.
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal || this.Address == 0)
                {
                    return false;
                }

                int las = GetCurrentLAS();
                return (las == this.Address);
            }
        }

        /// <summary>
        /// Gets Node Address configuration.
        /// </summary>
        /// <returns></returns>
        public int GetNodeAddress()
        {
            // Asks Cfg770 for the configured address and does not read the cached m_node.
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to get Node Address, {0}' parent is not a Local Host.", this.Name));
                }

                return Cfg770.GetNodeAddress(this.SerialNumber);
            }
        }

        /// <summary>
        /// Sets Node Address configuration.
        /// </summary>
        /// <param name="nodeAddress">Node address to be set.</param>
        /// <returns></returns>
        public CmdResult SetNodeAddress(int nodeAddress)
        {
            // Unlike the Address setter, it returns the CmdResult instead of throwing on failure,
            // and it never updates m_node. Address keeps its old value until UpdateInit or
            // Get_Details reads it back.
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to get Node Address, {0}' parent is not a Local Host.", this.Name));
                }

                return Cfg770.SetNodeAddress(this.SerialNumber, nodeAddress);
            }
        }

        /// <summary>
        /// Gets IsLinkMaster configuration.
        /// </summary>
        /// <returns></returns>
        public bool IsLinkMaster()
        {
            // Configuration getters such as this one need only a local host. They require neither
            // a configured address nor LAS ownership.
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to Is Link Master, {0}' parent is not a Local Host.", this.Name));
                }

                return Cfg770.IsLinkMaster(this.SerialNumber);
            }
        }

        /// <summary>
        /// Sets Link Master configuration.
        /// </summary>
        /// <param name="enable">enable or disable configuration.</param>
        public void SetLinkMaster(bool enable)
        {
            // Requires a local host and a nonzero address, but not LAS ownership as the
            // network-parameter setters do. The result of the Cfg770 call is not returned.
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to set Link Master, {0}' parent is not a Local Host.", this.Name));
                }

                if (this.Address == 0)
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to set Link Master, {0}'s Address is not initialized.", this.Name));
                }

                Cfg770.SetLinkMaster(this.SerialNumber, enable);
            }
        }

        /// <summary>
        /// Gets IsPowerSegment configuration.
        /// </summary>
        /// <returns></returns>
        public bool IsPowerSegment()
        {
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to Is Power Segment, {0}' parent is not a Local Host.", this.Name));
                }

                return Cfg770.IsPowerSegment(this.SerialNumber);
            }
        }

        /// <summary>
        /// Sets Power Segment configuration,
        /// SetPowerSegment(true) means that the 770 is providing power, so it must be configured as a Power Segment. 
        /// SetPowerSegment(false) means that a Power Supply is providing power, so it must be configured as a NonPowerSegment.
        /// </summary>
        /// <param name="enable">enable or disable configuration.</param>
        /// <returns></returns>
        public CmdResult SetPowerSegment(bool enable)
        {
            // Reads the device info first and passes it, including any ErrorDescription, to Cfg770
            // along with the serial number and name. If that read left the serial number uncached,
            // SerialNumber reads again and throws FieldbusException when the second read also
            // reports an error.
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to set Power Segment, {0}' parent is not a Local Host.", this.Name));
                }

                LocalDeviceInfo info = GetDeviceInfo();
                return Cfg770.SetPowerSegment(info, this.SerialNumber, this.Name, enable);
            }
        }

        /// <summary>
        /// Gets Primary Time Master configuration.
        /// </summary>
        /// <returns></returns>
        public int GetPrimaryTimeMaster()
        {
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to get Primary Time Master, {0}' parent is not a Local Host.", this.Name));
                }

                return Cfg770.GetPrimaryTimeMaster(this.SerialNumber);
            }
        }

        /// <summary>
        /// Sets Primary Time Master configuration.
        /// </summary>
        /// <param name="nodeAddress"></param>
        public void SetPrimaryTimeMaster(int nodeAddress)
        {
            // Network-parameter setters use CanSetNetworkParameters as their only gate. That gate
            // already covers the local-host and address checks, so these setters throw
            // NotSupportedException whenever this segment is not the current LAS.
            lock (SyncRoot)
            {
                if (!CanSetNetworkParameters())
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to set Primary Time Master, not supported for Segment {0}.", this.Name));
                }
                Cfg770.SetPrimaryTimeMaster(this.SerialNumber, nodeAddress);
            }
        }

        /// <summary>
        /// Gets Clock Sync Interval configuration.
        /// </summary>
        /// <returns></returns>
        public int GetClockSyncInterval()
        {
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to get Clock Sync Interval, {0}' parent is not a Local Host.", this.Name));
                }

                return Cfg770.GetClockSyncInterval(this.SerialNumber);
            }
        }

        /// <summary>
        /// Sets Clock Sync Interval configuration.
        /// </summary>
        /// <param name="interval"></param>
        public void SetClockSyncInterval(int interval)
        {
            // Same LAS gate as SetPrimaryTimeMaster. Nothing from the Cfg770 call is returned to
            // the caller.
            lock (SyncRoot)
            {
                if (!CanSetNetworkParameters())
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to set Clock Sync Interval, not supported for Segment {0}.", this.Name));
                }
                Cfg770.SetClockSyncInterval(this.SerialNumber, interval);
            }
        }

        /// <summary>
        /// Gets FirstUnpolledNode configuration.
        /// </summary>
        /// <returns></returns>
        public int GetFirstUnpolledNode()
        {
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to get First Unpolled Node, {0}' parent is not a Local Host.", this.Name));
                }

                return Cfg770.GetFirstUnpolledNode(this.SerialNumber);
            }
        }

        /// <summary>
        /// Sets First Unpolled Node configuration.
        /// </summary>
        /// <param name="node"></param>
        public void SetFirstUnpolledNode(int node)
        {
            // Same LAS gate. The configured value is written through Cfg770 and no result is
            // returned.
            lock (SyncRoot)
            {
                if (!CanSetNetworkParameters())
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to set First Unpolled Node, not supported for Segment {0}.", this.Name));
                }
                Cfg770.SetFirstUnpolledNode(this.SerialNumber, node);
            }
        }

        /// <summary>
        /// Gets Number Of Unpolled Nodes configuration.
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfUnpolledNodes()
        {
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to get Number Of Unpolled Nodes, {0}' parent is not a Local Host.", this.Name));
                }

                return Cfg770.GetNumberOfUnpolledNodes(this.SerialNumber);
            }
        }

        /// <summary>
        /// Sets Number Of Unpolled Nodes configuration.
        /// </summary>
        /// <param name="nodes"></param>
        public void SetNumberOfUnpolledNodes(int nodes)
        {
            // Same LAS gate. This variant writes the value without restarting the server.
            lock (SyncRoot)
            {
                if (!CanSetNetworkParameters())
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to set Number Of Unpolled Nodes, not supported for Segment {0}.", this.Name));
                }
                Cfg770.SetNumberOfUnpolledNodes(this.SerialNumber, nodes);
            }
        }

        /// <summary>
        /// If the value differs from the configured value, sets it and restarts the server.
        /// Setting NumberOfUnpolledNodes needs a restart, else the server will hang up.
        /// </summary>
        /// <param name="value"></param>
        public void SetNumberOfUnpolledNodesNRestartServer(int value)
        {
            // Compares with the configured value first, so the server restarts only when the value
            // actually changes; repeating a call with the same value does nothing. It applies
            // neither the local-host check nor the LAS gate used by SetNumberOfUnpolledNodes.
            lock (SyncRoot)
            {
                int configuredValue = Cfg770.GetNumberOfUnpolledNodes(this.SerialNumber);
                if (configuredValue != value)
                {
                    Cfg770.SetNumberOfUnpolledNodes(this.SerialNumber, value);
                    Cfg770.Restart770Server();
                }
            }
        }
        /// <summary>
        /// Gets Slot Time configuration.
        /// </summary>
        /// <returns></returns>
        public int GetSlotTime()
        {
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to get Slot Time, {0}' parent is not a Local Host.", this.Name));
                }

                return Cfg770.GetSlotTime(this.SerialNumber);
            }
        }

        /// <summary>
        /// Sets Slot Time configuration.
        /// </summary>
        /// <param name="slotTime"></param>
        public void SetSlotTime(int slotTime)
        {
            // Same LAS gate as the other network-parameter setters.
            lock (SyncRoot)
            {
                if (!CanSetNetworkParameters())
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to set Slot Time, not supported for Segment {0}.", this.Name));
                }
                Cfg770.SetSlotTime(this.SerialNumber, slotTime);
            }
        }

        /// <summary>
        /// Gets Max. Response Delay configuration.
        /// </summary>
        /// <returns></returns>
        public int GetMaxResponseDelay()
        {
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to get Maximum Response Delay, {0}' parent is not a Local Host.", this.Name));
                }

                return Cfg770.GetMaxResponseDelay(this.SerialNumber);
            }
        }

        /// <summary>
        /// Sets Max. Response Delay configuration.
        /// </summary>
        /// <param name="maxResponse"></param>
        public void SetMaxResponseDelay(int maxResponse)
        {
            lock (SyncRoot)
            {
                if (!CanSetNetworkParameters())
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to set Maximum Response Delay, not supported for Segment {0}.", this.Name));
                }
                Cfg770.SetMaxResponseDelay(this.SerialNumber, maxResponse);
            }
        }

        /// <summary>
        /// Gets Per DLPDU PhlOverhead configuration.
        /// </summary>
        /// <returns></returns>
        public int GetPerDlpduPhlOverhead()
        {
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to get Per DLPDU_PHL Overhead, {0}' parent is not a Local Host.", this.Name));
                }

                return Cfg770.GetPerDlpduPhlOverhead(this.SerialNumber);
            }
        }

        /// <summary>
        /// Sets Per_DLPDU Phl Overhead configuration.
        /// </summary>
        /// <param name="perDlpduPhlOverhead"></param>
        public void SetPerDlpduPhlOverhead(int perDlpduPhlOverhead)
        {
            lock (SyncRoot)
            {
                if (!CanSetNetworkParameters())
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to set Maximum Response Delay, not supported for Segment {0}.", this.Name));
                }
                Cfg770.SetPerDlpduPhlOverhead(this.SerialNumber, perDlpduPhlOverhead);
            }
        }

        /// <summary>
        /// Gets Min. Inter PDU Delay configuration.
        /// </summary>
        /// <returns></returns>
        public int GetMinInterPduDelay()
        {
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to get Minimum Inter PDUD Delay, {0}' parent is not a Local Host.", this.Name));
                }

                return Cfg770.GetMinInterPduDelay(this.SerialNumber);
            }
        }

        /// <summary>
        /// Sets Min Inter PDU Delay configuration.
        /// </summary>
        /// <param name="minInterPduDelay"></param>
        public void SetMinInterPduDelay(int minInterPduDelay)
        {
            lock (SyncRoot)
            {
                if (!CanSetNetworkParameters())
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to set Minimum Inter PDUD Delay, not supported for Segment {0}.", this.Name));
                }
                Cfg770.SetMinInterPduDelay(this.SerialNumber, minInterPduDelay);
            }
        }

        /// <summary>
        /// Gets Bus Parameters configuration.
        /// </summary>
        /// <returns></returns>
        public BusParameters GetBusParameters()
        {
            // Returns Cfg770's configuration object as it is. Only the local-host check applies.
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to get Bus Parameters, {0}' parent is not a Local Host.", this.Name));
                }

                return Cfg770.GetBusParameters(this.SerialNumber);
            }
        }

        /// <summary>
        /// Sets Bus Parameters configuration.
        /// </summary>
        /// <param name="bparams"></param>
        /// <returns></returns>
        public CmdResult SetBusParameters(BusParameters bparams)
        {
            // A non-LAS segment throws, while a write that Cfg770 rejects is reported by the
            // returned CmdResult.
            lock (SyncRoot)
            {
                if (!CanSetNetworkParameters())
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to set Bus Parameters, not supported for Segment {0}.", this.Name));
                }
                return Cfg770.SetBusParameters(this.SerialNumber, bparams);
            }
        }

        /// <summary>
        /// Sets configuration to default.
        /// </summary>
        /// <returns></returns>
        public CmdResult SetDefaultNetworkParameters()
        {
            // Passes the same LAS gate as SetCfgToDefault, and the two differ only in the Cfg770
            // call they make.
            lock (SyncRoot)
            {
                if (!CanSetNetworkParameters())
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to set default Network Parameters, not supported for Segment {0}.", this.Name));
                }
                return Cfg770.SetDefaultNetworkParameters(this.SerialNumber);
            }
        }

        /// <summary>
        /// Sets configuration to default.
        /// </summary>
        /// <returns></returns>
        public CmdResult SetCfgToDefault()
        {
            // Same LAS gate as SetDefaultNetworkParameters. The CmdResult from Cfg770 is returned
            // unchanged.
            lock (SyncRoot)
            {
                if (!CanSetNetworkParameters())
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to set configuration to default, not supported for Segment {0}.", this.Name));
                }
                return Cfg770.SetCfgToDefault(this.SerialNumber);
            }
        }

        /// <summary>
        /// Lists all node addresses between 0x11 and 0xF7 that are available for Field Devices.
        /// </summary>
        /// <returns></returns>
        public byte[] GetAvailableDeviceNodeAddresses()
        {
            // Both public variants start the scan at 17, which is 0x11.
            return GetAvailableNodeAddresses((byte)17);
        }

        /// <summary>
        /// Lists all node addresses between 0x11 and 0xF7 that are available.
        /// </summary>
        /// <returns></returns>
        public byte[] GetAvailableNodeAddresses()
        {
            return GetAvailableNodeAddresses((byte)17);
        }

        /// <summary>
        /// Gets available node addresses which are 
        /// larger than or equal to the from.
        /// </summary>
        /// <param name="from"></param>
        /// <returns></returns>
        private byte[] GetAvailableNodeAddresses(byte from)
        {
            // Returns free addresses in two ranges on either side of the unpolled window: from the
            // from argument up to the first unpolled node, and from the end of the window up to
            // 0xF7. An address is free when it is neither this segment's address nor any child
            // device's address. With from 0x11, first 0x20 and count 0x10, the candidates are
            // 0x11-0x1F and 0x30-0xF7, minus occupied ones.
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to get available device node addresses, {0}' parent is not a Local Host.", this.Name));
                }

                if (this.Address == 0)
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to get available device node addresses, {0}'s Address is not initialized.", this.Name));
                }

                // The first byte is the first unpolled node and the second is the number of
                // unpolled nodes. A null result is turned into a FieldbusException.
                byte[] unpolledNodesInfo = Mibvfd.GetUnpolledNodesInfo();
                if (unpolledNodesInfo == null)
                {
                    throw new FieldbusException(string.Format(
                        "Failed to get {0}'s unpolled nodes information.", this.Name));
                }
                Device[] devices = this.GetDevices();

                byte first = unpolledNodesInfo[0];
                byte last = (byte)(unpolledNodesInfo[0] + unpolledNodesInfo[1]);
                List<byte> available = new List<byte>();

                // GetDevices returns null rather than an empty array when there are no children,
                // so the count defaults to 0.
                int deviceCount = 0;
                if (devices != null)
                {
                    deviceCount = devices.Length;
                }

                bool isAvailable;
                // The loop stops before reaching first, so the first unpolled node is never
                // offered.
                for (byte i = from; i != first; i++)
                {
                    isAvailable = true;
                    if (this.Address != i)
                    {
                        for (int j = 0; j < deviceCount; j++)
                        {
                            if (devices[j].Address == i)
                            {
                                isAvailable = false;
                                break;
                            }
                        }
                        if (isAvailable)
                        {
                            available.Add(i);
                        }
                    }
                }
                // last, the first address after the unpolled window, is offered itself. The loop
                // checks up to 0xF7 inclusive and stops when i reaches 0xF8.
                for (byte i = last; i <= 0xF7; i++)
                {
                    isAvailable = true;
                    if (this.Address != i)
                    {
                        for (int j = 0; j < deviceCount; j++)
                        {
                            if (devices[j].Address == i)
                            {
                                isAvailable = false;
                                break;
                            }
                        }
                        if (isAvailable)
                        {
                            available.Add(i);
                        }
                    }
                }

                // The lower range comes first, each in ascending order, because addresses are
                // appended in scan order.
                byte[] ret = new byte[available.Count];
                available.CopyTo(ret);
                return ret;
            }
        }

        /// <summary>
        /// In Subclause 12.2.4 of FF-831, four default addresses have been reserved for
        /// replacement purposes: 0xF8-0xFB.
        /// This function checks if default node addresses are available.
        /// </summary>
        public bool IsDefaultNodeAddressesAvailable()
        {
            // Counts how many default addresses are occupied by this segment or its devices, using
            // Cfg770.IsDefaultAddress, and reports availability while fewer than four are taken.
            // With the segment on a normal address and two devices on default addresses, the count
            // is 2 and the result is true. A fourth occupant makes it false.
            lock (SyncRoot)
            {
                if (!((Host)this.Parent).IsLocal)
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to check available default node addresses, {0}' parent is not a Local Host.", this.Name));
                }

                if (this.Address == 0)
                {
                    throw new NotSupportedException(string.Format(
                        "Failed to check available default node addresses, {0}'s Address is not initialized.", this.Name));
                }

                Device[] devices = this.GetDevices();
                int defaultAddresses = 0;
                if (Cfg770.IsDefaultAddress(this.Address))
                {
                    defaultAddresses++;
                }

                if (devices != null)
                {
                    for (int i = 0; i < devices.Length; i++)
                    {
                        if (Cfg770.IsDefaultAddress(devices[i].Address))
                        {
                            defaultAddresses++;
                        }
                    }
                }
                return (defaultAddresses < 4);
            }
        }

        /// <summary>
        /// abortNotify()
        /// </summary>
        /// <param name="childName"></param>
        /// <param name="locallyGenerated"></param>
        /// <param name="identifier"></param>
        /// <param name="reason"></param>
        /// <param name="detail"></param>
        void IFdaDevice.abortNotify(string childName, bool locallyGenerated, int identifier, int reason, string detail)
        {
            // Only logs the notification at debug level. No state changes and no child is removed.
            Logger.LogMsg(LogLevel.Debug, String.Format("Segment received Abort notify, aborted child:{0}  locallyGenerated:{1} identifier:{2} detail:{3}\n",
                     new object[] {childName, locallyGenerated.ToString(), identifier.ToString(), detail }));
        }

        /// <summary>
        /// Hands out the version array itself. It is replaced only together with Nodes, in Update.
        /// </summary>
        internal byte[] H1VersNo
        {
            get { return m_h1VersNo; }
            private set { m_h1VersNo = value; }
        }

        /// <summary>
        /// Finds the first index whose node address equals n and returns the version byte at that
        /// index, or 0 when n is not listed. The loop bound uses H1VersNo's length, which matches
        /// Nodes because the constructor and Update build and replace the two arrays together.
        /// </summary>
        internal byte GetH1NodeVersNo(byte n)
        {
            lock (SyncRoot)
            {
                for (int i = 0; i < this.H1VersNo.Length; i++)
                {
                    if (this.Nodes[i] == n)
                    {
                        return this.H1VersNo[i];
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Checks if a node is up to date.
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        internal bool IsNodeUpToDate(byte node)
        {
            // True only if a child device exists at that address and its Version equals the
            // version listed for the node.
            lock (SyncRoot)
            {
                Device d = this.FindDevice(node);
                return d != null && d.Version == GetH1NodeVersNo(node);
            }
        }

        /// <summary>
        /// Delegates to AddChild, so an existing device with the same ID or address is replaced
        /// and, unless Equal, announced as deleted.
        /// </summary>
        internal void AddDevice(Device d)
        {
            lock (SyncRoot)
            {
                this.AddChild(d);
            }
        }

        /// <summary>
        /// Returns a copy of the children taken under the lock, so callers can iterate it while the
        /// list changes. It returns null, not an empty array, when there are no children, and the
        /// callers in this class check for that.
        /// </summary>
        internal Device[] GetDevices()
        {
            Device[] ret = null;
            lock (SyncRoot)
            {
                if (this.ChildrenList.Count > 0)
                {
                    ret = new Device[this.ChildrenList.Count];
                    ChildrenList.CopyTo(ret, 0);
                }
            }
            return ret;
        }

        /// <summary>
        /// Updates segment info.
        /// </summary>
        /// <param name="seg"></param>
        internal Device[] Update(Segment seg)
        {
            // Takes over the version, node list and per-node versions from a newly built segment.
            // It then prunes the devices whose address is no longer listed and returns them. The
            // arrays are assigned by reference, so this segment and seg share them. Link ID,
            // address, device ID and name keep their current values.
            lock (SyncRoot)
            {
                this.Version = seg.Version;
                this.Nodes = seg.Nodes;
                this.H1VersNo = seg.H1VersNo;

                return this.RemoveDeletedDevices();
            }
        }

        /// <summary>
        /// Removes deleted devices, return the removed devices.
        /// </summary>
        private Device[] RemoveDeletedDevices()
        {
            // Find deleted devices
            List<Device> removedList = new List<Device>();
            // Takes no lock of its own; Update calls it while holding SyncRoot. Returns null when
            // there are no children, and otherwise an array that may be empty. Example: with Nodes
            // {0x14, 0x16} and devices at 0x14 and 0x15, the device at 0x15 is removed and
            // returned.
            Device[] devices = this.GetDevices();
            if (devices == null)
            {
                return null;
            }

            byte address;
            for (int i = 0; i < devices.Length; i++)
            {
                bool found = false;
                // The device address is narrowed to a byte so it can be compared directly with the
                // byte entries of Nodes.
                address = (byte)devices[i].Address;
                for (int j = 0; j < this.Nodes.Length; j++)
                {
                    if (address == this.Nodes[j])
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    this.RemoveChild(devices[i]);
                    removedList.Add(devices[i]);
                }
            }
            Device[] ret = new Device[removedList.Count];
            removedList.CopyTo(ret);
            return ret;
        }

        /// <summary>
        /// Gets list of outdated devices.
        /// </summary>
        /// <returns></returns>
        internal byte[] GetOutdatedDevices()
        {
            // Lists each node address from the node list whose device is missing or has a
            // different version. With Nodes {0x14, 0x16}, versions {2, 5}, a device at 0x14 with
            // version 2 and none at 0x16, the result is [0x16]. Devices at addresses outside the
            // node list are never reported, because only Nodes is scanned.
            lock (SyncRoot)
            {
                List<byte> addresses = new List<byte>();

                Device d;
                for (int i = 0; i < Nodes.Length; i++)
                {
                    d = this.FindDevice(Nodes[i]);
                    if (d == null || d.Version != H1VersNo[i])
                    {
                        addresses.Add(Nodes[i]);
                    }
                }
                byte[] ret = new byte[addresses.Count];
                addresses.CopyTo(ret, 0);

                return ret;
            }
        }

        /// <summary>
        /// Linear search by device ID using string equality. The first match wins, and null is
        /// returned when none matches or there are no children.
        /// </summary>
        internal Device GetDevice(string Id)
        {
            lock (SyncRoot)
            {
                Node[] devices = this.GetChildren();
                if (devices != null)
                {
                    for (int i = 0; i < devices.Length; i++)
                    {
                        if (((IPhysicalDevice)devices[i]).DeviceId == Id)
                        {
                            return (Device)devices[i];
                        }
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Gets device with specified address.
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public Device FindDevice(int address)
        {
            // Linear search over the children by node address. It returns the first match or null,
            // and AddChild uses it to find the device that a new one displaces.
            lock (SyncRoot)
            {
                Node[] devices = this.GetChildren();
                if (devices != null)
                {
                    for (int i = 0; i < devices.Length; i++)
                    {
                        if (((IPhysicalDevice)devices[i]).Address == address)
                        {
                            return (Device)devices[i];
                        }
                    }
                }
            }

            return null;
        }

        #region Override Object Members
        /// <summary>
        /// Returns string describing this instance.
        /// </summary>
        /// <returns>Returns string describing this instance.</returns>
        public override string ToString()
        {
            // Uses the cached Address, so a segment reports Node=0 until its address has been
            // filled in.
            return "Segment, LinkId=" + ((IFdaDevice)this).LinkId + ", Node=" + this.Address + ", PD Tag=" + this.Name + ", deviceId=" + this.DeviceId;
        }

        /// <summary>
        /// Checks if this instance is equal to obj.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Two segments are equal when link ID, node address, device ID and name all match.
            // Version and the node and version lists are not compared.
            Segment Sgmt = obj as Segment;

            if (Sgmt == null) return false;

            return (
                ((IFdaDevice)Sgmt).LinkId == ((IFdaDevice)this).LinkId &&
                Sgmt.Address == this.Address &&
                Sgmt.DeviceId.Equals(this.DeviceId) &&
                Sgmt.Name.Equals(this.Name)
                );
        }

        /// <summary>
        /// serves as a hash function for a particular type.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Combines the link ID, address and name, all of which Equals also compares, so equal
            // segments hash alike. Because Address changes through UpdateInit, Get_Details and the
            // Address setter, the hash of a segment changes with it.
            return ((IFdaDevice)this).LinkId + this.Address + this.Name.GetHashCode();
        }

        #endregion
    }

}
