using System;
using System.Net;
using System.IO;

namespace Velledex.FoundationFieldbus
{
///	<summary>
///	The announcement message for an HSE Device.
///	</summary>
class SmAnnunciation : FdaMsg
  {
  // id's
  private byte smkState;
  private byte deviceType;
  private byte deviceRedState;
  private byte duplDetState;

  // addr
  private ushort deviceIndex;
  private ushort maxDeviceIndex;
  
  private uint hseRepeatTime;
  private ushort lanRedPort;
  private ushort reserved;
  private uint annunVersNum;
  private uint hseDeviceVersNum;

  /// <summary>
  /// Stays null until ReceiveData fills it. SendData and GetDataSize read its Length, so it must be
  /// set before either of them runs.
  /// </summary>
  protected uint[] versionNumber;

  /// <summary>
  /// These are the fixed wire widths: 16 bytes for the address and 32 each for the id and the tag.
  /// ReceiveData replaces these arrays with what it reads.
  /// </summary>
  private byte[] opIpAddr = new byte[16];
  private byte[] deviceId = new byte[32];
  private byte[] pdTag = new byte[32];

  /// <summary>
  /// Create an Annunciation message.
  /// </summary>
  public SmAnnunciation ()
    {
    // This is an unconfirmed request for service 16. The device sends it and no reply follows, so
    // no invoke id goes in the trailer.
    protocolId = 2;
    cnfmMsgType = REQUEST_MESSAGE;
    cnfmFlag = false;
    serviceId = 16;
    // no response required
    InvokeIdInTrlr = false;
    Name = "SmAnnunciation";
    }


  /// <summary>
  /// Get or set the current state of the HSE kernel.
  /// </summary> 
  public byte SmkState
    {
    get { return smkState; }
    set { smkState = value; }
    }

  /// <summary>
  /// Get or set the device type.
  /// </summary> 
  public byte DeviceType
    {
    get { return deviceType; }
    set { deviceType = value; }
    }

  /// <summary>
  /// Get or set the redundancy state.
  /// </summary>
  public byte DeviceRedState
    {
    get { return deviceRedState; }
    set { deviceRedState = value; }
    }

  /// <summary>
  /// Get or set the state of the duplicate address detection.
  /// </summary>
  public byte DuplDetState
    {
    get { return duplDetState; }
    set { duplDetState = value; }
    }

  /// <summary>
  /// Get or set the device index.
  /// </summary>
  public ushort DeviceIndex
    {
    get { return deviceIndex; }
    set { deviceIndex = value; }
    }

  /// <summary>
  /// Get or set the max device index.
  /// </summary>
  public ushort MaxDeviceIndex
    {
    get { return maxDeviceIndex; }
    set { maxDeviceIndex = value; }
    }

  /// <summary>
  /// Get the device' id.
  /// </summary>
  public string DeviceId
    {
    // The id is trimmed at both ends, but the tag below is trimmed only at the end, so a tag keeps
    // any leading spaces.
    get { return System.Text.Encoding.UTF8.GetString(deviceId).Trim(); }
    }
  /// <summary>
  /// Get the device' pd tag.
  /// </summary>
  public string PdTag
    {
    get { return System.Text.Encoding.UTF8.GetString (pdTag).TrimEnd (); }
    }

  /// <summary>
  /// Get the device' op ip address as a byte array.
  /// </summary>
  public byte[] OpIpAddr
    {
    // Returns the live array, so a caller's changes alter what SendData writes.
    get { return opIpAddr; }
    }

  /// <summary>
  /// Get the device' op ip address.
  /// </summary>
  public IPAddress GetOpIpAddr ()
    {
    // Only bytes 12 to 15 of the 16-byte field are used, read as an IPv4 address in dotted form.
    // Example: bytes 12 to 15 holding 10, 0, 0, 7 give 10.0.0.7.
    IPAddress ip = null;
    int[] myIp = new int[4];
    string ipStr;
    
    for (int i = 0; i < 4; i++)
      {
      myIp[i] = (opIpAddr[i + 12] < 0) ? opIpAddr[i + 12] + 256 : opIpAddr[i + 12];
      }

    ipStr = myIp[0].ToString () + "." + myIp[1].ToString () + "." + myIp[2].ToString () + "." + myIp[3].ToString ();

    // A parse failure is rethrown as ArgumentException carrying the text, so callers see one
    // exception type for a bad address.
    try
      {
      ip = IPAddress.Parse (ipStr);
      }
    catch (FormatException)
      {
      throw new ArgumentException (String.Format ("Ip address in HSE Annunciation message is an unknown host: {0}.", ipStr));
      }
    return ip;
    }

  /// <summary>
  /// Get or set the announcement frequency interval.
  /// </summary>
  public uint HseRepeatTime
    {
    get { return hseRepeatTime; }
    set { hseRepeatTime = value; }
    }

  /// <summary>
  /// Get or set the LAN redundancy port.
  /// </summary>
  public ushort LanRedPort
    {
    get { return lanRedPort; }
    set { lanRedPort = value; }
    }

  /// <summary>
  /// Get or set the reserved field.
  /// </summary>
  public ushort Reserved
    {
    get { return reserved; }
    set { reserved = value; }
    }

  /// <summary>
  /// Get or set the annunciation message version number.
  /// </summary>
  public uint AnnunVersNum
    {
    get { return annunVersNum; }
    set { annunVersNum = value; }
    }

  /// <summary>
  /// Get or set the device that is annunciating version number.
  /// </summary>
  public uint HseDeviceVersNum
    {
    get { return hseDeviceVersNum; }
    set { hseDeviceVersNum = value; }
    }

  /// <summary>
  /// Get the interface versions supported by the device that is announcing.
  /// </summary>
  public uint[] VersionNumber
    {
    get { return versionNumber; }
    }

  /// <summary>
  /// Get the FDA data from the buffer.
  /// </summary>
  /// <param name="inBuffer">The buffer to read from.</param>
  public override void ReceiveData (BinaryReader inBuffer)
    {
    // Fields are read in wire order. SendData must write them in the same order, and GetDataSize
    // must count the same widths.
    SmkState = readByte(inBuffer);
    DeviceType = readByte(inBuffer);
    DeviceRedState = readByte(inBuffer);
    DuplDetState = readByte(inBuffer);

    DeviceIndex = readUShort(inBuffer);
    MaxDeviceIndex = readUShort(inBuffer);

    opIpAddr = readByteArray(inBuffer, 16);   // IP Addr
    
    deviceId = readByteArray(inBuffer, 32);   // device id
    
    pdTag = readByteArray(inBuffer, 32);   // pd tag
    
    HseRepeatTime = readUInt(inBuffer);
    LanRedPort = readUShort(inBuffer);
    Reserved = readUShort(inBuffer);
    AnnunVersNum = readUInt(inBuffer);
    HseDeviceVersNum = readUInt(inBuffer);

    // The count is checked against the bytes left before the array is allocated, so a corrupt
    // count cannot force a huge allocation. Example: with 12 bytes left, at most 3 entries are
    // accepted.
    uint count = readUInt(inBuffer);
    if (count > bytesToRead / 4)
      {
      throw new ProtocolException ("Not enough bytes left to read version numbers in a Fda message.");
      }
    int n = (int)count;
    versionNumber = new uint[n];
    for (int i = 0; i < n; i++)  // version number
      {
      versionNumber[i] = readUInt(inBuffer);
      }

    // This must run after opIpAddr is read. A bad address makes the whole receive fail with
    // ArgumentException.
    Address = GetOpIpAddr ();  //set the address so that it can be accessed in an FDA app, if needed
    }

  /// <summary>
  /// Send the FDA data to the buffer.
  /// </summary>
  /// <param name="outBuffer">The buffer to write to.</param>
  protected override void SendData (BinaryWriter outBuffer)
    {
    outBuffer.Write (SmkState);
    outBuffer.Write (DeviceType); 
    outBuffer.Write (DeviceRedState); 
    outBuffer.Write (DuplDetState); 

    // Multi-byte fields go out in network (big-endian) order. The casts to short and int keep the
    // bit pattern, so values above the signed range still round-trip.
    outBuffer.Write (IPAddress.HostToNetworkOrder ((short)DeviceIndex));
    outBuffer.Write (IPAddress.HostToNetworkOrder ((short)MaxDeviceIndex));
    
    // addresses
    outBuffer.Write (OpIpAddr);
    outBuffer.Write (deviceId);
    outBuffer.Write (pdTag);
    
    outBuffer.Write (IPAddress.HostToNetworkOrder ((int)HseRepeatTime));
    outBuffer.Write (IPAddress.HostToNetworkOrder ((short)LanRedPort));
    outBuffer.Write (IPAddress.HostToNetworkOrder ((short)Reserved));
    
    outBuffer.Write (IPAddress.HostToNetworkOrder ((int)AnnunVersNum));
    outBuffer.Write (IPAddress.HostToNetworkOrder ((int)HseDeviceVersNum));
    
    // The count is written as a 4-byte field, matching the uint read in ReceiveData.
    outBuffer.Write (IPAddress.HostToNetworkOrder (versionNumber.Length));
    for (int i = 0; i < versionNumber.Length; i++)
      {
      outBuffer.Write (IPAddress.HostToNetworkOrder ((int)versionNumber[i]));
      }
    }

  /// <summary>
  /// Get the size of the data field of this message.
  /// </summary>
  /// <returns>The data field size.</returns>
  protected override uint GetDataSize ()
    {
    // The fixed part is 108 bytes: four state bytes, two indexes, address, id, tag, repeat time,
    // port, reserved, two version numbers and the count. Add 4 bytes per version number. Example:
    // 2 version numbers give 116.
    return (uint) (4+4+16+32+32+4+2+2+4+4+4+versionNumber.Length*4);
    }
  }

}
