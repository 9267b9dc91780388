using System.IO;

namespace Velledex.FoundationFieldbus
{
    #region FmsIdentifyRsp

    /// <summary>
    /// FmsIdentifyRsp Class
    /// </summary>
    class FmsIdentifyRsp : FdaMsg
    {
        /// <summary>
        /// The body is three fixed 32-byte fields. SendData writes the arrays as they are, so each
        /// must stay 32 bytes for the size of 96 (3 × 32) to hold.
        /// </summary>
        private byte[] vendorName = new byte[32];
        private byte[] modelName = new byte[32];
        private byte[] revision = new byte[32];

        public FmsIdentifyRsp()
        {
            protocolId = 3;
            cnfmMsgType = RESPONSE_MESSAGE;
            cnfmFlag = true;
            serviceId = 1; // IDENTIFY
            Name = "FmsIdentifyRsp";
        }

        public override void ReceiveData(BinaryReader inBuffer)
        {
            vendorName = readByteArray(inBuffer, 32);
            modelName = readByteArray(inBuffer, 32);
            revision = readByteArray(inBuffer, 32);
        }

        protected override void SendData(BinaryWriter outBuffer)
        {
            outBuffer.Write(vendorName);
            outBuffer.Write(modelName);
            outBuffer.Write(revision);
        }

        protected override uint GetDataSize()
        {
            return 96;
        }
    }
    #endregion
}
