using System.IO;

namespace Velledex.FoundationFieldbus
{
///	<summary>
///	The FdaIdle message.
///	</summary>
class FdaIdle : FdaMsg
  {
  /// <summary>
  /// Create an FdaIdle message.
  /// </summary>
  /// <param name="cnfmType">Request or Response message.</param>
  public FdaIdle (byte cnfmType)
    {
    // Only the confirm type comes from the caller, so this one class builds both the request and
    // the response form of the message.
    protocolId = 1;
    cnfmMsgType = cnfmType;
    cnfmFlag = true;
    serviceId = 3;
    Name = "FdaIdle";
    }

  /// <summary>
  /// Don't do anything because the message-specific message has no data in this case.
  /// </summary>
  /// <param name="inBuffer">The buffer to read from.</param>
  public override void ReceiveData (BinaryReader inBuffer)
    {
    // no data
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
    // Must stay zero to match SendData, which writes nothing after the header.
    return 0;
    }
  }
}
