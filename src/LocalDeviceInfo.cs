namespace Velledex.FoundationFieldbus
{
	/// <summary>
	/// Local Device Info class contains hardware information of local physical device.
	/// </summary>
	public class LocalDeviceInfo
	{
		/// <summary>
		/// HSE server hardware revision.
		/// </summary>
		private string hseRevision;

		/// <summary>
		/// HSE server device serial number.
		/// </summary>
		private string serialNumber;

		/// <summary>
		/// Detected power state on the device.
		/// </summary>
		private bool bDetectedPowerProvided;

		/// <summary>
		/// Host stack version of FF interface card.
		/// </summary>
		private string hoststackVersion;

		/// <summary>
		/// Host stack serial number.
		/// </summary>
		private string hoststackSerialNumber;

		/// <summary>
		/// Error decription.
		/// </summary>
		private string errorDesc;

		/// <summary>
		/// HSE server hardware revision.
		/// </summary>
		public string HseServerRevision
		{
			get { return hseRevision; }
			set { hseRevision = value; }
		}

		/// <summary>
		/// HSE server device serial number.
		/// </summary>
		public string DeviceSerialNumber
		{
			get { return serialNumber; }
			set { serialNumber = value; }
		}

		/// <summary>
		/// Detected power state.
		/// Power advise state indicates if sufficient power has been detected on the segment.
		/// </summary>
		public bool DetectedPowerProvided
		{
			get { return bDetectedPowerProvided; }
			// Only code in this assembly can set the power state and the error description. The
			// revision, serial number and host stack fields can be set by any caller.
			internal set { bDetectedPowerProvided = value; }
		}

		/// <summary>
		/// Host stack serial number.
		/// </summary>
		public string HostStackSerialNumber
		{
			get { return hoststackSerialNumber; }
			set { hoststackSerialNumber = value; }
		}

		/// <summary>
		/// Host stack version of FF interface card.
		/// </summary>
		public string HostStackVersion
		{
			get { return hoststackVersion; }
			set { hoststackVersion = value; }
		}

		/// <summary>
		/// Error string that describes the last set error.
		/// </summary>
		public string ErrorDescription
		{
			get { return errorDesc; }
			internal set { errorDesc = value; }
		}
	}
}
