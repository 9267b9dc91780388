using System;
using System.Collections;
using System.Globalization;
using System.Net;
using System.Text;

namespace Velledex.FoundationFieldbus
{
    /// <summary>
    /// Conversions between FF wire encodings and .NET values, the tag rule, and FDA response checks.
    /// </summary>
    internal static class Utilities
    {
        private const string DATE_TIME_FORMAT = "yyyy-MM-dd HH:mm:ss.fff";
        private static readonly DateTime TIME_OF_DAY_EPOCH = new DateTime(1984, 1, 1);
        private static readonly DateTime TIME_VALUE_EPOCH = new DateTime(1972, 1, 1);

        #region Tags and bits

        /// <summary>
        /// A tag has 1 to 32 printable characters, is not blank and holds no '.' (paths are split at '.').
        /// </summary>
        internal static bool IsValidTagName(string tag)
        {
            if (tag == null || tag.Length < 1 || tag.Length > 32 || tag.Trim().Length == 0)
                return false;

            foreach (char c in tag)
            {
                if (char.IsControl(c) || c == '.')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Reverses the bit order of a byte.
        /// </summary>
        internal static byte ReverseByte(byte b)
        {
            int r = 0;
            for (int i = 0; i < 8; i++)
            {
                r = (r << 1) | ((b >> i) & 1);
            }
            return (byte)r;
        }

        /// <summary>
        /// Reverses the bit order of each byte in place.
        /// </summary>
        internal static void ReverseByte(byte[] a)
        {
            for (int i = 0; i < a.Length; i++)
            {
                a[i] = ReverseByte(a[i]);
            }
        }

        /// <summary>
        /// Turns an FF bit string in place so that BitArray bit i is FF bit i.
        /// </summary>
        internal static void RotateAllBits(byte[] a)
        {
            ReverseByte(a);
        }

        /// <summary>
        /// The FF bit string of size bytes for a BitArray; the inverse of RotateAllBits.
        /// </summary>
        internal static byte[] BitStringToBytesInFmsOrder(BitArray bits, int size)
        {
            byte[] ba = new byte[size];
            for (int i = 0; i < bits.Length && i < size * 8; i++)
            {
                if (bits[i])
                    ba[i / 8] |= (byte)(1 << (i % 8));
            }
            RotateAllBits(ba);
            return ba;
        }

        #endregion

        #region Numbers, dates and times

        internal static float ToFloatInHostOrder(byte[] ba)
        {
            return BitConverter.ToSingle(InHostOrder(ba, 4), 0);
        }

        internal static double ToDoubleInHostOrder(byte[] ba)
        {
            return BitConverter.ToDouble(InHostOrder(ba, 8), 0);
        }

        internal static byte[] ToBytesInNetworkOrder(float value)
        {
            return InHostOrder(BitConverter.GetBytes(value), 4);
        }

        internal static byte[] ToBytesInNetworkOrder(double value)
        {
            return InHostOrder(BitConverter.GetBytes(value), 8);
        }

        /// <summary>
        /// Copies size bytes and swaps them between network and host order.
        /// </summary>
        private static byte[] InHostOrder(byte[] ba, int size)
        {
            byte[] copy = new byte[size];
            Array.Copy(ba, copy, size);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(copy);
            return copy;
        }

        /// <summary>
        /// FF Date, 7 bytes: milliseconds in the minute (2), minutes, hours, day of week (upper 3 bits)
        /// and day of month, month, year - 1900.
        /// </summary>
        internal static DateTime GetDateInHostOrder(byte[] ba)
        {
            int ms = (ba[0] << 8) | ba[1];
            return new DateTime(ba[6] + 1900, ba[5] & 0x3F, ba[4] & 0x1F, ba[3] & 0x1F, ba[2] & 0x3F, ms / 1000, ms % 1000);
        }

        internal static byte[] ToBytesInNetworkOrder(DateTime value)
        {
            int ms = value.Second * 1000 + value.Millisecond;
            int dayOfWeek = ((int)value.DayOfWeek + 6) % 7 + 1;  // 1 = Monday
            return new byte[] { (byte)(ms >> 8), (byte)ms, (byte)value.Minute, (byte)value.Hour,
                (byte)((dayOfWeek << 5) | value.Day), (byte)value.Month, (byte)(value.Year - 1900) };
        }

        /// <summary>
        /// Time of day: milliseconds since midnight, and days since 1984-01-01 (6-byte form).
        /// </summary>
        internal static DateTime GetTimeOfDay(int ms, ushort days)
        {
            return TIME_OF_DAY_EPOCH.AddDays(days).AddMilliseconds(ms);
        }

        internal static byte[] TimeOfDayToBytesInNetworkOrder(DateTime value, int size)
        {
            int days = (size == 6) ? (value.Date - TIME_OF_DAY_EPOCH).Days : 0;
            return ToBytes((int)value.TimeOfDay.TotalMilliseconds, days, size);
        }

        /// <summary>
        /// Time difference: milliseconds, and days (6-byte form).
        /// </summary>
        internal static TimeSpan GetTimeDifference(int ms, ushort days)
        {
            return TimeSpan.FromDays(days) + TimeSpan.FromMilliseconds(ms);
        }

        internal static byte[] TimeDifferenceToBytesInNetworkOrder(TimeSpan value, int size)
        {
            int days = (size == 6) ? value.Days : 0;
            return ToBytes((int)(value - TimeSpan.FromDays(days)).TotalMilliseconds, days, size);
        }

        private static byte[] ToBytes(int ms, int days, int size)
        {
            byte[] ba = new byte[size];
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(ms)).CopyTo(ba, 0);
            if (size == 6)
                BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)days)).CopyTo(ba, 4);
            return ba;
        }

        /// <summary>
        /// Time value: signed 1/32 ms since 1972-01-01 00:00.
        /// </summary>
        internal static byte[] TimeValueToBytesInNetworkOrder(DateTime value)
        {
            long ticks = (value - TIME_VALUE_EPOCH).Ticks * 32 / TimeSpan.TicksPerMillisecond;
            return BitConverter.GetBytes(IPAddress.HostToNetworkOrder(ticks));
        }

        #endregion

        #region Text forms

        internal static string MakeHexString(int value, int digits)
        {
            return value.ToString("X" + digits, CultureInfo.InvariantCulture);
        }

        internal static string MakeHexString(long value, int digits)
        {
            return value.ToString("X" + digits, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The text form of a value read by Parameter.ReadValue.
        /// </summary>
        internal static string ValueToString(object value, ParameterType type, bool hex)
        {
            if (value is DateTime)
                return ((DateTime)value).ToString(DATE_TIME_FORMAT, CultureInfo.InvariantCulture);
            if (value is TimeSpan)
                return ((TimeSpan)value).ToString("c", CultureInfo.InvariantCulture);
            if (value is byte[])
                return BitConverter.ToString((byte[])value);
            BitArray bits = value as BitArray;
            if (bits != null)
            {
                StringBuilder sb = new StringBuilder(bits.Length);
                foreach (bool b in bits)
                    sb.Append(b ? '1' : '0');
                return sb.ToString();
            }
            if (hex && !(value is bool) && !(value is float) && !(value is double) && !(value is string))
                return string.Format(CultureInfo.InvariantCulture, "{0:X}", value);
            if (value is float)
                return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is double)
                return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value of the CLR type Parameter.WriteValue takes for this type and size, or null when text does not parse.
        /// </summary>
        internal static object StringToValue(ParameterType type, int size, string text, bool hex)
        {
            if (text == null)
                return null;

            NumberStyles ns = hex ? NumberStyles.HexNumber : NumberStyles.Integer;
            IFormatProvider fp = CultureInfo.InvariantCulture;
            switch (type)
            {
                case ParameterType.Boolean:
                    bool b;
                    return bool.TryParse(text, out b) ? (object)b : null;

                case ParameterType.Integer:
                    sbyte i8; short i16; int i32; long i64;
                    if (size == 1) return sbyte.TryParse(text, ns, fp, out i8) ? (object)i8 : null;
                    if (size == 2) return short.TryParse(text, ns, fp, out i16) ? (object)i16 : null;
                    if (size == 4) return int.TryParse(text, ns, fp, out i32) ? (object)i32 : null;
                    if (size == 8) return long.TryParse(text, ns, fp, out i64) ? (object)i64 : null;
                    return null;

                case ParameterType.Unsigned:
                case ParameterType.Enumerated:
                case ParameterType.BitEnumerated:
                case ParameterType.Index:
                    byte u8; ushort u16; uint u32; ulong u64;
                    if (size == 1) return byte.TryParse(text, ns, fp, out u8) ? (object)u8 : null;
                    if (size == 2) return ushort.TryParse(text, ns, fp, out u16) ? (object)u16 : null;
                    if (size == 4) return uint.TryParse(text, ns, fp, out u32) ? (object)u32 : null;
                    if (size == 8) return ulong.TryParse(text, ns, fp, out u64) ? (object)u64 : null;
                    return null;

                case ParameterType.Float:
                    float f;
                    return float.TryParse(text, NumberStyles.Float, fp, out f) ? (object)f : null;

                case ParameterType.Double:
                    double d;
                    return double.TryParse(text, NumberStyles.Float, fp, out d) ? (object)d : null;

                case ParameterType.Ascii:
                case ParameterType.PackedAscii:
                case ParameterType.Password:
                case ParameterType.Euc:
                case ParameterType.VisibleString:
                    return (text.Length <= size) ? text.PadRight(size) : null;

                case ParameterType.OctetString:
                    return HexToBytes(text);

                case ParameterType.BitString:
                    BitArray bits = new BitArray(text.Length);
                    for (int i = 0; i < text.Length; i++)
                    {
                        if (text[i] != '0' && text[i] != '1')
                            return null;
                        bits[i] = text[i] == '1';
                    }
                    return bits;

                case ParameterType.Date:
                case ParameterType.DateTime:
                case ParameterType.Time:
                case ParameterType.TimeValue:
                    DateTime dt;
                    return DateTime.TryParseExact(text, DATE_TIME_FORMAT, fp, DateTimeStyles.None, out dt) ? (object)dt : null;

                case ParameterType.Duration:
                    TimeSpan ts;
                    return TimeSpan.TryParse(text, fp, out ts) ? (object)ts : null;
            }
            return null;
        }

        /// <summary>
        /// Bytes from their text form "0A-1B-..." (separators optional), or null.
        /// </summary>
        private static byte[] HexToBytes(string text)
        {
            string digits = text.Replace("-", "");
            if (digits.Length % 2 != 0)
                return null;

            byte[] ba = new byte[digits.Length / 2];
            for (int i = 0; i < ba.Length; i++)
            {
                if (!byte.TryParse(digits.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ba[i]))
                    return null;
            }
            return ba;
        }

        #endregion

        #region Object dictionary

        /// <summary>
        /// The parameter type of an FMS standard data type index.
        /// </summary>
        internal static ParameterType ConvertToParameterType(ushort fmsDataType)
        {
            switch (fmsDataType)
            {
                case 1: return ParameterType.Boolean;
                case 2:
                case 3:
                case 4: return ParameterType.Integer;
                case 5:
                case 6:
                case 7: return ParameterType.Unsigned;
                case 8: return ParameterType.Float;
                case 9: return ParameterType.VisibleString;
                case 10: return ParameterType.OctetString;
                case 11: return ParameterType.Date;
                case 12: return ParameterType.Time;
                case 13: return ParameterType.Duration;
                case 14: return ParameterType.BitString;
                case 21: return ParameterType.TimeValue;
            }
            throw new ArgumentException(string.Format("Unknown FMS data type {0}.", fmsDataType), "fmsDataType");
        }

        /// <summary>
        /// Makes the parameter node for an OD index from its object description.
        /// </summary>
        internal static Node GetIndexParameter(Node parent, Vfd vfd, int index)
        {
            byte[] d = vfd.ReadObject(index, false);
            switch ((RecordObject)d[0])
            {
                case RecordObject.SimpleVariable:
                    return new Parameter(parent, "", index, 0, (sbyte)d[3], ConvertToParameterType(ToUShort(d, 1)));
                case RecordObject.Array:
                    return new ParameterArray(parent, "", index, ConvertToParameterType(ToUShort(d, 1)), (sbyte)d[3], d[4]);
                case RecordObject.Record:
                    return new ParameterRecord(parent, "", index, ToUShort(d, 1));
                case RecordObject.VariableList:
                    return new ParameterVariableList(parent, "", index, d[1], VariableListIndexes(d));
            }
            throw new ArgumentException(string.Format("Object code {0} at index {1} is not a parameter.", d[0], index), "index");
        }

        /// <summary>
        /// The member OD indexes of a variable list description: code, number of elements, password,
        /// access groups, access rights (2), then 2 bytes an element.
        /// </summary>
        internal static ushort[] VariableListIndexes(byte[] d)
        {
            if (d[0] != (byte)RecordObject.VariableList)
                throw new ArgumentException(string.Format("Object code {0} is not a variable list.", d[0]));

            ushort[] indexes = new ushort[d[1]];
            for (int i = 0; i < indexes.Length; i++)
            {
                indexes[i] = ToUShort(d, 6 + 2 * i);
            }
            return indexes;
        }

        private static ushort ToUShort(byte[] d, int offset)
        {
            return (ushort)((d[offset] << 8) | d[offset + 1]);
        }

        #endregion

        #region FDA responses

        /// <summary>
        /// Throws a FieldbusException for a negative or missing response.
        /// </summary>
        internal static void ThrowFdaRspError(FdaMsg rsp, string service)
        {
            CommonError error = rsp as CommonError;
            if (error != null)
                throw new FieldbusException(string.Format("{0} failed: {1}", service, error));
            throw new FieldbusException(string.Format("No response received for {0}.", service));
        }

        /// <summary>
        /// Returns when rsp is of the expected type, else throws as ThrowFdaRspError.
        /// </summary>
        internal static void ValidateFdaResponse(FdaMsg rsp, Type expected, string service)
        {
            if (rsp != null && expected.IsInstanceOfType(rsp))
                return;
            ThrowFdaRspError(rsp, service);
        }

        #endregion
    }
}
