using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

// Suppress CS0168, Compiler notifies of "Unused private field", disable for now
#pragma warning disable 0168

namespace Velledex.FoundationFieldbus {
    /// <summary>
    /// An FMS session is used to communicate with a field device's VFDs via an H1 network interface card operating at that device's Link.
    /// </summary>
    /// <remarks>
    /// The Session class contains methods and properties which implement FMS session services as defined in the FDA specification.
    /// This class provides support for managing the session, creating VFDs and reading status information.
    /// </remarks>

    class Session: IFdaConnListener
    {
        /// <summary>
        /// Name of this session
        /// </summary>
        private string m_Name;
        public string Name { get { return m_Name; } }

        /// <summary>
        /// 8 * 60 * 60 = 28800, which fits the ushort range of 0 to 65535.
        /// </summary>
        private const ushort INACTIVITY_CLOSE_TIMER = 8 * 60 * 60; /* 8 hours */
        internal const byte NMA_CFG_NOT_PERMITTED = 0x00;

        private TcpFdaConnection conn;

        /// <summary>
        /// Volatile because SendMsg reads this flag outside SyncRoot while Close and closeNotify
        /// clear it from other calls.
        /// </summary>
        private volatile bool connActive;

        /// <summary>
        /// Fda session close reasons
        /// </summary>
        private int closeReason;
        
        /// <summary>
        /// Close detail
        /// </summary>
        private string closeDetail = "";

        /// <summary>
        /// Cfg use service
        /// </summary>
        private byte nmaCfgUse;

        /// <summary>
        /// A collection of all the Virtual FMS Field Devices (VFDs) associated with this FMS session, keyed by VFD Tag.
        /// </summary>
        private Dictionary<string, Vfd> vfds = new Dictionary<string, Vfd>();

        private bool firstCall = true;

        private Object SyncRoot = new Object();

        /// <summary>
        /// Creates an instance of an FMS session.  
        /// </summary>
        /// <param name="host">The IP address of field device that is opened an FMS session.</param>
        /// <param name="port">The port that session uses to open a connection.</param>
        /// <param name="pdTag">The PD Tag of the field device; also used as the session name.</param>
        /// <param name="nmaCfgUse">NM Configuration service use</param>
        /// <remarks>
        /// Creates the TCP connection to the specified host and port.
        /// </remarks>
        public Session ( IPAddress host, int port, String pdTag, byte nmaCfgUse )
        {
            this.m_Name = pdTag;
            this.nmaCfgUse = nmaCfgUse;
            // The session registers itself as the connection's listener, so closeNotify and
            // processFdaRequest are called from the connection.
            this.conn = new TcpFdaConnection(host, port, this);
        }

        /// <summary>
        /// Sends an IMS_OpenSession.req to this session's container to create the session.
        /// </summary>
        /// <returns>Returns the Session.connActive property.</returns>
        public Boolean Open ()
        {
            FdaOpenSession req = new FdaOpenSession(0);
            req.SessionIndex = 0;
            req.NmaCfgUse = this.nmaCfgUse;
            req.InactivityCloseTmr = Session.INACTIVITY_CLOSE_TIMER;
            req.PdTag = this.Name;

            bool success = false;
            FdaMsg rsp = SendMsg(req, out success);

            if ((success) && (rsp != null))
            {
                // A reply of any other type leaves connActive unchanged.
                FdaOpenSession openSessionRsp = rsp as FdaOpenSession;

                if (openSessionRsp != null)
                {
                    lock (SyncRoot) { this.connActive = true; }
                }
            }

            // Returns the field rather than a local, so a second call on a session that is already
            // active can return true even when this send failed.
            return this.connActive;
        }

        /// <summary>
        /// Closes a user requested session.
        /// </summary>
        public void Close()
        {
            this.Close(FdaConnection.USER_INITIATED_CLOSE, "");
        }

        /// <summary>
        /// Closes an FMS session.
        /// </summary>
        /// <param name="reason">The specified reason for the close.</param>
        /// <param name="detail">The specified close detail.</param>
        /// <remarks>
        /// Closes the connection, removes all VFDs associated with this session,
        /// sets <see cref="connActive"/> to false,
        /// and sets the session's <see cref="closeReason"/> &amp; <see cref="closeDetail"/> to the specified reason and detail values.
        /// </remarks>
        private void Close(int reason, string detail)
        {
            lock (SyncRoot)
            {
                if (this.conn != null)
                {
                    this.conn.Close();
                    // Nulling the connection makes a repeated Close skip conn.Close, but the
                    // reason and detail are still overwritten by the later call.
                    this.conn = null;
                    Logger.LogMsg(LogLevel.Info, "Closed Session connection: " + this.Name);
                }

                // VFDs are dropped without being aborted here, unlike closeNotify, which aborts
                // them first.
                this.vfds.Clear();

                this.connActive = false;

                this.closeReason = reason;
                this.closeDetail = detail;
            }
        }

        /// <summary>
        /// Sends an FMS message without FdaResponse expected.
        /// </summary>
        /// <remarks>
        /// SendMsg returns the reply message or null if sending failed for any reason. 
        /// On success, the method sets success to true. On failure, success to false.
        /// Session Close is called.
        /// </remarks>
        public FdaMsg SendMsg(FdaMsg msg, out bool success)
        {
            // Set first so every path that returns null, including an inactive session, reports
            // failure.
            success = false;

            // firstCall lets the very first send (the open request from Open) go out before
            // connActive is set. After that, messages are sent only while connActive is true.
            if (this.connActive || firstCall)
            {
                // The flag is cleared before sending, so a failed first send leaves no second
                // pass; later calls return null until the session is active.
                lock (SyncRoot) { firstCall = false; }

                try
                {
                    return LiveListUpdater.SendFdaMsg(this.conn, msg, 120000, out success);
                }
                catch (IOException e)
                {
                    Logger.LogMsg(LogLevel.Error, "Session send message has IOException:" + e.Message);
                    // An IOException is recorded as a server-initiated close.
                    Close(FdaConnection.SERVER_INITIATED_CLOSE, e.Message);
                }
                catch (SocketException e)
                {
                    Logger.LogMsg(LogLevel.Error, "Session send message has SocketException Errorcode:" + e.ErrorCode.ToString() + ", msg:" + e.Message);

                    // if socket is closed, then closed reason is user initiated.
                    if ((e.ErrorCode == 995) || (e.ErrorCode == 10004))  //995 ERROR_OPERATION_ABORTED, 10004 WSAEINTR - (closed socket).
                    {
                        Close(FdaConnection.USER_INITIATED_CLOSE, "User initiated close");
                    }
                    else
                    {
                        // Other socket errors close with UNKNOWN here, while the FdaResponse
                        // overload uses BAD_PROTOCOL_CLOSE.
                        Close(FdaConnection.UNKNOWN, e.Message);
                    }
                }                
            }

            return null;
        }

        /// <summary>
        /// Sends an FMS message which expecting an FdaResponse.
        /// </summary>
        /// <remarks>
        /// SendMsg returns the reply message or null if sending failed for any reason. 
        /// On success, the method sets success to true. On failure, success to false.
        /// Session Close is called.
        /// </remarks>
        public FdaMsg SendMsg(FdaMsg msg, FdaResponse msgRsp, out bool success)
        {
            success = false;

            if (this.connActive || firstCall)
            {
                lock (SyncRoot) { firstCall = false; }

                try
                {
                    return LiveListUpdater.SendFdaMsg(this.conn, msg, msgRsp, out success);
                }
                catch (IOException e)
                {
                    Logger.LogMsg(LogLevel.Error, "Session send message with FdaResponse has IOException:" + e.Message);
                    Close(FdaConnection.SERVER_INITIATED_CLOSE, e.Message);
                }
                catch (SocketException e)
                {
                    Logger.LogMsg(LogLevel.Error, "Session send message with FdaResponse has SocketException Errorcode:" + e.ErrorCode.ToString() + ", msg:" + e.Message);

                    // if socket is closed, then closed reason is user initiated.
                    if ((e.ErrorCode == 995) || (e.ErrorCode == 10004))  //995 ERROR_OPERATION_ABORTED, 10004 WSAEINTR - (closed socket).
                    {
                        Close(FdaConnection.USER_INITIATED_CLOSE, "User initiated close");
                    }
                    else
                    {
                        // Unlike the overload without FdaResponse, other socket errors are
                        // recorded as a protocol close.
                        Close(FdaConnection.BAD_PROTOCOL_CLOSE, e.Message);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Adds a Vfd to a session's Vfds collection.
        /// </summary>
        /// <param name="v">The <see cref="Vfd"/> to add.</param>
        /// <returns>Returns true if the vfd is not (yet) a member of this <see cref="Session"/>'s vfds collection; false otherwise.</returns>
        public Boolean AddVfd ( Vfd v )
        {
            if ( v == null ) return false;
            try
            {
                // Dictionary.Add throws ArgumentException for a duplicate Id and
                // ArgumentNullException (a subclass) for a null Id; both make this return false.
                lock (SyncRoot) { this.vfds.Add( v.Id, v ); }
                return true;
            }
            catch ( ArgumentException ) { return false; }
        }

        /// <summary>
        /// Removes a Vfd from a session's Vfds collection.
        /// </summary>
        /// <param name="v">The <see cref="Vfd"/> to remove.</param>
        public void RemoveVfd ( Vfd v )
        {
            lock (SyncRoot) { this.vfds.Remove( v.Id ); }
        }

        #region IFdaConnListener

        ///<summary>
        /// Implement IFdaConnListener interface.
        /// </summary>
        /// <remarks>
        /// Marks the session inactive, records the close reason and detail if none was set, and aborts all VFDs.
        /// </remarks>
        void IFdaConnListener.closeNotify(int reason, String detail)
        {
            lock (SyncRoot)
            {
                this.connActive = false;
                
                // A reason already recorded, for example by Close, is kept; only an unset (zero)
                // reason takes the notified one.
                if (closeReason == 0)
                {
                    closeReason = reason;
                    closeDetail = detail;
                }
            }

            // Runs outside the lock with the detail kept above, which may be an earlier close
            // detail rather than the notified one.
            this.abortVfds(closeDetail);

            // User-initiated closes are not reported to FMSServices; every other reason is, using
            // the recorded reason, which may differ from the notified one.
            if (reason != FdaConnection.USER_INITIATED_CLOSE)
                FMSServices.Instance.closeSessionNotify(closeReason, closeDetail, this.Name);
        }

        ///<summary>
        /// Implement IFdaConnListener interface.
        /// </summary>
        /// <param name="req">
        /// FMS message received
        /// </param>
        /// <remarks>
        /// If the <see cref="FmsAbort"/> is addressed to one of this session's VFDs, that VFD processes it.
        /// </remarks>
        void IFdaConnListener.processFdaRequest(FdaMsg req)
        {
            if (req is FmsAbort)
            {
                uint addr = req.getFdaAddress();
                // Snapshot of the VFDs, taken under its own lock; null when the session has none.
                Vfd[] vfds = this.getVfds();
                
                lock (SyncRoot)
                {
                    if (vfds != null)
                    {
                        for (int i = 0; i < vfds.Length; i++)
                        {
                            if (vfds[i].getFdaAddress() == addr)
                            {
                                vfds[i].processFdaRequest(req);
                                // Only the first VFD whose address matches handles the abort; the
                                // log line below is reached only when none matched.
                                return;
                            }
                        }
                    }
                }

                Logger.LogMsg(LogLevel.Info, string.Format("Session process Fda Request session:{0} received, AbortMsg:{1}.", new string[] { Name, req.ToString() }));
            }
            else
            {
                Logger.LogMsg(LogLevel.Error, string.Format("Session process Fda Request {0} should not be called: {1}.", Name, req.ToString()));
            }
        }

        #endregion IFdaConnListener

        /// <summary>
        /// Abort all VFD objects within this session; does not check this.connActive to encourage reuse of method.
        /// </summary>
        /// <param name="detail">
        /// The specified close detail.
        /// </param>
        private void abortVfds( String detail )
        {
            Vfd[] vfds = this.getVfds();

            lock (SyncRoot)
            {
                if (vfds != null)
                {
                    for (int i = 0; i < vfds.Length; i++)
                        vfds[i].Abort( 2, 0, detail );

                    // Reached only when the snapshot was non-null; with no VFDs there is nothing
                    // to clear.
                    this.vfds.Clear();
                }
            }
        }

        /// <summary>
        /// Returns null, not an empty array, when there are no VFDs; callers must check for null.
        /// </summary>
        private Vfd[] getVfds()
        {
            Vfd[] vfds = null;
            lock (SyncRoot)
            {
                if (this.vfds.Count > 0)
                {
                    ICollection<Vfd> vs = this.vfds.Values;
                    vfds = new Vfd[this.vfds.Count];
                    // The copy lets callers loop over the VFDs without enumerating the dictionary,
                    // which Clear may empty during the loop.
                    vs.CopyTo(vfds, 0);
                }
            }
            return vfds;
        }
    }
};
