/*
 * Represents the FMS acknowledge-event-notification response, which carries no body. Both data
 * methods do nothing and GetDataSize returns 0, so only the header fields set in the constructor
 * describe the message.
 */
using System.IO;

namespace Velledex.FoundationFieldbus
{
    #region FmsAcknowledgeEventNotificationRsp -- Page 51

    /// <summary>
    /// FmsAcknowledgeEventNotificationRsp Class
    /// </summary>
    class FmsAcknowledgeEventNotificationRsp : FdaMsg
    {
        public FmsAcknowledgeEventNotificationRsp()
        {
            protocolId = 3;
            cnfmMsgType = RESPONSE_MESSAGE;
            cnfmFlag = true;
            serviceId = 25; // ACK_C_EVENT
            Name = "FmsAcknowledgeEventNotificationReq";
        }

        public override void ReceiveData(BinaryReader inBuffer)
        {
        }

        protected override void SendData(BinaryWriter outBuffer)
        {
        }

        protected override uint GetDataSize()
        {
            return 0;
        }
    }
    #endregion
}
