using System.Net;
using System.IO;

namespace Velledex.FoundationFieldbus
{
///	<summary>
///	The FdaOpenSession message.
///	</summary>
class FdaOpenSession : FdaMsg
  {
  // variables
  private uint sessionIndex;
  private uint maxBufferSize;
  private uint maxBufferLen;
  private byte reserved;
  private byte nmaCfgUse;
  private ushort inactivityCloseTmr;
  private uint xmitDelayTime;
  private byte[] pdTag = new byte[32];

  /// <summary>
  /// Create a new FdaOpenSession message.
  /// </summary>
  /// <param name="cnfmType">Request or Response message.</param>
  public FdaOpenSession (byte cnfmType)
    {
    protocolId = 1;
    cnfmMsgType = cnfmType;
    cnfmFlag = true;
    serviceId = 1;
    Name = "FdaOpenSession";
    }

  /// <summary>
  /// Get or set the session index.
  /// </summary>
  public uint SessionIndex
    {
    get { return sessionIndex; }
    set { sessionIndex = value; }
    }

  /// <summary>
  /// Get or set the max buffer size.
  /// </summary>
  public uint MaxBufferSize
    {
    get { return maxBufferSize; }
    set { maxBufferSize = value; }
    }

  /// <summary>
  /// Get or set the max buffer length.
  /// </summary>
  public uint MaxBufferLen
    {
    get { return maxBufferLen; }
    set { maxBufferLen = value; }
    }

  /// <summary>
  /// Get or set the reserved field.
  /// </summary>
  public byte Reserved
    {
    get { return reserved; }
    set { reserved = value; }
    }

  /// <summary>
  /// Get or set the NMA configuration use.
  /// </summary>
  public byte NmaCfgUse
    {
    get { return nmaCfgUse; }
    set { nmaCfgUse = value; }
    }

  /// <summary>
  /// Get or set the inactivity close time.
  /// </summary>
  public ushort InactivityCloseTmr
    {
    get { return inactivityCloseTmr; }
    set { inactivityCloseTmr = value; }
    }

  /// <summary>
  /// Get or set the Xmit Delay Time.
  /// </summary>
  public uint XmitDelayTime
    {
    get { return xmitDelayTime; }
    set { xmitDelayTime = value; }
    }

  /// <summary>
  /// Set the pd tag.
  /// </summary>
  public string PdTag
    {
    set { copyToBuffer (pdTag, value); }
    }

  /// <summary>
  /// Get the FDA data from the buffer.
  /// </summary>
  /// <param name="inBuffer">The buffer to read from.</param>
  public override void ReceiveData (BinaryReader inBuffer)
    {
    // Fields are read in the same order and widths that SendData writes them, so a change to one
    // must be made in both.
    SessionIndex = readUInt(inBuffer);
    MaxBufferSize = readUInt(inBuffer);
    MaxBufferLen = readUInt(inBuffer);
    Reserved = readByte(inBuffer);
    NmaCfgUse = readByte(inBuffer);
    InactivityCloseTmr = readUShort(inBuffer);
    XmitDelayTime = readUInt(inBuffer);
    // This replaces the tag array with the bytes read. SendData writes whatever array is held, so
    // it must stay 32 bytes long to agree with GetDataSize.
    pdTag = readByteArray(inBuffer, 32);
    }

  /// <summary>
  /// Send the FDA data to the buffer.
  /// </summary>
  /// <param name="outBuffer">The buffer to write to.</param>
  protected override void SendData (BinaryWriter outBuffer)
    {
    // HostToNetworkOrder has no unsigned overloads, so each value is cast to a signed type of the
    // same width, which keeps its bits. Multi-byte fields go out big-endian.
    outBuffer.Write (IPAddress.HostToNetworkOrder ((int)SessionIndex));
    outBuffer.Write (IPAddress.HostToNetworkOrder ((int)MaxBufferSize));
    outBuffer.Write (IPAddress.HostToNetworkOrder ((int)MaxBufferLen));
    // Single bytes have no byte order, so they are written unchanged.
    outBuffer.Write (Reserved);
    outBuffer.Write (NmaCfgUse); 
    outBuffer.Write (IPAddress.HostToNetworkOrder ((short)InactivityCloseTmr));
    outBuffer.Write (IPAddress.HostToNetworkOrder ((int)XmitDelayTime));
    outBuffer.Write (pdTag);
    }

  /// <summary>
  /// Get the size of the data field of this message.
  /// </summary>
  /// <returns>The data field size.</returns>
  protected override uint GetDataSize ()
    {
    // The sum of the field widths: 4 + 4 + 4 + 1 + 1 + 2 + 4 + 32 = 52.
    return 52;
    }
  }

}
