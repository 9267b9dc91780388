/*
 * Builds and parses a request message that carries assignment settings for a device: two 32-byte
 * identifier buffers, an H1 address, redundancy settings, a repeat time, device index limits, a
 * 16-byte address block and a duplicate-detection flag. The constructor fixes the message header
 * values, and the properties fill the fields. SendData and ReceiveData walk the fields in the same
 * order, and GetDataSize must total the bytes that SendData writes.
 */
using System;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Windows.Forms;

namespace Velledex.FoundationFieldbus
{
    /// <summary>
	/// Set Assignment Information
	/// </summary>
	internal class SmSetAssignmentInfoReq : FdaMsg
	{
        private byte    h1NewAddress;  
   	private byte    deviceRedundancyState;          
   	private ushort  lanRedundancyPort;              
   	private uint    hseRepeatTime;                 
   	private ushort  deviceIndex;                  
        private ushort  maxDeviceIndex;              
   	private byte    clearDupDetState;               
	/// <summary>
	/// Fixed-size buffers, so each setter copies into an existing array instead of replacing it,
	/// keeping SendData's byte count equal to GetDataSize.
	/// </summary>
	private byte[]  deviceId = new byte[32];      
	private byte[]  pdTag = new byte[32];  
	private byte[] opIpAddr = new byte[16];         
	private byte[] reserved = new byte[3];               
		
        /// <summary>
        /// Marks the message as a confirmed request with protocol 2 and service 14, values the base
        /// class uses when framing it.
        /// </summary>
        public SmSetAssignmentInfoReq()
		{
			protocolId = 2;
			cnfmMsgType = REQUEST_MESSAGE;
			cnfmFlag = true;
			serviceId = 14;
			Name = "SmSetAssignmentInfoReq";
        }   // end SmSetAssignmentInfoReq

        public string DeviceId
        {
            set
            {
                // Copies the string into the existing 32-byte buffer rather than storing the
                // string, so the wire length stays fixed.
                copyToBuffer( deviceId, value );
            }   // end set
        }   // end DeviceId

        public string PdTag
        {
            set
            {
                copyToBuffer( pdTag, value );
            }   // end set
        }    // end PdTag

        public Byte H1NewAddress
        {
            get
            {   
                return h1NewAddress;
            }
            set
            {
                h1NewAddress = value;
            }   // end set
        }   // end H1NewAddress

        public Byte DeviceRedundancyState
        {
            get
            {
                return deviceRedundancyState;
            }
            set
            {
                deviceRedundancyState = value;
            }   // end set
        }    // end DeviceRedundancyState

        public ushort LanRedundancyPort
        {
            get
            {
                return lanRedundancyPort;
            }
            set
            {
                lanRedundancyPort = value;
            }   // end set
        }   // end LanRedundancyPort

        public uint HseRepeatTime
        {
            get
            {
                return hseRepeatTime;
            }
            set
            {
                hseRepeatTime = value;
            }   // end set
        }   // end HseRepeatTime

        public ushort DeviceIndex
        {
            get
            {
                return deviceIndex;
            }
            set
            {
                deviceIndex = value;
            }   // end set
        }   // end DeviceIndex

        public ushort MaxDeviceIndex
        {
            get
            {
                return maxDeviceIndex;
            }
            set
            {
                maxDeviceIndex = value;
            }   // end set
        }   // end MaxDeviceIndex

        /// <summary>
        /// Has no setter, and the getter returns the live array, so callers fill the 16 bytes in
        /// place and those bytes are what SendData writes.
        /// </summary>
        public byte[] OpIpAddr
        {
            get
            {
                return opIpAddr;
            }
        }   // end OpIpAddr

        public byte[] Reserved
        {
            get
            {
                return reserved;
            }
            set
            {
                // Copies into the existing 3-byte array, so the reserved block keeps its size
                // whatever length the caller passes.
                copyToBuffer( reserved, value );
            }   // end set
        }   // end Reserved

        public Byte ClearDupDetState
        {
            get
            {
                return clearDupDetState;
            }
            set
            {
                clearDupDetState = value;
            }   // end set
        }   // end ClearDupDetState

        /// <summary>
        /// Reads the fields in the same order SendData writes them. The 32-, 32- and 16-byte arrays
        /// are replaced by whatever readByteArray returns, while Reserved goes through its copying
        /// setter.
        /// </summary>
        public override void ReceiveData( BinaryReader inBuffer )
        {
            deviceId= readByteArray( inBuffer, 32 );
            pdTag = readByteArray( inBuffer, 32 );
            H1NewAddress = readByte( inBuffer );
            DeviceRedundancyState = readByte( inBuffer );
            LanRedundancyPort = readUShort( inBuffer );
            HseRepeatTime = readUInt( inBuffer );
            DeviceIndex = readUShort( inBuffer );
            MaxDeviceIndex = readUShort( inBuffer );
            opIpAddr = readByteArray( inBuffer, 16 );
            Reserved = readByteArray( inBuffer, 3 );
            ClearDupDetState = readByte( inBuffer );
		}   // end ReceiveData

        protected override void SendData(BinaryWriter outBuffer)
        {
            outBuffer.Write(deviceId);
            outBuffer.Write(pdTag);
            outBuffer.Write( H1NewAddress );
            outBuffer.Write( DeviceRedundancyState );
            // Multi-byte fields are converted to network (big-endian) order. The cast to a signed
            // type keeps the bit pattern, so a port of 0x1234 goes out as bytes 12 34.
            outBuffer.Write(IPAddress.HostToNetworkOrder((short)LanRedundancyPort));
            outBuffer.Write(IPAddress.HostToNetworkOrder((int)HseRepeatTime));
            outBuffer.Write(IPAddress.HostToNetworkOrder((short)DeviceIndex));
            outBuffer.Write(IPAddress.HostToNetworkOrder((short)MaxDeviceIndex));
            // Writes whatever the OpIpAddr array currently holds, normally 16 bytes.
            outBuffer.Write( OpIpAddr );
            outBuffer.Write( Reserved );
            outBuffer.Write( ClearDupDetState );
        }   // end SendData

        protected override uint GetDataSize()
		{
			// 32+32+1+1+2+4+2+2+16+3+1 = 96 bytes, one term per SendData write and in the same
			// order, so any added field must be added both here and there.
			return ( 32 + 32 + 1 + 1 + 2 + 4 + 2 + 2 + 16 + 3 + 1 );    // last byte is for clearDupDetState
		}   // end GetDataSize
	}   // end SmSetAssignmentInfoReq
    
}   // end namespace
