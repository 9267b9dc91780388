/*
 * Keeps a live tree of fieldbus hosts, segments and devices, and raises change events to
 * subscribers as that tree changes. LiveListUpdater takes annunciation messages and uses
 * SMServices.Identify to query each host for its outdated segments and each segment for its
 * outdated devices. It adds or removes nodes in the Fieldbus tree and reports each change through
 * LiveList.Update, which keeps or drops events according to the Host.IncludeLocal and
 * Host.IncludeNetwork flags. FdaResponse lets a sending thread block until another thread sets a
 * reply or a timeout passes, and Logger appends timestamped lines to a text file beside the
 * assembly. Each class serialises its work on its own static SyncRoot, and nearly every path
 * checks LiveList.IsAlive first so that no work starts after disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;
using System.Threading;
using System.Resources;
using System.Globalization;
using System.Net.Sockets;
using System.Security;

namespace Velledex.FoundationFieldbus{
/// <summary>
/// Summary description for LiveList.
///
/// </summary>
#region LiveList class
public sealed class LiveList
{
    /// <summary>  
    ///  private constructor
    ///  </summary>
    private LiveList()
    {
    }
    /// <summary>
    /// The singletion instance 
    /// 
    /// </summary>
    public static LiveList Instance
    {
        // The instance is created lazily under SyncRoot. The first access also caches
        // Fieldbus.Instance in myFieldbus, which Dispose later disposes.
        get
        {
            lock (SyncRoot)
            {
                if (instance == null)
                {
                    instance = new LiveList();
                    myFieldbus = Fieldbus.Instance;
                }
            }
            return instance;
        }
    }

    /// <summary>
    /// Set only by Dispose and never cleared in this class, so disposal is one-way. Every update
    /// path checks it through IsAlive.
    /// </summary>
    internal static bool IsDispose
    {
        get
        {
            return bDispose;
        }
    }

    /// <summary>
    /// Dispose all the objects
    /// </summary>
    public static void Dispose()
    {
        // The lock and the flag check make Dispose run at most once; later calls find bDispose
        // already true and do nothing. Fieldbus is disposed only if it has not already disposed
        // itself.
        lock (SyncRoot)
        {
            if (!IsDispose)
            {
                bDispose = true;
                if (myFieldbus != null && !Fieldbus.IsDispose)
                {
                    myFieldbus.Dispose();
                }
                myFieldbus = null;
            }
        }
    }

    /// <summary>
    /// Close all the objects
    /// </summary>
    public static void Close()
    {
        // Close has the same effect as Dispose, so either call shuts down the live list and the
        // cached Fieldbus.
        Dispose();
    }


    internal static bool IsAlive()
    {
        // The list counts as alive only while neither LiveList nor Fieldbus has been disposed. The
        // updater checks this again inside its long loops so that a shutdown stops a walk partway
        // through.
        return (!IsDispose && !Fieldbus.IsDispose);
    }

    internal void Update(IPhysicalDevice device, ChangeType change)
    {
        // Raises one event for one node, but only when the node's owning host passes the
        // local/network filter.
        if (!IsAlive())
            return;

        bool send = false;
        Host head = device as Host;
        if (head == null)
        {
            // A device that is not itself a Host must be a Node, because it is cast to one here.
            // Its owning host is then found by walking up its ancestors.
            head = (Host)((Node)device).GetAncestor(typeof(Host));
        }
        if (head != null)
        {
            // Example: with IncludeLocal true and IncludeNetwork false, events under the local
            // host are sent and events under remote hosts are dropped. With both flags false,
            // nothing is sent. A node with no Host ancestor leaves head null and is never
            // reported.
            if ((Host.IncludeLocal && Host.IncludeNetwork) ||
                (Host.IncludeLocal && head.IsLocal) ||
                (Host.IncludeNetwork && !head.IsLocal))
                send = true;
        }

        // The event runs its handlers on the calling thread. Unlike the replay methods below, this
        // path does not take SyncRoot.
        if (send && LiveListChanges != null)
        {
            Logger.LogMsg(LogLevel.Info, "LiveList update device id: " + device.DeviceId +
              ", node address: " + device.Address + ", update type: " + change.ToString());
            LiveListEventArgs info = new LiveListEventArgs(device, change);
            // Invokes the delegates.
            LiveListChanges(this, info);
        }
    }

    internal void UpdateLocalHost()
    {

        // Replays the whole local host after IncludeLocal changes. When it is now included,
        // subscribers get Added for the host and then for its children; when it is excluded, they
        // get Deleted for the children and then for the host.
        if (!IsAlive())
            return;

        bool send = Host.IncludeLocal;
        lock (SyncRoot)
        {
            if (LiveListChanges != null)
            {
                Host localHost = Host.LocalHost();
                if (localHost != null)
                {
                    LiveListEventArgs info;
                    if (send)
                    {
                        info = new LiveListEventArgs(localHost, ChangeType.Added);
                        LiveListChanges(this, info);
                        // Added events go top-down, so a subscriber sees a parent before any of
                        // its children.
                        SendAddedChildrenMsgs(localHost);
                    }
                    else
                    {
                        // Deleted events go bottom-up, so children disappear before their parent
                        // does.
                        SendDeletedChildrenMsgs(localHost);
                        info = new LiveListEventArgs(localHost, ChangeType.Deleted);
                        LiveListChanges(this, info);
                    }
                }
            }
        }
    }

    internal void UpdateNetworkHosts()
    {

        // Does the same replay as UpdateLocalHost for every non-local host under Fieldbus, driven
        // by IncludeNetwork.
        if (!IsAlive())
            return;

        bool send = Host.IncludeNetwork;
        lock (SyncRoot)
        {
            if (LiveListChanges != null)
            {
                int count = Fieldbus.Instance.Children.Count;
                if (count > 0)
                {
                    // The loop runs over an array copy of Fieldbus's children. CopyTo into a Host
                    // array requires every child to be a Host.
                    Host[] arr = new Host[count];
                    Fieldbus.Instance.Children.CopyTo(arr, 0);
                    for (int i = 0; i < arr.Length; i++)
                    {
                        if (!arr[i].IsLocal)
                        {
                            if (send)
                            {
                                LiveListEventArgs info = new LiveListEventArgs(arr[i], ChangeType.Added);
                                LiveListChanges(this, info);
                                SendAddedChildrenMsgs(arr[i]);
                            }
                            else
                            {
                                SendDeletedChildrenMsgs(arr[i]);
                                LiveListEventArgs info = new LiveListEventArgs(arr[i], ChangeType.Deleted);
                                LiveListChanges(this, info);
                            }
                        }
                    }
                }
            }
        }
    }

    private void SendAddedChildrenMsgs(Host host)
    {
        // Sends Added for each segment and then for that segment's devices. The null check on
        // LiveListChanges is left to the callers, which make it under SyncRoot.
        if (host == null)
            return;

        int parentCount = host.Children.Count;
        int childCount = 0;
        if (parentCount > 0)
        {
            Segment[] segments = new Segment[parentCount];
            host.Children.CopyTo(segments, 0);
            for (int i = 0; i < segments.Length; i++)
            {
                LiveListEventArgs info = new LiveListEventArgs(segments[i], ChangeType.Added);
                LiveListChanges(this, info);
                childCount = segments[i].Children.Count;
                if (childCount > 0)
                {
                    Device[] devices = new Device[childCount];
                    segments[i].Children.CopyTo(devices, 0);
                    for (int j = 0; j < devices.Length; j++)
                    {
                        info = new LiveListEventArgs(devices[j], ChangeType.Added);
                        LiveListChanges(this, info);
                    }
                }
            }
        }
    }

    private void SendDeletedChildrenMsgs(Host host)
    {
        // Sends Deleted for each segment's devices before the segment itself, the reverse of
        // SendAddedChildrenMsgs.
        if (host == null)
            return;

        int parentCount = host.Children.Count;
        int childCount = 0;
        LiveListEventArgs info = null;
        if (parentCount > 0)
        {
            Segment[] segments = new Segment[parentCount];
            host.Children.CopyTo(segments, 0);
            for (int i = 0; i < segments.Length; i++)
            {
                childCount = segments[i].Children.Count;
                if (childCount > 0)
                {
                    Device[] devices = new Device[childCount];
                    segments[i].Children.CopyTo(devices, 0);
                    for (int j = 0; j < devices.Length; j++)
                    {
                        info = new LiveListEventArgs(devices[j], ChangeType.Deleted);
                        LiveListChanges(this, info);
                    }
                }
                info = new LiveListEventArgs(segments[i], ChangeType.Deleted);
                LiveListChanges(this, info);
            }
        }
    }


    public event EventHandler<LiveListEventArgs> LiveListChanges;

    /// <summary>
    /// The internal messging time out, i.e. 2 minute time out.
    /// </summary>
    internal const int SendMsgTimeout = 120 * 1000;

    static object SyncRoot = new Object();// for synchronization
    /// <summary>
    /// The volatile field lets readers outside the lock see the instance once another thread has
    /// published it.
    /// </summary>
    static volatile LiveList instance;
    static Fieldbus myFieldbus;
    /// <summary>
    /// The flag is volatile because IsDispose reads it without taking the lock.
    /// </summary>
    static volatile bool bDispose = false;
}
#endregion

#region LiveListUpdater class save all static functions

/// <summary>
/// Static helpers that turn annunciation messages into changes to the Fieldbus tree and into
/// LiveList events.
/// </summary>
internal static class LiveListUpdater
{

    internal static IFormatProvider GetNumberFormatProvider()
    {
        // Passing false to the CultureInfo constructor ignores user overrides, so numbers are
        // always formatted as plain en-US. The provider is used for the exception messages below.
        CultureInfo ci = new CultureInfo("en-US", false);
        return (NumberFormatInfo)ci.GetFormat(typeof(NumberFormatInfo));
    }
    internal static string LoadResourceString(string name)
    {
        // Looks the name up in strManager; ResourceManager.GetString returns null when the
        // resources hold no such name.
        return strManager.GetString(name);
    }

    public static void AddHost(SmAnnunciation msg)
    {
        // Identifies the host at the message's address using link 0 and node 0. Only a successful
        // reply that is an SmAnnunciation leads to a new Host.
        bool send = false;
        lock (SyncRoot)
        {
            FdaMsg annMsg = null;
            try
            {
                // A FieldbusException is logged and the host is left out. The caller may hold this
                // lock already, which is fine because Monitor locks are re-entrant.
                annMsg = SMServices.Instance.Identify(msg.Address, 0, 0, out send);
                Logger.LogMsg(LogLevel.Info, "LiveList Updater add a Host: " + msg.PdTag + ", host address: " + msg.Address);
            }
            catch (FieldbusException e)
            {
                Logger.LogMsg(LogLevel.Error, "LiveList Updater failed to add a Host: " + msg.PdTag + ", host address: " + msg.Address
                    + ". FieldbusException: " + e.Message);
                return;
            }
            if (send && annMsg != null)
            {
                SmAnnunciation ann = annMsg as SmAnnunciation;
                if (ann != null)
                {
                    Host host = new Host(ann);
                    Session session = FMSServices.Instance.CreateSession(((IFdaDevice)host).OpIpAddr, host.Name);
                    // The host is added to Fieldbus and walked only if an FMS session could be
                    // opened for it. Without a session the new Host object is simply dropped.
                    if (session != null)
                    {
                        Fieldbus.Instance.AddChild(host);
                        // Raises Added for the host and then identifies and adds its outdated
                        // segments and devices.
                        UpdateDevice(host, ChangeType.Added);
                    }
                }
            }
        }
    }

    public static void DeleteHost(string hostName)
    {
        try
        {
            lock (SyncRoot)
            {
                // RemoveChild looks the host up by name, and its result is cast to Host. An
                // ArgumentException from removing the host or closing its session is caught and
                // logged below.
                Host removedHost = (Host)Fieldbus.Instance.RemoveChild(hostName);
                if (removedHost != null)
                {
                    // Deleted events for the host's segments, devices and the host itself are
                    // raised before its FMS session is closed.
                    UpdateDevice(removedHost, ChangeType.Deleted);
                    FMSServices.Instance.CloseSession(removedHost.Name);
                }
            }
        }
        catch (ArgumentException e)
        {
            Logger.LogMsg(LogLevel.Error, "LiveList Updater failed to delete Host: " + hostName + ". ArgumentException: " + e.Message);
        }
    }

    public static void DeviceListUpdate(SmAnnunciation msg)
    {
        lock (SyncRoot)
        {
            try
            {
                // Only host-level annunciations, with node 0 and link 0, are handled; all other
                // messages are ignored here.
                if (msg.getNode() == 0 && msg.getLinkId() == 0)//it's a host msg
                {
                    Host host = (Host)Fieldbus.Instance.GetChild(msg.PdTag);
                    if (host == null)
                    {
                        AddHost(msg);
                    }
                    else
                    {
                        // The new Host is built from the message only to compare its version
                        // numbers with the stored host.
                        Host newHost = new Host(msg);
                        if (host.HseVersionNo != newHost.HseVersionNo) //host changes
                        {
                            // Host.Update merges the new data into the stored host and returns the
                            // segments that no longer exist. Each of them gets Deleted events
                            // before the remaining segments are refreshed.
                            Segment[] deletedSegs = host.Update(newHost);
                            if (deletedSegs != null)
                            {
                                for (int i = 0; i < deletedSegs.Length; i++)
                                {
                                    UpdateDevice(deletedSegs[i], ChangeType.Deleted);
                                }
                            }
                            // The Updated type raises no event for the host itself; it only
                            // re-identifies the host's outdated segments.
                            UpdateDevice(host, ChangeType.Updated);
                        }
                        else if (host.AnnuncVersionNo != newHost.AnnuncVersionNo)//annunciation changes
                        {
                            // When only the annunciation version differs, the stored repeat time
                            // and max device index are refreshed and no event is raised. When both
                            // version numbers match, nothing changes.
                            host.AnnuncVersionNo = newHost.AnnuncVersionNo;
                            if (host.HseRepeatTime != newHost.HseRepeatTime)
                                host.HseRepeatTime = newHost.HseRepeatTime;
                            if (host.MaxDeviceIndex != newHost.MaxDeviceIndex)
                                host.MaxDeviceIndex = newHost.MaxDeviceIndex;
                        }
                    }
                }

            }
            catch (SocketException e)
            {
                // Socket failures while talking to the host are logged and the update is
                // abandoned.
                Logger.LogMsg(LogLevel.Error, "LiveList Updater failed to update msg: " + msg.PdTag +
                    ". SocketException error code: " + e.ErrorCode + ", error: " + e.Message);
            }
            catch (FieldbusException e)
            {
                Logger.LogMsg(LogLevel.Error, "LiveList Updater failed to update msg: " + msg.PdTag +
                    ". FieldbusException: " + e.Message);
            }
        }
    }


    #region functions for fdbox, surface machines
    public static void UpdateDevice(Host host, ChangeType type)
    {
        // For Added, raises the host event first. For Added or Updated, it then identifies each
        // outdated segment number. For Deleted, it removes every segment and then reports the
        // host.
        if (host == null || !LiveList.IsAlive())
            return;

        if (type == ChangeType.Added || type == ChangeType.Updated) //update
        {
            if (type == ChangeType.Added)
            {
                LiveList.Instance.Update(host, type);
            }

            ushort[] arr = host.GetOutdatedSegments();
            for (int i = 0; i < arr.Length; i++)
            {
                // The check inside the loop lets Dispose stop the walk between segments.
                if (!LiveList.IsAlive())
                    return;

                bool send = false;
                FdaMsg annMsg = null;
                try
                {
                    // Each outdated segment is identified at the host's address using that
                    // segment's link number and node 0.
                    annMsg = SMServices.Instance.Identify(((IFdaDevice)host).OpIpAddr, arr[i], 0, out send);
                }
                catch (FieldbusException e)
                {
                    Logger.LogMsg(LogLevel.Error, "LiveList Updater failed to update Host: " + host.Name +
                        ". FieldbusException: " + e.Message);
                    // If identifying a segment fails, that segment is treated as gone: Deleted
                    // events are raised for it and it is removed from the host.
                    Segment seg = host.GetSegment(arr[i]);
                    if (seg != null)
                    {
                        UpdateDevice(seg, ChangeType.Deleted);
                        host.RemoveChild(seg);
                    }
                }
                if (send && annMsg != null)
                {
                    SmAnnunciation ann = annMsg as SmAnnunciation;
                    if (ann != null)
                    {
                        if (ann.getLinkId() != 0)
                        {
                            Segment segment = new Segment(ann, host);
                            // The segment is stamped with the host's current link version. The
                            // segment-level UpdateDevice drops it if that version changes before
                            // it is processed.
                            segment.Version = host.GetH1LinkVersNo(arr[i]);
                            UpdateDevice(segment, type);
                        }
                        else
                        {
                            String[] arg = { ann.getLinkId().ToString(), host.Name };
                            // A reply with link id 0 is not a segment. The exception leaves this
                            // method, so the remaining outdated segments are not visited.
                            throw new ArgumentException(
                                String.Format(LiveListUpdater.GetNumberFormatProvider(),
                                "LiveList updater received a wrong segment link id: {0} for host: {1}", arg), "Invalid Link Id");
                        }
                    }
                }
            }
        }
        if (type == ChangeType.Deleted) //delete, and delete all the children from local memory
        {
            // Each segment is reported and removed before the host's own Deleted event is raised.
            Segment[] children = host.GetSegments();
            if (children != null)
            {
                for (int i = 0; i < children.Length; i++)
                {
                    UpdateDevice(children[i], type);
                    host.RemoveChild(children[i]);
                }
            }
            LiveList.Instance.Update(host, type);
        }
    }

    private static void UpdateDevice(Segment seg, ChangeType type)
    {
        // For Added or Updated, it adds or merges the segment and then identifies its outdated
        // devices. For Deleted, it removes the segment's devices and then reports the segment.
        if (seg == null || !LiveList.IsAlive())
            return;

        if (type == ChangeType.Added || type == ChangeType.Updated) //update
        {

            IFdaDevice fDev = seg;
            Host head = (Host)Fieldbus.Instance.GetChild(fDev.LdPdTag);
            // The result is thrown away if the host is gone, if the host's link version no longer
            // matches the stamp, or if the link is already up to date. Example: a segment stamped
            // 5 while the host now reports 6 is dropped, leaving the newer data to a later pass.
            if (head == null || head.GetH1LinkVersNo(fDev.LinkId) != seg.Version || head.IsLinkUpToDate(fDev.LinkId))
            {
                Logger.LogMsg(LogLevel.Info, "UpdateDevice segment: " + seg.Name + ", parent host is null.");
                return;
            }
            Segment child = head.GetSegment(fDev.LinkId);
            // A segment the host does not have yet is added and reported as Added. An existing
            // segment is merged instead, and it gets no segment-level event.
            if (child == null)//add new one
            {
                head.AddSegment(seg);
                child = seg;
                LiveList.Instance.Update(seg, ChangeType.Added);
            }
            else
            {
                //identify the devices have deleted from this seg
                Device[] deletedDevs = child.Update(seg);
                if (deletedDevs != null)
                {
                    for (int i = 0; i < deletedDevs.Length; i++)
                    {
                        UpdateDevice(deletedDevs[i], ChangeType.Deleted);
                    }
                }

            }
            byte[] arr = child.GetOutdatedDevices();
            for (int i = 0; i < arr.Length; i++)
            {
                if (!LiveList.IsAlive())
                    return;

                bool send = false;
                FdaMsg annMsg = null;
                try
                {
                    // Each outdated device is identified using the host address, this segment's
                    // link id and the device's node number.
                    annMsg = SMServices.Instance.Identify(((IFdaDevice)head).OpIpAddr, ((IFdaDevice)child).LinkId, arr[i], out send);
                }
                catch (FieldbusException e)
                {
                    Logger.LogMsg(LogLevel.Error, "LiveList Updater failed to update Segment: " + child.Name +
                        ". FieldbusException: " + e.Message);
                    // If identifying a device fails, that device is reported as Deleted and
                    // removed from the segment.
                    Device device = child.FindDevice(arr[i]);
                    if (device != null)
                    {
                        UpdateDevice(device, ChangeType.Deleted);
                        child.RemoveChild(device);
                    }
                }
                if (send && annMsg != null)
                {
                    SmAnnunciation ann = annMsg as SmAnnunciation;
                    if (ann != null)
                    {
                        if (ann.getNode() != 0)
                        {
                            Device dev = new Device(ann, child);
                            dev.HeardTime = DateTime.Now;
                            // The device is stamped with the segment's node version, which the
                            // device-level UpdateDevice checks again before adding it.
                            dev.Version = child.GetH1NodeVersNo(arr[i]);
                            UpdateDevice(dev, ChangeType.Added);
                        }
                        else
                        {
                            String[] arg = { ann.getLinkId().ToString(), child.Name };
                            // A reply with node 0 is not a device. The exception leaves the loop,
                            // so any remaining outdated devices are skipped.
                            throw new ArgumentException(
                                String.Format(LiveListUpdater.GetNumberFormatProvider(),
                                "LiveList Updater received a wrong segment link id: {0} for segment: {1}", arg), "Invalid Link Id");
                        }
                    }
                }
            }

            // Parent is cast to Host, and UpdateInit runs only for segments on the local host.
            if (((Host)child.Parent).IsLocal)
            {
                child.UpdateInit();
            }
        }
        else if (type == ChangeType.Deleted) //delete
        {
            // Devices are removed first so that subscribers see them deleted before their segment.
            Device[] children = seg.GetDevices();
            if (children != null)
            {
                for (int i = 0; i < children.Length; i++)
                {
                    UpdateDevice(children[i], type);
                    seg.RemoveChild(children[i]);
                }
            }
            LiveList.Instance.Update(seg, type);
        }
    }

    internal static void UpdateDevice(Device dev, ChangeType type)
    {
        // Added adds the device only if its host and segment still exist, the node version matches
        // its stamp and the node is not already up to date; otherwise it returns without an event.
        // Deleted clears the device's children. Updated skips both branches and only raises the
        // event.
        if (dev == null || !LiveList.IsAlive())
            return;

        if (type == ChangeType.Added) //update
        {
            IFdaDevice fDev = dev;
            Host head = (Host)Fieldbus.Instance.GetChild(fDev.LdPdTag);
            if (head == null)
            {
                Logger.LogMsg(LogLevel.Info, "UpdateDevice Device: " + dev.Name + ", Host has been deleted.");
                return;
            }
            Segment seg = head.GetSegment(fDev.LinkId);
            // Example: a device stamped with node version 3 on a segment now at version 4 is
            // discarded.
            if (seg == null || seg.GetH1NodeVersNo((byte)dev.Address) != dev.Version ||
                seg.IsNodeUpToDate((byte)dev.Address))
            {
                Logger.LogMsg(LogLevel.Info, "UpdateDevice Device: " + dev.Name + ", Segment has been deleted.");
                return;
            }
            seg.AddDevice(dev);
        }
        if (type == ChangeType.Deleted) //delete
        {
            dev.RemoveAllChildren();
        }

        // Both Added (after a successful add) and Deleted reach this point and are passed through
        // the local/network filter in LiveList.Update.
        LiveList.Instance.Update(dev, type);
    }

    //use msgTimeout to deal with non-responsed fieldbus device
    public static FdaMsg SendFdaMsg(FdaConnection conn, FdaMsg msg, int timeout, out bool success)
    {
        // success stays false, and the result stays null, when the connection is null or the list
        // is no longer alive.
        success = false;

        try
        {
            if (conn != null && LiveList.IsAlive())
            {
                // When the message carries an invoke id, this blocks until a reply is set or the
                // timeout passes. Otherwise the message is sent without waiting, success is true
                // and null is returned.
                if (msg.InvokeIdInTrlr)
                {
                    FdaResponse rspMsg = new FdaResponse(timeout);
                    uint key = conn.SendMsg(msg, rspMsg);
                    // GetResponse returns false on timeout unless a reply was already set.
                    // DequeueRequest then drops the pending request by the key SendMsg returned.
                    success = rspMsg.GetResponse();

                    if (conn != null)
                    {
                        conn.DequeueRequest(key);
                    }

                    return rspMsg.ResponsedMsg;//get only one response 
                }
                else
                {
                    conn.SendMsg(msg, null);
                    success = true;
                }
            }

        }
        catch (ThreadInterruptedException)
        {
            // An interrupted wait is logged, and the method returns null with success false.
            Logger.LogMsg(LogLevel.Error, "LiveList Updater failed to send a Fda Msg: " +
                msg.getFdaAddress() + " and has ThreadInterruptedException.");
        }
        return null;
    }

    public static FdaMsg SendFdaMsg(FdaConnection conn, FdaMsg msg, FdaResponse msgRsp, out bool success)
    {
        // Like the overload above, but it always waits, using the caller's FdaResponse and
        // therefore that object's timeout.
        success = false;

        try
        {
            if (conn != null && LiveList.IsAlive())
            {
                uint key = conn.SendMsg(msg, msgRsp);
                success = msgRsp.GetResponse();

                if (conn != null)
                {
                    conn.DequeueRequest(key);
                }

                return msgRsp.ResponsedMsg;//get only one response 
                                           //when fda device responsed
            }

        }
        catch (ThreadInterruptedException)
        {
            Logger.LogMsg(LogLevel.Error, "LiveList Updater failed to send a Fda Msg: " +
                 msg.getFdaAddress() + " and has ThreadInterruptedException.");
        }
        return null;
    }
    #endregion

    static object SyncRoot = new Object();// for synchronization
    static ResourceManager strManager = new ResourceManager("en-US", Assembly.GetExecutingAssembly());
}
#endregion

#region FdaResponse class
/// <summary>
/// A one-shot handoff: one thread waits in GetResponse while another calls SetResponse, and both
/// lock on this object.
/// </summary>
internal class FdaResponse
{

    public FdaResponse()
        : this(LiveList.SendMsgTimeout)
    {

    }

    public FdaResponse(int timeout)
    {
        this.msgTimeout = timeout;
    }

    public bool GetResponse()
    {
        lock (this)
        {
            // A reply set before the wait starts is returned at once. Without this check the pulse
            // would already be spent, and the wait would run for the whole timeout.
            if (responseSet)
                return response;

            // The thread waits at most msgTimeout milliseconds. If no reply arrives, response
            // keeps its default of false.
            Monitor.Wait(this, msgTimeout);
            return response;
        }
    }

    public void SetResponse(bool rsp)
    {
        lock (this)
        {
            // Every SetResponse overload updates the fields under the same lock before Pulse, so
            // the woken waiter sees the new values.
            response = rsp;
            responseSet = true;
            Monitor.Pulse(this);
        }
    }

    public void SetResponse(bool rsp, FdaMsg responseMsg)
    {
        lock (this)
        {
            // This overload also stores the reply message that ResponsedMsg later returns.
            this.responseMsg = responseMsg;
            response = rsp;
            responseSet = true;
            Monitor.Pulse(this);
        }
    }

    public void SetResponse(bool rsp, string respDescr)
    {
        lock (this)
        {
            // This overload stores a text description instead of a message, and ResponsedMsg stays
            // null.
            respDesc = respDescr;
            response = rsp;
            responseSet = true;
            Monitor.Pulse(this);
        }
    }

    public FdaMsg ResponsedMsg
    {
        get
        {
            return responseMsg;
        }
    }

    public string ResponseDescription
    {
        get
        {
            return respDesc;
        }
    }

    private bool response = false;
    /// <summary>
    /// responseSet records that a reply has arrived, which lets GetResponse tell a reply that was
    /// set before it waited apart from no reply at all.
    /// </summary>
    private bool responseSet = false;
    private FdaMsg responseMsg = null;
    private int msgTimeout;
    string respDesc = null;

}
#endregion

#region Logger class
internal static class Logger
{
    public static void LogMsg(LogLevel type, String msg)
    {
        string tStamp = GetTimeStamp();
        string typeDesc = null;
        if (type == LogLevel.Error)
            typeDesc = " Error:";
        else if (type == LogLevel.Warning)
            typeDesc = " Warning:";
        else
            typeDesc = " ";

        bool log;
        // Errors and warnings are written whenever Fieldbus.LogMsg is on; Info messages also need
        // Fieldbus.LogAll.
        if (type != LogLevel.Info || (type == LogLevel.Info && Fieldbus.LogAll))
            log = true;
        else
            log = false;

        //Log messages if console properties specified to do so
        if (Fieldbus.LogMsg && log)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            String loc = assembly.Location;
            int idx = loc.LastIndexOf(Path.DirectorySeparatorChar);
            // If the assembly location has no directory separator, nothing is logged.
            if (idx == -1) return;
            // The log file sits in the same directory as the executing assembly. It is opened,
            // appended to and closed on every call.
            String filename = loc.Substring(0, idx) + Path.DirectorySeparatorChar + "apilog.txt";
            StreamWriter txtStream = null;
            try
            {
                // The file is created when missing and appended to otherwise. The listed I/O and
                // security exceptions are swallowed, so a failed write never reaches the caller.
                if (!File.Exists(filename))
                    txtStream = new StreamWriter(filename);
                else
                    txtStream = File.AppendText(filename);

                txtStream.WriteLine(tStamp + typeDesc + msg);
                txtStream.Flush();
            }
            catch (PathTooLongException)
            {
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (ArgumentOutOfRangeException)
            {
            }
            catch (SecurityException)
            {
            }
            finally
            {
                // The finally block closes the stream even when the write failed.
                if (txtStream != null)
                    txtStream.Close();
            }
        }
    }

    public static void LogMsg(LogLevel type, String msg, String[] data)
    {
        string tStamp = GetTimeStamp();
        string eventMsg = string.Format(msg, data);
    }
    private static string GetTimeStamp()
    {
        // Invariant format info keeps the separators fixed whatever the current culture is.
        // Milliseconds follow the seconds after a colon.
        return DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss:fff", DateTimeFormatInfo.InvariantInfo);
    }
}
#endregion
}
