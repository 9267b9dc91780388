// Stand-in for the 770 USB FF interface served as an HSE host and for the H1 devices behind it;
// it is not the real thing. This file: networking (SM over UDP, FDA sessions over TCP, annunciations).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Velledex.FoundationFieldbus.Stubs
{
    /// <summary>
    /// A stand-in HSE host (a 770 USB FF interface served by the 770 server) with one H1 link and three
    /// simulated field devices. SM requests on UDP 127.0.0.1:1091, FDA sessions on TCP 127.0.0.1:1090,
    /// annunciations every HSE repeat time (2000 ms) to UDP 127.0.0.1:1089.
    /// </summary>
    public sealed class HseServer : IDisposable
    {
        const int SmPort = 1091, FdaPort = 1090, AnnunciationPort = 1089;
        const int PollMicroseconds = 200000;

        readonly Model model;
        readonly object life = new object(), wake = new object(), udpSend = new object();
        readonly List<Connection> connections = new List<Connection>();
        volatile bool running;
        volatile bool announcing = true;
        Socket udp;
        TcpListener tcp;
        Thread udpThread, tcpThread, annunciationThread;

        public HseServer() : this(Dns.GetHostName()) { }

        public HseServer(string pdTag)
        {
            model = new Model(pdTag ?? Dns.GetHostName());
        }

        /// <summary>False: no annunciations are sent (requests are still answered).</summary>
        public bool Announcing
        {
            get { return announcing; }
            set
            {
                bool resumed = value && !announcing;
                announcing = value;
                if (resumed) lock (wake) Monitor.PulseAll(wake);   // announce at once
            }
        }

        public void Start()
        {
            lock (life)
            {
                if (running) return;
                try
                {
                    // No ReuseAddress: under Mono it also allows a second listener, so a second stand-in would
                    // start silently. The TCP port is taken first: it is the one a second instance fails on.
                    tcp = new TcpListener(IPAddress.Loopback, FdaPort);
                    tcp.Start();
                    udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    udp.Bind(new IPEndPoint(IPAddress.Loopback, SmPort));
                }
                catch
                {
                    CloseSockets();
                    throw;
                }
                running = true;
                udpThread = Run(SmLoop, "HseServer SM");
                tcpThread = Run(AcceptLoop, "HseServer FDA accept");
                annunciationThread = Run(AnnunciationLoop, "HseServer annunciation");
            }
        }

        public void Stop()
        {
            lock (life)
            {
                if (!running) return;
                lock (wake)
                {
                    running = false;
                    Monitor.PulseAll(wake);
                }
                udpThread.Join();
                tcpThread.Join();
                annunciationThread.Join();
                Connection[] open;
                lock (connections) open = connections.ToArray();
                foreach (Connection c in open) c.Join();   // each sees running == false within a poll period
                CloseSockets();
            }
        }

        public void Dispose() { Stop(); }

        static Thread Run(ThreadStart loop, string name)
        {
            var t = new Thread(loop) { Name = name, IsBackground = true };
            t.Start();
            return t;
        }

        void CloseSockets()
        {
            if (udp != null) { udp.Close(); udp = null; }
            if (tcp != null) { tcp.Stop(); tcp = null; }
        }

        void AnnunciationLoop()
        {
            var to = new IPEndPoint(IPAddress.Loopback, AnnunciationPort);
            while (running)
            {
                if (announcing) SendUdp(model.HostAnnunciation(), to);
                int period;
                lock (model.Sync) period = (int)model.HseRepeatTime;
                lock (wake) if (running) Monitor.Wait(wake, period);
            }
        }

        void SendUdp(Msg m, EndPoint to)
        {
            byte[] bytes = m.Encode();
            model.CountOut(false, m, bytes.Length);
            try
            {
                lock (udpSend) udp.SendTo(bytes, to);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void SmLoop()
        {
            var buffer = new byte[5120];
            while (running)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try
                {
                    if (!udp.Poll(PollMicroseconds, SelectMode.SelectRead)) continue;
                    n = udp.ReceiveFrom(buffer, ref from);
                }
                catch (SocketException) { continue; }   // e.g. an ICMP port unreachable for an annunciation
                catch (ObjectDisposedException) { return; }
                Msg req;
                try { req = Msg.Parse(buffer, n); }
                catch (Exception) { continue; }
                model.CountIn(false, n);
                Device moved;
                Msg rsp = model.HandleSm(req, out moved);
                if (rsp != null) SendUdp(rsp, from);
                if (moved != null) AbortVfds(moved, "Address changed");
            }
        }

        void AcceptLoop()
        {
            while (running)
            {
                Socket s;
                try
                {
                    if (!tcp.Server.Poll(PollMicroseconds, SelectMode.SelectRead)) continue;
                    s = tcp.AcceptSocket();
                }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { return; }
                catch (InvalidOperationException) { return; }
                var c = new Connection(this, s);
                lock (connections) connections.Add(c);
                c.Start();
            }
        }

        /// <summary>FmsAbort to every open VFD of the device, on every connection, with the address used at Initiate.</summary>
        void AbortVfds(Device d, string detail)
        {
            Connection[] open;
            lock (connections) open = connections.ToArray();
            byte[] data = new W().Text(detail, 16, 0).U8(0).U8(1).U16(0).ToArray();   // detail, identifier 0, reason 1
            foreach (Connection c in open)
            {
                uint[] addresses;
                lock (model.Sync)
                {
                    addresses = c.Session.Vfds.Where(kv => kv.Value == d).Select(kv => kv.Key).ToArray();
                    foreach (uint a in addresses) c.Session.Vfds.Remove(a);
                }
                foreach (uint a in addresses) c.Send(Msg.Unconfirmed(3, 112, a, data, model.NextMsgNumber()));
            }
        }

        /// <summary>One FDA session: one TCP connection, served by its own thread.</summary>
        sealed class Connection
        {
            readonly HseServer server;
            readonly Socket socket;
            readonly object sendLock = new object();
            public readonly Session Session = new Session();
            Thread thread;

            public Connection(HseServer server, Socket socket)
            {
                this.server = server;
                this.socket = socket;
                // Closing resets the connection, so the stand-in leaves no TIME_WAIT on its port and can start again at once.
                socket.LingerState = new LingerOption(true, 0);
            }

            public void Start() { thread = Run(Serve, "HseServer FDA session"); }

            public void Join() { thread.Join(); }

            void Serve()
            {
                try
                {
                    var header = new byte[Msg.HeaderSize];
                    while (Receive(header, 0, header.Length))
                    {
                        uint length = Msg.LengthOf(header);
                        if (length < Msg.HeaderSize || length > 65536) break;
                        var bytes = new byte[length];
                        Buffer.BlockCopy(header, 0, bytes, 0, header.Length);
                        if (!Receive(bytes, header.Length, bytes.Length - header.Length)) break;
                        Msg req;
                        try { req = Msg.Parse(bytes, bytes.Length); }
                        catch (Exception) { break; }   // not an FDA message: drop the connection
                        server.model.CountIn(true, bytes.Length);
                        Device restarted;
                        Msg rsp = server.model.HandleFda(Session, req, out restarted);
                        if (rsp != null) Send(rsp);
                        if (restarted != null) server.AbortVfds(restarted, "Restart");   // after the write response
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
                catch (IOException) { }
                finally
                {
                    socket.Close();
                    lock (server.connections) server.connections.Remove(this);
                }
            }

            bool Receive(byte[] b, int offset, int count)
            {
                while (count > 0)
                {
                    if (!server.running) return false;
                    if (!socket.Poll(PollMicroseconds, SelectMode.SelectRead)) continue;
                    int n = socket.Receive(b, offset, count, SocketFlags.None);
                    if (n <= 0) return false;
                    offset += n;
                    count -= n;
                }
                return true;
            }

            public void Send(Msg m)
            {
                byte[] bytes = m.Encode();
                server.model.CountOut(true, m, bytes.Length);
                try
                {
                    lock (sendLock) socket.Send(bytes);
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }
        }
    }
}
