/*
 * Keeps one FMS session per host name and hands sessions out on demand. Instance lazily creates
 * the single shared object under a static lock, and every method that touches the session list
 * takes the same lock. C# locks are re-entrant, so CreateSession and CloseSession can call the
 * lookup methods while holding it. Sessions are opened on a fixed port when first requested and
 * can be closed one at a time or all together. When the far end reports a closed session, it is
 * dropped from the list and the report is passed on to Fieldbus.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using Velledex.FoundationFieldbus;

namespace Velledex.FoundationFieldbus
{
    sealed class FMSServices
    {
        /// <summary>
        /// Every session is created to this port number.
        /// </summary>
        const int FmsPort = 1090;

        private static volatile FMSServices instance;
        private static object SyncRoot = new Object();
        /// <summary>
        /// Names are matched with string.Equals, so lookups are case-sensitive; CreateSession adds
        /// at most one entry per name.
        /// </summary>
        private List<Session> Sessions = new List<Session>();

        public FMSServices()
        {
        }

        public static FMSServices Instance
        {
            get
            {
                lock (SyncRoot)
                {
                    if (instance == null)
                    {
                        instance = new FMSServices();

                        Logger.LogMsg(LogLevel.Info, "Started FMSServices.");
                    }
                }
                return instance;
            }
        }

        private bool ContainSession(string name)
        {
            lock (SyncRoot)
            {
                if (Sessions.Count > 0)
                {
                    Session[] tempSessions = null;
                    tempSessions = new Session[Sessions.Count];
                    Sessions.CopyTo(tempSessions);

                    if (tempSessions != null)
                    {
                        for (int i = 0; i < tempSessions.Length; i++)
                        {
                            if (tempSessions[i].Name.Equals(name))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Searches a copy of the list and returns the first session whose Name equals name.
        /// Returns null when none matches or the list is empty.
        /// </summary>
        public Session FindSession(string name)
        {
            lock (SyncRoot)
            {
                if (Sessions.Count > 0)
                {
                    Session[] tempSessions = null;
                    tempSessions = new Session[Sessions.Count];
                    Sessions.CopyTo(tempSessions);

                    if (tempSessions != null)
                    {
                        for (int i = 0; i < tempSessions.Length; i++)
                        {
                            if (tempSessions[i].Name.Equals(name))
                            {
                                return tempSessions[i];
                            }
                        }
                    }
                }
            }
            return null;
        }

        public Session CreateSession(System.Net.IPAddress hostIp, string hostName)
        {
            lock (SyncRoot)
            {
                // An existing name is not reopened: the method leaves the lock and returns the
                // stored session through FindSession.
                if (!ContainSession(hostName))
                {
                    try
                    {
                        Session session = new Session(hostIp, FmsPort, hostName, 0);
                        // A session that fails to open is closed and null is returned. Socket and
                        // FieldbusException failures are logged and also give null, so callers
                        // must check for null.
                        if (session.Open())
                        {
                            Sessions.Add(session);
                            return session;
                        }
                        else
                            session.Close();
                    }
                    catch (SocketException e)
                    {
                        Logger.LogMsg(LogLevel.Error, "Failed to create session for " + hostName + ", has SocketException exception:" + e.Message);
                    }
                    catch (FieldbusException e)
                    {
                        Logger.LogMsg(LogLevel.Error, "Failed to create session for " + hostName + ", has FieldbusException exception:" + e.Message);
                    }
                    return null;
                }
            }

            return FindSession(hostName);
        }

        public void CloseSession(string name)
        {
            lock (SyncRoot)
            {
                Session session = FindSession(name);
                if (session != null)
                {
                    // The session is closed before it is removed; an unknown name does nothing.
                    session.Close();
                    Sessions.Remove(session);
                    session = null;
                }
            }
        }

        public void Close()
        {
            lock (SyncRoot)
            {
                Logger.LogMsg(LogLevel.Info, "Closing FMSServices.");

                if (Sessions.Count > 0)
                {
                    Session[] tempSessions = null;
                    tempSessions = new Session[Sessions.Count];
                    // Each session is closed through a copy of the list, and then the list is
                    // emptied in one step.
                    Sessions.CopyTo(tempSessions);

                    if (tempSessions != null)
                    {
                        for (int i = 0; i < tempSessions.Length; i++)
                        {
                            tempSessions[i].Close();
                            tempSessions[i] = null;
                        }
                    }
                    Sessions.Clear();
                }
            }
        }

        public void closeSessionNotify(int reason, string detail, string pdTag)
        {
            bool closed = false;
            lock (SyncRoot)
            {
                if (Sessions.Count > 0)
                {
                    Session[] tempSessions = null;
                    tempSessions = new Session[Sessions.Count];
                    Sessions.CopyTo(tempSessions);

                    if (tempSessions != null)
                    {
                        for (int i = 0; i < tempSessions.Length; i++)
                        {
                            // Every entry with the matching name is removed from the list, without
                            // calling Close on it. The loop runs over a copy, so removals don't
                            // disturb the iteration.
                            if (tempSessions[i].Name.Equals(pdTag))
                            {
                                Sessions.Remove(tempSessions[i]);
                                tempSessions[i] = null;
                                closed = true;
                            }
                        }
                    }
                }
            }
            // Fieldbus.Dispose holds Fieldbus' lock while it closes FMSServices: notify it outside this lock.
            if (closed)
                Fieldbus.Instance.FdaSessionClosed(reason, detail, pdTag);

        }

    }
}
