using System;
using System.Net;
using System.IO;

/// <summary>
/// Foundation Fieldbus namespace.
/// </summary>
namespace Velledex.FoundationFieldbus
{
/// <summary>
/// This is the base class for all FDA messages.
/// </summary> 
abstract class FdaMsg
  {
  public const int MAX_MSG_SIZE = 5120;

  // internal messages:
  private const int FDA_OPEN_SESSION_RSP = 0x10101;
  private const int FDA_OPEN_SESSION_REQ = 0x10100;
  private const int FDA_IDLE_RSP = 0x10301;
  private const int FDA_IDLE_REQ = 0x10300;
  // SM messages:
  private const int SM_ANNUNCIATION = 0x21000;
  private const int SM_IDENTIFY = 0x20300;
  private const int SM_IDENTIFY_RSP = 0x20301;
  private const int SM_CLEAR_ADDRESS_REQ = 0x20C00;
  private const int SM_CLEAR_ADDRESS_RSP = 0x20C01;
  private const int SM_SET_ASSIGNMENT_INFO_REQ = 0x20E00;
  private const int SM_SET_ASSIGNMENT_INFO_RSP = 0x20E01;
  private const int SM_CLEAR_ASSIGNMENT_INFO_REQ = 0x20F00;
  private const int SM_CLEAR_ASSIGNMENT_INFO_RSP = 0x20F01;
  private const int SM_FIND_TAG_QUERY = 0x20100;
  private const int SM_FIND_TAG_REPLY = 0x20200;
  // FMS messages:
  private const int FMS_INIT_REQ = 0x36000;
  private const int FMS_INIT_RSP = 0x36001;
  private const int FMS_GET_OD_REQ = 0x30400;
  private const int FMS_GET_OD_RSP = 0x30401;
  private const int FMS_READ_REQ = 0x30200;
  private const int FMS_READ_RSP = 0x30201;
  private const int FMS_READ_WITH_SUBINDEX_REQ = 0x35200;
  private const int FMS_READ_WITH_SUBINDEX_RSP = 0x35201;
  private const int FMS_WRITE_REQ = 0x30300;
  private const int FMS_WRITE_RSP = 0x30301;
  private const int FMS_WRITE_WITH_SUBINDEX_REQ = 0x35300;
  private const int FMS_WRITE_WITH_SUBINDEX_RSP = 0x35301;
  private const int FMS_GEN_INIT_DOWNLOAD_REQ = 0x31F00;
  private const int FMS_GEN_INIT_DOWNLOAD_RSP = 0x31F01;
  private const int FMS_GEN_DOWNLOAD_SEG_REQ = 0x32000;
  private const int FMS_GEN_DOWNLOAD_SEG_RSP = 0x32001;
  private const int FMS_GEN_TERM_DOWNLOAD_REQ = 0x32100;
  private const int FMS_GEN_TERM_DOWNLOAD_RSP = 0x32101;
  private const int FMS_INIT_UPLOAD_REQ = 0x30C00;
  private const int FMS_INIT_UPLOAD_RSP = 0x30C01;
  private const int FMS_UPLOAD_SEG_REQ = 0x30D00;
  private const int FMS_UPLOAD_SEG_RSP = 0x30D01;
  private const int FMS_TERM_UPLOAD_REQ = 0x30E00;
  private const int FMS_TERM_UPLOAD_RSP = 0x30E01;
  private const int FMS_IDENTIFY_REQ = 0x30100;
  private const int FMS_IDENTIFY_RSP = 0x30101;
  private const int FMS_ABORT = 0x37000;
  private const int FMS_EVENT_NOTIFICATION = 0x30200;
  private const int FMS_ACKNOWLEDGE_EVENT_NOTIFICATION_REQ = 0x31900;
  private const int FMS_ACKNOWLEDGE_EVENT_NOTIFICATION_RSP = 0x31901;

  private const byte CURRENT_VERSION = 1;
  private const uint HEADER_SIZE = 12;
  
  // msg trlr bits
  private const byte MSG_NUM_IN_TRLR_BIT = 0x80;
  private const byte INVOKE_ID_IN_TRLR_BIT = 0x40;
  private const byte TIME_IN_TRLR_BIT = 0x20;
  private const byte CHKSUM_IN_TRLR_BIT = 0x10;
  private const byte EXT_IN_TRLR_BIT = 0x08;
  private const byte DATA_TIMELY_FLAG_BIT = 0x04;
  
  // masks & shift
  private const byte PROTOCOL_ID_MASK = 0xfc;
  private const byte PROTOCOL_ID_SHIFT = 2;
  private const byte CNFM_MSG_TYPE_MASK = 0x03;
  private const byte SERVICE_ID_MASK = 0x7f;
  private const byte CNFM_FLAG_BIT = 0x80;
  
  // valid cnfm message types
  public const byte REQUEST_MESSAGE = 0;
  public const byte RESPONSE_MESSAGE = 1;
  public const byte ERROR_MESSAGE = 2;  // CommonError message is used for FDA error messages
  public const byte RESERVED_MESSAGE = 3;
  
  // protected variables:
  protected uint bytesToRead;
  
  // private variables:
  private byte version;
  
  private bool msgNumInTrlr;
  private bool timeInTrlr;
  private bool chksumInTrlr;
  private bool extInTrlr;

  private bool invokeIdInTrlr = true;
  private bool dateTimelyFlag;

  protected byte protocolId;
  protected byte cnfmMsgType;
  protected bool cnfmFlag;
  protected byte serviceId;
  private uint fdaAddr;
  private uint msgLength;
  
  // destination address for sending
  // source address for receiving - only used if address set in FDA object
  private IPAddress addr;
  private int port;
  
  private string name;
  
  private uint msgNumber;
  private uint invokeId;

  /// <summary>
  /// Create a message.
  /// </summary>
  public FdaMsg()
    {
    version = CURRENT_VERSION;
    // Message number and invoke id are both on by default, so a default trailer is 8 bytes.
    MsgNumInTrlr = true;
    }

  /// <summary>
  /// Get or set the name of the message.
  /// For debugging purposes only.
  /// </summary>
  protected string Name
    {
    get { return name; }
    set { name = value; }
    }

  /// <summary>
  /// Get or set whether the message number should be sent in the message trailer.  The default is true.
  /// </summary>
  public bool MsgNumInTrlr
    {
    get { return msgNumInTrlr; }
    set { msgNumInTrlr = value; }
    }

  /// <summary>
  /// Get or set whether the invoke id should be sent in the message trailer.  The default is true.
  /// </summary>
  public bool InvokeIdInTrlr
    {
    get { return invokeIdInTrlr; }
    set { invokeIdInTrlr = value; }
    }

  /// <summary>
  /// Get or set whether the time field should be sent in the message trailer.  The default is false.
  /// </summary>
  public bool TimeInTrlr
    {
    get { return timeInTrlr; }
    set { timeInTrlr = value; }
    }

  /// <summary>
  /// Get or set whether the checksum field should be sent in the message trailer.  The default is false.
  /// </summary>
  public bool ChksumInTrlr
    {
    get { return chksumInTrlr; }
    set { chksumInTrlr = value; }
    }

  /// <summary>
  /// Get or set whether the external field should be sent in the message trailer.  The default is false.
  /// </summary>
  public bool ExtInTrlr
    {
    get { return extInTrlr; }
    set { extInTrlr = value; }
    }

  /// <summary>
  /// Get or set whether the date timely flag should be sent in the message header.  The default is false.
  /// </summary>
  public bool DateTimelyFlag
    {
    get { return dateTimelyFlag; }
    set { dateTimelyFlag = value; }
    }

  /// <summary>
  /// Get or set the length of the FDA message in octets, including this field.
  /// Set by the base class when sending a message.
  /// </summary>
  public uint MsgLength
    {
    get { return msgLength; }
    set { msgLength = value; }
    }

  /// <summary>
  /// Get or set the IP address.
  /// Address = data address on send.
  /// Address = source address on receive (only if an FDA object has an address).
  /// </summary>
  public IPAddress Address
    {
    get { return addr; }
    set { addr = value; }
    }

  /// <summary>
  /// Get or set the port.
  /// Port = data port on send.
  /// Port = source port on receive (only if an FDA object has an address).
  /// </summary>
  public int Port
    {
    get { return port; }
    set { port = value; }
    }

  /// <summary>
  /// Get or set the message number.
  /// </summary>
  public uint MsgNumber 
    {
    get { return msgNumber; }
    set { msgNumber = value; }
    }

  /// <summary>
  /// Get or set the invoke id.
  /// </summary>
  public uint InvokeId
    {
    get { return invokeId; }
    set { invokeId = value; }
    }

  /// <summary>
  /// Get the link id from the FDA address.
  /// </summary>
  /// <returns>The link id.</returns>
  public ushort getLinkId ()
    {
    return (ushort)(fdaAddr >> 16);
    }

  /// <summary>
  /// Get the node from the FDA address.
  /// </summary>
  /// <returns>The node.</returns>
  public byte getNode ()
    {
    // The cast keeps only bits 8-15 of the address.
    return (byte)(fdaAddr >> 8);
    }

  /// <summary>
  /// Set the Fda address.
  /// </summary>
  /// <param name="h1">The h1 part of the Fda address.</param>
  /// <param name="node">The node part of the Fda address.</param>
  /// <param name="selector">The selector part of the Fda address.</param>
  public void setFdaAddress (ushort h1, byte node, byte selector)
    {
    // The link id fills the high 16 bits, the node bits 8-15 and the selector the low 8: h1
    // 0x0001, node 0x20 and selector 0x05 give 0x00012005.
    fdaAddr = ((uint)h1 << 16) | (uint)((node & 0xff) << 8) | (uint)(0xff & selector);
    }

  /// <summary>
  /// Set a 32-bit Fda address.
  /// </summary>
  /// <param name="h1">The h1 part of the Fda address.</param>
  /// <param name="vcr">The vcr part of the Fda address.</param> 
  public void setFdaAddress (ushort h1, ushort vcr)
    {
    // vcr fills the low 16 bits, so getNode returns its upper byte.
    fdaAddr = ((uint)h1 << 16) | (uint)(0xffff & vcr);
    }

  /// <summary>
  /// Set a 32-bit Fda address.
  /// </summary>
  /// <param name="addr">The Fda address.</param>
  public void setFdaAddress (uint addr)
    {
    fdaAddr = addr;
    }

  /// <summary>
  /// Get the Fda address.
  /// </summary>
  /// <returns>The Fda address.</returns>
  public uint getFdaAddress ()
    {
    return fdaAddr;
    }

  /// <summary>
  /// Determine if this is a response message.
  /// </summary>
  /// <returns>True - this is a response; False - this is not a response.</returns>
  public bool isResponse ()
    {
    return InvokeIdInTrlr;
    }

  #region Receiving

  /// <summary>
  /// Receive a message.
  /// </summary>
  /// <param name="inBuffer">The buffer containg the received data.</param>
  /// <returns>An FDA message.</returns>
  public static FdaMsg ReceiveMsg (BinaryReader inBuffer)
    {
    // Stream and range errors become ProtocolException; a ProtocolException from header, data or
    // trailer passes through unchanged.
    try
      {
      FdaMsg msg = ReceiveHdr (inBuffer);
      msg.ReceiveData (inBuffer);
      msg.ReceiveTrlr (inBuffer);
      return msg;
      }
    catch (EndOfStreamException e)
      {
      throw new ProtocolException ("Reached end of stream in receiving Fda message, error: " + e.Message);
      }
    catch (IOException e)
      {
      throw new ProtocolException ("IOExecption in receiving Fda message, error: " + e.Message);
      }
    catch (ArgumentOutOfRangeException e)  // thrown by UDP Receive if zero length packet read
      {
      throw new ProtocolException ("Argument out of range in receiving Fda message, error: " + e.Message);
      }
    }

  /// <summary>
  /// Receive a message header and create a message based on the header data.
  /// </summary>
  /// <param name="inBuffer">The buffer containg the received data.</param>
  /// <returns>An FDA message.</returns>
  private static FdaMsg ReceiveHdr (BinaryReader inBuffer)
    {
    // The header is 12 bytes: version, trailer flags, protocol and type, service and confirm flag,
    // a 4-byte address and a 4-byte length.
    byte version = inBuffer.ReadByte ();
    // Only version 1 is accepted.
    if (version != CURRENT_VERSION)
      {
      throw new ProtocolException ("Received Fda message with wrong version: " + version);
      }

    // get the trailer flags
    byte trlrBits = inBuffer.ReadByte ();

    byte bits = inBuffer.ReadByte ();
    // The protocol id is the top 6 bits and the message type the bottom 2. The service id is the
    // low 7 bits of the next byte, with bit 7 as the confirm flag.
    byte protocolId = (byte)((bits & PROTOCOL_ID_MASK) >> PROTOCOL_ID_SHIFT);
    byte cnfmMsgType = (byte)((bits & CNFM_MSG_TYPE_MASK));

    byte svcId = inBuffer.ReadByte ();
    bool cnfmFlag = ((svcId & CNFM_FLAG_BIT) != 0);
    byte serviceId = (byte)(svcId & SERVICE_ID_MASK);

    FdaMsg msg = null;
    // Any confirmed message of type ERROR_MESSAGE becomes CommonError, whatever its protocol and
    // service id.
    if (cnfmFlag && cnfmMsgType == ERROR_MESSAGE)
      {
      msg = new CommonError ();
      }
    else
      {
      // Dispatch key: protocol id from bit 16 up, service id in bits 8-15, and the message type in
      // the low byte only for confirmed messages. Protocol 3, service 2, confirmed type 1 gives
      // 0x30201, FMS_READ_RSP; an unconfirmed message with protocol 3 and service 0x70 gives
      // 0x37000, FMS_ABORT.
      int cnfmTypeSvcId = (protocolId << 16) | ((serviceId & 0xff) << 8) ;
      if (cnfmFlag)
        cnfmTypeSvcId += cnfmMsgType;
      
      switch (cnfmTypeSvcId)
        {
        // These messages are sent specifically by an FDA object.  These messages
        // should be received by the FdaMsgReceiver and marked as responses, and then
        // sent to the FDA Object just like any other message.

        // internal messages:
        case FDA_OPEN_SESSION_RSP:
          msg = new FdaOpenSession (FdaOpenSession.RESPONSE_MESSAGE);
          break;

        case FDA_IDLE_RSP:
          msg = new FdaIdle (FdaIdle.RESPONSE_MESSAGE);
          break;
          
        // FMS messages:
        case FMS_INIT_RSP:
          msg = new FmsInitRsp ();
          break;

        case FMS_ABORT:
          msg = new FmsAbort ();
          break;

        case FMS_IDENTIFY_RSP:
          msg = new FmsIdentifyRsp ();
          break;

        case FMS_GET_OD_RSP:
          msg = new FmsGetOdRsp ();
          break;

        case FMS_GEN_INIT_DOWNLOAD_RSP:
          msg = new FmsGenInitDownloadRsp ();
          break;

        case FMS_GEN_DOWNLOAD_SEG_RSP:
          msg = new FmsGenDownloadSegRsp ();
          break;

        case FMS_GEN_TERM_DOWNLOAD_RSP:
          msg = new FmsGenTermDownloadRsp ();
          break;
        
        case FMS_INIT_UPLOAD_RSP:
          msg = new FmsInitUploadRsp ();
          break;

        case FMS_UPLOAD_SEG_RSP:
          msg = new FmsUploadSegRsp ();
          break;

        case FMS_TERM_UPLOAD_RSP:
          msg = new FmsTermUploadRsp ();
          break;

        case FMS_READ_RSP:
          msg = new FmsReadRsp ();
          break;

        case FMS_READ_WITH_SUBINDEX_RSP:
          msg = new FmsReadWithSubindexRsp ();
          break;

        case FMS_WRITE_RSP:
          msg = new FmsWriteRsp ();
          break;
        
        case FMS_WRITE_WITH_SUBINDEX_RSP:
          msg = new FmsWriteWithSubindexRsp ();
          break;

        case FMS_EVENT_NOTIFICATION:
          msg = new FmsEventNotification ();
          break;

        case FMS_ACKNOWLEDGE_EVENT_NOTIFICATION_RSP:
          msg = new FmsAcknowledgeEventNotificationRsp ();
          break;

        // SM messages:
        case SM_FIND_TAG_REPLY:
          msg = new SmFindTagReply ();
          break;
          
        case SM_CLEAR_ADDRESS_RSP:
          msg = new SmClearAddressRsp ();
          break;

        case SM_SET_ASSIGNMENT_INFO_RSP:
          msg = new SmSetAssignmentInfoRsp ();
          break;

        case SM_CLEAR_ASSIGNMENT_INFO_RSP:
          msg = new SmClearAssignmentInfoRsp ();
          break;

        case SM_IDENTIFY_RSP:
        // SM identify responses are parsed as SmAnnunciation too.
        case SM_ANNUNCIATION:
          msg = new SmAnnunciation ();
          break;

        default:
          throw new ProtocolException
            (
            "Invalid Fda received message, protocol id: " + protocolId + 
            ", serviceId: " + serviceId + ", cnfmFlag: " + (cnfmFlag).ToString() + 
            ", cnfmMsgType: " + cnfmMsgType
            );
        }
      }

    // set the trailer flags
    msg.MsgNumInTrlr = ((trlrBits & MSG_NUM_IN_TRLR_BIT) != 0);
    msg.InvokeIdInTrlr = ((trlrBits & INVOKE_ID_IN_TRLR_BIT) != 0);
    msg.TimeInTrlr = ((trlrBits & TIME_IN_TRLR_BIT) != 0);
    msg.ChksumInTrlr = ((trlrBits & CHKSUM_IN_TRLR_BIT) != 0);
    msg.ExtInTrlr = ((trlrBits & EXT_IN_TRLR_BIT) != 0);
    msg.DateTimelyFlag = ((trlrBits & DATA_TIMELY_FLAG_BIT) != 0);

    // This overwrites the values set by the subclass constructor, so the object reflects the
    // received header.
    msg.protocolId = protocolId;
    msg.cnfmMsgType = cnfmMsgType;
    msg.cnfmFlag = cnfmFlag;
    msg.serviceId = serviceId;

    // get the fda address
    msg.fdaAddr = (uint)IPAddress.NetworkToHostOrder (inBuffer.ReadInt32 ());
                       
    msg.MsgLength = (uint)IPAddress.NetworkToHostOrder (inBuffer.ReadInt32 ());
    // bytesToRead covers data plus trailer. Every read helper counts it down and ReceiveTrlr
    // requires it to end at zero. If MsgLength is below 12 the uint subtraction wraps, but the
    // check below throws before any data is read.
    msg.bytesToRead = msg.MsgLength - HEADER_SIZE;

    // This relies on the trailer flags already being set, since GetTrlrSize depends on them. With
    // message number and invoke id flags set, the smallest accepted length is 12 + 8 = 20.
    if (msg.MsgLength < HEADER_SIZE + msg.GetTrlrSize ())
      {
      throw new ProtocolException ("Invalid Fda received message length: " + msg.MsgLength);
      }  

    return msg;
    }

  /// <summary>
  /// Receive the trailer of a message.
  /// </summary>
  /// <param name="inBuffer">The buffer containg the received data.</param>
  private void ReceiveTrlr (BinaryReader inBuffer)
    {
    // Trailer fields are read in a fixed order: message number, invoke id, time, checksum, ext.
    // Time, checksum and ext are consumed and dropped.
    if (MsgNumInTrlr)
      {
      MsgNumber = readUInt(inBuffer);
      }

    if (InvokeIdInTrlr)
      {
      InvokeId = readUInt (inBuffer);
      }

    if (TimeInTrlr)
      {
      readULong (inBuffer);   // time
      }

    if (ChksumInTrlr)
      {
      readUInt(inBuffer);   // chksum
      }

    if (ExtInTrlr)
      {
      readUInt(inBuffer);   // ext
      }

    // should be nothing left
    if (bytesToRead != 0) 
      {
      // Anything left over means data and trailer did not consume exactly MsgLength - 12 bytes.
      throw new ProtocolException ("Invalid Fda received message trlr, bytesToRead: " + bytesToRead);
      }
    }
  #endregion

  #region Sending
  /// <summary>
  /// Send a message.
  /// </summary>
  /// <param name="outBuffer">The buffer to write the message into.</param>
  public void SendMsg (BinaryWriter outBuffer)
    {
    // Header, data, trailer is the wire order, and SendHdr sets MsgLength before the data is
    // written.
    SendHdr (outBuffer);
    SendData (outBuffer);
    SendTrlr (outBuffer);
    }

  /// <summary>
  /// Send a message header.
  /// </summary>
  /// <param name="outBuffer">The buffer to write the message into.</param>
  private void SendHdr (BinaryWriter outBuffer)
    {
    // version
    outBuffer.Write (version);

    // bits
    byte bits = 0;
    if (MsgNumInTrlr) bits |= MSG_NUM_IN_TRLR_BIT;
    if (InvokeIdInTrlr) bits |= INVOKE_ID_IN_TRLR_BIT;
    if (TimeInTrlr) bits |= TIME_IN_TRLR_BIT;
    if (ChksumInTrlr) bits |= CHKSUM_IN_TRLR_BIT;
    if (ExtInTrlr) bits |= EXT_IN_TRLR_BIT;
    if (DateTimelyFlag) bits |= DATA_TIMELY_FLAG_BIT;
    outBuffer.Write (bits);

    // protocol id & msg type
    byte protType = (byte)((protocolId << PROTOCOL_ID_SHIFT) | cnfmMsgType);
    // protocolId must fit in 6 bits and cnfmMsgType in 2, otherwise they overlap after the shift.
    outBuffer.Write (protType);

    // service & cnfm flag
    byte svcId = serviceId;
    // serviceId must stay at or below 0x7F; bit 7 carries the confirm flag.
    if (cnfmFlag)
      {
      svcId |= CNFM_FLAG_BIT;
      }
    outBuffer.Write (svcId);

    // fda address
    outBuffer.Write (IPAddress.HostToNetworkOrder ((int)fdaAddr));

    // message length
    MsgLength = HEADER_SIZE + GetDataSize () + GetTrlrSize ();
    // MsgLength comes from GetDataSize, so a subclass's GetDataSize must equal the bytes its
    // SendData writes. CommonError with the default trailer gives 12 + 20 + 8 = 40.
    outBuffer.Write (IPAddress.HostToNetworkOrder ((int)MsgLength));
    }

  /// <summary>
  /// Send a message trailer.
  /// </summary>
  /// <param name="outBuffer">The buffer to write the message into.</param>
  private void SendTrlr (BinaryWriter outBuffer)
    {
    // Time, checksum and ext are always sent as zero.
    ulong time = 0;
    uint temp = 0;

    // msg num
    if (MsgNumInTrlr)
      {
      outBuffer.Write (IPAddress.HostToNetworkOrder ((int)MsgNumber));
      }

    // invoke id
    if (InvokeIdInTrlr)
      {
      outBuffer.Write (IPAddress.HostToNetworkOrder ((int)InvokeId));
      }

    // time
    if (TimeInTrlr)
      {
      outBuffer.Write (IPAddress.HostToNetworkOrder ((long)time));
      }

    // chksum
    if (ChksumInTrlr)
      {
      outBuffer.Write (IPAddress.HostToNetworkOrder ((int)temp));
      }

    // ext
    if (ExtInTrlr)
      {
      outBuffer.Write (IPAddress.HostToNetworkOrder ((int)temp));
      }
    }

  /// <summary>
  /// Get the trailer length.
  /// </summary>
  /// <returns>The trailer length.</returns>
  private uint GetTrlrSize ()
    {
    // The sizes 4, 4, 8, 4 and 4 give at most 24 bytes, and must match both ReceiveTrlr and
    // SendTrlr.
    uint length = 0;

    if (MsgNumInTrlr)
      {
      length += 4;
      }

    if (InvokeIdInTrlr)
      {
      length += 4;
      }

    if (TimeInTrlr)
      {
      length += 8;
      }

    if (ChksumInTrlr)
      {
      length += 4;
      }

    if (ExtInTrlr)
      {
      length += 4;
      }

    return length;
    }

  #endregion Sending

  #region Reading
  /// <summary>
  /// Read a byte.
  /// </summary>
  /// <param name="inBuffer">The buffer to read from.</param>
  /// <returns>The byte.</returns>
  protected byte readByte (BinaryReader inBuffer)
    {
    // Each helper checks the remaining count first. A field past MsgLength raises
    // ProtocolException even when the stream holds more bytes.
    if (bytesToRead < 1)
      {
      throw new ProtocolException ("Not enough bytes left to read byte in a Fda message.");
      }
    bytesToRead--;

    return inBuffer.ReadByte ();
    }

  /// <summary>
  /// Read an unsigned short.
  /// </summary>
  /// <param name="inBuffer">The buffer to read from.</param>
  /// <returns>The unsigned short.</returns>
  protected ushort readUShort (BinaryReader inBuffer)
    {
    if (bytesToRead < 2)
      {
      throw new ProtocolException ("Not enough bytes left to read short in a Fda message.");
      }
    bytesToRead -= 2;

    // Multi-byte fields are big-endian on the wire.
    return (ushort)IPAddress.NetworkToHostOrder (inBuffer.ReadInt16 ());
    }

  /// <summary>
  /// Read a short.
  /// </summary>
  /// <param name="inBuffer">The buffer to read from.</param>
  /// <returns>The short.</returns>
  protected short readShort (BinaryReader inBuffer)
    {
    if (bytesToRead < 2)
      {
      throw new ProtocolException ("Not enough bytes left to read short in a Fda message.");
      }
    bytesToRead -= 2;

    return IPAddress.NetworkToHostOrder (inBuffer.ReadInt16 ());
    }

  /// <summary>
  /// Read an unsigned int.
  /// </summary>
  /// <param name="inBuffer">The buffer to read from.</param>
  /// <returns>The unsigned int.</returns>
  protected uint readUInt (BinaryReader inBuffer)
    {
    if (bytesToRead < 4)
      {
      throw new ProtocolException ("Not enough bytes left to read int in a Fda message.");
      }
    bytesToRead -= 4;

    return (uint)IPAddress.NetworkToHostOrder (inBuffer.ReadInt32 ());
    }

  /// <summary>
  /// Read an unsigned long.
  /// </summary>
  /// <param name="inBuffer">The buffer to read from.</param>
  /// <returns>The unsigned long.</returns>
  protected ulong readULong (BinaryReader inBuffer)
    {
    if (bytesToRead < 8)
      {
      throw new ProtocolException ("Not enough bytes left to read long in a Fda message.");
      }
    bytesToRead -= 8;

    return (ulong)IPAddress.NetworkToHostOrder (inBuffer.ReadInt64());
    }

  /// <summary>
  /// Read an array of bytes.
  /// </summary>
  /// <param name="inBuffer">The buffer to read from.</param>
  /// <param name="length">The length of the array.</param>
  /// <returns>The byte array.</returns>
  protected byte[] readByteArray (BinaryReader inBuffer, int length)
    {
    // Negative lengths are rejected, and so is a length above what remains, before the stream is
    // touched.
    if (length < 0 || bytesToRead < (uint)length)
      {
      throw new ProtocolException ("Not enough bytes left to read byte array in a Fda message.");
      }
    bytesToRead -= (uint)length;

    return inBuffer.ReadBytes (length);
    }

  /// <summary>
  /// Read a variable length array of bytes.
  /// </summary>
  /// <param name="inBuffer">The buffer to read from.</param>
  /// <returns>The byte array.</returns>
  protected byte[] readVariableData (BinaryReader inBuffer)
    {
    // Variable data takes everything left except the trailer, so it must be the last data field
    // read. MsgLength 40 with an 8-byte trailer leaves 28, of which 20 are data when nothing else
    // was read.
    if (bytesToRead < GetTrlrSize())
      {
      throw new ProtocolException ("Negative bytes left to read variable data in a Fda message.");
      }
    uint length = bytesToRead - GetTrlrSize();
    // An empty result is an empty array, never null.
    if (length == 0)
      {
      return new byte[0];
      }

    return readByteArray(inBuffer, (int)length);
    }
  #endregion Reading

  #region Writing

  /// <summary>
  /// Copy will pad any remaining bytes in dest buffer with zeros.
  /// </summary>
  /// <param name="buf">The destination buffer.</param>
  /// <param name="from">The source bytes.</param>
  protected static void copyToBuffer (byte[] buf, byte[] from)
    {
    copyToBuffer (buf, from, 0x00);
    }

  /// <summary>
  /// Copy will pad string with spaces.
  /// </summary>
  /// <param name="buf">The destination buffer.</param>
  /// <param name="from">The source string.</param>
  protected static void copyToBuffer (byte[] buf, string from)
    {
    // Strings are padded with spaces and byte arrays with zeros: "AB" into 4 bytes gives 41 42 20
    // 20. Length counts UTF-8 bytes, so a non-ASCII character can take several.
    copyToBuffer (buf, StringToBytes (from), 0x20);
    }

  /// <summary>
  /// Copy will pad any remaining bytes in dest buffer with the value given as pad.
  /// </summary>
  /// <param name="buf">The destination buffer.</param>
  /// <param name="from">The source bytes.</param>
  /// <param name="pad">The pad value.</param>
  protected static void copyToBuffer (byte[] buf, byte[] from, byte pad)
    {
    // A longer source throws; a shorter one is padded out to the full destination.
    if (from.Length > buf.Length)
      {
      throw new ArgumentException ("Source buffer cannot be larger than destination buffer in Fda message.", "from");
      }

    for (int i = 0; i < buf.Length; i++)
      {
      if (i >= from.Length)
        {
        buf[i] = pad;
        }
      else
        {
        buf[i] = from[i];
        }
      }
    }

  /// <summary>
  /// Convert a string to an array of bytes.
  /// </summary>
  /// <param name="from">The string.</param>
  /// <returns>The array of bytes.</returns>
  protected static byte[] StringToBytes (string from)
    {
    // UTF8 solves the bug associated with system.text.asciicoder being unable to resolve non-standard ascii code points.
    return System.Text.Encoding.UTF8.GetBytes(from);
    }



  #endregion Writing

  #region Send & Receive Data Methods
  /// <summary>
  /// Receive the message data.
  /// </summary>
  /// <param name="inBuffer">The buffer to read from.</param>
  public abstract void ReceiveData (BinaryReader inBuffer);

  /// <summary>
  /// Send the message data.
  /// </summary>
  /// <param name="outBuffer">The buffer to write to.</param>
  protected abstract void SendData (BinaryWriter outBuffer);

  /// <summary>
  /// Get the message data size.
  /// </summary>
  /// <returns>The data size.</returns>
  protected abstract uint GetDataSize ();
  #endregion Send & Receive Data Methods

  #region Debug Misc
  /// <summary>
  /// Get the object as a string.
  /// </summary>
  /// <returns>The object as a string.</returns>
  public override string ToString ()
    {
    // x2 only sets a minimum of two hex digits; larger addresses print all their digits.
    string fda = String.Format ("0x{0:x2}", fdaAddr);
    string[] daText = { Name, fda, InvokeId.ToString () };
    return String.Format ("{0}, FDA Address (hex): {1}, InvokeId: {2}", daText);
    }
  #endregion Debug Misc

  }


}
