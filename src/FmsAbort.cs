using System.IO;
using System.Net;
using System.Text;

namespace Velledex.FoundationFieldbus
{
    #region FmsAbort

    /// <summary>
    /// FmsAbort Class (unconfirmed, sent and received)
    /// </summary>
    class FmsAbort : FdaMsg
    {
        /// <summary>
        /// The wire body is detail (16 bytes), identifier (1), reason (1) and reserved (2), which
        /// is 20 bytes in that order. GetDataSize returns the same 20.
        /// </summary>
        private byte[] detail = new byte[16];
        private byte identifier;
        private byte reason;
        private ushort reserved;

        public FmsAbort()
        {
            protocolId = 3;
            cnfmMsgType = REQUEST_MESSAGE;
            cnfmFlag = false;
            serviceId = 112; // ABORT
            InvokeIdInTrlr = false;
            Name = "FmsAbort";
        }

        /// <summary>
        /// Get the abort identifier.
        /// </summary>
        public int Identifier
        {
            get
            {
                return identifier;
            }
        }

        /// <summary>
        /// Get the abort reason.
        /// </summary>
        public int Reason
        {
            get
            {
                return reason;
            }
        }

        /// <summary>
        /// Get the abort detail, trimmed of spaces and NULs.
        /// </summary>
        public string Detail
        {
            get
            {
                // Padding is trimmed from both ends. For example, "abc" followed by 13 NULs gives
                // "abc", and a field of all NULs gives an empty string.
                return Encoding.UTF8.GetString(detail).Trim(' ', '\0');
            }
        }

        public override void ReceiveData(BinaryReader inBuffer)
        {
            // readByteArray replaces the array, so the field's length comes from the read, not
            // from the initial 16.
            detail = readByteArray(inBuffer, 16);
            identifier = readByte(inBuffer);
            reason = readByte(inBuffer);
            reserved = readUShort(inBuffer);
        }

        protected override void SendData(BinaryWriter outBuffer)
        {
            outBuffer.Write(detail);
            outBuffer.Write(identifier);
            outBuffer.Write(reason);
            // The value is cast to short because HostToNetworkOrder has no ushort overload. The 16
            // bits are kept unchanged.
            outBuffer.Write(IPAddress.HostToNetworkOrder((short)reserved));
        }

        protected override uint GetDataSize()
        {
            return 20;
        }
    }
    #endregion
}
