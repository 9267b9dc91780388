using System.Collections.ObjectModel;
using System.Threading;

namespace Velledex.FoundationFieldbus
{
    /// <summary>
    /// A Virtual Field Device (VFD) of a field device or of a segment's interface: the FMS client object,
    /// reached through the FDA session of its host.
    /// </summary>
    public class Vfd : Node
    {
        private const uint MIB_VFD_TYPE = 1;
        private const byte MIB_CONNECT_OPTION = 2;
        private const byte FBAP_CONNECT_OPTION = 3;

        private IFdaDevice device;
        private uint fdaAddr;
        private bool isMib;
        private volatile bool open;
        private bool blocksRead;
        /// <summary>
        /// Guards block reading, Open, Close and the find-or-add of parameters.
        /// </summary>
        private object SyncRoot = new object();

        /// <summary>
        /// The MIB VFD of a field device or of a segment's interface.
        /// </summary>
        internal Vfd(IFdaDevice parent, string tag, ushort selector)
            : base(tag, (Node)parent)
        {
            Init(parent, MIB_VFD_TYPE, selector);
        }

        /// <summary>
        /// A VFD of the device's VFD list; vfdType is its VFD_REF (1 = MIB VFD).
        /// </summary>
        internal Vfd(Device parent, string tag, uint vfdType, ushort selector)
            : base(tag, parent)
        {
            Init(parent, vfdType, selector);
        }

        private void Init(IFdaDevice parent, uint vfdType, ushort selector)
        {
            device = parent;
            isMib = (vfdType == MIB_VFD_TYPE);
            // Link id in bits 16 to 31, the low byte of the device address in bits 8 to 15, the
            // low byte of the selector in bits 0 to 7. For example, link 0x1234, address 0x20 and
            // selector 0x05 give 0x12342005, whose Id is "12342005". The cast throws
            // InvalidCastException for a parent that is not an IPhysicalDevice.
            fdaAddr = ((uint)parent.LinkId << 16) | (uint)((((IPhysicalDevice)parent).Address & 0xff) << 8) | (uint)(selector & 0xff);
        }

        /// <summary>
        /// True for a management information base VFD.
        /// </summary>
        public bool IsMib
        {
            get { return isMib; }
        }

        /// <summary>
        /// True for a function block application VFD.
        /// </summary>
        public bool IsFbap
        {
            get { return !isMib; }
        }

        /// <summary>
        /// Unique within the host's session: the FDA address in hex.
        /// </summary>
        internal string Id
        {
            get { return fdaAddr.ToString("X8"); }
        }

        internal uint getFdaAddress()
        {
            return fdaAddr;
        }

        /// <summary>
        /// The blocks of a function block application VFD, read from its directory on first access.
        /// </summary>
        public override ReadOnlyCollection<Node> Children
        {
            get
            {
                lock (SyncRoot)
                {
                    // Blocks are read only while the device is alive. If the read throws,
                    // blocksRead stays false and the next access tries again.
                    if (IsFbap && !blocksRead && LiveList.IsAlive())
                    {
                        ReadBlocks();
                        blocksRead = true;
                    }
                }
                return base.Children;
            }
        }

        /// <summary>
        /// Reads the FF-890 directory: a header of 5 Unsigned16 values, then numbered entries of two values,
        /// first the composite list references (resource, transducer, function blocks), then one entry a block.
        /// </summary>
        private void ReadBlocks()
        {
            // Drops children left by an earlier failed attempt, so a retry does not add blocks
            // twice.
            RemoveAllChildren();
            Open();
            // The directory is the whole object, subindex 0, at the first index of the static OD,
            // as given by the description of index 0.
            byte[] dir = Read(new Od(GetOd(0, false, false), false).getFirstIndexSOD(), 0);
            BlockType[] types = { BlockType.Resource, BlockType.Transducer, BlockType.Function };
            // Header value 3 is the entry number of the first composite list reference. Header
            // value 4 is the number of references, of which at most three are used.
            int firstReference = DirectoryValue(dir, 3);
            for (int i = 0; i < DirectoryValue(dir, 4) && i < types.Length; i++)
            {
                int firstEntry = DirectoryEntry(dir, firstReference + i, 0);
                int count = DirectoryEntry(dir, firstReference + i, 1);
                // Each reference entry gives the entry number of its first block and the count of
                // blocks.
                for (int j = 0; j < count; j++)
                {
                    uint blockIndex = (uint)DirectoryEntry(dir, firstEntry + j, 0);
                    // Each block object is read whole, with subindex 0.
                    AddChild(new Block(this, blockIndex, types[i], Read(blockIndex, 0)));
                }
            }
        }

        private static int DirectoryEntry(byte[] dir, int entry, int value)
        {
            // Entry numbers start at 1. Entry e, value v is directory value 5 + 2(e - 1) + v. For
            // example, entry 3, value 1 is value 10, at bytes 20 and 21. An entry past the end of
            // the data throws IndexOutOfRangeException.
            return DirectoryValue(dir, 5 + 2 * (entry - 1) + value);
        }

        private static int DirectoryValue(byte[] dir, int n)
        {
            // A big-endian Unsigned16 at bytes 2n and 2n + 1.
            return (dir[2 * n] << 8) | dir[2 * n + 1];
        }

        #region FMS services

        private Session FindSession()
        {
            Host host = (Host)GetAncestor(typeof(Host));
            return (host == null) ? null : FMSServices.Instance.FindSession(host.Name);
        }

        private Session GetSession()
        {
            Host host = (Host)GetAncestor(typeof(Host));
            Session session = (host == null) ? null : host.GetSession();
            if (session == null)
                throw new FieldbusException(string.Format("No FDA session for VFD {0}.", Name));
            return session;
        }

        private FdaMsg Send(FdaMsg req)
        {
            req.setFdaAddress(fdaAddr);
            bool success;
            // The success flag is not used. Each caller checks the reply with ValidateFdaResponse
            // instead.
            return GetSession().SendMsg(req, out success);
        }

        /// <summary>
        /// Opens the VFD with an FMS Initiate, unless it is open.
        /// </summary>
        internal bool Open()
        {
            lock (SyncRoot)
            {
                if (open)
                    return true;

                FmsInitReq req = new FmsInitReq();
                req.ConnectOption = isMib ? MIB_CONNECT_OPTION : FBAP_CONNECT_OPTION;
                req.PdTag = ((Node)device).Name;
                FdaMsg rsp = Send(req);
                Utilities.ValidateFdaResponse(rsp, typeof(FmsInitRsp), "Initiate");

                // Set only after a validated Initiate reply, so a refused Initiate leaves the VFD
                // closed and the next Open tries again.
                open = true;
                GetSession().AddVfd(this);
                return true;
            }
        }

        /// <summary>
        /// Closes the VFD with an FMS Abort, when it is open.
        /// </summary>
        internal void Close()
        {
            // Unlocked check of the volatile flag. It is checked again under the lock, since
            // another thread may close the VFD in between.
            if (!open)
                return;

            lock (SyncRoot)
            {
                if (!open)
                    return;

                // Marked closed even when there is no session. In that case no Abort is sent.
                open = false;
                // FindSession, unlike GetSession, gives null rather than throwing, so Close works
                // without a session.
                Session session = FindSession();
                if (session != null)
                {
                    FmsAbort abort = new FmsAbort();
                    abort.setFdaAddress(fdaAddr);
                    bool success;
                    session.SendMsg(abort, out success);
                    session.RemoveVfd(this);
                }
            }
        }

        internal byte[] Read(uint index)
        {
            FmsReadReq req = new FmsReadReq();
            req.Index = index;
            FdaMsg rsp = Send(req);
            Utilities.ValidateFdaResponse(rsp, typeof(FmsReadRsp), "Read");
            return ((FmsReadRsp)rsp).Data;
        }

        /// <summary>
        /// Reads one element of an object, or the whole object with subindex 0.
        /// </summary>
        internal byte[] Read(uint index, uint subindex)
        {
            FmsReadWithSubindexReq req = new FmsReadWithSubindexReq();
            req.Index = index;
            req.Subindex = subindex;
            FdaMsg rsp = Send(req);
            Utilities.ValidateFdaResponse(rsp, typeof(FmsReadWithSubindexRsp), "Read with subindex");
            return ((FmsReadWithSubindexRsp)rsp).Data;
        }

        internal void Write(uint index, byte[] data)
        {
            FmsWriteReq req = new FmsWriteReq();
            req.Index = index;
            req.Data = data;
            Utilities.ValidateFdaResponse(Send(req), typeof(FmsWriteRsp), "Write");
        }

        internal void Write(uint index, uint subindex, byte[] data)
        {
            FmsWriteWithSubindexReq req = new FmsWriteWithSubindexReq();
            req.Index = index;
            req.Subindex = subindex;
            req.Data = data;
            Utilities.ValidateFdaResponse(Send(req), typeof(FmsWriteWithSubindexRsp), "Write with subindex");
        }

        /// <summary>
        /// The description of one object, as received: it starts with the object's 2-byte index.
        /// </summary>
        internal byte[] GetOd(uint index, bool allAttributes, bool startIndexFlag)
        {
            FmsGetOdReq req = new FmsGetOdReq();
            req.Index = index;
            req.AllAttributes = allAttributes;
            req.StartIndexFlag = startIndexFlag;
            FdaMsg rsp = Send(req);
            Utilities.ValidateFdaResponse(rsp, typeof(FmsGetOdRsp), "Get OD");
            return ((FmsGetOdRsp)rsp).Descriptions;
        }

        /// <summary>
        /// The description of one object without its index; opens the VFD if needed.
        /// </summary>
        internal byte[] ReadObject(int index, bool longFormat)
        {
            Open();
            byte[] description = GetOd((uint)index, longFormat, false);
            // A description shorter than 2 bytes gives a negative length, and the array allocation
            // throws OverflowException.
            byte[] ret = new byte[description.Length - 2];
            System.Array.Copy(description, 2, ret, 0, ret.Length);
            return ret;
        }

        #endregion

        #region Parameters

        private Node FindParameter(int index)
        {
            Node[] kids = GetChildren();
            if (kids != null)
            {
                for (int i = 0; i < kids.Length; i++)
                {
                    IFdaParameter p = kids[i] as IFdaParameter;
                    if (p != null && p.Index == index)
                        return kids[i];
                }
            }
            return null;
        }

        internal Parameter GetParameter(string name, int index, int size, ParameterType type)
        {
            lock (SyncRoot)
            {
                // Found by index alone. The name, size and type of an existing parameter are not
                // compared. The lock keeps two callers from adding two parameters for one index.
                Parameter p = FindParameter(index) as Parameter;
                if (p == null)
                {
                    p = new Parameter(this, name, index, 0, (sbyte)size, type);
                    AddChild(p);
                }
                return p;
            }
        }

        internal ParameterRecord GetParameterRecord(int index, ushort dataType)
        {
            lock (SyncRoot)
            {
                ParameterRecord p = FindParameter(index) as ParameterRecord;
                if (p == null)
                {
                    p = new ParameterRecord(this, "", index, dataType);
                    AddChild(p);
                }
                return p;
            }
        }

        #endregion

        #region Aborts

        // Both run on the FDA reader thread, which must not wait for the device's lock: a call may hold it
        // while it waits for a reply that only this thread delivers. The device is notified from the thread pool.

        /// <summary>
        /// An FMS Abort from the server for this VFD.
        /// </summary>
        internal void processFdaRequest(FdaMsg req)
        {
            FmsAbort abort = req as FmsAbort;
            // Requests other than FmsAbort are ignored.
            if (abort == null)
                return;

            // Written without the lock, as required above.
            open = false;
            Session session = FindSession();
            if (session != null)
                session.RemoveVfd(this);
            ThreadPool.QueueUserWorkItem(delegate { device.abortNotify(Name, false, abort.Identifier, abort.Reason, abort.Detail); });
        }

        /// <summary>
        /// The session of this VFD went down.
        /// </summary>
        internal void Abort(int reason, int identifier, string detail)
        {
            open = false;
            // Abort takes reason before identifier, while abortNotify takes identifier before
            // reason.
            ThreadPool.QueueUserWorkItem(delegate { device.abortNotify(Name, true, identifier, reason, detail); });
        }

        #endregion
    }
}
