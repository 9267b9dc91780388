using System.IO;

namespace Velledex.FoundationFieldbus
{
///	<summary>
///	The Clear Address Request message.
///	</summary>
class SmClearAddressReq : FdaMsg
  {
  private byte interfaceToClear;
  private byte[] deviceId = new byte[32];
  private byte[] pdTag = new byte[32];
  private byte[] reserved = new byte[3];

  /// <summary>
  /// Create Clear Address Request message.
  /// </summary>
  public SmClearAddressReq ()
    {
    // The response class uses the same protocol and service ids, so the confirm type is the only
    // thing that tells them apart.
    protocolId = 2;
    cnfmMsgType = REQUEST_MESSAGE;
    cnfmFlag = true;
    serviceId = 12;
    Name = "SmClearAddressReq";
    }

  /// <summary>
  /// Get or set the device id.
  /// </summary>
  public string DeviceId
    {
    // Trim strips whitespace from both ends, while the PdTag getter strips only the end, so
    // leading spaces are kept in the tag.
    get { return System.Text.Encoding.UTF8.GetString (deviceId).Trim(); }
    set { copyToBuffer (deviceId, value); }
    }

  /// <summary>
  /// Get or set the device pd tag.
  /// </summary>
  public string PdTag
    {
    get { return System.Text.Encoding.UTF8.GetString (pdTag).TrimEnd (); }
    set { copyToBuffer (pdTag, value); }
    }

  /// <summary>
  /// Get or set the interface to clear.
  /// </summary>
  public byte InterfaceToClear
    {
    get { return interfaceToClear; }
    set { interfaceToClear = value; }
    }

  /// <summary>
  /// Get or set a reserved field.
  /// </summary>
  public byte[] Reserved
    {
    get { return reserved; }
    set { copyToBuffer(reserved, value); }
    }

  /// <summary>
  /// Get the FDA data from the buffer.
  /// </summary>
  /// <param name="inBuffer">The buffer to read from.</param>
  public override void ReceiveData (BinaryReader inBuffer)
    {
    // The order here must match SendData: id, tag, interface, then reserved.
    deviceId = readByteArray(inBuffer, 32);
    pdTag = readByteArray(inBuffer, 32);
    InterfaceToClear = readByte(inBuffer);
    // The Reserved setter copies into the existing 3-byte array, but the id and tag arrays above
    // are replaced by the arrays that were read.
    Reserved = readByteArray(inBuffer, 3);
    }

  /// <summary>
  /// Send the FDA data to the buffer.
  /// </summary>
  /// <param name="outBuffer">The buffer to write to.</param>
  protected override void SendData (BinaryWriter outBuffer)
    {
    outBuffer.Write (deviceId);
    outBuffer.Write (pdTag);
    outBuffer.Write (InterfaceToClear);
    outBuffer.Write (Reserved);
    }

  /// <summary>
  /// Get the size of the data field of this message.
  /// </summary>
  /// <returns>The data field size.</returns>
  protected override uint GetDataSize ()
    {
    // The sum of the field widths: 32 (device id) + 32 (pd tag) + 1 (interface) + 3 (reserved) =
    // 68.
    return 68;
    }
  }

///	<summary>
///	The Clear Address Response message.
///	</summary>
class SmClearAddressRsp : FdaMsg
  {
  /// <summary>
  /// Create Clear Address Response message.
  /// </summary>
  public SmClearAddressRsp ()
    {
    protocolId = 2;
    cnfmMsgType = RESPONSE_MESSAGE;
    cnfmFlag = true;
    serviceId = 12;
    Name = "SmClearAddressRsp";
    }

  /// <summary>
  /// Don't do anything because the message-specific message has no data in this case.
  /// </summary>
  /// <param name="inBuffer">The buffer to read from.</param>
  public override void ReceiveData (BinaryReader inBuffer)
    {
    }

  /// <summary>
  /// Don't do anything because the message-specific message has no data in this case.
  /// </summary>
  /// <param name="outBuffer">The buffer to write to.</param>
  protected override void SendData (BinaryWriter outBuffer)
    {
    }

  /// <summary>
  /// Get the size of the data field of this message.
  /// </summary>
  /// <returns>The data field size.</returns>
  protected override uint GetDataSize ()
    {
    // Must stay zero because this response has no body.
    return 0;
    }
  }
}
