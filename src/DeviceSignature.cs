using System;
using System.Collections;

namespace Velledex.FoundationFieldbus
{
	/// <summary>
	/// The device signature is defined within the Foundation Fieldbus specifications as
	/// a unique identification of the manufacturer of the device, the device type, device
	/// revision and device description revision.
	/// </summary>
	public class DeviceSignature
    {

        #region static members
        /// <summary>
        /// Synchronization object.
        /// </summary>
        private object SyncRoot					= new object();
        /// <summary>
        /// The separator is written between the three hex fields in ToString, for example
        /// manufacturer/type/revision. It is a mutable static, so changing it affects every
        /// signature.
        /// </summary>
        internal static string separator				= "/";

		#endregion

		#region private members

		/// <summary>
		/// Device manufacturer Id.
		/// </summary>
		private long mfgID;
		/// <summary>
		/// Device type Id.
		/// </summary>
		private int devType;
		/// <summary>
		/// Device revision number.
		/// </summary>
		private int devRev;
		/// <summary>
		/// Device description revision.
		/// </summary>
		private int ddRev;
        /// <summary>
        /// Device manufacturer name.
        /// </summary>
        private string mfgName;
		#endregion

		#region Constructor
		/// <summary>
		/// Device signature
		/// </summary>
		/// <remarks>
		/// Device signature needs to be used when trying to set a device on a FF segment.
		/// Manufacturer Id, device type, device revision and DD revision are required.
		/// This will be obtained through Device interface when a device is discovered.
		/// </remarks>
        /// <param name="signature"></param>
		public DeviceSignature(DeviceSignature signature)
		{
			if (signature == null)
				throw new ArgumentNullException("signature", "In getting Device Signature.");
			mfgID		= signature.ManufacturerId;
			devType		= signature.DeviceId;
			devRev		= signature.DeviceRevision;
			ddRev		= signature.DescriptionRevision;
			// Only the copy constructor carries the manufacturer name. The other constructor
			// leaves it null, so ManufacturerName falls back to the hex id.
			mfgName		= signature.mfgName;
		}

		/// <summary>
		/// Device signature
		/// </summary>
		/// <remarks>
		/// Device signature needs to be used when trying to set a device on a FF segment.
		/// Manufacturer Id, device type, device revision and DD revision are required. 
		/// This will be obtained through Device interface when a device is discovered.
		/// </remarks>
		/// <param name="mfgId">Manufacturer Id.</param>
		/// <param name="devType">Device Type.</param>
		/// <param name="devRev">Device Revision.</param>
		/// <param name="ddRev">Device Description Revision.</param>
		public DeviceSignature(long mfgId, int devType, short devRev, short ddRev)
		{
			this.mfgID		= mfgId;
			this.devType	= devType;
			this.devRev		= devRev;
			this.ddRev		= ddRev;
		}
		#endregion
		
		#region Accessors and Overrides

		/// <summary>
		/// Manufacturer Id
		/// </summary>
		/// <value>Manufacturer Id</value>
		public long ManufacturerId
		{
			get { return mfgID; }
			set { lock (SyncRoot) { mfgID = value; } }
		}

		/// <summary>
		/// Device Id
		/// </summary>
		/// <value>Device Id.</value>
		public int DeviceId
		{
			get { return devType; }
			set { lock (SyncRoot) { devType = value; } }
		}
		/// <summary>
		/// Device Revision
		/// </summary>
		/// <value>Device Revision.</value>
		public int DeviceRevision
		{
			get { return devRev; }
			set { lock (SyncRoot) { devRev = value; } }
		}
		/// <summary>
		/// DD Revision
		/// </summary>
		/// <value>DD Revision</value>
		public int DescriptionRevision
		{
			get { return ddRev; }
			set { lock (SyncRoot) { ddRev = value; } }
		}
		/// <summary>
		/// Manufacturer as a 6 character hex string value
		/// </summary>
		/// <value>Manufacturer as a 6 character hex string value.</value>
		private string ManufacturerString
		{
			// The long id is cast to int before formatting, so only its low 32 bits are shown.
			get { return Utilities.MakeHexString((int) mfgID, 6); }
		}
		/// <summary>
		/// Device Type as 4 character hex string value
		/// </summary>
		/// <value>Device Type as 4 character hex string value.</value>
		private string DeviceString
		{
			get { return Utilities.MakeHexString(devType, 4);  }
		}
		/// <summary>
		/// Device Revision as 4 chracter hex string value with two leading 0's
		/// </summary>
		/// <value>Device Revision as 4 chracter hex string value with two leading 0's.</value>
		private string RevisionString
		{
			get 
			{
				// The device revision fills the high byte and the low byte of the DD revision
				// fills the low byte. For example, devRev 2 and ddRev 1 give 0x0201. A DD revision
				// of 0x105 contributes only 0x05.
				return Utilities.MakeHexString((devRev << 8) + (ddRev & 0xff), 4); 
			}
		}
		/// <summary>
		/// Overrides Object.ToString.
		/// </summary>
		/// <returns>String that identifies this Device Signature</returns>
		public override string ToString() 
		{
			return ManufacturerString + 
				DeviceSignature.separator + DeviceString + 
				DeviceSignature.separator + RevisionString;
		}

		/// <summary>
		/// Set Manufacturer name.
		/// </summary>
		/// <value>String manufacturer name.</value>
        public string ManufacturerName
        {
            get 
            { 
                if (mfgName != null)
                    return mfgName;
                return Utilities.MakeHexString(ManufacturerId, 6); 
            }
            set 
            {
                lock (SyncRoot)
                {
                    mfgName = value;
                }
            }
        }

        /// <summary>
        /// Returns Hashtable of manufacturer names and ids, or null when none is available.
        /// </summary>
        /// <returns>Manufacturer name and id.</returns>
        public static Hashtable GetManufacturerList()
        {
            return null;
        }

		#endregion
	}
}
