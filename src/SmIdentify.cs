using System.IO;

namespace Velledex.FoundationFieldbus
{
/// <summary>
/// The device information request query.
/// </summary>
class SmIdentify : FdaMsg
  {
  /// <summary>
  /// Create an Identify message.
  /// </summary>
  public SmIdentify ()
    {
    // This message is always a request, so the confirm type is fixed here and not passed in.
    protocolId = 2;
    cnfmMsgType = REQUEST_MESSAGE;
    cnfmFlag = true;
    serviceId = 3;
    Name = "SmIdentify";
    }

  /// <summary>
  /// Don't do anything because the message-specific message has no data in this case.
  /// </summary>
  /// <param name="inBuffer">The buffer to read from.</param>
  public override void ReceiveData (BinaryReader inBuffer)
    {
    //no data
    }

  /// <summary>
  /// Don't do anything because the message-specific message has no data in this case.
  /// </summary>
  /// <param name="outBuffer">The buffer to write to.</param>
  protected override void SendData (BinaryWriter outBuffer)
    {
    // no data
    }

  /// <summary>
  /// Get the size of the data field of this message.
  /// </summary>
  /// <returns>The data field size.</returns>
  protected override uint GetDataSize ()
    {
    // Zero, because the request has no body after the header.
    return 0;
    }
  }

}
