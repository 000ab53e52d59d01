/*
 * Runs command streams that the Npu helper writes to RAM and submits, then checks STATUS, QREAD,
 * the interrupt line and memory. The cases are a stream run to its stop, clearing the interrupt
 * and history bits through CMD, malformed streams that each end in the parse-error state, and a
 * DMA copy between regions.
 */
using Xunit;

namespace Tests
{
    public class CommandStreamTests
    {
        [Fact]
        public void RunsAStreamToItsStop()
        {
            var npu = new Npu();
            npu.Write(QueueConfig, 0xABCD);
            // The stream is five words, 20 bytes. The OP_IRQ and OP_STOP parameters, 0x4 and 0x2,
            // are OR-ed into STATUS from bit 16 as 0x6, and QREAD stops at 0x10, the offset of the
            // stop word itself.
            var status = npu.Run(Npu.Cmd0(Npu.OpIrq, 0x4), Npu.Cmd0(SetIfmRegion, 1), Npu.Cmd1(SetIfmBase0, 0x100), Npu.Cmd0(Npu.OpStop, 0x2));
            Assert.Equal(0x6u << 16 | Npu.EndReached | Npu.IrqRaised, status);
            Assert.True(npu.Model.IRQ.IsSet);
            Assert.Equal(0x10u, npu.Read(Npu.QueueRead));
            Assert.Equal(0xABCDu, npu.Read(QueueConfig));

            // Writing QBASE again clears end-reached, while the raised interrupt and the 0x6
            // history stay.
            npu.Write(Npu.QueueBase0, (uint)Npu.StreamAddress);
            Assert.Equal(0x6u << 16 | Npu.IrqRaised, npu.Read(Npu.Status));
        }

        [Fact]
        public void ClearsTheInterruptAndItsHistory()
        {
            var npu = new Npu();
            npu.Run(Npu.Cmd0(Npu.OpStop, 0x5));
            // CMD bit 1 lowers the interrupt and clears only IrqRaised. CMD bit 16 then clears
            // history bit 0, so 0x5 becomes 0x4.
            npu.Write(Npu.Command, 0x2);
            Assert.False(npu.Model.IRQ.IsSet);
            Assert.Equal(0x5u << 16 | Npu.EndReached, npu.Read(Npu.Status));
            npu.Write(Npu.Command, 0x1u << 16);
            Assert.Equal(0x4u << 16 | Npu.EndReached, npu.Read(Npu.Status));
        }

        [Fact]
        public void RejectsBadStreams()
        {
            // Bad queue settings leave QREAD at 0: a base 4 bytes past the stream, sizes 0 and
            // 0x10004, and size 6, which is not a whole number of words.
            AssertRejected(0, npu => npu.Submit((uint)Npu.StreamAddress + 4, 4));
            AssertRejected(0, npu => npu.Submit((uint)Npu.StreamAddress, 0));
            AssertRejected(0, npu => npu.Submit((uint)Npu.StreamAddress, 0x10004));
            AssertRejected(0, npu => npu.Submit((uint)Npu.StreamAddress, 6));
            // A fault inside the stream sets QREAD to its offset, here 4. A lone 0x4000 is the
            // header of a two-word command for opcode 0 with no payload after it, and a stream
            // without OP_STOP runs out at that same byte.
            AssertRejected(4, npu => npu.Run(Npu.Cmd0(SetIfmRegion), new[] { 0x400u }, Npu.Cmd0(Npu.OpStop)));
            AssertRejected(4, npu => npu.Run(Npu.Cmd0(SetIfmRegion), new[] { 0x4000u }));
            AssertRejected(0, npu => npu.Run(Npu.Cmd0(0x7), Npu.Cmd0(Npu.OpStop)));
            AssertRejected(0, npu => npu.Run(Npu.Cmd0(0x106), Npu.Cmd0(Npu.OpStop)));
            AssertRejected(0, npu => npu.Run(Npu.Cmd1(0x7, 0), Npu.Cmd0(Npu.OpStop)));
            AssertRejected(4, npu => npu.Run(Npu.Cmd0(SetIfmRegion)));
            // The region commands at byte 0 pass, and OP_DMA_START then refuses regions 0x100 and
            // 8.
            AssertRejected(4, npu => npu.Run(Npu.Cmd0(SetDma0SrcRegion, 0x100), Npu.Cmd0(Npu.OpDmaStart), Npu.Cmd0(Npu.OpStop)));
            AssertRejected(4, npu => npu.Run(Npu.Cmd0(SetDma0DstRegion, 8), Npu.Cmd0(Npu.OpDmaStart), Npu.Cmd0(Npu.OpStop)));
            AssertRejected(4, npu => npu.Run(Npu.Cmd0(SetIfmRegion), Npu.Cmd0(Npu.OpConv), Npu.Cmd0(Npu.OpStop)), irqRaised: true);
        }

        [Fact]
        public void CopiesBetweenRegionsByDma()
        {
            var npu = new Npu();
            // Base pointers take 8 bytes each, low word first, so region 1 is 0x20000000 and
            // region 2 is 0x1_21000000. The offsets 0x10 and 0x40 in the stream then give the two
            // addresses used below.
            npu.Write(Npu.BasePointer0 + 0x8, 0x20000000);
            npu.Write(Npu.BasePointer0 + 0x10, 0x21000000);
            npu.Write(Npu.BasePointer0 + 0x14, 0x1);
            var source = Enumerable.Range(1, 12).Select(value => (byte)value).ToArray();
            npu.Bus.WriteBytes(source, 0x20000010);

            var status = npu.Run(Npu.Cmd0(SetDma0SrcRegion, 1), Npu.Cmd0(SetDma0DstRegion, 2), Npu.Cmd1(0x30, 0x10), Npu.Cmd1(0x31, 0x40), Npu.Cmd1(0x32, 10),
                Npu.Cmd0(Npu.OpDmaStart), Npu.Cmd0(Npu.OpStop));
            Assert.Equal(Npu.EndReached | Npu.IrqRaised, status);
            Assert.Equal(source.Take(10).Concat(new byte[2]), npu.Bus.ReadBytes(0x1_21000040, 12));
        }

        /// <summary>
        /// The stream is rejected with QREAD at the faulting command, and the next submission is
        /// ignored.
        /// </summary>
        private static void AssertRejected(uint queueRead, Func<Npu, uint> submit, bool irqRaised = false)
        {
            var npu = new Npu();
            var expected = Npu.ParseError | (irqRaised ? Npu.IrqRaised : 0);
            Assert.Equal(expected, submit(npu));
            Assert.Equal(queueRead, npu.Read(Npu.QueueRead));
            Assert.Equal(irqRaised, npu.Model.IRQ.IsSet);
            Assert.Equal(expected, npu.Run(Npu.Cmd0(Npu.OpStop)));
        }

        private const long QueueConfig = 0x1C;
        private const ushort SetIfmBase0 = 0x0, SetIfmRegion = 0x10F, SetDma0SrcRegion = 0x130, SetDma0DstRegion = 0x131;
    }
}
