/*
 * Reads management information from a fieldbus virtual field device through the wrapped Vfd,
 * finding where each management object lives before reading it. Object 0 gives the System
 * Management directory index, and the Network Management directory is taken as the next index.
 * Reading those two directories fills cached start object indexes, which later locate wire
 * statistics, DLME records, the T1–T3 timers, segment time and the macrocycle. Every operation
 * holds the SyncRoot lock, and C# locks are reentrant, so lazy directory loads can run from inside
 * another locked method. The Read and Write wrappers open the Vfd and always close it in a finally
 * block.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Security.Permissions;
using System.Collections.Generic;
using System.Diagnostics;

namespace Velledex.FoundationFieldbus
{
    internal class MibVfd
    {
        /// <summary>
        /// Declared for callers; no code shown here reads it.
        /// </summary>
        internal const int FIELDBUS_STATISTICS_ELEMENTS = 7;
        internal const int DLME_BASIC_INFO_ELEMENT = 10;
        internal const int DLME_LINK_SETTING_ELEMENTS = 11;
        internal const int DLME_LINK_MASTER_INFO_ELEMENTS = 8;
        /// <summary>
        /// Size in bytes of one wire statistics record: a 1-byte channel number, two 4-byte
        /// counters and three 2-byte counters, 1 + 4 + 4 + 2 + 2 + 2 = 15.
        /// </summary>
        const int MME_WIRE_STATISTICS_SIZE = 15;
        /// <summary>
        /// Data type codes passed to Vfd.GetParameterRecord so the record at a computed index is
        /// decoded as DLME basic info, link master info or link settings.
        /// </summary>
        const UInt16 DLME_BASIC_INFO_DATATYPE = 101;
        const UInt16 LINK_MASTER_INFO_DATATYPE = 104;
        const UInt16 LINK_SETTINGS_DATATYPE = 111;
        /// <summary>
        /// Held in 1/32 ms units like the device value, so when no macrocycle can be read
        /// GetMacroCycle returns 64000 / 32 = 2000 ms.
        /// </summary>
        const int DEFAULT_MACROCYCLE = 64000;

        /// <summary>
        /// Labels in the same order as the fields decoded from each wire statistics record, so
        /// entries[k] pairs label k with field k.
        /// </summary>
        static String[] MmeWireStatsEntries = {
            "Channel Number",
            "Total Good Messages Sent",
            "Total Good Messages Received",
            "Number of Jabber Faults",
            "Number of Intern and Jabber Faults",
            "Number End Activity before End Data"
        };

        /// <summary>
        /// Device that all reads and writes go through; this class never disposes it, only opens
        /// and closes its session.
        /// </summary>
        Vfd vfd;

        /// <summary>
        /// Cached object indexes, where zero means "not loaded yet". A failed or short read leaves
        /// a field at zero, so every later access to its property tries the directory read again.
        /// </summary>
        ushort smDirIndex = 0;
        uint nmDirIndex = 0;
        ushort numberOfMmeComposites = 0;
        ushort firstMmeComposite = 0;
        ushort dlmeBasicStartOd = 0;
        ushort dlmeLinkMasterStartOd = 0;
        ushort linkScheduleListStartOd = 0;
        ushort numLinkScheduleLists = 0;
        ushort smAgentStartOd = 0;
        ushort syncAndScheduleStartOd = 0;

        /// <summary>
        /// Lock object shared by every public method. Nested calls such as ReadSMDirectory reaching
        /// GetDirIndexes on the same thread re-enter it without blocking.
        /// </summary>
        object SyncRoot = new object();
        internal MibVfd(Vfd vfd)
        {
            this.vfd = vfd;
        }

        /// <summary>
        /// Lazily loads the directory indexes on first use; returns 0 if object 0 could not be read
        /// or had the wrong length.
        /// </summary>
        ushort SMDirIndex
        {
            get
            {
                if (smDirIndex == 0)
                {
                    GetDirIndexes();
                }
                return smDirIndex;
            }
        }
        /// <summary>
        /// Filled by the same GetDirIndexes call as SMDirIndex, so reading either property loads
        /// both.
        /// </summary>
        uint NMDirIndex
        {
            get
            {
                if (nmDirIndex == 0)
                {
                    GetDirIndexes();
                }
                return nmDirIndex;
            }
        }

        /// <summary>
        /// One ReadNMDirectory call also fills the DLME basic, link master, link schedule and MME
        /// composite count fields, so the first of these properties read loads them all.
        /// </summary>
        ushort FirstMMeWireStats
        {
            get
            {
                // We need to load values
                if (firstMmeComposite == 0)
                {
                    ReadNMDirectory();
                }
                return firstMmeComposite;
            }
        }

        ushort DLMEBasicStartOd
        {
            get
            {
                // We need to load values
                if (dlmeBasicStartOd == 0)
                {
                    ReadNMDirectory();
                }
                return dlmeBasicStartOd;
            }
        }

        ushort DLMELinkMasterStartOd
        {
            get
            {
                // We need to load values
                if (dlmeLinkMasterStartOd == 0)
                {
                    ReadNMDirectory();
                }
                return dlmeLinkMasterStartOd;
            }
        }

        /// <summary>
        /// SMAgentStartOD and SyncAndScheduleStartOD are both filled by one ReadSMDirectory call,
        /// which itself may first trigger GetDirIndexes.
        /// </summary>
        ushort SMAgentStartOD
        {
            get
            {
                // We need to load values
                if (smAgentStartOd == 0)
                {
                    ReadSMDirectory();
                }
                return smAgentStartOd;
            }
        }

        ushort SyncAndScheduleStartOD
        {
            get
            {
                // We need to load values
                if (syncAndScheduleStartOd == 0)
                {
                    ReadSMDirectory();
                }
                return syncAndScheduleStartOd;
            }
        }

        /// <summary>
        /// This method reads the System Management Directory index from object 0
        /// and derives the NM Directory index from it
        /// </summary>
        void GetDirIndexes()
        {
            lock (SyncRoot)
            {
                // The response must be exactly 19 bytes; any other length leaves both indexes at
                // zero.
                byte[] buff = ReadObject(0, false);
                if ((buff != null) && (buff.Length == 19))
                {
                    MemoryStream ms = null;
                    BinaryReader br = null;
                    try
                    {
                        // Bytes 7 and 8 hold the big-endian SM directory index. Example: bytes
                        // 0x01 0x2C are read as 0x2C01 by BinaryReader, then swapped by
                        // NetworkToHostOrder on a little-endian host to 0x012C = 300, making the
                        // NM directory 301.
                        ms = new MemoryStream(buff, 7, 2);

                        br = new BinaryReader(ms);
                        smDirIndex = (ushort)IPAddress.NetworkToHostOrder((Int16)br.ReadUInt16());
                        nmDirIndex = smDirIndex + 1u;
                    }
                    finally
                    {
                        if (br != null)
                        {
                            br.Close();
                        }

                        if (ms != null)
                        {
                            ms.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method reads the SM Directory and obtains the SM Agent and Sync and Schedule start ODs
        /// </summary>
        void ReadSMDirectory()
        {
            lock (SyncRoot)
            {
                // Reading SMDirIndex may run GetDirIndexes inside this lock; a zero result means
                // object 0 was unusable, so nothing is read.
                uint index = SMDirIndex;
                if (index != 0)
                {
                    byte[] buff = Read(index);
                    if (buff != null && (buff.Length >= 32))
                    {
                        MemoryStream ms = null;
                        BinaryReader br = null;
                        try
                        {
                            // The 20 bytes from offset 12 hold ten big-endian 16-bit fields; only
                            // the first (SM agent start) and third (sync and schedule start) are
                            // kept, the rest are read past to document the layout.
                            ms = new MemoryStream(buff, 12, 20);

                            br = new BinaryReader(ms);
                            smAgentStartOd = (ushort)IPAddress.NetworkToHostOrder((Int16)br.ReadUInt16());
                            br.ReadUInt16(); //smAgentLastOd
                            syncAndScheduleStartOd = (ushort)IPAddress.NetworkToHostOrder((Int16)br.ReadUInt16()); ;
                            br.ReadUInt16(); // syncAndScheduleLastOd
                            br.ReadUInt16(); // MMEDirIndex
                            br.ReadUInt16(); // NumberOfMMEComposites
                            br.ReadUInt16(); // NMStatStartOD
                            br.ReadUInt16(); // NMStatLastOD
                            br.ReadUInt16(); // NMStatNumStructures
                            br.ReadUInt16(); // DllActivityIndex
                        }
                        finally
                        {
                            if (br != null)
                            {
                                br.Close();
                            }

                            if (ms != null)
                            {
                                ms.Close();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method reads the NM Directory and fills the necessary properties
        /// </summary>
        void ReadNMDirectory()
        {
            lock (SyncRoot)
            {
                // Not checked for zero here, so the read below runs even when the directory
                // indexes could not be found.
                uint index = NMDirIndex;
                byte[] buff = Read(index);
                if (buff != null && (buff.Length >= 48))
                {
                    MemoryStream ms = null;
                    BinaryReader br = null;
                    try
                    {
                        // The window from offset 20 covers six 16-bit fields, two 32-bit fields
                        // and three more 16-bit fields (26 bytes). The MME composite count sits at
                        // offset 42 and the first composite index at offset 44.
                        ms = new MemoryStream(buff, 20, 28);

                        br = new BinaryReader(ms);
                        dlmeBasicStartOd = (ushort)IPAddress.NetworkToHostOrder((Int16)br.ReadUInt16());
                        br.ReadUInt16(); // dlmeBasicLastOd
                        dlmeLinkMasterStartOd = (ushort)IPAddress.NetworkToHostOrder((Int16)br.ReadUInt16()); ;
                        br.ReadUInt16(); //dlmeLinkMasterLastOd
                        linkScheduleListStartOd = (ushort)IPAddress.NetworkToHostOrder((Int16)br.ReadUInt16());
                        numLinkScheduleLists = (ushort)IPAddress.NetworkToHostOrder((Int16)br.ReadUInt16());
                        br.ReadUInt32(); // NumSupportedVcRoles
                        br.ReadUInt32(); // NumSupportedSpecialVcRoles
                        br.ReadUInt16(); // DLLActivityIndex
                        numberOfMmeComposites = (ushort)IPAddress.NetworkToHostOrder((Int16)br.ReadUInt16()); ;
                        firstMmeComposite = (ushort)IPAddress.NetworkToHostOrder((Int16)br.ReadUInt16());
                    }
                    finally
                    {
                        if (br != null)
                        {
                            br.Close();
                        }

                        if (ms != null)
                        {
                            ms.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the first MME composite index is unknown; otherwise an array, empty if
        /// the Vfd could not be opened or the first read failed.
        /// </summary>
        internal MMeWireStatistics[] GetMmeWireStatistics()
        {
            // We need to use Vfd since we need to keep the connection open for a sequence of commands
            MMeWireStatistics[] ret = null;
            List<MMeWireStatistics> stats = new List<MMeWireStatistics>();
            lock (SyncRoot)
            {
                // Reading this property loads numberOfMmeComposites as well, which the loop below
                // depends on.
                uint index = FirstMMeWireStats;
                int count = 0;
                if (index != 0)
                {
                    try
                    {
                        // vfd.Close in the finally runs whether or not Open succeeded.
                        if (vfd.Open())
                        {
                            byte[] buff = null;
                            MemoryStream ms = null;
                            BinaryReader br = null;
                            byte chNumber = 0;
                            uint goodMsgsSent = 0, goodMsgsRecv = 0;
                            UInt16 jabberFaults = 0, internAndJabberFaults = 0, endActivityBeforeEndData = 0;
                            // Reads numberOfMmeComposites consecutive objects starting at the
                            // first composite index, stopping at the first null or too-short
                            // response; statistics gathered before the stop are kept.
                            for (int i = 0; i < numberOfMmeComposites; i++)
                            {
                                buff = vfd.Read(index + (uint)i);
                                if (buff == null)
                                {
                                    break;
                                }

                                // Endianess conversion
                                if (buff.Length >= MME_WIRE_STATISTICS_SIZE)
                                {
                                    // An object may carry several records. Example: a 45-byte
                                    // response gives 45 / 15 = 3 records, and a 50-byte one also
                                    // gives 3, with the last 5 bytes ignored.
                                    count = buff.Length / MME_WIRE_STATISTICS_SIZE;

                                    try
                                    {
                                        ms = new MemoryStream(buff);
                                        br = new BinaryReader(ms);
                                        br.BaseStream.Position = 0;
                                        for (int j = 0; j < count; j++)
                                        {
                                            chNumber = br.ReadByte();
                                            // Counters arrive big-endian, so each one is
                                            // reinterpreted as signed, swapped to host order and
                                            // cast back to unsigned, keeping the bit pattern.
                                            goodMsgsSent = (uint)IPAddress.NetworkToHostOrder((Int32)br.ReadUInt32());
                                            goodMsgsRecv = (uint)IPAddress.NetworkToHostOrder((Int32)br.ReadUInt32());
                                            jabberFaults = (UInt16)IPAddress.NetworkToHostOrder((Int16)br.ReadUInt16());
                                            internAndJabberFaults = (UInt16)IPAddress.NetworkToHostOrder((Int16)br.ReadUInt16());
                                            endActivityBeforeEndData = (UInt16)IPAddress.NetworkToHostOrder((Int16)br.ReadUInt16());

                                            DiagnosticsEntry[] entries = new DiagnosticsEntry[MmeWireStatsEntries.Length];
                                            entries[0] = new DiagnosticsEntry(MmeWireStatsEntries[0], chNumber.ToString());
                                            entries[1] = new DiagnosticsEntry(MmeWireStatsEntries[1], goodMsgsSent.ToString());
                                            entries[2] = new DiagnosticsEntry(MmeWireStatsEntries[2], goodMsgsRecv.ToString());
                                            entries[3] = new DiagnosticsEntry(MmeWireStatsEntries[3], jabberFaults.ToString());
                                            entries[4] = new DiagnosticsEntry(MmeWireStatsEntries[4], internAndJabberFaults.ToString());
                                            entries[5] = new DiagnosticsEntry(MmeWireStatsEntries[5], endActivityBeforeEndData.ToString());

                                            stats.Add(new MMeWireStatistics(entries));
                                        }
                                    }
                                    finally
                                    {
                                        if (br != null)
                                        {
                                            br.Close();
                                        }

                                        if (ms != null)
                                        {
                                            ms.Close();
                                        }
                                    }

                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                    }
                    finally
                    {
                        vfd.Close();
                    }

                    // Copies the collected records into a fixed array so callers get a snapshot
                    // independent of the list.
                    ret = new MMeWireStatistics[stats.Count];
                    stats.CopyTo(ret);
                    stats.Clear();
                }
            }
            return ret;
        }

        /// <summary>
        /// The record at DLME basic start + 1 is read with data type 101; returns null when the
        /// start index is unknown or Vfd has no record there.
        /// </summary>
        internal object[] GetDlmeBasicInfo()
        {
            object[] ret = null;
            lock (SyncRoot)
            {
                if (DLMEBasicStartOd != 0)
                {
                    // 10 elements ignoring elemt zero which is the number of elements contained
                    int position = DLMEBasicStartOd + 1;
                    ParameterRecord parDlmeBasicInfo = vfd.GetParameterRecord(position, DLME_BASIC_INFO_DATATYPE);
                    if (parDlmeBasicInfo != null)
                    {
                        // Let the parameter to do the read
                        ret = parDlmeBasicInfo.ReadValues();
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Reading the property may trigger the NM directory read and returns 0 if that fails.
        /// </summary>
        internal ushort GetStartOD()
        {
            return DLMELinkMasterStartOd;
        }

        /// <summary>
        /// The link master info record sits one past the link master start index and is decoded
        /// with data type 104.
        /// </summary>
        internal object[] GetDlmeLinkMasterInfo()
        {
            object[] ret = null;
            lock (SyncRoot)
            {
                if (DLMELinkMasterStartOd != 0)
                {
                    // 8 elements ignoring elemt zero which is the number of elements contained

                    int position = DLMELinkMasterStartOd + 1;
                    ParameterRecord parDlmeLinkMasterInfo = vfd.GetParameterRecord(position, LINK_MASTER_INFO_DATATYPE);
                    if (parDlmeLinkMasterInfo != null)
                    {
                        // Let the parameter to do the read
                        ret = parDlmeLinkMasterInfo.ReadValues();
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Link settings are seven past the link master start index. Example: start 400 reads the
        /// record at 407 with data type 111.
        /// </summary>
        internal object[] GetConfiguredLinkSettings()
        {
            object[] ret = null;
            lock (SyncRoot)
            {
                if (DLMELinkMasterStartOd != 0)
                {
                    // k = VFD start OD of Link Master DLME Parameters (from NM Directory)
                    // This record contains LAS operating parameters in attribute 1.
                    int position = DLMELinkMasterStartOd + 7;
                    ParameterRecord parConfiguredLinkSettings = vfd.GetParameterRecord(position, LINK_SETTINGS_DATATYPE);
                    if (parConfiguredLinkSettings != null)
                    {
                        // Let the parameter to do the read
                        ret = parConfiguredLinkSettings.ReadValues();
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns null when the SM agent start is unknown, otherwise a three-slot array; if a
        /// timer parameter cannot be obtained the loop stops and later slots stay null.
        /// </summary>
        internal object[] GetT1T2T3()
        {
            object[] ret = null;
            lock (SyncRoot)
            {
                if (SMAgentStartOD != 0)
                {
                    Parameter par = null;
                    // T1-T3 The system management's T1 start OD is SM Agent start OD + 1, T2 and T3 always follow T1 continuously
                    int position = SMAgentStartOD + 1;
                    ret = new object[3];
                    for (int i = 1; i < 4; i++)
                    {
                        // Each timer is a 4-byte unsigned parameter named T1, T2 or T3. Example:
                        // SM agent start 500 reads 501, 502 and 503, with position advancing after
                        // each call.
                        par = vfd.GetParameter("T" + i, position++, 4, ParameterType.Unsigned);
                        if (par == null)
                        {
                            break;
                        }

                        ret[i - 1] = par.ReadValue();
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// This method gets the current time on the segment
        /// </summary>
        /// <returns>The current time of the segment</returns>
        internal DateTime GetCurrentTime()
        {
            // Device time is an offset from midnight, 1 January 1972. Any failure leaves bkTime at
            // 0, so this epoch itself is returned.
            DateTime initTime = new DateTime(1972, 1, 1, 0, 0, 0);
            Int64 bkTime = 0;
            lock (SyncRoot)
            {
                uint macroOD = SyncAndScheduleStartOD;
                if (macroOD != 0)
                {
                    // MACROCYCLE_START_TIME is the first parameter of Schedule and Sync object
                    byte[] buff = Read(macroOD);
                    // Only an exact 8-byte response is decoded; other lengths fall back to the
                    // epoch.
                    if (buff != null && (buff.Length == 8))
                    {
                        MemoryStream ms = null;
                        BinaryReader br = null;
                        try
                        {
                            ms = new MemoryStream(buff);
                            br = new BinaryReader(ms);
                            // We have a FIELD VALUE TIME DIFFERENCE, is signed 64 bits
                            // expressed in units of 1/32 millisecond
                            bkTime = IPAddress.NetworkToHostOrder(br.ReadInt64()) / 32;
                        }
                        finally
                        {
                            if (br != null)
                            {
                                br.Close();
                            }

                            if (ms != null)
                            {
                                ms.Close();
                            }
                        }
                    }
                }
            }
            return initTime.AddMilliseconds(bkTime);
        }

        /// <summary>
        /// Returns milliseconds. Falls back to the default when the sync and schedule start is
        /// unknown or the parameter is missing.
        /// </summary>
        internal uint GetMacroCycle()
        {
            uint macroCycle = DEFAULT_MACROCYCLE;
            lock (SyncRoot)
            {
                if (SyncAndScheduleStartOD != 0)
                {
                    // MACROCYCLE_DURATION is the 4-byte unsigned parameter seven past the sync and
                    // schedule start index; SetMacroCycle uses the same location.
                    int macroOD = SyncAndScheduleStartOD + 7;
                    Parameter par = vfd.GetParameter("MACROCYCLE_DURATION", macroOD, 4, ParameterType.Unsigned);
                    if (par != null)
                    {
                        // This value is always in 1/32MS
                        macroCycle = (uint)par.ReadValue();
                    }
                }
            }

            // However, we should return in mS
            return macroCycle / 32;
        }

        /// <summary>
        /// Takes milliseconds and writes 1/32 ms ticks. Example: 1000 ms is written as 32000.
        /// </summary>
        internal void SetMacroCycle(uint macroCycle)
        {
            lock (SyncRoot)
            {
                // The local host check runs before any directory read, so a remote host fails fast
                // with NotSupportedException and nothing is written.
                Host host = (Host)vfd.GetAncestor(typeof(Host));
                    if (!host.IsLocal)
                    {
                        throw new NotSupportedException(String.Format("Failed to set Segment's Macro cycle, {0} is not a Local Host.", host.Name));
                    }

                // When the start index is unknown or the parameter is missing, the method returns
                // without writing and without signalling it.
                if (SyncAndScheduleStartOD != 0)
                {
                    int macroOD = SyncAndScheduleStartOD + 7;
                    Parameter par = vfd.GetParameter("MACROCYCLE_DURATION", macroOD, 4, ParameterType.Unsigned);
                    if (par != null)
                    {
                        // This value is always in 1/32MS
                        par.WriteValue(macroCycle * 32);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a two-byte array taken from the configured link settings, or null if they cannot
        /// be read or do not have exactly 11 elements.
        /// </summary>
        internal byte[] GetUnpolledNodesInfo()
        {
            // This information is in the configured Link Settings
            object[] data = null;
            byte[] ret = null;
            lock (SyncRoot)
            {
                // Get info from the configured parameter now
                data = GetConfiguredLinkSettings();
                // GetConfiguredLinkSettings takes SyncRoot again on this thread, which the
                // reentrant lock allows.
                if (data != null && data.Length == DLME_LINK_SETTING_ELEMENTS)
                {
                    // pNodeBugAdjust is the forth element
                    // pNodeToWantToken is the seven element
                    ret = new byte[2];
                    // Elements 3 and 6 are unboxed straight to byte, so they must hold boxed byte
                    // values.
                    ret[0] = (byte)data[3];
                    ret[1] = (byte)data[6];
                }
            }
            return ret;
        }

        /// <summary>
        /// Unlike Read, this does not call vfd.Open before reading; it only closes the Vfd
        /// afterwards. GetDirIndexes uses it for object 0.
        /// </summary>
        internal byte[] ReadObject(int index, bool longFormat)
        {
            byte[] ret = null;
            lock (SyncRoot)
            {
                try
                {
                    ret = vfd.ReadObject(index, longFormat);
                }
                finally
                {
                    vfd.Close();
                }
            }
            return ret;
        }

        /// <summary>
        /// Each call is its own open, read and close session. For several reads in a row,
        /// GetMmeWireStatistics opens the Vfd once instead.
        /// </summary>
        internal byte[] Read(uint index)
        {
            // This should open the VFD to set the context to it
            byte[] ret = null;
            lock (SyncRoot)
            {
                try
                {
                    if (vfd.Open())
                    {
                        // ret stays null when Open fails, so callers cannot tell a failed open
                        // from a failed read.
                        ret = vfd.Read(index);
                    }
                }
                finally
                {
                    vfd.Close();
                }
            }
            return ret;
        }

        /// <summary>
        /// Same session pattern as Read(uint), but passes a subindex to select part of the object.
        /// </summary>
        internal byte[] Read(uint index, UInt32 subindex)
        {
            // This should open the VFD to set the context to it
            byte[] ret = null;
            lock (SyncRoot)
            {
                try
                {
                    if (vfd.Open())
                    {
                        ret = vfd.Read(index, subindex);
                    }
                }
                finally
                {
                    vfd.Close();
                }
            }
            return ret;
        }

        /// <summary>
        /// If Open fails nothing is written and no error is raised to the caller.
        /// </summary>
        internal void Write(uint index, byte[] data)
        {
            // This should open the VFD to set the context to it
            lock (SyncRoot)
            {
                try
                {
                    if (vfd.Open())
                    {
                        vfd.Write(index, data);
                    }
                }
                finally
                {
                    vfd.Close();
                }
            }
        }

        /// <summary>
        /// Same session pattern as Write(uint, byte[]), but writes only the given subindex of the
        /// object.
        /// </summary>
        internal void Write(uint index, uint subindex, byte[] data)
        {
            // This should open the VFD to set the context to it
            lock (SyncRoot)
            {
                try
                {
                    if (vfd.Open())
                    {
                        vfd.Write(index, subindex, data);
                    }
                }
                finally
                {
                    vfd.Close();
                }
            }
        }
    }
}
