using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Velledex.FoundationFieldbus
{
    /// <summary>
    /// Enables applications to connect, write, and read messages using a stream-based transmission control protocol (TCP) connection
    /// </summary>
    class TcpFdaConnection : FdaConnection
    {
        private const int MAX_BUFFER_SIZE = 4096;

        private NetworkStream inStream;
        private BinaryReader breader;

        /// <summary>
        /// The FDA connection socket.
        /// </summary>
        private Socket socket;

        /// <summary>
        /// The count of bytes of FDA message received
        /// </summary>
        private int receiveByteCount;

        /// <summary>
        /// The IP address of the remote endpoint.
        /// </summary>
        private string ipAddress;

        /// <summary>
        /// Guards socket against Close running while a write or the reader is checking it. socket
        /// is set to null only under this lock.
        /// </summary>
        private Object SyncRoot = new Object();

        /// <summary>
        /// Constructor
        /// </summary>
        public TcpFdaConnection(IPAddress IpAddr, Int32 port, IFdaConnListener listener)
            : base (listener)
        {
            socket = new Socket(AddressFamily.InterNetwork,
                  SocketType.Stream,
                  ProtocolType.Tcp);

            IPEndPoint endpoint = new IPEndPoint(IpAddr, port);

            // Set before Connect so it applies to the local endpoint this connection binds.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); // 1991-095 allow multiple FMS sessions from Charon

            try
            {
                socket.Connect(endpoint);
            }
            catch (SocketException)
            {
                // Releases the socket handle before rethrowing, so a failed connect leaves nothing
                // open.
                socket.Close();
                throw;
            }

            ipAddress = endpoint.Address.ToString();

            // With lingering off, closing the socket does not wait for unsent data.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, true);
            socket.SendBufferSize = MAX_BUFFER_SIZE;
            socket.ReceiveBufferSize = MAX_BUFFER_SIZE;

            // The stream owns the socket, so closing the stream also closes the socket.
            inStream = new NetworkStream(socket, true);
            breader = new BinaryReader(inStream);

            Logger.LogMsg(LogLevel.Info, "Created Tcp Connection to IP Address:" + ipAddress);
            // Started last, because ReadMsg uses breader and it must already exist.
            StartReading();
        }

        /// <summary>
        /// Private method to read data from the input stream.
        /// </summary>
        /// <returns>An FDA message received.</returns> 
        protected override FdaMsg ReadMsg()
        {
            FdaMsg msg = null;

            try
            {
                msg = FdaMsg.ReceiveMsg(breader);
                receiveByteCount += (int)(msg.MsgLength);
                return msg;
            }
            catch (ObjectDisposedException e)
            {
                // Closing the stream during a blocked read ends up here or in the IOException
                // branch. Both give null instead of an exception.
                Logger.LogMsg(LogLevel.Error, "Receive TCP Connection, IP Address:" + ipAddress + ", has ObjectDisposedException:" + e.Message);
                return null;
            }
            catch (IOException e)
            {
                Logger.LogMsg(LogLevel.Error, "Receive TCP Connection, IP Address:" + ipAddress + ", has IOException:" + e.Message);
                return null;
            }
            catch (ProtocolException e)
            {
                Logger.LogMsg(LogLevel.Error, "FdaConnection receive message has ProtocolException. Error:" + e.Message);
                // A null socket means Close has run. Any other ProtocolException is rethrown to
                // the caller.
                lock (SyncRoot)
                {
                    if (socket == null)
                        return null; // closed here: the reader stops
                }
                throw; // the host closed the connection, or sent a bad header
            }
        }

        /// <summary>
        /// Private method to write data to the output stream.
        /// </summary>
        /// <param name="msg">The FDA message to be written.</param>
        protected override void WriteMsg(FdaMsg msg)
        { 
            // This unlocked check is only a shortcut. The socket is checked again under the lock,
            // because Close may run in between.
            if (socket == null)
            {
                return;
            }

            MemoryStream mstream = null;
            BinaryWriter writer = null;
            BinaryReader bReader = null;

            try
            {
                mstream = new MemoryStream();
                writer = new BinaryWriter(mstream);

                // The message is built in memory first, so it reaches the socket as a single Send
                // of exactly MsgLength bytes.
                msg.SendMsg(writer); // write content to buffer
                bReader = new BinaryReader(writer.BaseStream);
                bReader.BaseStream.Position = 0;

                byte[] sendData = new byte[msg.MsgLength];
                bReader.Read(sendData, 0, sendData.Length);

                // Holding the lock across Send stops Close from shutting the socket mid-write.
                lock (SyncRoot)
                {
                    if (socket != null)
                    {
                        socket.Send(sendData);
                    }
                }
            }
            catch (ObjectDisposedException e)
            {
                // Only a disposed socket is logged and swallowed here. A SocketException from Send
                // reaches the caller.
                Logger.LogMsg(LogLevel.Error, "Tcp Connection, IP Address:" + ipAddress + ", write message has ObjectDisposedException:" + e.Message);
            }
            finally
            {
                if (bReader != null) bReader.Close();
                if (writer != null) writer.Close();
                if (mstream != null) mstream.Close();
            }
        }

        /// <summary>
        /// Close the FDA connection socket
        /// </summary>
        public override void Close()
        {
            // A second call finds socket null and only logs.
            lock (SyncRoot)
            {
                if (socket != null)
                {
                    try
                    {
                        // Errors here are ignored, since the peer or a failed read may already
                        // have closed the socket.
                        socket.Shutdown(SocketShutdown.Both);
                        socket.Close();
                    }
                    catch (SocketException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }

                    // Stopped after the socket is closed, so a read blocked on it fails and the
                    // reader can end.
                    StopReading(); // Stop reading thread.

                    breader.Close();
                    inStream.Close();

                    breader = null;

                    inStream.Dispose();
                    socket = null;
                }
                Logger.LogMsg(LogLevel.Info, "Closed Tcp Connection, IP Address:" + ipAddress);
            }
        }
    }
}
