using System;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Collections.Generic;

namespace Velledex.FoundationFieldbus
{
    /// <summary>
    /// Connection that exchanges fieldbus messages with a server.
    /// </summary>
    /// <remarks>
    /// This module will read(or write) fieldbus messages from(to) the input(or output) physical stream.
    /// After reading message from the input stream, this module send the messages to another module to handle them. 
    /// Responses are matched to pending requests by invoke ID.
	/// </remarks>
    internal abstract class FdaConnection
    {
        /// <summary>
        /// These codes are the close types passed to closeNotify when the reader loop ends.
        /// </summary>
        internal const int      USER_INITIATED_CLOSE    = 1;
        internal const int      SERVER_INITIATED_CLOSE  = 2;
        internal const int      BAD_PROTOCOL_CLOSE      = 3;
        internal const int      UNKNOWN                 = 4;

        protected const int     sleepInterval           = 100;

        private IFdaConnListener    listener;
        private bool                bStopped            = true;
        private uint                invokeId            = 1;
        private uint                msgNum              = 1;
        private object              SyncRoot            = new object();     
        public class FdaRequest
        {
            public FdaMsg req = null;
            public FdaResponse msgRsp = null;
			public FdaRequest(FdaMsg req, FdaResponse msgRsp)
			{
				this.req = req;
				this.msgRsp = msgRsp;
			}
        }
        
		private List<FdaRequest> requests	= new List<FdaRequest>();
        private Thread reader;
        /// <summary>
        /// Only close from header error and the segment does not have FAS messages, for example, the only FAS messages are ffAccessCM* messages.
        /// In this case, comsume all these messages to eliminate the socket close.
        /// </summary>
        private bool bCloseOnProtoException;

        #region Constructor
        /// <summary>
        /// By default any ProtocolException closes the connection.
        /// </summary>
        protected FdaConnection(IFdaConnListener listener) : this(listener, true)
        {
        }

        protected FdaConnection(IFdaConnListener listener, bool closeOnProtoException)
        {
            this.listener          = listener;
            bCloseOnProtoException = closeOnProtoException;
        }
        #endregion

        #region Abstract methods

        protected abstract void WriteMsg(FdaMsg msg);
        protected abstract FdaMsg ReadMsg();
        public abstract void Close();
        #endregion

        #region Utility methods

        /// <summary>
        /// Start listening to the fieldbus.
        /// </summary>
		protected void StartReading()
		{
			lock (SyncRoot)
			{
				if (bStopped)
				{
					bStopped	= false;
					reader		= new Thread(new ThreadStart(ReceiveMsg));
					reader.Name = "FdaConnection";
					reader.Start();
				}
			}
		}
		/// <summary>
		/// This method handles reading the messages from fieldbus, and parses them into message objects, 
		/// caches them based on invokeId and connection objects.
		/// </summary>
		private void ReceiveMsg()
		{
            int     type    = USER_INITIATED_CLOSE;
            string  msg     = "";

			while (!bStopped)
			{
				try
				{
                    FdaMsg m = ReadMsg();
                    // A null message is skipped and the loop keeps reading.
                    if (m == null)
                        continue;  // Cause: Receive a message that don't have service data (trailer), for example, the message with duplicate PD Tag.
					if (m.isResponse())
					{
                        // A response is matched by invoke id and removed from the pending list. A
                        // response that matches no pending request is dropped. A CommonError is
                        // reported as a failure.
                        FdaRequest fr = DequeueRequest(m.InvokeId);
						if (fr != null)
						{
                            FdaResponse r   = fr.msgRsp;
                            bool        brc = true;
							// Check for CommonError
							if (m is CommonError)
								brc = false;
							if (r != null)
								r.SetResponse(brc, m);
						}
					}
					else
						listener.processFdaRequest(m);
		
				}
				catch (SocketException se)
				{
					// These codes leave the close type as USER_INITIATED_CLOSE, so the close is
					// reported as requested by the user.
					if (se.ErrorCode == 995 ||	// I/O Cancelled
						se.ErrorCode == 10004)	// Interupted Function
					{
                        msg = "User initiated close";
						break;
					}
					else if (se.ErrorCode == 10054)
					{
                        type = SERVER_INITIATED_CLOSE;
                        msg = se.Message;
						break;
					}
					else
					{
                        type = UNKNOWN;
                        msg = se.Message;
						break;
					}
				}
                catch (ProtocolException pe)
                {
                    // When the flag is false, protocol errors are only logged and reading
                    // continues.
                    if (bCloseOnProtoException)
                    {
                        type = BAD_PROTOCOL_CLOSE;
                        msg = pe.Message;
                        break;
                    }
                    else
                        Logger.LogMsg(LogLevel.Error, "FdaConnection receive message has ProtocolException. Error:" + pe.Message);
                }
                catch (EndOfStreamException eos)
                {
                    type = BAD_PROTOCOL_CLOSE;
                    msg = eos.Message;
                    break;
                }
                catch (IOException ioe)
                {
                    type = BAD_PROTOCOL_CLOSE;
                    msg = ioe.Message;
                    break;
                }
                catch (ThreadStateException)
                {
                }
            }
            // close this connection...
            Close();
            // Notify the application that connection is going down
            listener.closeNotify(type, msg);
            // Pending requests are failed only after closeNotify, so the listener still sees them
            // queued. Failing them keeps callers from waiting for responses that can no longer
            // arrive.
            ClearRequests();
        }

        /// <summary>
        /// Update queued requests to NOT WORK.
        /// </summary>
        private void ClearRequests()
        {
            lock (SyncRoot)
            {
                // The pending list is copied first because DequeueRequest removes items from it.
                // Re-entering SyncRoot inside DequeueRequest is allowed because Monitor locks are
                // re-entrant.
                FdaRequest[] cache = getRequests();
                if (cache != null)
                {
                    for (int i = 0; i < cache.Length; i++)
                    {
                        FdaRequest fr = DequeueRequest(cache[i].req.InvokeId);
                        if (fr != null)
                        {
                            // Report failure to the pending method call before this connection is down.
                            try
                            {
                                fr.msgRsp.SetResponse(false);
                            }
                            catch (ThreadStateException)
                            {
                            }
                        }
                    }
                }
            }
        }

		public void StopReading()
		{
			lock (SyncRoot)
			{
				if (!bStopped)
				{
					bStopped = true;
					if (reader != null)
					{
						// The reader gets at most 100 ms to finish. Its reference is dropped even
						// if it is still blocked in ReadMsg.
						reader.Join(sleepInterval);
						reader = null;
					}
				}
			}
		}

		/// <summary>
		/// Sends a fieldbus message and returns the invoke Id associated with it, if there is one.
		/// If there is an invokeId, adds the Request to the cache waiting for a response.
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="src"></param>
		/// <returns></returns>
		public uint SendMsg(FdaMsg msg, FdaResponse src)
		{
            uint sentInvokeId;
            lock (SyncRoot)
            {
                // Every message gets a message number, but only messages with an invoke id in the
                // trailer get one and are queued for a response. Both counters are uint and wrap
                // from 4294967295 to 0.
                msg.MsgNumber = msgNum++;
                if (msg.InvokeIdInTrlr)
                {
                    msg.InvokeId  = invokeId++;
                    // The request is queued before the write, so a response that arrives before
                    // WriteMsg returns still finds its request.
                    requests.Add(new FdaRequest(msg, src));
                }
            }
            try
            {
                WriteMsg(msg);
                sentInvokeId = msg.InvokeId;
            }
            catch (SocketException)
            {
                // A failed write removes the request it queued, then rethrows, so the pending list
                // holds no request that will never be answered.
                if (msg.InvokeIdInTrlr)
                {
                    lock (SyncRoot)
                    {
                        DequeueRequest(msg.InvokeId);
                    }
                }
                throw;
            }
            catch (IOException)
            {
                if (msg.InvokeIdInTrlr)
                {
                    lock (SyncRoot)
                    {
                        DequeueRequest(msg.InvokeId);
                    }
                }
                throw;
            }
            return sentInvokeId;
		}

        /// <summary>
        /// Get a request instance on the queue based on invoke ID.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public FdaRequest DequeueRequest(uint id)
        {
            lock (SyncRoot)
            {
                FdaRequest[] cache = getRequests();
                if (cache != null)
                {
                    // The search is linear and removes only the first request with this id.
                    for (int i = 0; i < cache.Length; i++)
                        if (cache[i].req.InvokeId == id)
                        {
                            requests.Remove(cache[i]);
                            return cache[i];
                        }
                }
            }
            return null;
        }

		/// <summary>
		/// The caller must hold SyncRoot. An empty queue returns null, not an empty array.
		/// </summary>
		private FdaRequest[] getRequests()
		{
			FdaRequest[] ret = null;
			if (requests.Count > 0)
			{
				ret = new FdaRequest[requests.Count];
				requests.CopyTo(ret, 0);
			}
			return ret;
		}
		#endregion
	} // class FdaConnection
}
