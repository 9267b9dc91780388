// Stand-in for the 770 USB FF interface served as an HSE host and for the H1 devices behind it;
// it is not the real thing. This file: FDA message (FF-588) framing and big-endian encode/decode.
using System;
using System.IO;
using System.Text;

namespace Velledex.FoundationFieldbus.Stubs
{
    /// <summary>A refusal: becomes the 20-byte error PDU of the request's service.</summary>
    internal sealed class FmsError : Exception
    {
        public readonly byte Class, Code;
        public FmsError(byte cls, byte code, string text) : base(text) { Class = cls; Code = code; }

        public static FmsError NoObject(string what) { return new FmsError(6, 13, what); }
        public static FmsError BadLength() { return new FmsError(8, 1, "wrong length"); }
        public static FmsError ReadOnly() { return new FmsError(8, 3, "read only"); }
    }

    /// <summary>One FDA message: 12-byte header, data, trailer.</summary>
    internal sealed class Msg
    {
        public const int HeaderSize = 12;
        const byte MsgNumBit = 0x80, InvokeIdBit = 0x40, TimeBit = 0x20, ChecksumBit = 0x10, ExtBit = 0x08;

        public byte Proto, Type, Service;   // Type: 0 request, 1 response, 2 error
        public bool Confirmed;
        public uint Fda;
        public byte[] Data = new byte[0];
        public bool HasMsgNum, HasInvokeId;
        public uint MsgNum, InvokeId;

        public ushort Link { get { return (ushort)(Fda >> 16); } }
        public byte Node { get { return (byte)(Fda >> 8); } }

        /// <summary>The message length field of a header.</summary>
        public static uint LengthOf(byte[] header) { return new R(header, 8, 4).U32(); }

        /// <summary>Decodes one message from the first MsgLength of count bytes.</summary>
        public static Msg Parse(byte[] b, int count)
        {
            if (count < HeaderSize || b[0] != 1) throw new InvalidDataException("bad FDA header");
            byte flags = b[1];
            var m = new Msg();
            m.Proto = (byte)(b[2] >> 2);
            m.Type = (byte)(b[2] & 3);
            m.Confirmed = (b[3] & 0x80) != 0;
            m.Service = (byte)(b[3] & 0x7f);
            var h = new R(b, 4, 8);
            m.Fda = h.U32();
            uint length = h.U32();
            int trailer = ((flags & MsgNumBit) != 0 ? 4 : 0) + ((flags & InvokeIdBit) != 0 ? 4 : 0)
                + ((flags & TimeBit) != 0 ? 8 : 0) + ((flags & ChecksumBit) != 0 ? 4 : 0) + ((flags & ExtBit) != 0 ? 4 : 0);
            if (length > count || length < HeaderSize + trailer) throw new InvalidDataException("bad FDA message length");
            int dataLength = (int)length - HeaderSize - trailer;
            m.Data = new byte[dataLength];
            Buffer.BlockCopy(b, HeaderSize, m.Data, 0, dataLength);
            var t = new R(b, HeaderSize + dataLength, trailer);
            m.HasMsgNum = (flags & MsgNumBit) != 0;
            if (m.HasMsgNum) m.MsgNum = t.U32();
            m.HasInvokeId = (flags & InvokeIdBit) != 0;
            if (m.HasInvokeId) m.InvokeId = t.U32();
            return m;   // time, checksum and ext are read past and not kept
        }

        public byte[] Encode()
        {
            var w = new W();
            w.U8(1);
            w.U8((byte)((HasMsgNum ? MsgNumBit : 0) | (HasInvokeId ? InvokeIdBit : 0)));
            w.U8((byte)((Proto << 2) | (Type & 3)));
            w.U8((byte)((Service & 0x7f) | (Confirmed ? 0x80 : 0)));
            w.U32(Fda);
            w.U32((uint)(HeaderSize + Data.Length + (HasMsgNum ? 4 : 0) + (HasInvokeId ? 4 : 0)));
            w.Bytes(Data);
            if (HasMsgNum) w.U32(MsgNum);
            if (HasInvokeId) w.U32(InvokeId);
            return w.ToArray();
        }

        /// <summary>The positive response to this request: same service, address, message number and invoke id.</summary>
        public Msg Response(byte[] data)
        {
            return new Msg
            {
                Proto = Proto, Service = Service, Confirmed = Confirmed, Type = 1, Fda = Fda, Data = data ?? new byte[0],
                HasMsgNum = true, MsgNum = MsgNum, HasInvokeId = true, InvokeId = InvokeId
            };
        }

        /// <summary>The error PDU (class, code, reserved, additional code, description 16) for this request.</summary>
        public Msg Error(FmsError e)
        {
            var w = new W();
            w.U8(e.Class); w.U8(e.Code); w.U8(0); w.U8(0);
            w.Text(e.Message, 16, 0);
            Msg m = Response(w.ToArray());
            m.Type = 2;
            m.Confirmed = true;
            return m;
        }

        /// <summary>An unconfirmed message the stand-in originates: message number, no invoke id.</summary>
        public static Msg Unconfirmed(byte proto, byte service, uint fda, byte[] data, uint msgNum)
        {
            return new Msg { Proto = proto, Service = service, Type = 0, Fda = fda, Data = data, HasMsgNum = true, MsgNum = msgNum };
        }
    }

    /// <summary>Big-endian writer.</summary>
    internal sealed class W
    {
        readonly MemoryStream s = new MemoryStream();
        public W U8(byte v) { s.WriteByte(v); return this; }
        public W U16(ushort v) { U8((byte)(v >> 8)); return U8((byte)v); }
        public W U32(uint v) { U16((ushort)(v >> 16)); return U16((ushort)v); }
        public W U64(ulong v) { U32((uint)(v >> 32)); return U32((uint)v); }
        public W Float(float v) { return U32(BitConverter.ToUInt32(BitConverter.GetBytes(v), 0)); }
        public W Bytes(byte[] v) { s.Write(v, 0, v.Length); return this; }
        /// <summary>Fixed-width text: cut or padded to n bytes with pad (tags: space, others: zero).</summary>
        public W Text(string v, int n, byte pad) { return Bytes(Wire.Fixed(v, n, pad)); }
        public byte[] ToArray() { return s.ToArray(); }
    }

    /// <summary>Big-endian reader over part of a buffer; running short is a wrong-length refusal.</summary>
    internal sealed class R
    {
        readonly byte[] b; int p; readonly int end;
        public R(byte[] b) : this(b, 0, b.Length) { }
        public R(byte[] b, int offset, int count) { this.b = b; p = offset; end = offset + count; }
        public int Left { get { return end - p; } }
        void Need(int n) { if (end - p < n) throw FmsError.BadLength(); }
        public byte U8() { Need(1); return b[p++]; }
        public ushort U16() { Need(2); p += 2; return (ushort)(b[p - 2] << 8 | b[p - 1]); }
        public uint U32() { uint hi = U16(); return hi << 16 | U16(); }
        public byte[] Bytes(int n) { Need(n); var r = new byte[n]; Buffer.BlockCopy(b, p, r, 0, n); p += n; return r; }
        public byte[] Rest() { return Bytes(Left); }
        /// <summary>Fixed-width text with trailing spaces and zeros removed.</summary>
        public string Text(int n) { return Wire.Trim(Bytes(n)); }
        public void End() { if (p != end) throw FmsError.BadLength(); }
    }

    internal static class Wire
    {
        public static byte[] Fixed(string v, int n, byte pad)
        {
            var r = new byte[n];
            for (int i = 0; i < n; i++) r[i] = pad;
            byte[] t = Encoding.UTF8.GetBytes(v ?? "");
            Buffer.BlockCopy(t, 0, r, 0, Math.Min(n, t.Length));
            return r;
        }

        public static string Trim(byte[] v) { return Encoding.UTF8.GetString(v).TrimEnd(' ', '\0'); }

        public static byte[] Concat(System.Collections.Generic.IEnumerable<byte[]> parts)
        {
            var w = new W();
            foreach (byte[] p in parts) w.Bytes(p);
            return w.ToArray();
        }

        public static byte[] U8(byte v) { return new[] { v }; }
        public static byte[] U16(ushort v) { return new W().U16(v).ToArray(); }
        public static byte[] U32(uint v) { return new W().U32(v).ToArray(); }
        public static byte[] Float(float v) { return new W().Float(v).ToArray(); }
    }
}
