// Stand-in for the 770 USB FF interface served as an HSE host and for the H1 devices behind it;
// it is not the real thing. This file: the in-memory model (host, segment, devices, their object
// dictionaries, FF-870 FMS objects kept as lists of elements) and the SM / FDA session / FMS
// services computed from it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Velledex.FoundationFieldbus.Stubs
{
    /// <summary>A simulated H1 field device.</summary>
    internal sealed class Device
    {
        public string Tag, DeviceId;
        public byte Node, Version = 1;
        public ushort DevType, Units;
        public float Value;
        public Od Mib, Fb;
        public string Suffix { get { return DeviceId.Substring(DeviceId.Length - 4); } }
    }

    /// <summary>State of one FDA session (one TCP connection): open VFDs by the FDA address used at Initiate.</summary>
    internal sealed class Session
    {
        public bool Opened;
        public readonly Dictionary<uint, Device> Vfds = new Dictionary<uint, Device>();   // null: the interface MIB
    }

    internal sealed class Model
    {
        public const string InterfaceDeviceId = "VELLEDEX-770-HSESIM0001";
        public const string SerialNumber = "HSESIM0001";
        public const ushort LinkId = 1;
        public const byte InterfaceNode = 0x10;
        const uint ManufacturerId = 0x00564544;
        static readonly byte[] DefaultAddresses = { 0xF8, 0xF9, 0xFA, 0xFB };

        /// <summary>One lock around the whole model, the session states and the counters.</summary>
        public readonly object Sync = new object();

        public readonly string PdTag;
        public uint HseRepeatTime = 2000;
        public ushort DeviceIndex = 0, MaxDeviceIndex = 1;
        public uint AnnunVersNum = 1, HseDeviceVersNum = 1;
        public byte LinkVersion = 1;
        public readonly List<Device> Devices = new List<Device>();
        public readonly Od InterfaceMib;

        // Counters. Fieldbus statistics (0x80000003) and serial statistics (0x80000004) can be zeroed;
        // the MME wire statistics (channel 1 = TCP, channel 2 = UDP) cannot.
        static readonly string[] FieldbusNames = { "Messages Received", "Messages Sent", "SM Requests", "FMS Requests",
            "Annunciations Sent", "Error Replies", "Sessions Opened" };
        static readonly string[] SerialNames = { "Bytes Received", "Bytes Sent", "Frames Received", "Frames Sent" };
        readonly long[] fieldbus = new long[7], serial = new long[4];
        long tcpIn, tcpOut, udpIn, udpOut;
        uint msgNumber;

        public Model(string pdTag)
        {
            PdTag = pdTag;
            Devices.Add(NewDevice("PT-101", 0x14, "VELLEDEX-PT-0001", 0x0001, 1133, 12.5f));   // kPa
            Devices.Add(NewDevice("TT-102", 0x15, "VELLEDEX-TT-0002", 0x0002, 1001, 21.0f));   // degC
            Devices.Add(NewDevice("", 0xF8, "VELLEDEX-LT-0003", 0x0003, 1342, 55.0f));         // %
            InterfaceMib = BuildInterfaceMib();
        }

        static Device NewDevice(string tag, byte node, string id, ushort type, ushort units, float value)
        {
            var d = new Device { Tag = tag, Node = node, DeviceId = id, DevType = type, Units = units, Value = value };
            d.Mib = BuildMib();
            d.Fb = BuildFb(d);
            return d;
        }

        #region Counters

        public uint NextMsgNumber() { lock (Sync) return ++msgNumber; }

        public void CountIn(bool tcp, int bytes)
        {
            lock (Sync)
            {
                fieldbus[0]++; serial[0] += bytes; serial[2]++;
                if (tcp) tcpIn++; else udpIn++;
            }
        }

        public void CountOut(bool tcp, Msg m, int bytes)
        {
            lock (Sync)
            {
                fieldbus[1]++; serial[1] += bytes; serial[3]++;
                if (m.Proto == 2 && m.Service == 16 && m.Type == 0) fieldbus[4]++;
                if (m.Type == 2) fieldbus[5]++;
                if (tcp) tcpOut++; else udpOut++;
            }
        }

        static List<byte[]> Statistics(string[] names, long[] values)
        {
            var w = new W().U32((uint)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                byte[] name = Encoding.ASCII.GetBytes(names[i]), text = Encoding.ASCII.GetBytes(values[i].ToString());
                w.U16((ushort)name.Length).Bytes(name).U32(1).U16((ushort)text.Length).Bytes(text);
            }
            return new List<byte[]> { w.ToArray() };
        }

        #endregion

        #region Object dictionaries

        static byte[] Tag32(string s) { return Wire.Fixed(s, 32, 0x20); }

        static Od BuildMib()
        {
            var od = new Od(1000);
            var dir = new ushort[16];
            dir[12] = 1010; dir[13] = 2;   // bytes 24..27: VFD list OD index, number of VFDs
            od.Add(1000, Obj.ArrayU16("MIB_DIRECTORY", dir).Fixed());
            od.Add(1010, Obj.Record("VFD_REF_ENTRY", 87, Wire.U32(1), Tag32("MIB VFD")).Fixed());
            od.Add(1011, Obj.Record("VFD_REF_ENTRY", 87, Wire.U32(2), Tag32("FB VFD")).Fixed());
            return od;
        }

        static Obj ModeBlk()
        {
            var o = Obj.Record("MODE_BLK", 69, Wire.U8(0x10), Wire.U8(0x10), Wire.U8(0x19), Wire.U8(0x10));
            o.Role = Role.ModeBlk;
            return o;
        }

        static List<Obj> CommonParameters(string description)
        {
            return new List<Obj>
            {
                Obj.Simple("ST_REV", 6, Wire.U16(1)),
                Obj.Simple("TAG_DESC", 10, Tag32(description)),
                Obj.Simple("STRATEGY", 6, Wire.U16(1)),
                Obj.Simple("ALERT_KEY", 5, Wire.U8(1)),
                ModeBlk(),
                Obj.Simple("BLOCK_ERR", 14, Wire.U16(0)),
            };
        }

        static Obj ValueStatus(string name, float value)
        {
            return Obj.Record(name, 65, Wire.U8(0x80), Wire.Float(value));   // status Good_NonCascade
        }

        /// <summary>Block record, its parameters after it, then VIEW_1, VIEW_2, VIEW_3.1, VIEW_4.1 (relative indexes).</summary>
        static void AddBlock(Od od, ushort index, string tag, uint ddItem, ushort profile, List<Obj> parameters, ushort[][] views)
        {
            ushort n = (ushort)parameters.Count, viewStart = (ushort)(index + n + 1);
            Obj block = Obj.Record("BLOCK", 64, Tag32(tag), Wire.U32(0), Wire.U32(ddItem), Wire.U16(1), Wire.U16(profile),
                Wire.U16(1), Wire.U32(640), Wire.U32(32000), Wire.U16(n), Wire.U16(0), Wire.U16(viewStart), Wire.U8(1), Wire.U8(1));
            for (int e = 2; e <= 13; e++) if (e != 8) block.FixedElements.Add(e);   // writable: tag (1), period of execution (8)
            od.Add(index, block);
            for (int i = 0; i < n; i++) od.Add((uint)(index + 1 + i), parameters[i]);
            string[] names = { "VIEW_1", "VIEW_2", "VIEW_3_1", "VIEW_4_1" };
            for (int v = 0; v < 4; v++)
                od.Add((uint)(viewStart + v), Obj.VarList(names[v], views[v].Select(r => (ushort)(index + r)).ToArray()));
        }

        /// <summary>The FB VFD. Its parameters and views are all writable; fixed are the directory and the
        /// block records' elements other than the tag and the period of execution.</summary>
        static Od BuildFb(Device d)
        {
            var od = new Od(256);
            // ST-OD: data type structure 90 (the stand-in's own): Float 4, Unsigned8 1.
            od.Add(90, new Obj { Name = "DS_90", Code = 6, Structure = new W().U8(6).U8(2).U16(8).U8(4).U16(5).U8(1).ToArray() });
            // FF-890 directory: header, composite list references (resource, transducer, function), block entries.
            od.Add(256, Obj.ArrayU16("DIRECTORY", new ushort[] { 1, 1, 6, 1, 3, 4, 1, 5, 1, 6, 1, 300, 16, 400, 11, 500, 8 }).Fixed());

            List<Obj> rb = CommonParameters("RESOURCE BLOCK");
            rb.AddRange(new[]
            {
                Obj.Simple("RS_STATE", 5, Wire.U8(4)),   // on-line
                // zeros, but a blank VisibleString and a valid Date (2000-01-01, a Saturday)
                Obj.Record("TEST_RW", 85, new byte[1], new byte[1], new byte[2], new byte[4], new byte[1], new byte[2], new byte[4],
                    new byte[4], Tag32(""), new byte[32], new byte[] { 0, 0, 0, 0, 6 << 5 | 1, 1, 100 }, new byte[6], new byte[6],
                    new byte[2], new byte[8]),
                Obj.Simple("DD_RESOURCE", 9, Tag32("")),
                Obj.Simple("MANUFAC_ID", 7, Wire.U32(ManufacturerId)),
                Obj.Simple("DEV_TYPE", 6, Wire.U16(d.DevType)),
                Obj.Simple("DEV_REV", 5, Wire.U8(1)),
                Obj.Simple("DD_REV", 5, Wire.U8(1)),
                Obj.Record("GRANT_DENY", 70, Wire.U8(0), Wire.U8(0)),
                Obj.Simple("HARD_TYPES", 14, Wire.U16(0x8000)),   // scalar input
                new Obj { Name = "RESTART", Code = 7, DataType = 5, Values = { Wire.U8(1) }, Role = Role.Restart },
            });
            AddBlock(od, 300, "RB-" + d.Suffix, 0x80020AF0, 0x0133, rb, new[]
            {
                new ushort[] { 1, 5, 6, 7 }, new ushort[] { 1, 14, 15 }, new ushort[] { 1, 5, 6, 7 }, new ushort[] { 1, 3, 4, 10, 11, 12, 13 },
            });

            List<Obj> tb = CommonParameters("TRANSDUCER BLOCK");
            tb.AddRange(new[]
            {
                ValueStatus("PRIMARY_VALUE", d.Value),
                Obj.Array("CAL_POINTS", 8, Wire.Float(0f), Wire.Float(25f), Wire.Float(75f), Wire.Float(100f)),
                Obj.Record("SENSOR_RANGE", 68, Wire.Float(100f), Wire.Float(0f), Wire.U16(d.Units), Wire.U8(2)),
                Obj.Record("DAMPING", 90, Wire.Float(0.5f), Wire.U8(1)),
                Obj.VarList("PV_LIST", 407, 401),
            });
            AddBlock(od, 400, "TB-" + d.Suffix, 0x80020B00, 0x8001, tb, new[]
            {
                new ushort[] { 1, 5, 6, 7 }, new ushort[] { 1, 9 }, new ushort[] { 1, 5, 6, 7 }, new ushort[] { 1, 3, 4, 8, 10 },
            });

            List<Obj> ai = CommonParameters("ANALOG INPUT");
            ai.Add(ValueStatus("PV", d.Value));
            ai.Add(ValueStatus("OUT", d.Value));
            AddBlock(od, 500, "AI-" + d.Suffix, 0x800201D0, 0x0101, ai, new[]
            {
                new ushort[] { 1, 5, 6, 7, 8 }, new ushort[] { 1 }, new ushort[] { 1, 5, 6, 7, 8 }, new ushort[] { 1, 3, 4 },
            });
            return od;
        }

        Od BuildInterfaceMib()
        {
            var od = new Od(200);
            var sm = new ushort[16];
            sm[6] = 210; sm[7] = 213; sm[8] = 220; sm[9] = 227;   // bytes 12..19
            od.Add(200, Obj.ArrayU16("SM_DIRECTORY", sm).Fixed());
            var nm = new ushort[24];
            nm[10] = 230; nm[11] = 231;   // DLME basic start, last
            nm[12] = 240; nm[13] = 247;   // DLME link master start, last
            nm[14] = 250; nm[15] = 0;     // link schedule list start, number of lists
            nm[21] = 1; nm[22] = 260;     // number of MME composites, first MME composite
            od.Add(201, Obj.ArrayU16("NM_DIRECTORY", nm).Fixed());

            od.Add(210, Obj.Simple("SM_SUPPORT", 14, new byte[] { 0xE0, 0, 0, 0 }).Fixed());
            od.Add(211, Obj.Simple("T1", 7, Wire.U32(96000)));
            od.Add(212, Obj.Simple("T2", 7, Wire.U32(1920000)));
            od.Add(213, Obj.Simple("T3", 7, Wire.U32(480000)));
            od.Add(220, new Obj
            {
                Name = "MACROCYCLE_START_TIME", Code = 7, DataType = 21,
                Live = () => new List<byte[]> { new W().U64((ulong)(long)((DateTime.Now - new DateTime(1972, 1, 1)).TotalMilliseconds * 32)).ToArray() }
            });
            od.Add(227, Obj.Simple("MACROCYCLE_DURATION", 7, Wire.U32(32000)));

            od.Add(230, Obj.Record("DLME_BASIC_CHARACTERISTICS", 100, Wire.U8(1), Wire.U8(1), Wire.U8(2), new byte[4]).Fixed());
            od.Add(231, Obj.Record("DLME_BASIC_INFO", 101, Wire.U16(8), Wire.U8(4), Wire.U8(5), Wire.U8(InterfaceNode), Wire.U16(LinkId),
                Wire.U8(16), Wire.U8(4), Wire.U8(2), Wire.U8(0), Wire.U8(0)).Fixed());
            od.Add(241, Obj.Record("DLME_LINK_MASTER_INFO", 104, Wire.U8(0), Wire.U16(52), Wire.U16(660), Wire.U16(60000), Wire.U16(400),
                Wire.U32(5000), Wire.U16(32), Wire.U16(6000)));
            od.Add(247, Obj.Record("CONFIGURED_LINK_SETTINGS", 111, Wire.U16(8), Wire.U8(4), Wire.U8(5), Wire.U8(0x25), Wire.U16(LinkId),
                Wire.U8(16), Wire.U8(0xBA), Wire.U8(2), Wire.U8(0), Wire.U8(0), Wire.U8(4)));
            od.Add(260, new Obj
            {
                Name = "MME_WIRE_STATISTICS", Code = 8, DataType = 110,
                Live = () => new List<byte[]>
                {
                    new W().U8(1).U32((uint)tcpOut).U32((uint)tcpIn).U16(0).U16(0).U16(0).ToArray(),
                    new W().U8(2).U32((uint)udpOut).U32((uint)udpIn).U16(0).U16(0).U16(0).ToArray(),
                }
            });

            od.Add(0x80000000, Obj.Simple("DEVICE_INFO", 10, new W().Bytes(Tag32("HSE SIM 1.0")).Bytes(Tag32(SerialNumber)).U8(1)
                .Bytes(Tag32("HSESIM STACK 1.0")).Bytes(Tag32("HSESIM-STACK-0001")).ToArray()).Fixed());
            od.Add(0x80000001, Obj.Simple("CURRENT_LAS", 5, Wire.U8(InterfaceNode)).Fixed());
            od.Add(0x80000002, Obj.Simple("NODE_AND_DEVICE_ID", 10, new W().U8(InterfaceNode).Bytes(Tag32(InterfaceDeviceId)).ToArray()).Fixed());
            od.Add(0x80000003, new Obj { Name = "FIELDBUS_STATISTICS", Code = 7, DataType = 10, Role = Role.FieldbusStats,
                Live = () => Statistics(FieldbusNames, fieldbus) });
            od.Add(0x80000004, new Obj { Name = "SERIAL_STATISTICS", Code = 7, DataType = 10, Role = Role.SerialStats,
                Live = () => Statistics(SerialNames, serial) });
            return od;
        }

        #endregion

        #region SM (UDP)

        static byte NextVersion(byte v) { return (byte)(v == 255 ? 1 : v + 1); }

        Device DeviceAt(byte node) { return Devices.FirstOrDefault(d => d.Node == node); }

        /// <summary>Annunciation / Identify response data.</summary>
        byte[] Annunciation(string pdTag, string deviceId, uint[] versions)
        {
            var w = new W().U8(1).U8(1).U8(0).U8(0)   // SmkState, DeviceType, DeviceRedState, DuplDetState
                .U16(DeviceIndex).U16(MaxDeviceIndex)
                .Bytes(new byte[12]).U8(127).U8(0).U8(0).U8(1)
                .Bytes(Tag32(deviceId)).Bytes(Tag32(pdTag))
                .U32(HseRepeatTime).U16(0).U16(0).U32(AnnunVersNum).U32(HseDeviceVersNum)
                .U32((uint)versions.Length);
            foreach (uint v in versions) w.U32(v);
            return w.ToArray();
        }

        uint[] HostVersions() { return new[] { (uint)LinkId << 16 | LinkVersion }; }

        uint[] SegmentVersions()
        {
            Device[] ds = Devices.OrderBy(d => d.Node).ToArray();
            var r = new List<uint>();
            for (int i = 0; i < ds.Length; i += 2)
            {
                uint v = (uint)ds[i].Node << 24 | (uint)ds[i].Version << 16;
                if (i + 1 < ds.Length) v |= (uint)ds[i + 1].Node << 8 | ds[i + 1].Version;
                r.Add(v);
            }
            return r.ToArray();
        }

        public Msg HostAnnunciation()
        {
            lock (Sync) return Msg.Unconfirmed(2, 16, 0, Annunciation(PdTag, InterfaceDeviceId, HostVersions()), ++msgNumber);
        }

        /// <summary>Answers one SM message; moved = a device whose H1 address changed (its FMS connections go).</summary>
        public Msg HandleSm(Msg req, out Device moved)
        {
            moved = null;
            lock (Sync)
            {
                if (req.Type != 0) return null;
                fieldbus[2]++;
                try
                {
                    if (req.Proto != 2) throw new FmsError(8, 9, "unsupported");
                    switch (req.Service)
                    {
                        case 3: return Identify(req);
                        case 1: return FindTag(req);
                        case 12: return ClearAddress(req, out moved);
                        case 14: return SetAssignmentInfo(req, out moved);
                        case 15: return ClearAssignmentInfo(req);
                        default: throw new FmsError(8, 9, "unsupported");
                    }
                }
                catch (FmsError e)
                {
                    return req.Confirmed || req.HasInvokeId ? req.Error(e) : null;
                }
            }
        }

        Msg Identify(Msg req)
        {
            new R(req.Data).End();
            if (req.Link == 0 && req.Node == 0) return req.Response(Annunciation(PdTag, InterfaceDeviceId, HostVersions()));
            if (req.Link == LinkId && req.Node == 0) return req.Response(Annunciation(PdTag, InterfaceDeviceId, SegmentVersions()));
            Device d = req.Link == LinkId ? DeviceAt(req.Node) : null;
            if (d == null) throw FmsError.NoObject("no such device");
            return req.Response(Annunciation(d.Tag, d.DeviceId, HostVersions()));
        }

        /// <summary>The device at the request's address whose DeviceId the request names.</summary>
        Device Addressed(Msg req, string deviceId)
        {
            Device d = req.Link == LinkId ? DeviceAt(req.Node) : null;
            if (d == null) throw FmsError.NoObject("no such device");
            if (d.DeviceId != deviceId.Trim()) throw new FmsError(8, 4, "device id differs");
            return d;
        }

        void Changed(Device d)
        {
            d.Version = NextVersion(d.Version);
            LinkVersion = NextVersion(LinkVersion);
            HseDeviceVersNum++;
        }

        Msg FindTag(Msg req)
        {
            var r = new R(req.Data);
            byte queryType = r.U8(); r.Bytes(3); r.U32();
            r.Bytes(32);
            string vfdTag = r.Text(32).Trim();
            r.End();
            Device d = req.Link == LinkId ? DeviceAt(req.Node) : null;
            if (d == null) throw FmsError.NoObject("no such device");
            uint vfdRef = vfdTag == "MIB VFD" ? 1u : vfdTag == "FB VFD" ? 2u : 0u;
            if (vfdRef == 0) throw new FmsError(8, 6, "no such VFD tag");
            byte[] data = new W().U8(queryType).U8(d.Node).U16(LinkId).U32(vfdRef).U32(1009 + vfdRef)
                .Bytes(new byte[12]).U8(127).U8(0).U8(0).U8(1).U32(d.Version)
                .Bytes(Tag32(d.DeviceId)).Bytes(Tag32(d.Tag)).U8(0).U8(0).U16(1).U16((ushort)vfdRef).ToArray();
            Msg m = req.Response(data);
            m.Service = 2; m.Type = 0; m.Confirmed = false;
            return m;
        }

        Msg ClearAddress(Msg req, out Device moved)
        {
            moved = null;
            var r = new R(req.Data);
            string id = r.Text(32); r.Bytes(32); r.U8(); r.Bytes(3); r.End();
            Device d = Addressed(req, id);
            byte free = DefaultAddresses.FirstOrDefault(a => Devices.All(x => x == d || x.Node != a));
            if (free == 0) throw new FmsError(8, 5, "no free address");
            if (d.Node != free) { d.Node = free; moved = d; }
            Changed(d);
            return req.Response(null);
        }

        Msg SetAssignmentInfo(Msg req, out Device moved)
        {
            moved = null;
            var r = new R(req.Data);
            string id = r.Text(32), pdTag = r.Text(32);
            byte newAddress = r.U8(); r.U8(); r.U16(); r.U32();
            r.U16(); r.U16(); r.Bytes(16); r.Bytes(3); r.U8(); r.End();
            Device d = Addressed(req, id);
            if (newAddress != 0)
            {
                if (newAddress <= InterfaceNode || newAddress > 0xFB) throw new FmsError(8, 7, "invalid address");
                if (Devices.Any(x => x != d && x.Node == newAddress)) throw new FmsError(8, 2, "address in use");
                if (d.Node != newAddress) { d.Node = newAddress; moved = d; }
            }
            else
            {
                if (pdTag.Length > 0 && Devices.Any(x => x != d && x.Tag == pdTag)) throw new FmsError(8, 2, "tag in use");
                d.Tag = pdTag;
            }
            Changed(d);
            return req.Response(new W().U16(0).U16(MaxDeviceIndex).U32(HseRepeatTime).ToArray());
        }

        Msg ClearAssignmentInfo(Msg req)
        {
            var r = new R(req.Data);
            string id = r.Text(32); r.Bytes(32); r.End();
            Device d = Addressed(req, id);
            d.Tag = "";
            Changed(d);
            return req.Response(null);
        }

        #endregion

        #region FDA session and FMS (TCP)

        /// <summary>(link, node, selector) → the VFD's OD; dev = its device (null: the interface MIB).</summary>
        Od Resolve(uint fda, out Device dev)
        {
            dev = null;
            ushort link = (ushort)(fda >> 16);
            byte node = (byte)(fda >> 8), selector = (byte)fda;
            if (link == LinkId && (node == 0 || node == InterfaceNode)) return InterfaceMib;
            dev = link == LinkId ? DeviceAt(node) : null;
            if (dev != null && selector <= 1) return dev.Mib;
            if (dev != null && selector == 2) return dev.Fb;
            throw FmsError.NoObject("no such VFD");
        }

        /// <summary>Answers one message of a session; restarted = a device whose open VFDs must now be aborted.</summary>
        public Msg HandleFda(Session s, Msg req, out Device restarted)
        {
            restarted = null;
            lock (Sync)
            {
                if (req.Type != 0) return null;
                try
                {
                    if (req.Proto == 1 && req.Service == 1)
                    {
                        if (req.Data.Length != 52) throw FmsError.BadLength();
                        s.Opened = true;
                        fieldbus[6]++;
                        return req.Response(req.Data);
                    }
                    if (req.Proto == 1 && req.Service == 3)
                    {
                        new R(req.Data).End();
                        return req.Response(null);
                    }
                    if (req.Proto != 3) throw new FmsError(8, 9, "unsupported");
                    fieldbus[3]++;
                    if (!req.Confirmed)
                    {
                        if (req.Service == 112) s.Vfds.Remove(req.Fda);   // Abort
                        return null;
                    }
                    if (!s.Opened) throw new FmsError(8, 10, "no session");
                    return Fms(s, req, out restarted);
                }
                catch (FmsError e)
                {
                    return req.Confirmed ? req.Error(e) : null;
                }
            }
        }

        Msg Fms(Session s, Msg req, out Device restarted)
        {
            restarted = null;
            Device dev;
            Od od = Resolve(req.Fda, out dev);
            var r = new R(req.Data);
            uint index, sub;
            switch (req.Service)
            {
                case 96:   // Initiate
                    r.U8(); r.U8(); r.U16(); r.U16();
                    ushort profile = r.U16();
                    r.Bytes(32); r.End();
                    s.Vfds[req.Fda] = dev;
                    return req.Response(new W().U16(od.Version).U16(profile).ToArray());
                case 4:    // GetOD
                    r.U8(); r.U8(); r.U16(); index = r.U32(); r.End();
                    return req.Response(new W().U8(0).U8(1).U16(0).U16((ushort)index).Bytes(od.Describe(index)).ToArray());
                case 2:    // Read
                    index = r.U32(); r.End();
                    return req.Response(od.Read(index, 0));
                case 82:   // ReadWithSubindex
                    index = r.U32(); sub = r.U32(); r.End();
                    return req.Response(od.Read(index, sub));
                case 3:    // Write
                case 83:   // WriteWithSubindex
                    index = r.U32();
                    sub = req.Service == 83 ? r.U32() : 0;
                    restarted = Write(dev, od, index, sub, r.Rest());
                    return req.Response(null);
                default:
                    throw new FmsError(8, 9, "unsupported");
            }
        }

        Device Write(Device dev, Od od, uint index, uint sub, byte[] data)
        {
            Obj o = od.Get(index);
            if (o.Role == Role.FieldbusStats || o.Role == Role.SerialStats)
            {
                if (data.Length != 0) throw FmsError.BadLength();
                long[] group = o.Role == Role.FieldbusStats ? fieldbus : serial;
                Array.Clear(group, 0, group.Length);
                return null;
            }
            if (o.Role != Role.Restart)
            {
                od.Write(index, sub, data);
                return null;
            }
            if (sub > 1) throw FmsError.NoObject("no subindex");
            if (data.Length != 1) throw FmsError.BadLength();
            if (data[0] < 1 || data[0] > 4) throw new FmsError(8, 7, "out of range");
            return data[0] == 1 ? null : dev;   // RESTART reads back 1 (run)
        }

        #endregion
    }

    internal enum Role { None, ModeBlk, Restart, FieldbusStats, SerialStats }

    /// <summary>One OD object. A simple variable has one element; arrays and records one per subindex.</summary>
    internal sealed class Obj
    {
        public string Name;
        public byte Code;                 // 0 OD header, 6 data type structure, 7 simple, 8 array, 9 record, 10 variable list
        public ushort DataType;           // FMS data type index (7, 8) or data structure index (9)
        public List<byte[]> Values = new List<byte[]>();
        public ushort[] Members;          // variable list: OD indexes
        public byte[] Structure;          // data type structure: its description
        public Func<List<byte[]>> Live;   // value computed on every read (then read only)
        public bool ReadOnly;
        public HashSet<int> FixedElements = new HashSet<int>();   // 1-based subindexes a write may not change
        public Role Role;

        public List<byte[]> Current { get { return Live != null ? Live() : Values; } }

        public static Obj Simple(string name, ushort dataType, byte[] value)
        {
            return new Obj { Name = name, Code = 7, DataType = dataType, Values = { value } };
        }

        public static Obj Array(string name, ushort dataType, params byte[][] elements)
        {
            return new Obj { Name = name, Code = 8, DataType = dataType, Values = elements.ToList() };
        }

        public static Obj ArrayU16(string name, ushort[] values)
        {
            return Array(name, 6, values.Select(Wire.U16).ToArray());
        }

        public static Obj Record(string name, ushort dataType, params byte[][] elements)
        {
            return new Obj { Name = name, Code = 9, DataType = dataType, Values = elements.ToList() };
        }

        public static Obj VarList(string name, params ushort[] members)
        {
            return new Obj { Name = name, Code = 10, Members = members };
        }

        public Obj Fixed() { ReadOnly = true; return this; }
    }

    /// <summary>The object dictionary of one VFD. Object 0 is the OD header (short form).</summary>
    internal sealed class Od
    {
        // Access rights (chosen; the library never reads them): read for all, or read and write for all.
        const ushort ReadRights = 0x8000, ReadWriteRights = 0xC000;

        public readonly SortedDictionary<uint, Obj> Objects = new SortedDictionary<uint, Obj>();
        public readonly ushort SodStart;
        public readonly ushort Version = 1;

        public Od(ushort sodStart)
        {
            SodStart = sodStart;
            Objects[0] = new Obj { Name = "OD_HEADER", Code = 0, Live = () => new List<byte[]> { Header() } };
        }

        public Obj Add(uint index, Obj o) { Objects[index] = o; return o; }

        public Obj Get(uint index)
        {
            Obj o;
            if (!Objects.TryGetValue(index, out o)) throw FmsError.NoObject("no object");
            return o;
        }

        /// <summary>OD header without its index: 19 bytes, the S-OD start at offset 7.</summary>
        byte[] Header()
        {
            int st = Objects.Keys.Count(k => k > 0 && k < SodStart);
            int s = Objects.Keys.Count(k => k >= SodStart);
            return new W().U8(0).U8(0).U8(0)          // RomRam, NameLength, AccessProtection
                .U16(Version).U16((ushort)st).U16(SodStart).U16((ushort)Math.Min(s, 0xFFFF))
                .U16(0).U16(0).U16(0).U16(0)              // no DV-OD, no DP-OD
                .ToArray();
        }

        /// <summary>The short-form object description, without the 2-byte index.</summary>
        public byte[] Describe(uint index)
        {
            Obj o = Get(index);
            ushort rights = o.ReadOnly || o.Live != null ? ReadRights : ReadWriteRights;
            var w = new W();
            switch (o.Code)
            {
                case 0: return Header();
                case 6: return o.Structure;
                case 7: return w.U8(7).U16(o.DataType).U8((byte)Math.Min(255, o.Current.Sum(v => v.Length))).U8(0).U8(0).U16(rights).ToArray();
                case 8:
                    List<byte[]> e = o.Current;
                    return w.U8(8).U16(o.DataType).U8((byte)e[0].Length).U8((byte)e.Count).U8(0).U8(0).U16(rights).ToArray();
                case 9: return w.U8(9).U16(o.DataType).U8(0).U8(0).U16(rights).ToArray();
                default:
                    w.U8(10).U8((byte)o.Members.Length).U8(0).U8(0).U16(rights);
                    foreach (ushort m in o.Members) w.U16(m);
                    return w.ToArray();
            }
        }

        /// <summary>Subindex 0: the whole object; k: element k (a variable list: member k).</summary>
        public byte[] Read(uint index, uint sub)
        {
            Obj o = Get(index);
            if (o.Code == 6) throw new FmsError(8, 8, "not readable");
            if (o.Code == 10)
            {
                if (sub == 0) return Wire.Concat(o.Members.Select(m => Read(m, 0)));
                if (sub <= o.Members.Length) return Read(o.Members[sub - 1], 0);
                throw FmsError.NoObject("no subindex");
            }
            List<byte[]> v = o.Current;
            if (sub == 0) return Wire.Concat(v);
            if (sub <= v.Count) return (byte[])v[(int)sub - 1].Clone();
            throw FmsError.NoObject("no subindex");
        }

        /// <summary>Writes after checking every part; returns the object written.</summary>
        public Obj Write(uint index, uint sub, byte[] data)
        {
            Obj o = Get(index);
            if (o.Code == 10)
            {
                ushort[] targets;
                if (sub == 0) targets = o.Members;
                else if (sub <= o.Members.Length) targets = new[] { o.Members[sub - 1] };
                else throw FmsError.NoObject("no subindex");
                if (o.ReadOnly) throw FmsError.ReadOnly();
                int[] sizes = targets.Select(m => Read(m, 0).Length).ToArray();
                if (data.Length != sizes.Sum()) throw FmsError.BadLength();
                var parts = new List<byte[]>();
                for (int i = 0, at = 0; i < sizes.Length; at += sizes[i], i++) parts.Add(data.Skip(at).Take(sizes[i]).ToArray());
                for (int i = 0; i < targets.Length; i++) Assign(Get(targets[i]), 0, parts[i], false);
                for (int i = 0; i < targets.Length; i++) Assign(Get(targets[i]), 0, parts[i], true);
                return o;
            }
            Assign(o, sub, data, false);
            Assign(o, sub, data, true);
            return o;
        }

        static void Assign(Obj o, uint sub, byte[] data, bool apply)
        {
            if (o.Code == 0 || o.Code == 6 || o.Code == 10 || o.ReadOnly || o.Live != null) throw FmsError.ReadOnly();
            List<byte[]> v = o.Values;
            if (sub == 0)
            {
                if (data.Length != v.Sum(e => e.Length)) throw FmsError.BadLength();
                int at = 0;
                for (int i = 0; i < v.Count; at += v[i].Length, i++)
                {
                    byte[] part = data.Skip(at).Take(v[i].Length).ToArray();
                    if (!apply && o.FixedElements.Contains(i + 1) && !part.SequenceEqual(v[i])) throw FmsError.ReadOnly();
                    if (apply) v[i] = part;
                }
            }
            else if (sub <= v.Count)
            {
                if (data.Length != v[(int)sub - 1].Length) throw FmsError.BadLength();
                if (o.FixedElements.Contains((int)sub)) throw FmsError.ReadOnly();
                if (apply) v[(int)sub - 1] = (byte[])data.Clone();
            }
            else throw FmsError.NoObject("no subindex");
            // MODE_BLK: the stand-in's blocks reach the target mode at once.
            if (apply && o.Role == Role.ModeBlk && sub <= 1) v[1] = (byte[])v[0].Clone();
        }
    }
}
