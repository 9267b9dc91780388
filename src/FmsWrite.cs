using System.IO;
using System.Net;

namespace Velledex.FoundationFieldbus
{
    #region FmsWriteReq

    /// <summary>
    /// FmsWriteReq Class
    /// </summary>
    class FmsWriteReq : FdaMsg
    {
        /// <summary>
        /// Wire body: 4-byte big-endian index followed by the raw data bytes.
        /// </summary>
        private uint index;
        private byte[] data = new byte[0];

        public FmsWriteReq()
        {
            protocolId = 3;
            cnfmMsgType = REQUEST_MESSAGE;
            cnfmFlag = true;
            serviceId = 3; // WRITE
            Name = "FmsWriteReq";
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

        /// <summary>
        /// Get or set the data to write.
        /// </summary>
        public byte[] Data
        {
            get
            {
                return data;
            }
            set
            {
                // Data must not be null, because GetDataSize and SendData both use it.
                data = value;
            }
        }

        public override void ReceiveData(BinaryReader inBuffer)
        {
            index = readUInt(inBuffer);
            data = readVariableData(inBuffer);
        }

        protected override void SendData(BinaryWriter outBuffer)
        {
            // Casting to int keeps the bit pattern, so indexes above int.MaxValue survive. For
            // example, index 0x102 goes out as bytes 00 00 01 02.
            outBuffer.Write(IPAddress.HostToNetworkOrder((int)index));
            outBuffer.Write(data);
        }

        protected override uint GetDataSize()
        {
            // This must equal the byte count of SendData: 4 for the index plus the data.
            return (uint)(4 + data.Length);
        }
    }
    #endregion

    #region FmsWriteRsp

    /// <summary>
    /// FmsWriteRsp Class
    /// </summary>
    class FmsWriteRsp : FdaMsg
    {
        /// <summary>
        /// Empty-bodied response. FmsWriteWithSubindexRsp reuses its header settings.
        /// </summary>
        public FmsWriteRsp()
        {
            protocolId = 3;
            cnfmMsgType = RESPONSE_MESSAGE;
            cnfmFlag = true;
            serviceId = 3; // WRITE
            Name = "FmsWriteRsp";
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

    #region FmsWriteWithSubindexReq

    /// <summary>
    /// FmsWriteWithSubindexReq Class
    /// </summary>
    class FmsWriteWithSubindexReq : FdaMsg
    {
        /// <summary>
        /// Wire body: 4-byte index, then 4-byte subindex, both big-endian, then the data.
        /// </summary>
        private uint index;
        private uint subindex;
        private byte[] data = new byte[0];

        public FmsWriteWithSubindexReq()
        {
            protocolId = 3;
            cnfmMsgType = REQUEST_MESSAGE;
            cnfmFlag = true;
            serviceId = 83; // WRITE_WITH_SUBINDEX
            Name = "FmsWriteWithSubindexReq";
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

        /// <summary>
        /// Get or set the data to write.
        /// </summary>
        public byte[] Data
        {
            get
            {
                return data;
            }
            set
            {
                data = value;
            }
        }

        public override void ReceiveData(BinaryReader inBuffer)
        {
            index = readUInt(inBuffer);
            subindex = readUInt(inBuffer);
            data = readVariableData(inBuffer);
        }

        /// <summary>
        /// For example, 2 data bytes make a 4 + 4 + 2 = 10-byte body, which GetDataSize reports.
        /// </summary>
        protected override void SendData(BinaryWriter outBuffer)
        {
            outBuffer.Write(IPAddress.HostToNetworkOrder((int)index));
            outBuffer.Write(IPAddress.HostToNetworkOrder((int)subindex));
            outBuffer.Write(data);
        }

        protected override uint GetDataSize()
        {
            return (uint)(8 + data.Length);
        }
    }
    #endregion

    #region FmsWriteWithSubindexRsp

    /// <summary>
    /// FmsWriteWithSubindexRsp Class: empty, as the write response.
    /// </summary>
    class FmsWriteWithSubindexRsp : FmsWriteRsp
    {
        /// <summary>
        /// The base constructor runs first and sets the protocol, message type and confirm flag.
        /// Only the service id and name are replaced here.
        /// </summary>
        public FmsWriteWithSubindexRsp()
        {
            serviceId = 83; // WRITE_WITH_SUBINDEX
            Name = "FmsWriteWithSubindexRsp";
        }
    }
    #endregion
}
