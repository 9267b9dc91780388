using System.IO;
using System.Net;

namespace Velledex.FoundationFieldbus
{
    #region FmsGetOdReq

    /// <summary>
    /// FmsGetOdReq Class
    /// </summary>
    class FmsGetOdReq : FdaMsg
    {
        /// <summary>
        /// The body is allAttributes (1), startIndexFlag (1), reserved (2) and index (4), which is
        /// 8 bytes in this order.
        /// </summary>
        private byte allAttributes;
        private byte startIndexFlag;
        private ushort reserved;
        private uint index;

        public FmsGetOdReq()
        {
            protocolId = 3;
            cnfmMsgType = REQUEST_MESSAGE;
            cnfmFlag = true;
            serviceId = 4; // GET_OD
            Name = "FmsGetOdReq";
        }

        /// <summary>
        /// Get or set whether all attributes are requested.
        /// </summary>
        public bool AllAttributes
        {
            get
            {
                return allAttributes != 0;
            }
            set
            {
                // The flags go on the wire as 1 or 0. In the getter, any nonzero received byte
                // reads as true.
                allAttributes = (byte)(value ? 1 : 0);
            }
        }

        /// <summary>
        /// Get or set whether the descriptions start at Index.
        /// </summary>
        public bool StartIndexFlag
        {
            get
            {
                return startIndexFlag != 0;
            }
            set
            {
                startIndexFlag = (byte)(value ? 1 : 0);
            }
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
            allAttributes = readByte(inBuffer);
            startIndexFlag = readByte(inBuffer);
            reserved = readUShort(inBuffer);
            index = readUInt(inBuffer);
        }

        protected override void SendData(BinaryWriter outBuffer)
        {
            outBuffer.Write(allAttributes);
            outBuffer.Write(startIndexFlag);
            // The casts exist only to reach the signed HostToNetworkOrder overloads. The bits are
            // unchanged.
            outBuffer.Write(IPAddress.HostToNetworkOrder((short)reserved));
            outBuffer.Write(IPAddress.HostToNetworkOrder((int)index));
        }

        protected override uint GetDataSize()
        {
            return 8;
        }
    }
    #endregion

    #region FmsGetOdRsp

    /// <summary>
    /// FmsGetOdRsp Class
    /// </summary>
    class FmsGetOdRsp : FdaMsg
    {
        /// <summary>
        /// moreFollows and numberOfDescriptions are stored as received and written back unchanged.
        /// Neither is exposed.
        /// </summary>
        private byte moreFollows;
        private byte numberOfDescriptions;
        private ushort reserved;
        /// <summary>
        /// Starting with an empty array keeps GetDataSize at 4 before anything is received.
        /// </summary>
        private byte[] descriptions = new byte[0];

        public FmsGetOdRsp()
        {
            protocolId = 3;
            cnfmMsgType = RESPONSE_MESSAGE;
            cnfmFlag = true;
            serviceId = 4; // GET_OD
            Name = "FmsGetOdRsp";
        }

        /// <summary>
        /// Get the object description bytes that follow the 4-byte header.
        /// </summary>
        public byte[] Descriptions
        {
            get
            {
                return descriptions;
            }
        }

        public override void ReceiveData(BinaryReader inBuffer)
        {
            moreFollows = readByte(inBuffer);
            numberOfDescriptions = readByte(inBuffer);
            reserved = readUShort(inBuffer);
            // All bytes after the 4-byte header go into descriptions.
            descriptions = readVariableData(inBuffer);
        }

        protected override void SendData(BinaryWriter outBuffer)
        {
            outBuffer.Write(moreFollows);
            outBuffer.Write(numberOfDescriptions);
            outBuffer.Write(IPAddress.HostToNetworkOrder((short)reserved));
            outBuffer.Write(descriptions);
        }

        protected override uint GetDataSize()
        {
            // The size is the 4-byte header plus the descriptions. For example, 30 bytes give 34.
            return (uint)(4 + descriptions.Length);
        }
    }
    #endregion
}
