using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;

namespace Velledex.FoundationFieldbus
{
    public class Parameter : Node, IFdaParameter
    {
        private ParameterType type;
        private sbyte size;
        private bool bDynamic;
        private bool bWriteable;
        private int index;
        private int subIndex;
		

		private object SyncRoot = new object();
		
		internal Parameter(Node n, String name, int index, int subIndex, sbyte length, ParameterType type)
            : base(name, n, false)
        {
            this.index = index;
            this.type = type;
            size = length;
            this.subIndex = subIndex;          
        }

        public override string Name
        {
            get
            {
                if (base.Name.Length == 0)
                {
                    return Enum.GetName(typeof(ParameterType), type);
                }
                return base.Name;
            }
        }

        int IFdaParameter.Index
        {
            get
            {
                return index;
            }
        }

        public int Index
        {
            get
            {
                return index;
            }
        }

        public int SubIndex
        {
            get
            {
                return subIndex;
            }
        }

        public ParameterType Type
        {
            get
            {
                return type;
            }
        }

        public int Size
        {
            get
            {
                return size;
            }
        }

        int IFdaParameter.Size
        {
            get
            {
                return size;
            }
        }

        public Object ReadValue()
        {
            MemoryStream ms = null;
			BinaryReader br = null;
			lock (SyncRoot)
			{
                Byte[] ba = ReadRawValue();
                if (ba != null)
                {
                    try
                    {
                        ms = new MemoryStream(ba);
                        br = new BinaryReader(ms);
                        br.BaseStream.Position = 0;
                        return ReadValue(br);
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
            return null;
        }

        internal Object ReadValue(BinaryReader breader)
        {
            if (breader == null)
            {
                throw new ArgumentNullException("Input value is null in reading a Parameter value.");
            }
			lock (SyncRoot)
			{
                Byte[] ba = null;
                if (type == ParameterType.Boolean)
                {
                    return (breader.ReadByte() != 0);
                }
                else if (type == ParameterType.Integer)
                {
                    if (Size == 1)
                    {
                        return breader.ReadSByte();
                    }
                    else if (Size == 2)
                    {
                        return IPAddress.NetworkToHostOrder(breader.ReadInt16());
                    }
                    else if (Size == 4)
                    {
                        return IPAddress.NetworkToHostOrder(breader.ReadInt32());
                    }
                    else if (Size == 8)
                    {
                        return IPAddress.NetworkToHostOrder(breader.ReadInt64());
                    }
                }
                else if ((type == ParameterType.Unsigned) || (type == ParameterType.Enumerated) ||
                    (type == ParameterType.BitEnumerated) || (type == ParameterType.Index))
                {
                    if (Size == 1)
                    {
                        Byte b = breader.ReadByte();
                        if (type == ParameterType.BitEnumerated)
                        {
                            b = Utilities.ReverseByte(b);
                        }
                        return b;
                    }
                    else if (Size == 2)
                    {
                        return (UInt16)IPAddress.NetworkToHostOrder((Int16)breader.ReadUInt16());
                    }
                    else if (Size == 4)
                    {
                        return (UInt32)IPAddress.NetworkToHostOrder((Int32)breader.ReadUInt32());
                    }
                    else if (Size == 8)
                    {
                        return (UInt64)IPAddress.NetworkToHostOrder((Int64)breader.ReadUInt64());
                    }
                }
                else if (type == ParameterType.Float && Size == 4)
                {
                    ba = new Byte[Size];
                    ba = breader.ReadBytes(Size);
                    return Utilities.ToFloatInHostOrder(ba);
                }
                else if (type == ParameterType.Double && Size == 8)
                {
                    ba = new Byte[Size];
                    ba = breader.ReadBytes(Size);
                    return Utilities.ToDoubleInHostOrder(ba);
                }
                else if ((type == ParameterType.Ascii) || (type == ParameterType.PackedAscii)
                    || (type == ParameterType.Password) || (type == ParameterType.Euc)
                      || (type == ParameterType.VisibleString) || (type == ParameterType.OctetString)
                         || (type == ParameterType.BitString))
                {
                    ba = new Byte[Size];
                    ba = breader.ReadBytes(Size);
                    if (type == ParameterType.OctetString)
                    {
                        return ba;
                    }
                    else if (type == ParameterType.BitString)
                    {
                        Utilities.RotateAllBits(ba);
                        return new BitArray(ba);
                    }
                    return Encoding.UTF8.GetString(ba).TrimEnd(new char[0]);
                }
                else if ((type == ParameterType.Date) || (type == ParameterType.DateTime))
                {
                    ba = new Byte[Size];
                    ba = breader.ReadBytes(Size);
                    return Utilities.GetDateInHostOrder(ba);
                }
                else if ((type == ParameterType.Time) || (type == ParameterType.Duration))
                {
                    Int32 msd = IPAddress.NetworkToHostOrder(breader.ReadInt32());
                    UInt16 lhw = 0;
                    if (Size == 6)
                    {
                        lhw = (UInt16)IPAddress.NetworkToHostOrder((Int16)breader.ReadUInt16());
                    }
                    if (type == ParameterType.Time)
                    {
                        return Utilities.GetTimeOfDay(msd, lhw);
                    }
                    else
                    {
                        return Utilities.GetTimeDifference(msd, lhw);
                    }
                }
                else if (type == ParameterType.TimeValue)
                {
                    Int64 ldw = IPAddress.NetworkToHostOrder(breader.ReadInt64());
                    ldw = ldw / 32;
                    DateTime start = new DateTime(1972, 1, 1, 0, 0, 0);
                    return start.AddMilliseconds(ldw);
                }
            }
            throw new ArgumentException(string.Format("Invalid data type {0} in reading a Parameter value.", type));
        }

        public void WriteValue(Object value)
        {
			lock (SyncRoot)
			{
                if (value == null)
                {
                    throw new ArgumentNullException("value", "Value is null in writing a Parameter value.");
                }
                Type valueType = value.GetType();
                if (type == ParameterType.Boolean && valueType == typeof(bool))
                {
                    WriteRawValue(BitConverter.GetBytes((bool)value));
                    return;
                }
                else if (type == ParameterType.Integer && valueType == typeof(sbyte) && Size == 1)
                {
                    WriteSByte((sbyte)value);
                    return;
                }
                else if (type == ParameterType.Integer && valueType == typeof(short) && Size == 2)
                {
                    WriteRawValue(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)value)));
                    return;
                }
                else if (type == ParameterType.Integer && valueType == typeof(int) && Size == 4)
                {
                    WriteRawValue(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int32)value)));
                    return;
                }
                else if (type == ParameterType.Integer && valueType == typeof(long) && Size == 8)
                {
                    WriteRawValue(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int64)value)));
                    return;
                }
                else if ((type == ParameterType.Unsigned || type == ParameterType.Enumerated
                    || type == ParameterType.BitEnumerated || type == ParameterType.Index) && valueType == typeof(byte) && Size == 1)
                {
                    byte[] ba = new byte[1];
                    ba[0] = (byte)value;
                    if (type == ParameterType.BitEnumerated)
                    {
                        ba[0] = Utilities.ReverseByte(ba[0]);
                    }
                    WriteRawValue(ba);
                    return;
                }
                else if ((type == ParameterType.Unsigned || type == ParameterType.Enumerated
                    || type == ParameterType.BitEnumerated || type == ParameterType.Index)
                    && valueType == typeof(ushort) && Size == 2)
                {
                    WriteRawValue(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)(ushort)value)));
                    return;
                }
                else if ((type == ParameterType.Unsigned || type == ParameterType.Enumerated
                    || type == ParameterType.BitEnumerated || type == ParameterType.Index)
                    && valueType == typeof(uint) && Size == 4)
                {
                    WriteRawValue(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int32)(uint)value)));
                    return;
                }
                else if ((type == ParameterType.Unsigned || type == ParameterType.Enumerated
                    || type == ParameterType.BitEnumerated || type == ParameterType.Index)
                    && valueType == typeof(ulong) && Size == 8)
                {
                    WriteRawValue(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int64)(ulong)value)));
                    return;
                }
                else if (type == ParameterType.Float && valueType == typeof(float))
                {
                    WriteRawValue(Utilities.ToBytesInNetworkOrder((float)value));
                    return;
                }
                else if (type == ParameterType.Double && valueType == typeof(double))
                {
                    WriteRawValue(Utilities.ToBytesInNetworkOrder((double)value));
                    return;
                }
                else if ((type == ParameterType.Ascii || type == ParameterType.PackedAscii
                    || type == ParameterType.Password || type == ParameterType.Euc
                      || type == ParameterType.VisibleString) && valueType == typeof(string)
                         && ((string)value).Length == Size)
                {
                    WriteRawValue(Encoding.UTF8.GetBytes((string)value));
                    return;
                }
                else if (type == ParameterType.OctetString && valueType == typeof(byte[])
                             && ((byte[])value).Length == Size)
                {
                    WriteRawValue((byte[])value);
                    return;
                }
                else if (type == ParameterType.BitString && valueType == typeof(BitArray))
                {
                    WriteRawValue(Utilities.BitStringToBytesInFmsOrder((BitArray)value, Size));
                    return;
                }
                else if (((type == ParameterType.Date || type == ParameterType.DateTime)
                         && valueType == typeof(DateTime)))
                {
                    WriteRawValue(Utilities.ToBytesInNetworkOrder((DateTime)value));
                    return;
                }
                else if ((type == ParameterType.Time && valueType == typeof(DateTime)))
                {
                    WriteRawValue(Utilities.TimeOfDayToBytesInNetworkOrder((DateTime)value, Size));
                    return;
                }
                else if ((type == ParameterType.Duration && valueType == typeof(TimeSpan)))
                {
                    WriteRawValue(Utilities.TimeDifferenceToBytesInNetworkOrder((TimeSpan)value, Size));
                    return;
                }
                else if ((type == ParameterType.TimeValue && valueType == typeof(DateTime)))
                {
                    WriteRawValue(Utilities.TimeValueToBytesInNetworkOrder((DateTime)value));
                    return;
                }
                throw new ArgumentException(string.Format("Invalid object {0} in writing a Parameter value.", value.ToString()));
			}
        }

        private void WriteSByte(sbyte b)
        {
            Byte[] ba = new Byte[1];
            string s = string.Format("{0:X}", b);
            ba[0] = Byte.Parse(s, System.Globalization.NumberStyles.HexNumber);
            WriteRawValue(ba);
        }

        public String ReadStringValue()
        {
			lock (SyncRoot)
			{
                Object value = ReadValue();
                if (value != null)
                {
                    return Utilities.ValueToString(value, Type, false);
                }           
			}
			return null;
        }

        public void WriteStringValue(String value)
        {
			lock (SyncRoot)
			{
                Object newValue = Utilities.StringToValue(Type, Size, value, false);
                if (newValue == null)
                {
                    throw new ArgumentException("Invalid value string in Parameter.WriteStringValue.");
                }
                WriteValue(newValue);
			}
        }

        public Byte[] ReadRawValue()
        {
			lock (SyncRoot)
			{
                return ReadFromIndex(Index, SubIndex);
			}
        }

        public void WriteRawValue(Byte[] value)
        {
			lock (SyncRoot)
			{
                WriteToIndex(Index, SubIndex, value);
			}
        }

        public int FieldbusSize
        {
            get
            {
                return size;
            }
        }

        public Hashtable GetEnumeration()
        {
            Parameter target = (Parameter)Fieldbus.Instance.FindPath("LAB3420.848T_MONITOR.FB VFD.TRANSDUCER 1100.MODE_BLK.TARGET");
            if (target != null)
            {
                target.WriteValue((byte)BlockModes.Oos);
            }

            Block b = (Block)Fieldbus.Instance.FindPath("LAB3420.848T_MONITOR.TRANSDUCER 1100");
            if (b != null)
            {
                b.TargetMode = BlockModes.Oos;
            }

            return null;
        }

        public bool Writable
        {
            get
            {
                return bWriteable;
            }
        }

        public bool DynamicAttributes
        {
            get
            {
                return bDynamic;
            }
        }

        public override string ToString()
        {
            return ReadStringValue();
        }

    }
}
