using System.IO;

namespace Velledex.FoundationFieldbus
{
    #region FmsInitUploadRsp

    /// <summary>
    /// FmsInitUploadRsp Class
    /// </summary>
    class FmsInitUploadRsp : FdaMsg
    {
        /// <summary>
        /// This response has no body. Nothing is read or written, and the size is 0.
        /// </summary>
        public FmsInitUploadRsp()
        {
            protocolId = 3;
            cnfmMsgType = RESPONSE_MESSAGE;
            cnfmFlag = true;
            serviceId = 12; // INIT_UPLOAD_SEQ
            Name = "FmsInitUploadRsp";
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

    #region FmsUploadSegRsp

    /// <summary>
    /// FmsUploadSegRsp Class
    /// </summary>
    class FmsUploadSegRsp : FdaMsg
    {
        /// <summary>
        /// Wire body: 1 byte moreFollows, 3 reserved bytes, then the segment data.
        /// </summary>
        private byte moreFollows;
        private byte[] reserved = new byte[3];
        private byte[] data = new byte[0];

        public FmsUploadSegRsp()
        {
            protocolId = 3;
            cnfmMsgType = RESPONSE_MESSAGE;
            cnfmFlag = true;
            serviceId = 13; // UPLOAD_SEG
            Name = "FmsUploadSegRsp";
        }

        /// <summary>
        /// Fields are read in the same order SendData writes them.
        /// </summary>
        public override void ReceiveData(BinaryReader inBuffer)
        {
            moreFollows = readByte(inBuffer);
            reserved = readByteArray(inBuffer, 3);
            data = readVariableData(inBuffer);
        }

        protected override void SendData(BinaryWriter outBuffer)
        {
            outBuffer.Write(moreFollows);
            outBuffer.Write(reserved);
            outBuffer.Write(data);
        }

        protected override uint GetDataSize()
        {
            // This must match the bytes SendData writes. For example, 100 data bytes give 1 + 3 +
            // 100 = 104.
            return (uint)(4 + data.Length);
        }
    }
    #endregion

    #region FmsTermUploadRsp

    /// <summary>
    /// FmsTermUploadRsp Class
    /// </summary>
    class FmsTermUploadRsp : FdaMsg
    {
        /// <summary>
        /// The terminate response also has no body.
        /// </summary>
        public FmsTermUploadRsp()
        {
            protocolId = 3;
            cnfmMsgType = RESPONSE_MESSAGE;
            cnfmFlag = true;
            serviceId = 14; // TERM_UPLOAD_SEQ
            Name = "FmsTermUploadRsp";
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
