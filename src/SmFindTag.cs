using System.Net;
using System.IO;

namespace Velledex.FoundationFieldbus
{
///	<summary>
///	The Find Tag Query message.
///	</summary>
class SmFindTagQuery : FdaMsg
  {
  private byte queryType;
  /// <summary>
  /// The three reserved bytes put the id that follows at offset 4 on the wire.
  /// </summary>
  private byte[] reserved = new byte[3];
  private uint id;
  private byte[] pdTag = new byte[32];
  private byte[] vfdTag = new byte[32];

  /// <summary>
  /// Create a Find Tag Query message.
  /// </summary>
  public SmFindTagQuery ()
    {
    // This is an unconfirmed query for service 1, so InvokeIdInTrlr is switched off.
    protocolId = 2;
    cnfmMsgType = REQUEST_MESSAGE;
    cnfmFlag = false;
    serviceId = 1;
    // unconfirmed
    InvokeIdInTrlr = false;
    Name = "SmFindTagQuery";
    }

  /// <summary>
  /// Set the query type.
  /// </summary>
  public byte QueryType
    {
    set { queryType = value; }
    }

  /// <summary>
  /// Set the reserved field.
  /// </summary>
  public byte[] Reserved
    {
    // The value is copied into the existing 3-byte array, so the field keeps its wire width of 3.
    set { copyToBuffer (reserved, value); }
    }

  /// <summary>
  /// Set the id to query for.
  /// </summary>
  public uint Id
    {
    set { id = value; }
    }

  /// <summary>
  /// Set the pd tag.
  /// </summary>
  public string PdTag
    {
    set { copyToBuffer (pdTag, value); }
    }

  /// <summary>
  /// Set the vfd tag.
  /// </summary>
  public string VfdTag
    {
    set { copyToBuffer (vfdTag, value); }
    }

  /// <summary>
  /// Get the FDA data from the buffer.
  /// </summary>
  /// <param name="inBuffer">The buffer to read from.</param>
  public override void ReceiveData (BinaryReader inBuffer)
    {
    queryType = readByte(inBuffer);
    reserved = readByteArray(inBuffer, 3);
    id = readUInt(inBuffer);
    pdTag = readByteArray(inBuffer, 32);
    vfdTag = readByteArray(inBuffer, 32);
    }

  /// <summary>
  /// Send the FDA data to the buffer.
  /// </summary>
  /// <param name="outBuffer">The buffer to write to.</param>
  protected override void SendData (BinaryWriter outBuffer)
    {
    outBuffer.Write (queryType);
    outBuffer.Write (reserved);
    outBuffer.Write (IPAddress.HostToNetworkOrder ((int)id));
    outBuffer.Write (pdTag);
    outBuffer.Write (vfdTag);
    }

  /// <summary>
  /// Get the size of the data field of this message.
  /// </summary>
  /// <returns>The data field size.</returns>
  protected override uint GetDataSize ()
    {
    // 1 query type + 3 reserved + 4 id + 32 pd tag + 32 vfd tag.
    return 72;
    }
  }

///	<summary>
///	The Find Tag Reply message.
///	</summary>
class SmFindTagReply : FdaMsg
  {
  private byte queryType;
  private byte h1Node;
  private ushort linkId;
  private uint vfdRef;
  private uint odIndex;
  private byte[] ipAddr = new byte[16];
  private uint odVersion;
  private byte[] deviceId = new byte[32];
  private byte[] pdTag = new byte[32];
  private byte duplDetState;
  private byte reserved;
  /// <summary>
  /// Starts empty rather than null, so SendData and GetDataSize work before any receive and write a
  /// zero count.
  /// </summary>
  private ushort[] fdaSelectors = new ushort[0];

  /// <summary>
  /// Create a Find Tag Reply message.
  /// </summary>
  public SmFindTagReply ()
    {
    // Sent as an unconfirmed request for service 2. Unlike the query, it leaves InvokeIdInTrlr at
    // the base default.
    protocolId = 2;
    cnfmMsgType = REQUEST_MESSAGE;
    cnfmFlag = false;
    serviceId = 2;
    // unconfirmed, but carries the invoke id of the query
    Name = "SmFindTagReply";
    }

  /// <summary>
  /// Get the FDA selectors.
  /// </summary>
  public ushort[] FdaSelectors
    {
    get { return fdaSelectors; }
    }

  /// <summary>
  /// Get the FDA data from the buffer.
  /// </summary>
  /// <param name="inBuffer">The buffer to read from.</param>
  public override void ReceiveData (BinaryReader inBuffer)
    {
    queryType = readByte(inBuffer);
    h1Node = readByte(inBuffer);
    linkId = readUShort(inBuffer);
    vfdRef = readUInt(inBuffer);
    odIndex = readUInt(inBuffer);
    ipAddr = readByteArray(inBuffer, 16);
    odVersion = readUInt(inBuffer);
    deviceId = readByteArray(inBuffer, 32);
    pdTag = readByteArray(inBuffer, 32);
    duplDetState = readByte(inBuffer);
    reserved = readByte(inBuffer);

    // The selector count is bounded by the bytes left before allocating. Each selector takes 2
    // bytes, so 10 bytes left admit at most 5.
    ushort count = readUShort(inBuffer);
    if (count > bytesToRead / 2)
      {
      throw new ProtocolException ("Not enough bytes left to read FDA selectors in a Fda message.");
      }
    fdaSelectors = new ushort[count];
    for (int i = 0; i < count; i++)
      {
      fdaSelectors[i] = readUShort(inBuffer);
      }
    }

  /// <summary>
  /// Send the FDA data to the buffer.
  /// </summary>
  /// <param name="outBuffer">The buffer to write to.</param>
  protected override void SendData (BinaryWriter outBuffer)
    {
    outBuffer.Write (queryType);
    outBuffer.Write (h1Node);
    outBuffer.Write (IPAddress.HostToNetworkOrder ((short)linkId));
    outBuffer.Write (IPAddress.HostToNetworkOrder ((int)vfdRef));
    outBuffer.Write (IPAddress.HostToNetworkOrder ((int)odIndex));
    outBuffer.Write (ipAddr);
    outBuffer.Write (IPAddress.HostToNetworkOrder ((int)odVersion));
    outBuffer.Write (deviceId);
    outBuffer.Write (pdTag);
    outBuffer.Write (duplDetState);
    outBuffer.Write (reserved);

    // The count is 2 bytes on the wire, matching the ushort read in ReceiveData.
    outBuffer.Write (IPAddress.HostToNetworkOrder ((short)fdaSelectors.Length));
    for (int i = 0; i < fdaSelectors.Length; i++)
      {
      outBuffer.Write (IPAddress.HostToNetworkOrder ((short)fdaSelectors[i]));
      }
    }

  /// <summary>
  /// Get the size of the data field of this message.
  /// </summary>
  /// <returns>The data field size.</returns>
  protected override uint GetDataSize ()
    {
    // The fixed part is 100 bytes, plus 2 per selector. Example: 3 selectors give 106.
    return (uint) (1+1+2+4+4+16+4+32+32+1+1+2+fdaSelectors.Length*2);
    }
  }

}
