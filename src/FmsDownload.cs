using System.IO;

namespace Velledex.FoundationFieldbus
{
    #region FmsGenInitDownloadRsp

    /// <summary>
    /// FmsGenInitDownloadRsp Class
    /// </summary>
    class FmsGenInitDownloadRsp : FdaMsg
    {
        /// <summary>
        /// The init and segment download responses have no body. Their empty read and write methods
        /// match a size of 0.
        /// </summary>
        public FmsGenInitDownloadRsp()
        {
            protocolId = 3;
            cnfmMsgType = RESPONSE_MESSAGE;
            cnfmFlag = true;
            serviceId = 31; // GEN_INIT_DOWNLOAD_SEQ
            Name = "FmsGenInitDownloadRsp";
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

    #region FmsGenDownloadSegRsp

    /// <summary>
    /// FmsGenDownloadSegRsp Class
    /// </summary>
    class FmsGenDownloadSegRsp : FdaMsg
    {
        public FmsGenDownloadSegRsp()
        {
            protocolId = 3;
            cnfmMsgType = RESPONSE_MESSAGE;
            cnfmFlag = true;
            serviceId = 32; // GEN_DOWNLOAD_SEG
            Name = "FmsGenDownloadSegRsp";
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

    #region FmsGenTermDownloadRsp

    /// <summary>
    /// FmsGenTermDownloadRsp Class
    /// </summary>
    class FmsGenTermDownloadRsp : FdaMsg
    {
        /// <summary>
        /// The body is finalResult (1 byte) followed by 3 reserved bytes, which gives the size of
        /// 4.
        /// </summary>
        private byte finalResult;
        private byte[] reserved = new byte[3];

        public FmsGenTermDownloadRsp()
        {
            protocolId = 3;
            cnfmMsgType = RESPONSE_MESSAGE;
            cnfmFlag = true;
            serviceId = 33; // GEN_TERM_DOWNLOAD_SEQ
            Name = "FmsGenTermDownloadRsp";
        }

        public override void ReceiveData(BinaryReader inBuffer)
        {
            finalResult = readByte(inBuffer);
            // The read replaces the array. Only a fresh, unreceived object relies on the initial
            // 3-byte array.
            reserved = readByteArray(inBuffer, 3);
        }

        protected override void SendData(BinaryWriter outBuffer)
        {
            outBuffer.Write(finalResult);
            // The whole array is written. It must stay 3 bytes long for the size of 4 to hold.
            outBuffer.Write(reserved);
        }

        protected override uint GetDataSize()
        {
            return 4;
        }
    }
    #endregion
}
