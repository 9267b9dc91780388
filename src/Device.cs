using System;
using System.Net;
using System.Collections.ObjectModel;
using System.Threading;
using System.IO;

namespace Velledex.FoundationFieldbus
{
	/// <summary>
	/// Foundation Fieldbus device class provides methods and accessors to control
	/// a physical device on a Foundation Fieldbus Segment.
	/// </summary>	
	public class Device : Node, IPhysicalDevice, IFdaDevice
	{
        private const int  DEV_MAX_WAITS    = 10;
        private const int  DEV_WAIT_TIMEOUT = 5000;
        public  int        waitCount;

		/// <summary>
		/// Time when Device is heard through SM_Announce
		/// </summary>
		public DateTime HeardTime;
		/// <summary>
		/// Synchronization object.
		/// </summary>
		private object SyncRoot		= new object();
        /// <summary>
        /// Synchronization object.
        /// </summary>
        private object CommLock     = new object();

		/// <summary>
		/// Link Id
		/// </summary>
		private ushort m_linkId;

		/// <summary>
		/// Node address.
		/// </summary>
		private byte m_node;
		/// <summary>
		/// Device Id.
		/// </summary>
		private string m_deviceId;
		/// <summary>
		/// Device Signature.
		/// </summary>
		private DeviceSignature m_signature;

		/// <summary>
		/// Device class.
		/// </summary>
        private string m_class = "";

		/// <summary>
		/// The subindex (of the index) that the first FBAP is expected in.
		/// </summary>
		private const int SMIB_VFD_LIST_SUBINDEX = 4;

		/// <summary>
		/// Version number of the Device
		/// </summary>
		private byte m_version;


        /// <summary>
        /// Array of all arrays of objects returned from MIB FMA Read subindex 
        /// #0 starting from address of smib_number_of_sub_entries plus
        /// 2 bytes for the number of VFD Lists plus the first byte of the first
        /// VFD List list (which is the number of entries index in that first list)
        /// and ending at the first index in the arrat equal to the value of the first value 
        /// following the number of arrays of VFD Lists.
        /// </summary>
        private Vfd[][] vfds;

        /// <summary>
        /// Internal constructor
        /// </summary>
        /// <param name="sma">Secure Management Annunciation message.</param>
        /// <param name="parent"></param>
        internal Device (SmAnnunciation sma, Segment parent) : base(sma.PdTag, parent)
        {
            // Link id and node must be stored before the check below, because that check reads
            // them back through LinkId and Address.
            this.m_linkId = sma.getLinkId();
            this.m_node = sma.getNode();
            this.m_deviceId = sma.DeviceId;

            // A zero link id or a zero node address rejects the announcement, so no Device object
            // is ever built with either one.
            if ((((IFdaDevice)this).LinkId == 0) || (Address == 0)) 
                throw new ArgumentException(String.Format("Can not create Device from Annuncication message, FDA Address (hex): 0x{0:X2}", sma.getFdaAddress())); 
        }

            /// <summary>
		/// The children of Node.
		/// </summary>
		/// <value>Array of children that this Device contains.</value>
		public override ReadOnlyCollection<Node> Children
		{
			get
			{
                // Note that we only call this to get the vfd list if we are connected.
				if (LiveList.IsAlive() && vfds == null)
				{
                    ((IFdaDevice)this).GetVfdList();
				}
                return base.Children;
			}
		}

        /// <summary>
        /// To check whether a device has a device description or not.
        /// </summary>
        /// <returns>True or false.</returns>
        public bool HasDeviceDescription
        { 
            get { return (this == null); } 
        }

        #region IPhysicalDevice Members

		/// <summary>
		/// Provides physical device's Node address.
		/// Sets and maintains permanently a new device Node address in both device and device proxy.
		/// Note: When you setting an existing device to a new node address, the acting device object
		/// (the reference object in the FbusManager) will be deleted and re-created after the device performes re-login
        /// to the segment successfully.
        /// While setting device object address during commissioning, the acting device object will 
        /// be deleted and re-created before the device performs re-login process.
		/// </summary>
		/// <value>Device's node address as an integer.</value>
		/// <exception cref="FieldbusException">
		/// If physical device is not present or a device on the bus failes to respond.</exception>
        public int Address
        {
            get { return m_node; }
            set
            {
                lock (SyncRoot)
                {
                    // SetAddress is called first, so m_node changes only when the call returns
                    // without throwing. The (byte) cast keeps the low eight bits; for example, 300
                    // becomes 44 and 256 becomes 0. Taking SyncRoot again inside SetAddress works
                    // because Monitor locks are re-entrant.
                    SetAddress((byte)value);
                    m_node = (byte)value;
                }
            }
        }
		
		/// <summary>
		/// Returns a string containing uniquely identified Device Id.
		/// </summary>
		public string DeviceId			{ get { return m_deviceId; } }

		/// <summary>
		/// Clear Node address of this device and maintains it permanently in both device and device proxy.
		/// Note: The acting device object (the reference object in the FbusManager) will be deleted and re-created 
		/// after the device re-login to the segment successfully.
		/// </summary>
		/// <exception cref="FieldbusException">
		/// If it does not receive the poll response from the target device after running out all of
		/// service retries. 
		/// </exception>
		public void ClearAddress()
		{
            lock (SyncRoot)
            {
                SMServices.Instance.ClearAddress(this);
            }
		}

		/// <summary>
        /// Sets and permanently stores the device Node (temporary) address, device will re-login with the 
        /// segment using the new Node address.
        /// Note: After Setting the Node address to a new address, the acting device object (the reference object in the 
        /// FbusManager) will be deleted and re-created after the device becomes "alive" again.
        /// If no response is received from the device indicating that it has been successfully
        /// re-logged onto the segment after all Send retries, a FieldbusException will be thrown
        /// and the device will remain with its default address.
        /// If new address is acceptable by the device, but the new address is the same as the current device address,
        /// device will send a response to the address setting command quickly.
		/// </summary>
		/// <exception cref="FieldbusException">
		/// If it does not receive the poll response from the target device after running out all of
		/// service retries. 
		/// </exception>
        public void SetAddress(byte newAddress)
        {
            lock (SyncRoot)
            {
                SMServices.Instance.SetAddress(this, newAddress);
            }
        }
		
		/// <summary>
        /// Clears device PD Tag temporarily.
        /// The device has to be on line before clear PD tag.
        /// Now we are not allowed to clear PD Tag while the device
        /// is commissioned to DEFAULT Addr (40 - 47). We should
        /// set the device to a different address first.
		/// </summary>
		/// <remarks>
		/// Device re-login operation will be performed manually, using the default address of 247
		/// in order to ensure there is no PD tag for this device.  Message containing this device's serial
		/// number is sent using CI_SET_PD_TAG.
		/// </remarks>
		/// <exception cref="FieldbusException">
		/// If the device is off line or it does not receive the poll response from the target device after running out all of
		/// service retries. 
		/// </exception>
		public void ClearPdTag()
		{
            lock (SyncRoot)
            {
                SMServices.Instance.ClearPdTag(this);
                // The local name is cleared only after the service call returns; if the call
                // throws, Name keeps the old tag.
                SetName("");
            }
		}
		
		/// <summary>
		/// Stores PD tag permanently in device's electronics.
		/// </summary>
		/// <remarks>
		/// When complete, the device will reconnect with the segment using a PD tag that has been read
		/// from this Device's SM_Announce message.
		/// </remarks>
		/// <exception cref="FieldbusException">
		/// If it does not receive the poll response from the target device after running out all of
		/// service retries. 
		/// </exception>
		public void SetPdTag(string pdTag)
		{
            lock (SyncRoot)
            {
                SMServices.Instance.SetPdTag(this, pdTag);
                // Name is updated only after the device accepted the tag, so a failed call leaves
                // Name unchanged.
                SetName(pdTag);
            }
		}

		#endregion


        #region IFdaDevice Members

        /// <summary>
        /// Link Id of this device.
        /// </summary>
        ushort IFdaDevice.LinkId
        {
            get { return m_linkId; }
        }

        /// <summary>
        /// IP address of the operating server that holds this device's segment.
        /// </summary>
        IPAddress IFdaDevice.OpIpAddr
        {
            get
            {
                // The IP address comes from the segment's parent. It is null when the segment has
                // no parent.
                if (Parent.Parent != null)
                    return ((IFdaDevice)Parent.Parent).OpIpAddr;
                return null;
            }
        }

        /// <summary>
        /// PD tag of the linking device.
        /// </summary>
        string IFdaDevice.LdPdTag
        {
            get { return ((IFdaDevice)Parent).LdPdTag; }
        }

        /// <summary>
        /// Version number of the Device.
        /// </summary>
        internal byte Version
        {
            get { return m_version; }
            set
            {
                lock (SyncRoot)
                {
                    m_version = value;
                }
            }
        }

        /// <summary>
        /// Handles an abort notification for a child of this device.
        /// </summary>
        /// <param name="childName"></param>
        /// <param name="locallyGenerated"></param>
        /// <param name="identifier"></param>
        /// <param name="reason"></param>
        /// <param name="detail"></param>
		void IFdaDevice.abortNotify (string childName, bool locallyGenerated, int identifier, int reason, string detail)
		{
            // Aborts for the temporary MIB Vfd that GetVfdList opens and closes are ignored, so
            // they never remove this device's children.
            if (childName.Equals("Bogus MIB VFD Tag"))
                return;
            lock (SyncRoot)
            {
                if ((vfds != null) && ContainChild(childName))
                {
                    // Only remote aborts for a known child drop the children. Locally generated
                    // ones are ignored, and so are aborts that arrive before the VFD list was
                    // loaded.
                    if (!locallyGenerated)
                    {
                        string[] msgstr = { Name, childName, locallyGenerated.ToString(), identifier.ToString(), detail };
                        Logger.LogMsg(LogLevel.Detail, String.Format("Device {0} received Abort notify and removed all vfds and blocks children, aborted child:{1} locallyGenerated:{2} identifier:{3} detail:{4}", msgstr));
                        RemoveAllChildren();
                    }
                }
            }
		}

		/// <summary>
		/// Read VFD Lists that are associated with this Device.
		/// </summary>
		Vfd[][] IFdaDevice.GetVfdList ()
		{
			// The first check runs without the lock so the cached list returns quickly. The second
			// check, inside the lock, stops two threads from both reading the list.
			if (vfds != null)
                return vfds;

            lock (SyncRoot)
			{
                if (vfds != null)
                    return vfds;

                Vfd mib = new Vfd(this, "Bogus MIB VFD Tag", 0);
                bool bStatus = false;

                try
				{
                    // Open the management agent
                    if (mib.Open())
                    {
                        // Object dictionary index 0 gives the first index of the static
                        // dictionary, where the VFD list table is read.
                        byte[] ret = mib.GetOd(0, false, false);

                        // Read pointer to first list element...
						uint listIndex = 0;

						if (ret != null)
						{
							try
							{
								Od dict = new Od(ret, false);
								listIndex		  = dict.getFirstIndexSOD();
								bStatus = true;
							}
							catch (IOException ioe)
							{
                                Logger.LogMsg(LogLevel.Error, "Device get Vfd List has io exception:"+ioe.Message);
							}
							catch (ArgumentException ae)
							{
                                Logger.LogMsg(LogLevel.Error, "Device get Vfd List has argument exception:" + ae.Message);
							}

                            byte[] arrayOfStructs = null;
                            if (bStatus)
                                arrayOfStructs = mib.Read(listIndex, 0);
							if (arrayOfStructs != null)
							{
                                try
                                {
                                    bStatus = readVfdLists(arrayOfStructs, mib);
                                }
                                catch (ArgumentException ae)
                                {
                                    Logger.LogMsg(LogLevel.Error, "Device get Vfd List has exception:" + ae.Message);
                                    bStatus = false;
                                }
							}
						}
					}
                }
                catch (FieldbusException e)
				{
                    Logger.LogMsg(LogLevel.Error, "Function GetVfdList() failed to get VFD list for this device. The exception message :" + e.Message);
                    bStatus = false;
				}
                finally
                {
                    // The temporary MIB Vfd is closed on every path, including failures.
                    mib.Close();
                }
                if (bStatus)
                    return vfds;
                // On any failure, the Vfd children added by a partial read are closed and removed,
                // and vfds is reset so the next access tries again. RemoveAllChildren acts only
                // when vfds is not null, so nothing is removed when the read failed before
                // readVfdLists ran.
                RemoveAllChildren();
                vfds = null;
                return null;
			}
        }

        /// <summary>
        /// Gets list of VFD lists is being used by this device.
        /// List of Vfd lists would be put to the vfds class member.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="mib"></param>
        /// <returns>true or false</returns>
        private bool readVfdLists(byte[] data, Vfd mib)
        {
            if (data == null)
                throw new ArgumentNullException("data", "In device reading Vfd lists.");
            // The header read below needs bytes 24 through 27, so shorter input is rejected before
            // any parsing.
            if (data.Length < 32)
                throw new ArgumentException("Byte array length cannot be less than 32 in device reading Vfd lists.", "data");

            MemoryStream memStream      = null;
            BinaryReader binReader      = null;
            ushort listIndex            = 0;
            ushort numVfds              = 0;
            
            try
            {
                memStream = new MemoryStream(data, 24, 4);
                binReader = new BinaryReader(memStream);
                // Bytes 24–25 hold the first list index and bytes 26–27 hold the list count, both
                // big-endian. Casting through short keeps the bit pattern, so a value such as
                // 0xFFFF comes back as 65535.
                listIndex = (ushort)IPAddress.NetworkToHostOrder((short)binReader.ReadUInt16());
                numVfds = (ushort)IPAddress.NetworkToHostOrder((short)binReader.ReadUInt16());
            }
            catch (IOException e)
            {
                Logger.LogMsg(LogLevel.Error, "Device read Vfd List has IOException. Error: " + e.Message);
                return false;
            }
            finally
            {
                if (binReader != null)
                    binReader.Close();
                if (memStream != null)
                    memStream.Close();
            }

			// Get all associated VFD lists (used to be "applications".
			// Request an 'application' - This is supposed to return multiple VFD List 'tables'.  Now only supports one type (0) of VFD Lists and ignores number_of_list field.
			vfds = new Vfd[numVfds][];

			for (int vfdListNum = 0; vfdListNum < vfds.Length; vfdListNum++)
			{
                byte[] arrayOfStructs= mib.Read((uint)(listIndex + vfdListNum), 0);
                if (arrayOfStructs != null)
				{
					// Lists are stored from the end of the array. With 2 lists, the one at
					// listIndex goes to slot 1 and the one at listIndex + 1 goes to slot 0. A null
					// read does not decrement the count, so the following lists shift one slot up.
					numVfds--;
					// The first list that fails stops the loop. The caller then discards
					// everything read so far.
					if (!(processVfdList(arrayOfStructs, numVfds)))
                        return false;
				}
			}
            return true;
        }

        /// <summary>
        /// Gets array of VFD lists classes to the device class instance.
        /// </summary>
		/// <param name="data"></param>
		/// <param name="index"></param>
        /// <returns>true or false</returns>
		private bool processVfdList(byte[] data, ushort index)
		{
            if (data == null)
			    throw new ArgumentNullException("data", "In device processing Vfd list.");
		    if (data.Length != 36)
			    throw new ArgumentException("Byte array length cannot be less than 32 in device processing Vfd list.", "data");

            bool      status        = false;
            MemoryStream memStream  = null;
            BinaryReader binReader  = null;
            ushort[] vfdIndex       = null;
            uint vfdType;
            string strVfdTag;

            try
            {
                memStream = new MemoryStream(data);
                binReader = new BinaryReader(memStream);
                binReader.BaseStream.Position = 0;
                // Layout: a 4-byte big-endian VFD type, then a 32-byte tag. Any padding bytes stay
                // in the decoded tag and are passed to FindTag as they are.
                vfdType = (uint)IPAddress.NetworkToHostOrder((int)binReader.ReadUInt32());
                byte[] strTagBytes = new byte[32];
                strTagBytes = binReader.ReadBytes(32);
                strVfdTag = System.Text.Encoding.UTF8.GetString(strTagBytes);

                try
                {
                    // A failed tag lookup is only logged. vfdIndex then stays null and this method
                    // returns false.
                    vfdIndex = SMServices.Instance.FindTag(this, strVfdTag);
                }
                catch (FieldbusException e)
                {
                    Logger.LogMsg(LogLevel.Error, "Device process Vfd List has FieldbusException:" + e.Message);
                }
            }
            catch (IOException e)
            {
                Logger.LogMsg(LogLevel.Error, "Device process Vfd List has IOException:" + e.Message);
                return false;
            }
            finally
            {
                if (binReader != null)
                    binReader.Close();
                if (memStream != null)
                    memStream.Close();
            }

            if (vfdIndex != null)
            {
                // Each index returned by FindTag becomes its own Vfd child, sharing the same tag
                // and type.
                vfds[index] = new Vfd[vfdIndex.Length];
                for (int i = 0; i < vfdIndex.Length; i++)
                {
                    vfds[index][i] = new Vfd(this, strVfdTag, vfdType, vfdIndex[i]);
                    AddChild(vfds[index][i]);
                }
                status = true;
            }
            return status;
		}

		/// <summary>
        /// This function will first remove all children from Vfd and then
        /// remoe all children of the device class to get ready for new vfds list
        /// to the device class.
		/// </summary>
		internal override void RemoveAllChildren()
		{
            lock (SyncRoot)
            {
                if (vfds != null)
		        {
			        int cnt = ChildrenList.Count;
			        if (cnt > 0)
			        {
				        // Every child Vfd is closed before the base list is cleared, so no open
				        // Vfd is left without a parent.
				        Vfd[] kids = new Vfd[cnt];
				        ChildrenList.CopyTo(kids, 0);
				        for (int i = 0; i < kids.Length; i++)
					        kids[i].Close();
				        base.RemoveAllChildren();
				        Array.Clear(vfds, 0, cnt);
				        vfds = null;
			        }
		        }
		    }
        }

        internal Block getRB()
        {
            // This returns null when the device has no FBAP VFD. Each read of FbapVfd may load the
            // VFD list.
            if (FbapVfd == null)
                return null;

            lock (SyncRoot)
            {
                int cnt = FbapVfd.Children.Count;
                if (cnt > 0)
                {
                    Block[] kids = new Block[cnt];
                    FbapVfd.Children.CopyTo(kids, 0);
                    // The first resource block found in the FBAP children is returned.
                    for (int i = 0; i < kids.Length; i++)
                        if (kids[i].IsResourceBlock())
                            return kids[i];
                }
            }
            return null;
        }

		#endregion

		#region Device Interface

		/// <summary>
		/// Provides Device Signature which comprise Manufacturer Id, Device Type, Device Revision and 
		/// Device Description Revision.
		/// For devices that have not been commissioned, no device signature can be obtained and
		/// a FieldbusException will be thrown.
		/// </summary>
        /// <value>Device signature of this device.</value>
		/// <exception cref="FieldbusException">
		/// If device is not commissioned.
		/// </exception>
		public DeviceSignature Signature
		{
			get
            {
                // The signature is read from the resource block only for commissioned devices, and
                // only until the read succeeds. Setting it to null makes the next get read it
                // again.
                if ((m_signature == null) && Commissioned)
                {
                    Block rb = getRB();
                    if (rb != null)
                        m_signature = rb.GetDevSignature();
                }
                return m_signature;
            }
            set { m_signature = value; }
		}

        /// <summary>
        /// Provides Device class.
        /// </summary>
        /// <value>device class.</value>
        public string Class
        {
            get { return m_class; }
            set { m_class = value; }
        }

        /// <summary>
        /// See if device is commissioned.
        /// </summary>
        /// <value>True if device has a tag and a valid address, false otherwise.</value>
		/// <exception cref="FieldbusException">
		/// If failed to open VFD.
		/// </exception>
		/// <exception cref="FieldbusException">
		/// If failed to commission the device.
		/// </exception>
		public bool Commissioned
		{
			get
            {
                // The tag check ignores case. A device counts as commissioned only when it has a
                // real tag and is not on a default address.
                if (String.Compare(Name, "--- NO TAG ---", true) == 0 || Cfg770.IsDefaultAddress(Address))
                    return false;
                return true;
            }
			set
            {
                // The setter returns early only when the device is already fully in the requested
                // state. For decommissioning, that means no tag and a default address; if only one
                // of these holds, the commissioner still runs.
                if (value && String.Compare(Name, "--- NO TAG ---", true) != 0 && !Cfg770.IsDefaultAddress(Address))
                    return;

                if (!value && String.Compare(Name, "--- NO TAG ---", true) == 0 && Cfg770.IsDefaultAddress(Address))
                    return;

                lock (CommLock)
                {
                    // This blocks until the commissioner thread reports a result. CommLock keeps
                    // two Commissioned sets on this device from overlapping.
                    CmdResult result = DeviceCommissioner.CommissionDevice(this, value);
                    if (!result.IsSuccess)
                        throw new FieldbusException(result.Description);
                }
            }
		}

		/// <summary>
		/// This Device's MIB VFD object.
		/// </summary>
        /// <value>MIB VFD object of this device.</value>
		/// <exception cref="FieldbusException">
		/// If failed to open VFD.
		/// </exception>
		/// <exception cref="FieldbusException">
		/// If failed to read VFD list since its response message
		/// expires.
		/// </exception>
        /// <exception cref="FieldbusException">
        /// If communication is fail.
        /// </exception>
        public Vfd MibVfd
		{
			get
            { 
                lock (SyncRoot)
                {
                    if (vfds == null)
                        ((IFdaDevice)this).GetVfdList();

                    Node[] kids = GetChildren();
                    if (kids != null)
                        for (int i = 0; i < kids.Length; i++)
                        {
                            // Every child is cast to Vfd, so a child of any other type throws
                            // InvalidCastException. The first MIB VFD found is returned.
                            Vfd v = (Vfd)kids[i];
                            if (v.IsMib)
                                return v;
                        }
                }
                return null;
            }
        }
		
		/// <summary>
		/// This Device's FBAP VFD object.
		/// </summary>
        /// <value>FBAP VFD object of this device.</value>
		/// <exception cref="FieldbusException">
		/// If failed to open VFD.
		/// </exception>
		/// <exception cref="FieldbusException">
		/// If failed to read VFD list since its response message
		/// expires.
		/// </exception>
        /// <exception cref="FieldbusException">
        /// If communication is fail.
        /// </exception>
        public Vfd FbapVfd
		{
			get
            { 
                lock (SyncRoot)
                {
                    if (vfds == null)
                        ((IFdaDevice)this).GetVfdList();

                    Node[] kids = GetChildren();
                    if (kids != null)
                        for (int i = 0; i < kids.Length; i++)
                        {
                            // The first child flagged as FBAP is returned, or null if there is
                            // none.
                            Vfd v = (Vfd)kids[i];
                            if (v.IsFbap)
                                return v;
                        }
                }
                return null;
            }
        }

		
		/// <summary>
		/// Instantiates a block in FBAP with template specified as an argument.
		/// </summary>
		/// <param name="profile">A profile specified in Block Template Profile File</param>
		/// <param name="profileRevision">A profile revision in Template File</param>
		/// <returns>the Block instantiated.</returns>
		/// <remarks>The index number of Block Required or Block Optional defined in Parent class
		/// DevRefIndexVFD is the index number where the template file as been found, most likely
		/// will be greater than 0x500 (1280).  The Block's characteristics record will be constructed
		/// with information read from the specified temple file. New device dictionary will be reconstructed
		/// after this method.
		/// </remarks>
		public Block InstantiateBlock(int profile, int profileRevision)
		{
			if (this == null ||
				profile == 0)
				return null;

			return null;
		}

		/// <summary>
		/// Restart a Device.
		/// </summary>
		/// <param name="level">Restart Level.</param>
		/// <exception cref="FieldbusException">
		/// If failed to open VFD, likely VFD can not be Opened because the device is not on the bus.
		/// </exception>
		public void Restart(RestartLevel level)
		{
            lock (SyncRoot)
            {
                if (FbapVfd != null)
                {
                    int cnt = FbapVfd.Children.Count;
                    if (cnt > 0)
                    {
                        Block[] kids = new Block[cnt];
                        FbapVfd.Children.CopyTo(kids, 0);
                        for (int i = 0; i < kids.Length; i++)
                            if (kids[i].IsResourceBlock())
                            {
                                // The restart level is written as a single byte to the first
                                // resource block found. Nothing is written when there is no FBAP
                                // or no resource block.
                                byte[] data = new byte[] { (byte)level };
                                kids[i].Write(0x10, 0, data);
                                return;
                            }
                    }
                }
            }
		}

		/// <summary>
		/// Get the macro cycle time for all scheduled function blocks in this Device.
		/// Sets the macro cycle time for all scheduled function blocks in this Device. The estimated macro cycle timing 
		/// is the smallest number of ticks such that the time requirements of the control systems in a 
		/// segment can be meet.
		/// Now extracts the first block object, currently only Transducer Block is supported.
		/// This method was intended for mostly Function Blocks, Transducer Block and Resource Block will support this
		/// method in current version.  Function Blocks will be supported in the next version of the Product.
		/// </summary>
		/// <value>TimeSpan for Macro Cycle.</value>
		/// <exception cref="FieldbusException">
		/// If macro cycle time is outside of device's range.
		/// </exception>
		public TimeSpan MacroCycle
		{
			set
            {
                if (this == null)
                    return;

                long cycle = value.Ticks;
            }
			get { return new TimeSpan(0);}
		}

		#endregion
        /// <summary>
        /// Overrides Object method to compares devices.
        /// </summary>
        /// <param name="obj">Object to be compared.</param>
        public override bool Equals(object obj)
        {
            Device monitorDevice = obj as Device;
            if (monitorDevice == null)
                return false;

            // Link id, address, device id and tag must all match. The tag comparison is
            // case-sensitive.
            if (((IFdaDevice)monitorDevice).LinkId == ((IFdaDevice)this).LinkId && monitorDevice.Address == Address && monitorDevice.DeviceId.Equals(DeviceId) && monitorDevice.Name.Equals(Name))
                return true;

            return false;
        }

        /// <summary>
        /// Return hashcode defined in this class.
        /// </summary>
        /// <returns>hash code</returns>
        public override int GetHashCode()
        {
            // The hash uses only fields that Equals also compares, so equal devices hash alike. A
            // null Name throws here.
            return ((IFdaDevice)this).LinkId + Address + Name.GetHashCode();
        }

        /// <summary>
        /// Wait for 5 seconds then find out whether a device is lived.
        /// </summary>
        /// <param name="devID">device ID</param>
        /// <param name="pdTag">tagName</param>
        /// <param name="bDefaultAddress">default Address of assignment or not</param>
        /// <param name="nodeAddress">Node Address</param>
        public void WaitForDevice(String devID, String pdTag, bool bDefaultAddress, int nodeAddress)
        {
            // Each attempt sleeps 5 seconds before looking the device up again. The device is
            // found by id because re-login replaces the Device object.
            Thread.Sleep(DEV_WAIT_TIMEOUT);

            Device dev = Fieldbus.Instance.FindDeviceById(devID);
            if (dev != null && dev.Name.Equals(pdTag))
            {
                if (bDefaultAddress)
                {
                    if (Cfg770.IsDefaultAddress(dev.Address))
                        return;
                }
                else
                {
                    if (dev.Address == nodeAddress)
                        return;
                }
            }

            // waitCount runs from 0 to 11, so there are at most 12 checks, about 60 seconds,
            // before the exception. waitCount is reset on both paths so the next wait starts from
            // zero.
            if (waitCount <= DEV_MAX_WAITS)
            {
                waitCount++;
                WaitForDevice(devID, pdTag, bDefaultAddress, nodeAddress);
                waitCount = 0;
            }
            else
            {
                waitCount = 0;
                throw new ArgumentException(string.Format("Device {0} with device ID {1} failed to come back live due to timeout.", pdTag, devID));
            }
        }
	}
}
