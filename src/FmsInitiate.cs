using System.IO;
using System.Net;

namespace Velledex.FoundationFieldbus
{
    #region FmsInitReq

    /// <summary>
    /// FmsInitReq Class
    /// </summary>
    class FmsInitReq : FdaMsg
    {
        /// <summary>
        /// The body is connectOption (1), accessProtectionSupported (1), three 2-byte fields and
        /// pdTag (32), which is 40 bytes in this order.
        /// </summary>
        private byte connectOption;
        private byte accessProtectionSupported;
        private ushort passwordAndAccessGroups;
        private ushort versionOD;
        private ushort profileNumber;
        private byte[] pdTag = new byte[32];

        public FmsInitReq()
        {
            protocolId = 3;
            cnfmMsgType = REQUEST_MESSAGE;
            cnfmFlag = true;
            serviceId = 96; // INITIATE
            Name = "FmsInitReq";
        }

        /// <summary>
        /// Set the connect option (2 = NMA/MIB access, 3 = FBAP access).
        /// </summary>
        public byte ConnectOption
        {
            // Only ConnectOption and PdTag can be set from outside. The other fields stay 0 unless
            // they come from ReceiveData.
            set
            {
                connectOption = value;
            }
        }

        /// <summary>
        /// Set the pd tag.
        /// </summary>
        public string PdTag
        {
            set
            {
                // The tag is copied into the existing 32-byte array rather than replacing it, so
                // the array that SendData writes keeps its length.
                copyToBuffer(pdTag, value);
            }
        }

        public override void ReceiveData(BinaryReader inBuffer)
        {
            connectOption = readByte(inBuffer);
            accessProtectionSupported = readByte(inBuffer);
            passwordAndAccessGroups = readUShort(inBuffer);
            versionOD = readUShort(inBuffer);
            profileNumber = readUShort(inBuffer);
            // The read replaces pdTag, so its length afterwards comes from readByteArray.
            pdTag = readByteArray(inBuffer, 32);
        }

        protected override void SendData(BinaryWriter outBuffer)
        {
            outBuffer.Write(connectOption);
            outBuffer.Write(accessProtectionSupported);
            // The ushort fields are cast to short only to reach HostToNetworkOrder. The 16 bits
            // are kept.
            outBuffer.Write(IPAddress.HostToNetworkOrder((short)passwordAndAccessGroups));
            outBuffer.Write(IPAddress.HostToNetworkOrder((short)versionOD));
            outBuffer.Write(IPAddress.HostToNetworkOrder((short)profileNumber));
            outBuffer.Write(pdTag);
        }

        protected override uint GetDataSize()
        {
            return 40;
        }
    }
    #endregion

    #region FmsInitRsp

    /// <summary>
    /// FmsInitRsp Class
    /// </summary>
    class FmsInitRsp : FdaMsg
    {
        private ushort versionOD;
        private ushort profileNumber;

        public FmsInitRsp()
        {
            protocolId = 3;
            cnfmMsgType = RESPONSE_MESSAGE;
            cnfmFlag = true;
            serviceId = 96; // INITIATE
            Name = "FmsInitRsp";
        }

        public override void ReceiveData(BinaryReader inBuffer)
        {
            versionOD = readUShort(inBuffer);
            profileNumber = readUShort(inBuffer);
        }

        protected override void SendData(BinaryWriter outBuffer)
        {
            outBuffer.Write(IPAddress.HostToNetworkOrder((short)versionOD));
            outBuffer.Write(IPAddress.HostToNetworkOrder((short)profileNumber));
        }

        protected override uint GetDataSize()
        {
            // The size is versionOD (2) plus profileNumber (2).
            return 4;
        }
    }
    #endregion
}
