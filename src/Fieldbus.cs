/*
 * Provides the single root node of the object model and controls the lifetime of the services
 * beneath it. The first read of Instance creates the node under a shared lock, records the current
 * thread's culture name as the country and opens the SM services. Dispose shuts them down, once
 * only. Lost connections are reported back through FdaSessionClosed and SmConnectionClosed, which
 * remove hosts and tell the live list each one is deleted; for the SM connection, the services are
 * also restarted. The logging flags and the country are static, so all callers share them.
 */
using System;

namespace Velledex.FoundationFieldbus
{
    /// <summary>
    /// The FOUNDATION Fieldbus Access Technology
    /// 
    /// The Fieldbus is the root node of the Fieldbus Object Model.  All   
    /// other classes in the model are descendents of the Fieldbus class. The Fieldbus object is 
    /// created by the system automatically the first time you access it.
    /// </summary>
    public sealed class Fieldbus : Node
    {
        /// <summary>
        /// The static flags are volatile so that readers outside the lock see updates. Only Dispose
        /// sets bDispose, and nothing here clears it.
        /// </summary>
        static volatile Fieldbus instance = null;
        static object SyncRoot = new Object();
        static volatile bool bDispose = false;
        static volatile bool bLogMsg = false;
        static volatile bool bLogAll = false;
        static string country;

        private Fieldbus()
            : base("Fieldbus")
        { }

        /// <summary>
        /// Initial Fieldbus instance
        /// </summary>
        public static Fieldbus Instance
        {
            get
            {
                lock (SyncRoot)
                {
                    if (instance == null)
                    {
                        Logger.LogMsg(LogLevel.Info, "Starting Fieldbus instance.");
                        // instance is assigned before the services start. If StartSmServices
                        // throws, this caller gets the exception, while later reads return the
                        // existing instance; StartServices can try to open the services again.
                        instance = new Fieldbus();

                        // Initialise Country code
                        country = System.Threading.Thread.CurrentThread.CurrentCulture.Name;

                        StartSmServices();
                    }
                }
                return instance;
            }
        }

        #region Properties

        internal static bool IsDispose
        {
            get { return bDispose; }
            private set { bDispose = value; }
        }

        public static string Country
        {
            // Default country is  country of the local machine.
            get { return country; }
            set
            {
                lock (SyncRoot)
                {
                    // Only the length is checked: "EN" (2 characters) and "en-US" (5) pass, while
                    // "eng" (3) or null throw.
                    if (value == null || (value.Length != 2 && value.Length != 5))
                        // The format should be similar to "EN" or "en-US".
                        throw new ArgumentException(LiveListUpdater.LoadResourceString("InvalidCountry"), "Country");
                    country = value;
                }
            }
        }
        
        public static bool LogMsg
        {
            get { return bLogMsg; }
            set { bLogMsg = value; }
        }

        public static bool LogAll
        {
            get { return bLogAll; }
            set { bLogAll = value; }
        }

        /// <summary>
        /// Disposes the object and releases all allocated objects.
        /// </summary>
        public void Dispose()
        {
            if (!IsDispose)
            {
                // The flag is set before the lock is taken, so a second call returns at once.
                // After this, StartServices and both close notifications do nothing.
                IsDispose = true; // Allow Fieldbus Dispose only once

                lock (SyncRoot)
                {
                    Shutdown();
                    
                    if (!LiveList.IsDispose)
                    {
                        // Free LiveList side any resources allocated because of Fieldbus.
                        LiveList.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Close object and release all allocated objects.
        /// </summary>
        public void Close()
        {
            Dispose();            
        }

        /// <summary>
        /// Start Services if they were closed.
        /// </summary>
        public void StartServices()
        {
            lock (SyncRoot)
            {
                if (!IsDispose)
                {
                    StartSmServices();
                }
            }
        }
        static void StartSmServices()
        {
            try
            {
                // Opens the SM services only when they are not already started, so repeated calls
                // open them once.
                if (!SMServices.IsStartServices)
                    SMServices.Instance.Open();
            }
            catch (System.Net.Sockets.SocketException e)
            {
                Logger.LogMsg(LogLevel.Error, "Fieldbus start SmServices has SocketException error code:" + e.ErrorCode + " error Msg:" + e.Message);
                // A socket failure is logged and rethrown as FieldbusException carrying the socket
                // error code and message.
                throw new FieldbusException("Failed to start Services in Fieldbus and has SocketException: error code=" + e.ErrorCode + ", error Msg:" + e.Message);
            }
        }
        #endregion

        internal void FdaSessionClosed(int reason, string detail, string pdTag)
        {
            if (!IsDispose)
            {
                Logger.LogMsg(LogLevel.Warning, string.Format("Fieldbus received a Fda seesion closed notify, closed session: {0} reaseon:{1} detail:{2}", pdTag, reason, detail));
                // The child whose name equals the PD tag is cast to Host; if no child has that
                // name, nothing changes.
                Host host = (Host)GetChild(pdTag);
                if (host != null)
                {
                    // The live list is told of the deletion before the node leaves the tree.
                    LiveListUpdater.UpdateDevice(host, ChangeType.Deleted);
                    RemoveChild(host);
                }
            }
        }

        private void Shutdown()
        {
            Logger.LogMsg(LogLevel.Info, "Fieldbus is shutting down services.");
            lock (SyncRoot)
            {
                // SM services close before the FMS sessions, and the children are removed last.
                SMServices.Instance.Close();
                FMSServices.Instance.Close();
                RemoveAllChildren();
                Logger.LogMsg(LogLevel.Info, "Removed Fieldbus children nodes.");
            }
        }

        internal void SmConnectionClosed(int reason, string detail)
        {
            if (IsDispose)
                return;

            Logger.LogMsg(LogLevel.Warning, string.Format("Fieldbus received SMServices closed notify, reaseon:{0} detail:{1}", reason, detail));
            lock (SyncRoot)
            {
                // Every child is reported to the live list as deleted before Shutdown removes them
                // all.
                Node[] childNodes = GetChildren();
                if (childNodes != null)
                {
                    for (int i = 0; i < childNodes.Length; i++)
                    {
                        LiveListUpdater.UpdateDevice((Host)childNodes[i], ChangeType.Deleted);
                    }
                }

                Shutdown();

                try
                {
                    // A failed restart is only logged, so the services stay closed until
                    // StartServices is called.
                    StartSmServices();
                }
                catch (FieldbusException e)
                {
                    Logger.LogMsg(LogLevel.Error, string.Format("Failed to start the SmServices and has FieldbusException: " + e.Message));
                }
            }
        }
    }
}
