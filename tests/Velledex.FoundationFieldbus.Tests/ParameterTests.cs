using System;
using System.Collections;
using System.Linq;
using Xunit;

namespace Velledex.FoundationFieldbus.Tests
{
    [Collection("Hse")]
    public class ParameterTests
    {
        public ParameterTests(HseFixture hse)
        {
        }

        private static Block Block(string tag)
        {
            // First throws if no block carries the tag.
            return (Block)HseFixture.Device(HseFixture.PtId).FbapVfd.Children.First(b => b.Name == tag);
        }

        /// <summary>
        /// One value of each data type, in the order of the TEST_RW record.
        /// </summary>
        private static readonly object[] TestValues =
        {
            true, (sbyte)-5, (short)-1234, -123456789, (byte)200, (ushort)60000, 4000000000u, 1.5f,
            "VISIBLE STRING".PadRight(32), Enumerable.Range(0, 32).Select(i => (byte)i).ToArray(),
            new DateTime(2026, 12, 10, 17, 30, 15, 250), new DateTime(2026, 12, 10, 8, 0, 0, 500),
            new TimeSpan(2, 3, 4, 5, 600), new BitArray(new[] { true, false, false, true, false, false, false, false, false, true, false, false, false, false, false, true }),
            new DateTime(2026, 12, 10, 17, 30, 15, 125)
        };

        /// <summary>
        /// Strings come back without the padding, so the expected value is trimmed. BitArray has no
        /// value equality, so its bits are compared.
        /// </summary>
        private static void AssertValue(object expected, object actual)
        {
            if (expected is string)
                Assert.Equal(((string)expected).TrimEnd(), actual);
            else if (expected is BitArray)
                Assert.Equal(((BitArray)expected).Cast<bool>(), ((BitArray)actual).Cast<bool>());
            else
                Assert.Equal(expected, actual);
        }

        [Fact]
        public void EveryDataTypeOfTheTestRecordIsWrittenAndReadAsValueStringAndRawBytes()
        {
            ParameterRecord test = (ParameterRecord)Block("RB-0001").GetParameterByIndex(8);
            Assert.Equal("TEST", test.Name);
            Parameter[] values = test.Children.Cast<Parameter>().ToArray();
            // One test value per element, so TestValues must stay in record order.
            Assert.Equal(TestValues.Length, values.Length);

            for (int i = 0; i < values.Length; i++)
            {
                values[i].WriteValue(TestValues[i]);
                AssertValue(TestValues[i], values[i].ReadValue());

                string text = values[i].ReadStringValue();
                // Writing the text that was read must read back the same text.
                values[i].WriteStringValue(text);
                Assert.Equal(text, values[i].ReadStringValue());

                byte[] raw = values[i].ReadRawValue();
                Assert.Equal(values[i].Size, raw.Length);
                values[i].WriteRawValue(raw);
                Assert.Equal(raw, values[i].ReadRawValue());
            }

            object[] all = test.ReadValues();
            for (int i = 0; i < all.Length; i++)
                AssertValue(TestValues[i], all[i]);
            test.WriteValues(TestValues);
            Assert.Equal(112, test.ReadRawValues().Length);
        }

        [Fact]
        public void ParametersComeFromTheObjectDictionaryAsTheirKind()
        {
            Block tb = Block("TB-0001");
            Parameter stRev = (Parameter)tb.GetParameterByIndex(1);
            Assert.Equal(ParameterType.Unsigned, stRev.Type);
            Assert.Equal(2, stRev.Size);
            // Asking twice returns the same object.
            Assert.Same(stRev, tb.GetParameterByIndex(1));

            ParameterArray calPoints = (ParameterArray)tb.GetParameterByIndex(8);
            object[] points = { 1f, 2f, 3f, 4f };
            calPoints.WriteValues(points);
            Assert.Equal(points, calPoints.ReadValues());
            // An array takes exactly its element count. One value for four elements throws.
            Assert.Throws<FieldbusException>(() => calPoints.WriteValues(new object[] { 1f }));

            ParameterRecord range = (ParameterRecord)tb.GetParameterByIndex(9);
            Assert.Equal("SCALING", range.Name);
            ParameterRecord custom = (ParameterRecord)tb.GetParameterByIndex(10);
            Assert.Equal(new[] { ParameterType.Float, ParameterType.Unsigned }, custom.Children.Cast<Parameter>().Select(p => p.Type).ToArray());

            ParameterVariableList list = (ParameterVariableList)tb.GetParameterByIndex(11);
            // The list refers to parameters by their own indices, here 407 and 401.
            Assert.Equal(new[] { 407, 401 }, list.Children.Cast<IFdaParameter>().Select(p => p.Index));
            Assert.Equal(3, list.ReadValues().Length);
            Assert.Equal(list.Size, list.ReadRawValues().Length);
        }

        [Fact]
        public void AViewListsItsParameters()
        {
            Block rb = Block("RB-0001");
            // Both the (1, 0) and (1, 1) calls return the same VIEW_1 object.
            View view = rb.GetView(1, 0);
            Assert.Equal("VIEW_1.1", view.Name);
            Assert.Same(view, rb.GetView(1, 1));
            // View indices are absolute: the block's DirectoryIndex plus the relative index 5.
            Assert.Contains(rb.DirectoryIndex + 5, view.ParameterList.Cast<IFdaParameter>().Select(p => p.Index));
            Assert.Equal(view.Size, view.ReadRawValues().Length);
        }

        [Fact]
        public void RawIndexAccessReadsAndWritesWholeObjects()
        {
            Block rb = Block("RB-0001");
            byte[] alertKey = { 7 };
            // WriteToIndex takes an absolute index, so DirectoryIndex is added.
            rb.WriteToIndex(rb.DirectoryIndex + 4, alertKey);
            Assert.Equal(alertKey, rb.ReadFromIndex(rb.DirectoryIndex + 4));
            // The object at DirectoryIndex itself reads as 62 bytes.
            Assert.Equal(62, rb.ReadFromIndex(rb.DirectoryIndex).Length);
            // Index DirectoryIndex + 2 cannot be written and throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => rb.WriteToIndex(rb.DirectoryIndex + 2, new byte[123]));
            // An index with no object throws, and the message ends in "no object".
            Assert.EndsWith("no object", Assert.Throws<FieldbusException>(() => rb.ReadFromIndex(9999)).Message, StringComparison.Ordinal);
        }

        [Fact]
        public void AValueOfTheWrongTypeIsRejected()
        {
            Parameter stRev = (Parameter)Block("RB-0001").GetParameterByIndex(1);
            // An int for this 2-byte Unsigned parameter is refused, not converted.
            Assert.Throws<ArgumentException>(() => stRev.WriteValue(1));
            Assert.Throws<ArgumentException>(() => stRev.WriteStringValue("not a number"));
        }
    }
}
