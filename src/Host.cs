/*
 * Represents a remote HSE node built from an SM annunciation message and kept as a child of the
 * Fieldbus root. The constructor copies the announced fields and unpacks each H1 link's id and
 * version. Update later refreshes these from a newer Host built the same way and removes child
 * segments whose links are no longer announced. ContainsLink, IsLinkUpToDate and
 * GetOutdatedSegments compare the announced link versions with each child Segment's Version to
 * find links that need reloading. GetSession finds or opens this node's FMS session, and the
 * static IncludeLocal and IncludeNetwork switches ask the live list to refresh when they change.
 */
using System;
using System.Collections.Generic;

namespace Velledex.FoundationFieldbus
{
    /// <summary>
    /// The Host is an object which represents a remote node on the same FOUNDATON Fieldbus network.  A Remote node may be an HSE Controller
    /// such as a FOUNDATION Fieldbus Linking Device (LD) or a FOUNDATION Fieldbus Interface Device and may
    /// have sub ordinate H1 LD Nodes with sub-ordinate H1 devices.
    /// </summary>
    public class Host : Node, IPhysicalDevice, IFdaDevice
    {
        /// <summary>
        /// Guards the two static include switches and LocalHost. The per-instance SyncRoot guards
        /// the link data and child lookups.
        /// </summary>
        private static object staticLock = new Object();
        object SyncRoot = new Object();

        /// <summary>
        /// By default, the local machine's host is included and hosts on other machines are not.
        /// </summary>
        static bool bIncludeLocal = true;
        static bool bIncludeNetwork = false;
        bool m_bIsLocal;

        ushort m_linkId;
        byte m_node;
        string m_deviceId;
        System.Net.IPAddress m_OpIp; 
        uint m_hseRepeatTime;
        ushort m_maxDeviceIndex;
        uint m_annuncVersionNo;
        uint m_hseVersionNo;
        ushort m_deviceIndex;
        byte m_smkState;
        byte m_deviceType;
        /// <summary>
        /// These are parallel arrays: m_h1LinkIds[i] and m_h1VersNo[i] describe the same announced
        /// H1 link.
        /// </summary>
        ushort[] m_h1LinkIds;
        byte[] m_h1VersNo;

        /// <summary>
        /// Passes the PD tag as the node name, together with the Fieldbus root, to Node.
        /// </summary>
        internal Host(SmAnnunciation sma)
            : base(sma.PdTag, Fieldbus.Instance)
        {
            m_linkId = sma.getLinkId();
            m_node = sma.getNode();

            // Only an annunciation with link id 0 and node 0 can become a Host. Anything else
            // throws ArgumentException, showing the FDA address in hex.
            if (((IFdaDevice)this).LinkId != 0 || Address != 0)
            {
                throw new ArgumentException(String.Format("Can not create host from Annunciation message, fda: 0x{0:X2}.", sma.getFdaAddress()));
            }

            m_hseRepeatTime = sma.HseRepeatTime;
            m_deviceId = sma.DeviceId;
            m_OpIp = sma.GetOpIpAddr();
            m_deviceIndex = sma.DeviceIndex;
            m_smkState = sma.SmkState;
            m_deviceType = sma.DeviceType;
            m_annuncVersionNo = sma.AnnunVersNum;
            m_hseVersionNo = sma.HseDeviceVersNum;
            m_maxDeviceIndex = sma.MaxDeviceIndex;

            uint[] h1 = sma.VersionNumber;
            m_h1LinkIds = new ushort[h1.Length];
            m_h1VersNo = new byte[h1.Length];
            for (int i = 0; i < h1.Length; i++)
            {
                // Each uint packs one link: the high 16 bits are the link id and the low 8 bits
                // the version, while bits 8 to 15 are dropped. For example, 0x00120305 gives link
                // 0x0012 and version 0x05.
                m_h1LinkIds[i] = (ushort)(h1[i] >> 16);
                m_h1VersNo[i] = (byte)h1[i];
            }

            string hostName = System.Net.Dns.GetHostName();
            // The host counts as local when the machine's DNS host name equals the PD tag,
            // ignoring case.
            if (String.Compare(hostName, (sma.PdTag), true) == 0)
                m_bIsLocal = true; 
        }

        public int Address
        {
            get { return m_node; }
            // The address comes only from the annunciation, so setting it always throws.
            set { throw new NotSupportedException("Can not set Host Address."); }
        }

        #region IFdaDevice Members

        ushort IFdaDevice.LinkId
        {
            get { return m_linkId; }
        }

        Vfd[][] IFdaDevice.GetVfdList()
        {
            // Host itself exposes no VFD list, and it ignores abort notices.
            return null;
        }

        void IFdaDevice.abortNotify(string childName, bool locallyGenerated, int identifier, int reason, string detail)
        {
        }

        #endregion

        public string DeviceId
        {
            get { return m_deviceId; }
        }

        System.Net.IPAddress IFdaDevice.OpIpAddr
        {
            get { return m_OpIp; }
        }

        string IFdaDevice.LdPdTag
        {
            get { return base.Name; }
        }

        public int HseRepeatTime
        {
            get { return (int)m_hseRepeatTime; }
            internal set { m_hseRepeatTime = (uint)value; }
        }

        internal ushort MaxDeviceIndex
        {
            get { return m_maxDeviceIndex; }
            set { m_maxDeviceIndex = value; }
        }

        internal uint AnnuncVersionNo
        {
            get { return m_annuncVersionNo; }
            set { m_annuncVersionNo = value; }
        }

        internal uint HseVersionNo
        {
            get { return m_hseVersionNo; }
            private set { m_hseVersionNo = value; }
        }

        internal ushort DeviceIndex
        {
            get { return m_deviceIndex; }
            private set { m_deviceIndex = value; }
        }

        internal byte SmkState
        {
            get { return m_smkState; }
            private set { m_smkState = value; }
        }

        internal byte DeviceType
        {
            get { return m_deviceType; }
            private set { m_deviceType = value; }
        }

        internal ushort[] H1LinkIds
        {
            get { return m_h1LinkIds; }
            private set { m_h1LinkIds = value; }
        }

        internal byte[] H1LinkVersNo
        {
            get { return m_h1VersNo; }
            private set { m_h1VersNo = value; }
        }

        /// <summary>
        /// A linear search over the announced link ids.
        /// </summary>
        internal bool ContainsLink(ushort linkId)
        {
            lock (SyncRoot)
            {
                for (int i = 0; i < H1LinkIds.Length; i++)
                {
                    if (H1LinkIds[i] == linkId)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the version paired with linkId, or 0 when that link is not announced.
        /// </summary>
        internal byte GetH1LinkVersNo(ushort linkId)
        {
            lock (SyncRoot)
            {
                for (int i = 0; i < H1LinkVersNo.Length; i++)
                {
                    if (H1LinkIds[i] == linkId)
                        return H1LinkVersNo[i];
                }
            }
            return 0;
        }


        internal bool IsLinkUpToDate(ushort linkId)
        {
            lock (SyncRoot)
            {
                Segment seg = GetSegment(linkId);
                // Returns false when no child segment exists for the link, or when that segment's
                // Version differs from the announced one.
                return (seg != null) && seg.Version == GetH1LinkVersNo(linkId);
            }
        }

        internal void AddSegment(Segment seg)
        {
            AddChild(seg);
        }

        /// <summary>
        /// Copies the children to an array under the lock and returns the first whose link id
        /// matches, or null. Every child is treated as a Segment.
        /// </summary>
        internal Segment GetSegment(ushort linkId)
        {
            Segment[] children = null;
            lock (SyncRoot)
            {
                if (ChildrenList.Count > 0)
                {
                    children = new Segment[ChildrenList.Count];
                    ChildrenList.CopyTo(children, 0);
                }

                if (children != null)
                {
                    for (int i = 0; i < children.Length; i++)
                    {
                        if (((IFdaDevice)children[i]).LinkId == linkId)
                            return children[i];
                    }
                }
            }
            return null;
        }

        internal Segment[] GetSegments()
        {
            Segment[] children = null;

            lock (SyncRoot)
            {
                if (ChildrenList.Count > 0)
                {
                    children = new Segment[ChildrenList.Count];
                    ChildrenList.CopyTo(children, 0);
                }
            }
            // Returns null, not an empty array, when the host has no children.
            return children;
        }

        /// <summary>
        /// ld is a Host newly built from a later annunciation. Only the announced state is copied,
        /// not the name, device id, link id or node. Returns the segments removed because their
        /// links vanished.
        /// </summary>
        internal Segment[] Update(Host ld)
        {
            lock (SyncRoot)
            {
                AnnuncVersionNo = ld.AnnuncVersionNo;
                HseVersionNo = ld.HseVersionNo;
                DeviceIndex = ld.DeviceIndex;
                SmkState = ld.SmkState;
                DeviceType = ld.DeviceType;
                HseRepeatTime = ld.HseRepeatTime;
                MaxDeviceIndex = ld.MaxDeviceIndex;
                m_OpIp = ((IFdaDevice)ld).OpIpAddr;
                H1LinkIds = ld.H1LinkIds;
                H1LinkVersNo = ld.H1LinkVersNo;
                return RemoveDeletedSegments();
            }
        }

        /// <summary>
        /// Returns null when there were no segments at all, and an empty array when none were
        /// removed. For example, with children on links 1 and 3 and links [1, 2] announced, the
        /// segment on link 3 is removed and returned.
        /// </summary>
        private Segment[] RemoveDeletedSegments()
        {
            List<Segment> deletedSegments = new List<Segment>();
            Segment[] segments = GetSegments();

            if (segments == null || segments.Length == 0)
            {
                return null;
            }

            for (int i = 0; i < segments.Length; i++)
            {
                bool found = false;
                IFdaDevice s = segments[i];
                ushort linkId = s.LinkId;
                for (int j = 0; j < H1LinkIds.Length; j++)
                {
                    if (linkId == H1LinkIds[j])
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    RemoveChild(segments[i]);
                    deletedSegments.Add(segments[i]);
                }
            }
            Segment[] ss = new Segment[deletedSegments.Count];
            deletedSegments.CopyTo(ss);
            return ss;
        }

        /// <summary>
        /// Lists the links that need reloading: announced links with no segment or with a stale
        /// version. For example, links [1, 2] at versions [3, 4], with only a segment on link 1 at
        /// version 3, give [2].
        /// </summary>
        internal ushort[] GetOutdatedSegments()
        {
            lock (SyncRoot)
            {
                List<ushort> ls = new List<ushort>();

                for (int j = 0; j < H1LinkIds.Length; j++)
                {
                    Segment s = GetSegment(H1LinkIds[j]);
                    if (s == null || s.Version != H1LinkVersNo[j])
                    {
                        ls.Add(H1LinkIds[j]);
                    }
                }

                ushort[] sls = new ushort[ls.Count];
                ls.CopyTo(sls, 0);
                return sls;
            }
        }

        internal Session GetSession()
        {
            Session session = FMSServices.Instance.FindSession(Name);
            // Reuses the FMS session named after this host, or else opens one to the announced OP
            // IP address. The result is null when opening fails.
            return (session != null) ? session : FMSServices.Instance.CreateSession(((IFdaDevice)this).OpIpAddr, Name);
        }

        /// <summary>
        /// Controls whether the Local machine is included in the list.
        /// </summary>
        static public bool IncludeLocal
        {
            get { return bIncludeLocal; }
            set
            {
                lock (staticLock)
                {
                    // The live list is refreshed only when the value actually changes, and it
                    // happens while staticLock is held.
                    if (bIncludeLocal != value)
                    {
                        bIncludeLocal = value;
                        Velledex.FoundationFieldbus.LiveList.Instance.UpdateLocalHost();
                    }
                }
            }
        }

        /// <summary>
        /// Controls whether Hosts on other machines are included in the list.
        /// </summary>
        static public bool IncludeNetwork
        {
            get { return bIncludeNetwork; }
            set
            {
                lock (staticLock)
                {
                    if (bIncludeNetwork != value)
                    {
                        bIncludeNetwork = value;
                        Velledex.FoundationFieldbus.LiveList.Instance.UpdateNetworkHosts();
                    }
                }
            }
        }

        /// <summary>
        /// If true, this Host is on the local machine.
        /// </summary>
        public bool IsLocal
        {
            get { return m_bIsLocal; }
        }

        /// <summary>
        /// Returns the Host object for the local machine.
        /// </summary>
        static public Host LocalHost()
        {
            lock (staticLock)
            {
                // Returns the first root child marked local, or null; each child is cast to Host.
                Node[] childNodes = Fieldbus.Instance.GetChildren();
                if (childNodes != null)
                {
                    for (int i = 0; i < childNodes.Length; i++)
                    {
                        Host ld = (Host)childNodes[i];
                        if (ld.IsLocal)
                            return ld;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a string representation of this object
        /// </summary>
        /// <returns>String value</returns>
        public override string ToString()
        {
            return "Device, LinkId=" + ((IFdaDevice)this).LinkId
                + ", Node=" + Address
                + ", PD Tag=" + Name
                + ", deviceId=" + DeviceId;
        }

        public override bool Equals(Object obj)
        {
            // If parameter is null or not the same type, return false.
            Host host = obj as Host;
            if (host == null)
                return false;

            // Two hosts are equal when link id, address, device id and name all match. The hash
            // uses a subset of these fields, so equal hosts get equal hashes.
            return ((((IFdaDevice)host).LinkId == ((IFdaDevice)this).LinkId)
                && (host.Address.Equals(Address))
                && (host.DeviceId.Equals(DeviceId))
                && (host.Name.Equals(Name)));
        }

        public override int GetHashCode()
        {
            return ((IFdaDevice)this).LinkId + Address + Name.GetHashCode();
        }
    }
}
