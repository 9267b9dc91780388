using System.IO;
using System.Net;

namespace Velledex.FoundationFieldbus
{
    #region FmsEventNotification

    /// <summary>
    /// FmsEventNotification Class (unconfirmed)
    /// </summary>
    class FmsEventNotification : FdaMsg
    {
        private uint index;
        private uint eventNumber;
        /// <summary>
        /// Starting with an empty array lets GetDataSize and SendData work before anything is
        /// received.
        /// </summary>
        private byte[] data = new byte[0];

        public FmsEventNotification()
        {
            protocolId = 3;
            cnfmMsgType = REQUEST_MESSAGE;
            cnfmFlag = false;
            serviceId = 2; // EVENT_NOTIFICATION
            InvokeIdInTrlr = false;
            Name = "FmsEventNotification";
        }

        public override void ReceiveData(BinaryReader inBuffer)
        {
            index = readUInt(inBuffer);
            eventNumber = readUInt(inBuffer);
            data = readVariableData(inBuffer);
        }

        protected override void SendData(BinaryWriter outBuffer)
        {
            // The casts to int keep the bit pattern, so values above int.MaxValue still go out as
            // the same 4 bytes in network order.
            outBuffer.Write(IPAddress.HostToNetworkOrder((int)index));
            outBuffer.Write(IPAddress.HostToNetworkOrder((int)eventNumber));
            outBuffer.Write(data);
        }

        protected override uint GetDataSize()
        {
            // The size is two 4-byte fields plus the data. For example, 10 data bytes give 8 + 10
            // = 18.
            return (uint)(8 + data.Length);
        }
    }
    #endregion
}
