using System.IO;

namespace Velledex.FoundationFieldbus
{
///	<summary>
///	The Clear Assignment Info Request message.
///	</summary>
class SmClearAssignmentInfoReq : FdaMsg
  {
  /// <summary>
  /// Both fields have a fixed 32-byte wire width, and GetDataSize depends on it.
  /// </summary>
  private byte[] deviceId = new byte[32];
  private byte[] pdTag = new byte[32];

  /// <summary>
  /// Create Clear Assignment Info Request message.
  /// </summary>
  public SmClearAssignmentInfoReq ()
    {
    // This is a confirmed request for service 15. SmClearAssignmentInfoRsp below shares the
    // service id and differs only by message type.
    protocolId = 2;
    cnfmMsgType = REQUEST_MESSAGE;
    cnfmFlag = true;
    serviceId = 15;
    Name = "SmClearAssignmentInfoReq";
    }

  /// <summary>
  /// Set the device id.
  /// </summary>
  public string DeviceId
    {
    // Write-only. The string is copied into the existing 32-byte buffer rather than replacing it.
    set { copyToBuffer (deviceId, value); }
    }

  /// <summary>
  /// Set the device pd tag.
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
    deviceId = readByteArray(inBuffer, 32);
    pdTag = readByteArray(inBuffer, 32);
    }

  /// <summary>
  /// Send the FDA data to the buffer.
  /// </summary>
  /// <param name="outBuffer">The buffer to write to.</param>
  protected override void SendData (BinaryWriter outBuffer)
    {
    outBuffer.Write (deviceId);
    outBuffer.Write (pdTag);
    }

  /// <summary>
  /// Get the size of the data field of this message.
  /// </summary>
  /// <returns>The data field size.</returns>
  protected override uint GetDataSize ()
    {
    // Device id plus pd tag, 32 bytes each.
    return 64;
    }
  }

///	<summary>
///	The Clear Assignment Info Response message.
///	</summary>
class SmClearAssignmentInfoRsp : FdaMsg
  {
  /// <summary>
  /// Create Clear Assignment Info Response message.
  /// </summary>
  public SmClearAssignmentInfoRsp ()
    {
    // The response carries no data field, so both transfer methods are empty and the size is 0.
    protocolId = 2;
    cnfmMsgType = RESPONSE_MESSAGE;
    cnfmFlag = true;
    serviceId = 15;
    Name = "SmClearAssignmentInfoRsp";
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
    return 0;
    }
  }
}
