using System;
using System.Collections;
using Xunit;

namespace Velledex.FoundationFieldbus.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void DatesAndTimesHaveTheirFfEncodings()
        {
            // Thursday 2026-12-10 17:30:15.250: 15250 ms = 0x3B92, 30 min, 17 h, Thursday (4) << 5 | 10, month 12, year 126.
            DateTime date = new DateTime(2026, 12, 10, 17, 30, 15, 250);
            byte[] dateBytes = { 0x3B, 0x92, 0x1E, 0x11, 0x8A, 0x0C, 0x7E };
            Assert.Equal(dateBytes, Utilities.ToBytesInNetworkOrder(date));
            // Decoding the same seven bytes gives back the exact date, milliseconds included.
            Assert.Equal(date, Utilities.GetDateInHostOrder(dateBytes));

            // 1500 ms after midnight, 2 days after 1984-01-01.
            DateTime timeOfDay = new DateTime(1984, 1, 3, 0, 0, 1, 500);
            // 1500 ms is 0x05DC in the first four bytes. The six-byte form adds the day count 2 as
            // two more bytes, and the four-byte form drops the days.
            Assert.Equal(new byte[] { 0, 0, 0x05, 0xDC, 0, 2 }, Utilities.TimeOfDayToBytesInNetworkOrder(timeOfDay, 6));
            Assert.Equal(new byte[] { 0, 0, 0x05, 0xDC }, Utilities.TimeOfDayToBytesInNetworkOrder(timeOfDay, 4));
            Assert.Equal(timeOfDay, Utilities.GetTimeOfDay(1500, 2));

            TimeSpan difference = new TimeSpan(1, 0, 0, 2);
            // One day and two seconds in six bytes is 2000 ms (0x07D0) plus 1 day. In four bytes
            // the whole span is counted in milliseconds: 86,402,000 = 0x052663D0. The days are
            // folded in, not dropped.
            Assert.Equal(new byte[] { 0, 0, 0x07, 0xD0, 0, 1 }, Utilities.TimeDifferenceToBytesInNetworkOrder(difference, 6));
            Assert.Equal(new byte[] { 0x05, 0x26, 0x63, 0xD0 }, Utilities.TimeDifferenceToBytesInNetworkOrder(difference, 4));
            Assert.Equal(difference, Utilities.GetTimeDifference(2000, 1));

            // One second after 1972-01-01 is 32000 units of 1/32 ms.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 0x7D, 0x00 }, Utilities.TimeValueToBytesInNetworkOrder(new DateTime(1972, 1, 1, 0, 0, 1)));
        }

        [Fact]
        public void BitsAndFloatsHaveTheirFfOrder()
        {
            // ReverseByte mirrors the bit order, so bit 0 becomes bit 7 and bit 4 becomes bit 3.
            Assert.Equal(0x80, Utilities.ReverseByte(0x01));
            Assert.Equal(0x08, Utilities.ReverseByte(0x10));

            BitArray bits = new BitArray(16);
            bits[0] = true;
            bits[9] = true;
            // Bit 0 lands in the top bit of byte 0 (0x80), and bit 9 is the second-highest bit of
            // byte 1 (0x40). RotateAllBits then mirrors each byte in place.
            byte[] wire = Utilities.BitStringToBytesInFmsOrder(bits, 2);
            Assert.Equal(new byte[] { 0x80, 0x40 }, wire);
            Utilities.RotateAllBits(wire);
            Assert.Equal(new byte[] { 0x01, 0x02 }, wire);

            // Floats go out as big-endian IEEE 754: 1.5f is 0x3FC00000 and -2.5 is
            // 0xC004000000000000.
            Assert.Equal(new byte[] { 0x3F, 0xC0, 0, 0 }, Utilities.ToBytesInNetworkOrder(1.5f));
            Assert.Equal(1.5f, Utilities.ToFloatInHostOrder(new byte[] { 0x3F, 0xC0, 0, 0 }));
            Assert.Equal(new byte[] { 0xC0, 0x04, 0, 0, 0, 0, 0, 0 }, Utilities.ToBytesInNetworkOrder(-2.5));
            Assert.Equal(-2.5, Utilities.ToDoubleInHostOrder(new byte[] { 0xC0, 0x04, 0, 0, 0, 0, 0, 0 }));
            // The hex string is zero-padded to the requested digit count.
            Assert.Equal("00AB", Utilities.MakeHexString(0xAB, 4));
        }

        [Fact]
        public void ATagHasOneToThirtyTwoPrintableCharactersAndNoDot()
        {
            // A tag must have 1 to 32 characters. It may not be blank or whitespace only, and it
            // may not contain a dot or a control character such as a tab.
            Assert.True(Utilities.IsValidTagName("PT-101"));
            Assert.True(Utilities.IsValidTagName(new string('A', 32)));
            Assert.False(Utilities.IsValidTagName(null));
            Assert.False(Utilities.IsValidTagName(""));
            Assert.False(Utilities.IsValidTagName("   "));
            Assert.False(Utilities.IsValidTagName(new string('A', 33)));
            Assert.False(Utilities.IsValidTagName("PT.101"));
            Assert.False(Utilities.IsValidTagName("PT\t101"));
        }

        /// <summary>
        /// Each row must parse to the listed CLR type and format back to exactly the same text.
        /// Size picks the width (Integer 1 is sbyte, 8 is long), and a visible string keeps its
        /// trailing spaces up to the size.
        /// </summary>
        [Theory]
        [InlineData(ParameterType.Boolean, 1, "True", typeof(bool))]
        [InlineData(ParameterType.Integer, 1, "-5", typeof(sbyte))]
        [InlineData(ParameterType.Integer, 2, "-1234", typeof(short))]
        [InlineData(ParameterType.Integer, 4, "-123456789", typeof(int))]
        [InlineData(ParameterType.Integer, 8, "-12345678901", typeof(long))]
        [InlineData(ParameterType.Unsigned, 1, "200", typeof(byte))]
        [InlineData(ParameterType.Enumerated, 2, "60000", typeof(ushort))]
        [InlineData(ParameterType.Index, 4, "4000000000", typeof(uint))]
        [InlineData(ParameterType.Unsigned, 8, "18000000000000000000", typeof(ulong))]
        [InlineData(ParameterType.Float, 4, "1.5", typeof(float))]
        [InlineData(ParameterType.Double, 8, "-2.5", typeof(double))]
        [InlineData(ParameterType.VisibleString, 4, "AB  ", typeof(string))]
        [InlineData(ParameterType.OctetString, 2, "0A-FF", typeof(byte[]))]
        [InlineData(ParameterType.BitString, 1, "10010000", typeof(BitArray))]
        [InlineData(ParameterType.Date, 7, "2026-12-10 17:30:15.250", typeof(DateTime))]
        [InlineData(ParameterType.Time, 6, "1984-01-03 00:00:01.500", typeof(DateTime))]
        [InlineData(ParameterType.Duration, 6, "1.00:00:02", typeof(TimeSpan))]
        [InlineData(ParameterType.TimeValue, 8, "1972-01-01 00:00:01.000", typeof(DateTime))]
        public void EachTypeTurnsToTextAndBack(ParameterType type, int size, string text, Type clrType)
        {
            // The last argument false means decimal text rather than hex.
            object value = Utilities.StringToValue(type, size, text, false);
            Assert.IsType(clrType, value);
            Assert.Equal(text, Utilities.ValueToString(value, type, false));
        }

        [Fact]
        public void HexSwitchesIntegersAndTextThatDoesNotParseGivesNull()
        {
            // In hex mode an integer shows its two's-complement bytes, so sbyte -1 is "FF". Floats
            // stay decimal.
            Assert.Equal("FF", Utilities.ValueToString((sbyte)-1, ParameterType.Integer, true));
            Assert.Equal((sbyte)-1, Utilities.StringToValue(ParameterType.Integer, 1, "FF", true));
            Assert.Equal((ushort)0xABCD, Utilities.StringToValue(ParameterType.Unsigned, 2, "ABCD", true));
            Assert.Equal("1.5", Utilities.ValueToString(1.5f, ParameterType.Float, true));

            // Text that does not fit gives null instead of an exception. Examples are 256 in one
            // byte, three characters in two, a non-hex or non-binary digit, an unparseable date,
            // and an integer size of 3.
            Assert.Null(Utilities.StringToValue(ParameterType.Unsigned, 1, "256", false));
            Assert.Null(Utilities.StringToValue(ParameterType.VisibleString, 2, "ABC", false));
            Assert.Null(Utilities.StringToValue(ParameterType.OctetString, 2, "0G", false));
            Assert.Null(Utilities.StringToValue(ParameterType.BitString, 1, "102", false));
            Assert.Null(Utilities.StringToValue(ParameterType.Date, 7, "yesterday", false));
            Assert.Null(Utilities.StringToValue(ParameterType.Integer, 3, "1", false));
        }

        [Fact]
        public void FmsDataTypesMapToParameterTypesAndAnUnknownOneIsRejected()
        {
            // FMS data type codes 3, 7, 12 and 21 have parameter types. Code 15 has none and is
            // rejected.
            Assert.Equal(ParameterType.Integer, Utilities.ConvertToParameterType(3));
            Assert.Equal(ParameterType.Unsigned, Utilities.ConvertToParameterType(7));
            Assert.Equal(ParameterType.Time, Utilities.ConvertToParameterType(12));
            Assert.Equal(ParameterType.TimeValue, Utilities.ConvertToParameterType(21));
            Assert.Throws<ArgumentException>(() => Utilities.ConvertToParameterType(15));
        }

        [Fact]
        public void AMissingOrNegativeResponseThrowsAndTheExpectedOnePasses()
        {
            // A response of the expected type passes silently. A null response or a CommonError
            // throws a FieldbusException naming the operation or the error class.
            Utilities.ValidateFdaResponse(new SmClearAddressRsp(), typeof(SmClearAddressRsp), "Clear Address");
            FieldbusException e = Assert.Throws<FieldbusException>(() => Utilities.ValidateFdaResponse(null, typeof(SmClearAddressRsp), "Clear Address"));
            Assert.Contains("Clear Address", e.Message);
            e = Assert.Throws<FieldbusException>(() => Utilities.ThrowFdaRspError(new CommonError(), "Read"));
            Assert.Contains("Error Class", e.Message);
        }
    }
}
