using System;
using System.Linq;
using System.Text;
using Xunit;

namespace Velledex.FoundationFieldbus.Tests
{
    [Collection("Hse")]
    public class VfdAndBlockTests
    {
        public VfdAndBlockTests(HseFixture hse)
        {
        }

        private static Device Pt
        {
            get { return HseFixture.Device(HseFixture.PtId); }
        }

        private static Block PtBlock(string tag)
        {
            // First throws if no block has this tag, so a renamed block must be restored before
            // the test ends.
            return (Block)Pt.FbapVfd.Children.First(b => b.Name == tag);
        }

        [Fact]
        public void TheDeviceListsItsMibAndFunctionBlockVfds()
        {
            Device pt = Pt;
            // The device holds exactly a MIB VFD and a function block VFD. The MIB VFD holds no
            // blocks, so FindBlock on it is not supported.
            Assert.Equal(2, pt.Children.Count);
            Assert.True(pt.MibVfd.IsMib);
            Assert.Equal("MIB VFD", pt.MibVfd.Name);
            Assert.True(pt.FbapVfd.IsFbap);
            Assert.Equal("FB VFD", pt.FbapVfd.Name);
            Assert.Throws<NotSupportedException>(() => pt.MibVfd.FindBlock("RB-0001"));
        }

        [Fact]
        public void TheFunctionBlockVfdHoldsTheBlocksOfItsDirectory()
        {
            Block[] blocks = Pt.FbapVfd.Children.Cast<Block>().ToArray();
            // Blocks appear in directory order: resource, transducer, function.
            Assert.Equal(new[] { "RB-0001", "TB-0001", "AI-0001" }, blocks.Select(b => b.Name));
            Assert.Equal(new[] { BlockType.Resource, BlockType.Transducer, BlockType.Function }, blocks.Select(b => b.Type).ToArray());
            Assert.True(blocks[0].IsResourceBlock() && blocks[1].IsTransducerBlock() && blocks[2].IsFunctionBlock());

            Block rb = blocks[0];
            Assert.Equal(300, rb.DirectoryIndex);
            Assert.Equal(16, rb.NumberOfParameters);
            Assert.Equal(0x0133, rb.Profile);
            // The raw execution time of 640 is read back as 640 * 32 ticks.
            Assert.Equal(new TimeSpan(640 * 32), rb.ExecutionTime);
            Assert.Equal(1, rb.View3Count);
            Assert.Equal(1, rb.View4Count);
        }

        [Fact]
        public void ModesAreReadAndSet()
        {
            Block ai = PtBlock("AI-0001");
            Assert.Equal(BlockModes.Auto, ai.TargetMode);
            Assert.Equal(BlockModes.Auto, ai.ActualMode);
            Assert.Equal(BlockModes.Auto, ai.NormalMode);
            Assert.Equal(BlockModes.Oos | BlockModes.Man | BlockModes.Auto, ai.PermittedMode);

            // SetMode returns false when the block is already in the requested mode. Auto is
            // restored at the end for the other tests.
            Assert.True(ai.SetMode(BlockModes.Man));
            Assert.Equal(BlockModes.Man, ai.ActualMode);
            Assert.False(ai.SetMode(BlockModes.Man));
            Assert.True(ai.SetMode(BlockModes.Auto));
        }

        [Fact]
        public void PeriodOfExecutionAndTagAreWrittenToTheBlockRecord()
        {
            Block ai = PtBlock("AI-0001");
            // 32 * 1600 ticks is written as 1600 (0x0640) to subindex 8. 31 ticks is under one
            // unit and is rejected.
            ai.PeriodOfExecution = new TimeSpan(32 * 1600);
            Assert.Equal(new byte[] { 0, 0, 0x06, 0x40 }, ai.ReadFromIndex(ai.DirectoryIndex, 8));
            Assert.Throws<ArgumentException>(() => ai.PeriodOfExecution = new TimeSpan(31));

            ai.Name = "AI-0001X";
            Assert.Equal("AI-0001X", ai.Name);
            // Subindex 1 holds the tag as 32 ASCII characters padded with spaces.
            Assert.Equal("AI-0001X".PadRight(32), Encoding.ASCII.GetString(ai.ReadFromIndex(ai.DirectoryIndex, 1)));
            Assert.Throws<ArgumentException>(() => ai.Name = "AI.1");
            // This restores the tag that PtBlock and the other tests look up.
            ai.Name = "AI-0001";
        }

        [Fact]
        public void TheSignatureComesFromTheResourceBlock()
        {
            DeviceSignature signature = Pt.Signature;
            Assert.Equal(0x564544, signature.ManufacturerId);
            Assert.Equal(1, signature.DeviceId);
            // The manufacturer id 0x564544 prints as six hex digits, and device id 1 prints as
            // four.
            Assert.Equal("564544/0001/0101", signature.ToString());
            signature.ManufacturerName = "Velledex";
            Assert.Equal("Velledex", new DeviceSignature(signature).ManufacturerName);
        }

        [Fact]
        public void RestartAbortsTheVfdsWhichAreReadAgainOnTheNextAccess()
        {
            Device pt = Pt;
            Vfd fb = pt.FbapVfd;
            // A restart replaces the VFD objects. The test polls until a new FbapVfd appears, then
            // expects its three blocks to be read again.
            pt.Restart(RestartLevel.Resource);
            Assert.True(HseFixture.Until(() => pt.FbapVfd != fb, 10));
            Assert.Equal(3, pt.FbapVfd.Children.Count);
        }

        [Fact]
        public void AViewNumberOutOfRangeIsRejected()
        {
            Block rb = PtBlock("RB-0001");
            // There is no view 5, and the resource block has only one view 3 (View3Count is 1), so
            // a second one is out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => rb.GetView(5, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => rb.GetView(3, 2));
        }
    }
}
