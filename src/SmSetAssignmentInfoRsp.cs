using System.IO;
using System.Net;

namespace Velledex.FoundationFieldbus
{
    /// <summary>
    /// Set Assignment Information Response
    /// </summary>
    class SmSetAssignmentInfoRsp : FdaMsg
    {
        /// <summary>
        /// Wire order is reserved, max device index, then repeat time: 8 bytes in all.
        /// </summary>
        private ushort reserved;
        private ushort maxDeviceIndex;
        private uint hseRepeatTime;

        public SmSetAssignmentInfoRsp()
        {
            // This is the response to service 14, paired with SmSetAssignmentInfoReq.
            protocolId = 2;
            cnfmMsgType = RESPONSE_MESSAGE;
            cnfmFlag = true;
            serviceId = 14;
            Name = "SmSetAssignmentInfoRsp";
        }   // end SmSetAssignmentInfoRsp

        public override void ReceiveData(BinaryReader inBuffer)
        {
            reserved = readUShort(inBuffer);
            maxDeviceIndex = readUShort(inBuffer);
            hseRepeatTime = readUInt(inBuffer);
        }   // end ReceiveData

        protected override void SendData(BinaryWriter outBuffer)
        {
            // Written in the same order as ReceiveData reads, in big-endian.
            outBuffer.Write(IPAddress.HostToNetworkOrder((short)reserved));
            outBuffer.Write(IPAddress.HostToNetworkOrder((short)maxDeviceIndex));
            outBuffer.Write(IPAddress.HostToNetworkOrder((int)hseRepeatTime));
        }   // end SendData

        protected override uint GetDataSize()
        {
            return (2 + 2 + 4);
        }   // end GetDataSize
    }   // end SmSetAssignmentInfoRsp

}   // end namespace
