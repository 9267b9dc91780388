using System.IO;
using System.Net;

namespace Velledex.FoundationFieldbus
{
    #region FmsReadReq

    /// <summary>
    /// FmsReadReq Class
    /// </summary>
    class FmsReadReq : FdaMsg
    {
        /// <summary>
        /// The request body is the 4-byte index in network order.
        /// </summary>
        private uint index;

        public FmsReadReq()
        {
            protocolId = 3;
            cnfmMsgType = REQUEST_MESSAGE;
            cnfmFlag = true;
            serviceId = 2; // READ
            Name = "FmsReadReq";
        }

        /// <summary>
        /// Get or set the object index.
        /// </summary>
        public uint Index
        {
            get
            {
                return index;
            }
            set
            {
                index = value;
            }
        }

        public override void ReceiveData(BinaryReader inBuffer)
        {
            index = readUInt(inBuffer);
        }

        protected override void SendData(BinaryWriter outBuffer)
        {
            outBuffer.Write(IPAddress.HostToNetworkOrder((int)index));
        }

        protected override uint GetDataSize()
        {
            return 4;
        }
    }
    #endregion

    #region FmsReadRsp

    /// <summary>
    /// FmsReadRsp Class
    /// </summary>
    class FmsReadRsp : FdaMsg
    {
        /// <summary>
        /// Starting with an empty array lets an unreceived response report a size of 0 and write
        /// nothing.
        /// </summary>
        private byte[] data = new byte[0];

        public FmsReadRsp()
        {
            protocolId = 3;
            cnfmMsgType = RESPONSE_MESSAGE;
            cnfmFlag = true;
            serviceId = 2; // READ
            Name = "FmsReadRsp";
        }

        /// <summary>
        /// Get the data read.
        /// </summary>
        public byte[] Data
        {
            get
            {
                return data;
            }
        }

        public override void ReceiveData(BinaryReader inBuffer)
        {
            data = readVariableData(inBuffer);
        }

        protected override void SendData(BinaryWriter outBuffer)
        {
            outBuffer.Write(data);
        }

        protected override uint GetDataSize()
        {
            // The size equals the data length exactly, so an empty read result gives 0.
            return (uint)data.Length;
        }
    }
    #endregion

    #region FmsReadWithSubindexReq

    /// <summary>
    /// FmsReadWithSubindexReq Class: the read request followed by a subindex.
    /// </summary>
    class FmsReadWithSubindexReq : FmsReadReq
    {
        /// <summary>
        /// The subindex goes after the inherited index. Both the read and the write call the base
        /// method first to keep that order.
        /// </summary>
        private uint subindex;

        /// <summary>
        /// The protocol, confirmation settings and message type come from the FmsReadReq
        /// constructor. Only serviceId and Name change.
        /// </summary>
        public FmsReadWithSubindexReq()
        {
            serviceId = 82; // READ_WITH_SUBINDEX
            Name = "FmsReadWithSubindexReq";
        }

        /// <summary>
        /// Get or set the subindex.
        /// </summary>
        public uint Subindex
        {
            get
            {
                return subindex;
            }
            set
            {
                subindex = value;
            }
        }

        public override void ReceiveData(BinaryReader inBuffer)
        {
            base.ReceiveData(inBuffer);
            // This must come after base.ReceiveData, because the index comes first on the wire.
            subindex = readUInt(inBuffer);
        }

        protected override void SendData(BinaryWriter outBuffer)
        {
            base.SendData(outBuffer);
            outBuffer.Write(IPAddress.HostToNetworkOrder((int)subindex));
        }

        protected override uint GetDataSize()
        {
            // The size is the base index (4) plus the subindex (4), which is 8.
            return base.GetDataSize() + 4;
        }
    }
    #endregion

    #region FmsReadWithSubindexRsp

    /// <summary>
    /// FmsReadWithSubindexRsp Class: the same data as the read response.
    /// </summary>
    class FmsReadWithSubindexRsp : FmsReadRsp
    {
        /// <summary>
        /// Everything except serviceId and Name comes from FmsReadRsp, so the body is read and
        /// written the same way.
        /// </summary>
        public FmsReadWithSubindexRsp()
        {
            serviceId = 82; // READ_WITH_SUBINDEX
            Name = "FmsReadWithSubindexRsp";
        }
    }
    #endregion
}
