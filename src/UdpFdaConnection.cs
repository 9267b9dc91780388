using System;
using System.IO;
using System.Net;
using System.Net.Sockets;


namespace Velledex.FoundationFieldbus
{
    /// <summary>
    /// Supports connectionless, message-oriented, UPD connection between SM services and HSE Device
    /// </summary>
    class UdpFdaConnection : FdaConnection
    {
        /// <summary>
        /// The count of bytes of FDA message received
        /// </summary>
        private int receiveByteCount;

        /// <summary>
        /// The FDA connection udp socket.
        /// </summary>
        private Socket socket;

        private String ipAddress;

        /// <summary>
        /// socket is cleared only under this lock, which writers and Close share.
        /// </summary>
        private Object SyncRoot = new Object();

        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        public UdpFdaConnection(String IpAddr, Int32 port, IFdaConnListener listener):base(listener, false)
        {
            // An address string that does not parse throws here, before any socket exists.
            IPAddress ip = IPAddress.Parse(IpAddr);

            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            bool isLoopback = IPAddress.IsLoopback(ip);
            EndPoint endpoint = null;

            // A loopback address is bound directly. Any other address is treated as a multicast
            // group: the socket binds to all interfaces on the port and then joins the group.
            if (isLoopback)
            {
                endpoint = new IPEndPoint(ip, port);
                ipAddress = IpAddr;
            }
            else
            {
                endpoint = new IPEndPoint(IPAddress.Any, port);
                // This is only a label for log lines.
                ipAddress = "Multicast IP address";
            }         

            try
            {
                // Set before Bind so other sockets can bind the same port and receive the same
                // multicast traffic.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                socket.Bind(endpoint);

                if (!isLoopback)
                {
                    // Joins the group on the interface the system picks for IPAddress.Any.
                    MulticastOption option = new MulticastOption(ip, IPAddress.Any);
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, option);
                }
            }
            catch (SocketException e)
            {
                Logger.LogMsg(LogLevel.Error, "Opening Udp SM Connection for " + IpAddr + " has SocketException error code:" + e.ErrorCode + " error Msg: " + e.Message);
                // The socket is closed before rethrowing, so a failed open leaves no bound port.
                socket.Close();
                throw e;
            }           
            
            // A finite timeout makes Receive return periodically, and ReadMsg turns that timeout
            // into null rather than an error.
            socket.ReceiveTimeout = 3000;  //3 seconds., For Charon SM receives has no timeout; udp can not get disconnect message.
            socket.SendBufferSize = 5120;
            socket.ReceiveBufferSize = 5120;

            Logger.LogMsg(LogLevel.Info, "Created Udp Connection and listen to " + ipAddress);
            StartReading();
        }

        /// <summary>
        /// Private method to read data from the input stream.
        /// </summary>
        /// <returns>An FDA message received.</returns> 
        protected override FdaMsg ReadMsg()
        {
            MemoryStream mstream = null;
            BinaryReader breader = null;

            // A fresh buffer is allocated on each call, and one datagram carries one whole
            // message.
            Byte[] totalBuf = new Byte[FdaMsg.MAX_MSG_SIZE];  // It is not allowed to send messages longer than 5120 bytes.

            try
            {
                int count = socket.Receive(totalBuf);
                receiveByteCount += count;

                // An empty datagram yields no message.
                if (count == 0) 
                    return null;

                // The stream spans the whole buffer, not only count bytes. Bytes past count are
                // zeros from the fresh buffer.
                mstream = new MemoryStream(totalBuf);
                breader = new BinaryReader(mstream);
                breader.BaseStream.Position = 0;

                return FdaMsg.ReceiveMsg(breader);
            }
            catch (SocketException e)
            {
                // A receive timeout (WSAETIMEDOUT, 10060) or a non-blocking receive with no data
                // ready (WSAEWOULDBLOCK, 10035) is not an actual error and does not need to be handled as an exception.
                if ((e.ErrorCode == 10060) || (e.ErrorCode == 10035)) // TIMEOUT error, or non-blocking may cause data not ready, see winsock help
                {
                    return null; 
                }
                else
                {
                    // Any other socket error ends the read with an exception.
                    throw;
                }
            }
            finally
            {
                if (breader != null) breader.Close();
                if (mstream != null) mstream.Close();
            }
        }

        /// <summary>
        /// Private method to write data to the output stream.
        /// </summary>
        /// <param name="msg">The FDA message to be written.</param>
        protected override void WriteMsg(FdaMsg msg)
        {
            if (socket == null)
                return;

            MemoryStream mstream = null;
            BinaryWriter writer = null;
            BinaryReader bReader = null;

            try
            {
                mstream = new MemoryStream();
                writer = new BinaryWriter(mstream);

                msg.SendMsg(writer); // write content in memory

                bReader = new BinaryReader(writer.BaseStream);
                bReader.BaseStream.Position = 0;

                Byte[] sendData = new Byte[msg.MsgLength];
                bReader.Read(sendData, 0, sendData.Length);

                // Each message carries its own destination, so one socket can send to many
                // devices.
                EndPoint destination = new IPEndPoint(msg.Address, msg.Port);

                // The send happens under the lock, so Close cannot clear the socket between the
                // check and SendTo.
                lock (SyncRoot)
                {
                    if (socket != null)
                    {
                        socket.SendTo(sendData, destination);
                    }
                }
            }
            finally
            {
                if (bReader != null) bReader.Close();
                if (writer != null) writer.Close();
                if (mstream != null) mstream.Close();
            }
        }

        /// <summary>
        /// Close the UDP endpoint and stop listening/accepting messages.
        /// </summary>
        public override void Close()
        {
            lock (SyncRoot)
            {
                if (socket != null)
                {
                    // The reader is told to stop before the socket closes. A pending Receive
                    // returns within the 3-second timeout or fails when the socket closes.
                    StopReading();
                    try
                    {
                        // Socket errors are ignored here. socket is still set to null below, so
                        // later writes return early.
                        socket.Shutdown(SocketShutdown.Both);
                        socket.Close();
                    }
                    catch (SocketException)
                    {
                    }
                    socket = null;
                }
                Logger.LogMsg(LogLevel.Info, "Closed Udp Connection.");
            }
        }    
    }
}
