using System;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Velledex.FoundationFieldbus
{
    /// <summary>
    /// Configuration of the local 770 interface, kept in the registry for the 770 server, one subkey
    /// per interface serial number. A value not yet written reads as its default.
    /// </summary>
    internal static class Cfg770
    {
        private const string CFG_KEY = @"SOFTWARE\Velledex\FoundationFieldbus\770";
        private const string SERVER_SERVICE_NAME = "Velledex770Server";
        private static readonly TimeSpan SERVICE_TIMEOUT = TimeSpan.FromSeconds(30);

        private const string NODE_ADDRESS = "NodeAddress";
        private const string LINK_MASTER = "LinkMaster";
        private const string POWER_SEGMENT = "PowerSegment";
        private const string PRIMARY_TIME_MASTER = "PrimaryTimeMaster";
        private const string CLOCK_SYNC_INTERVAL = "ClockSyncInterval";
        private const string FIRST_UNPOLLED_NODE = "FirstUnpolledNode";
        private const string NUMBER_OF_UNPOLLED_NODES = "NumberOfUnpolledNodes";
        private const string SLOT_TIME = "SlotTime";
        private const string MAX_RESPONSE_DELAY = "MaxResponseDelay";
        private const string PER_DLPDU_PHL_OVERHEAD = "PerDlpduPhlOverhead";
        private const string MIN_INTER_PDU_DELAY = "MinInterPduDelay";

        /// <summary>
        /// The six bus parameters with their defaults and FF data-link ranges.
        /// </summary>
        private static readonly object[][] busParameters =
        {
            new object[] { SLOT_TIME, 8, 1, 4095 },
            new object[] { PER_DLPDU_PHL_OVERHEAD, 4, 2, 63 },
            new object[] { MAX_RESPONSE_DELAY, 5, 1, 11 },
            new object[] { MIN_INTER_PDU_DELAY, 16, 0, 120 },
            new object[] { FIRST_UNPOLLED_NODE, 0x25, 0x14, 0xF7 },
            new object[] { NUMBER_OF_UNPOLLED_NODES, 0xBA, 0, 0xE4 }
        };

        private static uint firstIndexSOD;

        /// <summary>
        /// The S-OD start index of the last OD header read.
        /// </summary>
        internal static uint FirstIndexSOD
        {
            get { return firstIndexSOD; }
            set { firstIndexSOD = value; }
        }

        #region Registry

        private static int Get(string serial, string name, int defaultValue)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SubKey(serial)))
            {
                return (key == null) ? defaultValue : (int)key.GetValue(name, defaultValue);
            }
        }

        private static void Set(string serial, string name, int value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SubKey(serial)))
            {
                key.SetValue(name, value, RegistryValueKind.DWord);
            }
        }

        private static string SubKey(string serial)
        {
            return (serial == null) ? CFG_KEY : CFG_KEY + "\\" + serial;
        }

        private static CmdResult Result(bool success, string description)
        {
            CmdResult result = new CmdResult();
            result.IsSuccess = success;
            result.Description = description;
            return result;
        }

        #endregion

        #region Addresses

        /// <summary>
        /// True when SM services listen to all adapters; off, they listen on 127.0.0.1 only.
        /// </summary>
        internal static bool IsHseRemoteAccess()
        {
            return Get(null, "HseRemoteAccess", 0) != 0;
        }

        /// <summary>
        /// The default addresses 0xF8-0xFB reserved by FF-831 12.2.4.
        /// </summary>
        internal static bool IsDefaultAddress(int node)
        {
            return node >= 0xF8 && node <= 0xFB;
        }

        internal static bool IsValidNodeAddress(byte node)
        {
            return node >= 0x10 && node <= 0xF7;
        }

        internal static int GetNodeAddress(string serial)
        {
            return Get(serial, NODE_ADDRESS, 0x10);
        }

        internal static CmdResult SetNodeAddress(string serial, int node)
        {
            if (node < 0 || node > 0xFF || !IsValidNodeAddress((byte)node))
                return Result(false, string.Format("Invalid node address 0x{0:X}.", node));

            Set(serial, NODE_ADDRESS, node);
            return Result(true, null);
        }

        #endregion

        #region Segment settings

        internal static bool IsLinkMaster(string serial)
        {
            return Get(serial, LINK_MASTER, 1) != 0;
        }

        internal static void SetLinkMaster(string serial, bool enable)
        {
            Set(serial, LINK_MASTER, enable ? 1 : 0);
        }

        internal static bool IsPowerSegment(string serial)
        {
            return Get(serial, POWER_SEGMENT, 0) != 0;
        }

        internal static CmdResult SetPowerSegment(LocalDeviceInfo info, string serial, string segmentName, bool enable)
        {
            if (info.ErrorDescription != null)
                return Result(false, info.ErrorDescription);
            if (enable && info.DetectedPowerProvided)
                return Result(false, string.Format("A power supply already feeds segment {0}; it cannot be a power segment.", segmentName));

            Set(serial, POWER_SEGMENT, enable ? 1 : 0);
            return Result(true, null);
        }

        internal static int GetPrimaryTimeMaster(string serial)
        {
            return Get(serial, PRIMARY_TIME_MASTER, 0x10);
        }

        internal static void SetPrimaryTimeMaster(string serial, int node)
        {
            Set(serial, PRIMARY_TIME_MASTER, node);
        }

        internal static int GetClockSyncInterval(string serial)
        {
            return Get(serial, CLOCK_SYNC_INTERVAL, 10);
        }

        internal static void SetClockSyncInterval(string serial, int interval)
        {
            Set(serial, CLOCK_SYNC_INTERVAL, interval);
        }

        #endregion

        #region Bus parameters

        internal static int GetFirstUnpolledNode(string serial)
        {
            return Get(serial, FIRST_UNPOLLED_NODE, 0x25);
        }

        internal static void SetFirstUnpolledNode(string serial, int node)
        {
            Set(serial, FIRST_UNPOLLED_NODE, node);
        }

        internal static int GetNumberOfUnpolledNodes(string serial)
        {
            return Get(serial, NUMBER_OF_UNPOLLED_NODES, 0xBA);
        }

        internal static void SetNumberOfUnpolledNodes(string serial, int nodes)
        {
            Set(serial, NUMBER_OF_UNPOLLED_NODES, nodes);
        }

        internal static int GetSlotTime(string serial)
        {
            return Get(serial, SLOT_TIME, 8);
        }

        internal static void SetSlotTime(string serial, int slotTime)
        {
            Set(serial, SLOT_TIME, slotTime);
        }

        internal static int GetMaxResponseDelay(string serial)
        {
            return Get(serial, MAX_RESPONSE_DELAY, 5);
        }

        internal static void SetMaxResponseDelay(string serial, int delay)
        {
            Set(serial, MAX_RESPONSE_DELAY, delay);
        }

        internal static int GetPerDlpduPhlOverhead(string serial)
        {
            return Get(serial, PER_DLPDU_PHL_OVERHEAD, 4);
        }

        internal static void SetPerDlpduPhlOverhead(string serial, int overhead)
        {
            Set(serial, PER_DLPDU_PHL_OVERHEAD, overhead);
        }

        internal static int GetMinInterPduDelay(string serial)
        {
            return Get(serial, MIN_INTER_PDU_DELAY, 16);
        }

        internal static void SetMinInterPduDelay(string serial, int delay)
        {
            Set(serial, MIN_INTER_PDU_DELAY, delay);
        }

        internal static BusParameters GetBusParameters(string serial)
        {
            BusParameters p = new BusParameters();
            try
            {
                p.SlotTime = GetSlotTime(serial);
                p.PerDlpduPhlOverhead = GetPerDlpduPhlOverhead(serial);
                p.MaxResponseDelay = GetMaxResponseDelay(serial);
                p.MinInterPduDelay = GetMinInterPduDelay(serial);
                p.FirstUnpolledNode = GetFirstUnpolledNode(serial);
                p.NumberUnpolledNodes = GetNumberOfUnpolledNodes(serial);
            }
            catch (Exception e) when (e is System.Security.SecurityException || e is UnauthorizedAccessException || e is System.IO.IOException)
            {
                p.ErrorDescription = "Failed to read the bus parameters of " + serial + ": " + e.Message;
            }
            return p;
        }

        /// <summary>
        /// Stores the bus parameters when each is in its FF data-link range; else stores none.
        /// </summary>
        internal static CmdResult SetBusParameters(string serial, BusParameters p)
        {
            int[] values = { p.SlotTime, p.PerDlpduPhlOverhead, p.MaxResponseDelay, p.MinInterPduDelay,
                             p.FirstUnpolledNode, p.NumberUnpolledNodes };
            for (int i = 0; i < busParameters.Length; i++)
            {
                if (values[i] < (int)busParameters[i][2] || values[i] > (int)busParameters[i][3])
                    return Result(false, string.Format("{0} {1} is out of range {2}..{3}.",
                        busParameters[i][0], values[i], busParameters[i][2], busParameters[i][3]));
            }
            for (int i = 0; i < busParameters.Length; i++)
            {
                Set(serial, (string)busParameters[i][0], values[i]);
            }
            return Result(true, null);
        }

        /// <summary>
        /// Sets the six bus parameters back to their defaults.
        /// </summary>
        internal static CmdResult SetDefaultNetworkParameters(string serial)
        {
            for (int i = 0; i < busParameters.Length; i++)
            {
                Set(serial, (string)busParameters[i][0], (int)busParameters[i][1]);
            }
            return Result(true, null);
        }

        /// <summary>
        /// Sets every value of this interface back to its default.
        /// </summary>
        internal static CmdResult SetCfgToDefault(string serial)
        {
            Registry.LocalMachine.DeleteSubKeyTree(SubKey(serial), false);
            return Result(true, null);
        }

        #endregion

        /// <summary>
        /// Stops and starts the 770 server's Windows service so it reads its configuration again.
        /// </summary>
        internal static void Restart770Server()
        {
            using (ServiceController server = new ServiceController(SERVER_SERVICE_NAME))
            {
                if (server.Status != ServiceControllerStatus.Stopped)
                {
                    server.Stop();
                    server.WaitForStatus(ServiceControllerStatus.Stopped, SERVICE_TIMEOUT);
                }
                server.Start();
                server.WaitForStatus(ServiceControllerStatus.Running, SERVICE_TIMEOUT);
            }
        }
    }
}
