using System.Net;

namespace Velledex.FoundationFieldbus
{
	/// <summary>
	/// A physical device of the live list: a host, a segment or a field device.
	/// </summary>
	public interface IPhysicalDevice
	{
		/// <summary>
		/// Node address of the device.
		/// </summary>
		int Address { get; set; }

		/// <summary>
		/// Unique device id.
		/// </summary>
		string DeviceId { get; }
	}

	/// <summary>
	/// A device reached through the FDA agent of a host.
	/// </summary>
	interface IFdaDevice
	{
		ushort LinkId { get; }
		IPAddress OpIpAddr { get; }
		string LdPdTag { get; }
		Vfd[][] GetVfdList();
		void abortNotify(string childName, bool locallyGenerated, int identifier, int reason, string detail);
	}

	/// <summary>
	/// A parameter held at an OD index.
	/// </summary>
	interface IFdaParameter
	{
		int Index { get; }
		int Size { get; }
	}

	/// <summary>
	/// Receives the requests and the close of an FDA connection.
	/// </summary>
	interface IFdaConnListener
	{
		void processFdaRequest(FdaMsg req);
		void closeNotify(int reason, string detail);
	}
}
