using System;
using System.Threading;

namespace Velledex.FoundationFieldbus
{
	/// <summary>
	/// This class contains code to commission a device.
	/// </summary>
	public sealed class DeviceCommissioner
	{
        private const int   MAX_WAITS         = 5;
        private const int   WAIT_TIMEOUT       = 10000;
        private const int   COMMISSION_TIMEOUT = 110000;

        /// <summary>
        /// Synchronization object.
        /// </summary>
        private static object SyncRoot = new object();
        /// <summary>
        /// Device's parent
        /// </summary>
        private Segment devParent;
        /// <summary>
        /// Device to be commisioned.
        /// </summary>
        private Device device;
        /// <summary>
        /// New tag to commission this device.
        /// </summary>
        private string newTag;
        /// <summary>
        /// New device address.
        /// </summary>
        private byte newAddress;
        /// <summary>
        /// Old device path.
        /// </summary>
        private string oldPath;
        /// <summary>
        /// Commissiong flag.
        /// </summary>
        private bool bCommissioning;
        /// <summary>
        /// Wait count.
        /// </summary>
        private int waitCount;
        /// <summary>
        /// Response.
        /// </summary>
        private FdaResponse rsp;
        /// <summary>
        /// Status.
        /// </summary>
        private bool bStatus;
        /// <summary>
        /// Worker thread.
        /// </summary>
        private Thread worker;

        /// <summary>
        /// The worker thread starts inside the constructor. The caller must already hold the
        /// response object it will wait on.
        /// </summary>
        private DeviceCommissioner(Device d, FdaResponse resp, string newTag, byte newAddress, bool bCommissioning)
        {
            devParent = (Segment)d.Parent;
            device = d;
            rsp = resp;

            oldPath = d.GetPath();
            this.newTag = newTag;
            this.newAddress = newAddress;
            this.bCommissioning = bCommissioning;
            worker = new Thread(new ThreadStart(Commission));
            worker.Name = oldPath + " thread Commission";
            worker.Start();
        }

        /// <summary>
        /// Commission device with a new PD Tag and new Address.
        /// </summary>
        /// <param name="d">Device to be commissioned</param>
        /// <param name="bCommissioning">true for commissioning assigns a permanent address</param>
        /// <returns>Result of the command.</returns>
        internal static CmdResult CommissionDevice(Device d, bool bCommissioning)
        {
            if (d == null)
                throw new ArgumentException("Device is null.");
            // The static lock lets only one commissioning run at a time across all devices, and
            // the caller blocks until the worker reports.
            lock (SyncRoot)
            {
                // A device with no tag is given its device id as its tag. Address 0 means the
                // address is picked automatically.
                string newTag = (d.Name.Equals("--- NO TAG ---")) ? d.DeviceId : d.Name;
                FdaResponse resp = new FdaResponse(COMMISSION_TIMEOUT);
                DeviceCommissioner dc = new DeviceCommissioner(d, resp, newTag, 0, bCommissioning);
                dc.bStatus = resp.GetResponse();
                return dc.GetStatus();
            }
        }

        /// <summary>
        /// Commission device with a new PD Tag and a new Address.
        /// </summary>
        /// <param name="d">Device to be commisioned</param>
        /// <param name="newPDTag">New PD Tag</param>
        /// <param name="newAddress">New Node Address</param>
        /// <returns>Result of the command.</returns>
        public static CmdResult CommissionDevice(Device d, string newPDTag, byte newAddress)
        {
            if (d == null)
                throw new ArgumentException("Device is null.");
            if (newPDTag == null)
                throw new ArgumentException("PD Tag is null.");

            lock (SyncRoot)
            {
                FdaResponse resp = new FdaResponse(COMMISSION_TIMEOUT);
                DeviceCommissioner dc = new DeviceCommissioner(d, resp, newPDTag, newAddress, true);
                dc.bStatus = resp.GetResponse();
                return dc.GetStatus();
            }
        }

        /// <summary>
        /// Commission Device to a new PDTag and a new device Address.
        /// The complete action is the following:
        /// 1) set Device Signature name to newTag or stored device ID in the device if newTag is empty by calling SetPdTag().
        /// 2) set device to an not duplicated Address (same Address is Ok. in this case) by calling SetAddress().
        /// When a device arrives, device needs to wait for 5 more seconds before sending out annunciation
        /// message in order for an application to get a correct response from the call.
        /// If results are successful, return "";
        /// otherwise return an error description.
        /// Clear the PD tag permanently from non-volatile memory. 
        /// The Delete PD Tag command (0x22) permanently clears the PD tag from non-volatile memory.
        /// 1) clear a PD Tag of this device, set its device signature 
        ///    Device Id to the Name property by calling method ClearPDTag()
        ///    of the device itself.
        /// 2) clear the Addr by calling method ClearAddress() of the device itself.
        /// </summary>
        private void Commission()
        {
            string errMsg       = null;
            bool bSuccess       = false;
            long startTicks     = DateTime.Now.Ticks;
            long elapsedTime    = startTicks;
            string errAction    = "";
            string failedAction = "";
            string oldPath      = this.oldPath;

            try
            {
                string oldID    = device.DeviceId;
                string oldTag   = device.Name;
                int oldAddress  = device.Address;

                waitCount       = 0;
                errAction       = (bCommissioning) ? "setting device to a permanent address: " : "setting device to a default address: ";
                failedAction    = "Failed " + errAction;

                if (bCommissioning)
                {
                    // The tag comparison ignores case, so a change of letter case alone does not
                    // rewrite the tag.
                    if (String.Compare(oldTag, newTag, true) != 0)
                    {
                        if (!oldTag.Equals("--- NO TAG ---"))
                        {
                            // The existing tag is cleared before the new one is set, and the new
                            // tag is first checked against the segment's children to avoid a
                            // duplicate. A device that has no tag skips both steps.
                            Device tagExisted = (Device)devParent.GetChild(newTag);
                            if (tagExisted != null)
                            {
                                errMsg = failedAction + oldPath + ". Duplicate Device PD Tag.";
                                return;
                            }
                            device.ClearPdTag();
                            // After every device command, the code waits until the device is seen
                            // again with the expected tag and address. A null device means that
                            // wait ran out.
                            WaitForDevice(oldID, "--- NO TAG ---", false, oldAddress);
                            if (device == null)
                            {
                                errMsg = failedAction + oldPath + ". Timeout waiting device come back after Clear PD Tag.";
                                return;
                            }
                        }
                        device.SetPdTag(newTag);
                        WaitForDevice(oldID, newTag, false, oldAddress);
                        if (device == null)
                        {
                            errMsg = failedAction + oldPath + ". Timeout waiting device come back after Set PD Tag.";
                            return;
                        }
                    }
                    // An address is assigned only while the device is still on a default address.
                    // A device that already has a permanent address keeps it.
                    if (Cfg770.IsDefaultAddress(device.Address))
                    {
                        oldTag = device.Name;
                        oldPath = device.GetPath();
                        byte newNodeAddress = newAddress;
                        if (newNodeAddress == 0)
                            newNodeAddress = GetAvailableNodeAddress((Segment)device.Parent);

                        if (newNodeAddress != 0)
                        {
                            device.SetAddress(newNodeAddress);
                            WaitForDevice(oldID, oldTag, false, newNodeAddress);
                            if (device == null)
                            {
                                errMsg = failedAction + oldPath + ". Timeout waiting device come back after Set Node Address.";
                                return;
                            }
                        }
                        else
                        {
                            errMsg = failedAction + oldPath + ". No address available in this segment.";
                            elapsedTime = (DateTime.Now.Ticks - startTicks)/TimeSpan.TicksPerMillisecond;
                            Logger.LogMsg(LogLevel.Info, errMsg + " processing time: " + elapsedTime + " ms.");
                            return;
                        }
                    }
                }
                else
                {
                    // Decommissioning clears the address first and the tag second, and each step
                    // waits for the device to reappear.
                    if (!Cfg770.IsDefaultAddress(device.Address))
                        {
                            device.ClearAddress();
                            WaitForDevice(oldID, oldTag, true, 0);
                            if (device == null)
                            {
                                errMsg = failedAction + oldPath + ". Timeout waiting device come back after Clear Node Address.";
                                return;
                            }
                        }
                    if (String.Compare(device.Name, "--- NO TAG ---", true) != 0)
                    {
                        device.ClearPdTag();
                        WaitForDevice(oldID, "--- NO TAG ---", true, 0);
                        if (device == null)
                        {
                            errMsg = failedAction + oldPath + ". Timeout waiting device come back after Clear PD Tag.";
                            return;
                        }
                    }
                }
                bSuccess = true;
            }
            catch(ThreadStateException)
            {
                errMsg = failedAction + oldPath + ". Commission Thread exited.";
            }
            catch(NotSupportedException e)
            {
                errMsg = failedAction + oldPath + ". Error: " + e.Message;
            }
            catch (FieldbusException e)
            {
                errMsg = failedAction + oldPath + ". Error: " + e.Message;
            }
            catch (FieldbusDuplicateNameException e)
            {
                errMsg = failedAction + oldPath + ". Error: " + e.Message;
            }
            catch (ArgumentException e)
            {
                errMsg = failedAction + oldPath + ". Error: " + e.Message;
            }
            finally
            {
                if (!bSuccess)
                {
                    if (errMsg == null)
                        errMsg = failedAction + oldPath + ". Unknown error.";
                    // The finally block always sets the response, so the blocked caller is
                    // released even on an early return or an uncaught exception.
                    rsp.SetResponse(false, errMsg);
                    Logger.LogMsg(LogLevel.Error, errMsg);
                }
                else
                {
                    rsp.SetResponse(true);
                }
            }
            // Early returns inside the try skip this summary log; for them, only the finally
            // block's result runs.
            elapsedTime = (DateTime.Now.Ticks - startTicks)/TimeSpan.TicksPerSecond;
            if (errMsg == null)
                errMsg = errAction + oldPath;
            Logger.LogMsg(LogLevel.Info, errMsg + " processing time: " + elapsedTime + " seconds.");
        }

        /// <summary>
        /// Wait then find out whether a device is commissioned properly.
        /// </summary>
        /// <param name="devID">Device Id.</param>
        /// <param name="pdTag">pdTag</param>
        /// <param name="bDefaultAddress">true for using default address to find the dvice</param>
        /// <param name="nodeAddress">node address</param>
        private void WaitForDevice(String devID, String pdTag, bool bDefaultAddress, int nodeAddress)
        {
            Thread.Sleep(WAIT_TIMEOUT);

            // device is replaced with the instance found by id. On success it points to the
            // re-created Device object, and on timeout it is set to null, which the caller checks.
            device = Fieldbus.Instance.FindDeviceById(devID);
            if (device != null && device.Name.Equals(pdTag))
            {
                if (bDefaultAddress)
                {
                    if (Cfg770.IsDefaultAddress(device.Address))
                        return;
                }
                else if (device.Address == nodeAddress)
                {
                    return;
                }
            }
            // waitCount runs from 0 to 6, so there are at most 7 checks of 10 seconds each, about
            // 70 seconds, before giving up.
            if (waitCount <= MAX_WAITS)
            {
                waitCount++;
                WaitForDevice(devID, pdTag, bDefaultAddress, nodeAddress);
                waitCount = 0;
            }
            else
            {
                device = null;
            }
        }

        /// <summary>
        /// Find an available node address for this device.
        /// Returns 0 if no addresses available.
        /// </summary>
        /// <param name="parent">parent</param>
        /// <returns>device address to be used.</returns>
        private byte GetAvailableNodeAddress(Segment parent)
        {
            byte[] avails = parent.GetAvailableDeviceNodeAddresses();
            if (avails != null)
            {
                // start with the spurs
                for (int i = 0; i < avails.Length; i++)
                {
                    // Any free address above 21 is preferred, in array order. Otherwise only the
                    // last three entries are checked for one below 20. For example, {5, 12, 30}
                    // gives 30, and {3, 5, 8, 12} gives 5. Addresses 20 and 21 are never chosen.
                    if (avails[i] > 21)
                        return avails[i];
                }
                // main segment
                for (int i = Math.Max(0, avails.Length - 3); i < avails.Length; i++)
                {
                    if (avails[i] < 20)
                        return avails[i];
                }
            }
            return 0;
        }

        /// <summary>
        /// Get the execution status of this class.
        /// </summary>
        /// <returns>A CmdResult object of the result of commission.</returns>
        private CmdResult GetStatus()
        {
            CmdResult status = new CmdResult();
            status.IsSuccess = bStatus;
            if (rsp != null)
                status.Description = rsp.ResponseDescription;

            return status;
        }
    }
}
