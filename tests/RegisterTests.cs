/*
 * Reads and writes the NPU model's registers directly. It covers construction with a MAC count and
 * the identification values, a soft reset through RESET set against a full model reset, and the
 * take-while-free rule of the lock register.
 */
using Pelvito.Renode.Exceptions;
using Xunit;

namespace Tests
{
    public class RegisterTests
    {
        [Fact]
        public void CreatesAndIdentifies()
        {
            Assert.Throws<ConstructionException>(() => new Npu(64));
            // The word at 0x28 follows the MAC count: 0x3007 for 128 and 0x3008 for 256.
            Assert.Equal(0x3007u, new Npu(128).Read(0x28));
            var npu = new Npu(256);
            Assert.Equal(0x10104201u, npu.Read(0x0));
            Assert.Equal(0x3008u, npu.Read(0x28));
            Assert.Equal(new uint[] { 4, 0, 0, 0, 0x80, 0xB5, 0xB, 0, 0xD, 0xF0, 0x5, 0xB1 },
                Enumerable.Range(0, 12).Select(index => npu.Read(0xFD0 + 4 * index)));
            Assert.Equal(0x1000, npu.Model.Size);
        }

        [Fact]
        public void SoftResetTakesPendingLevelsAndClearsTheNpu()
        {
            var npu = new Npu();
            npu.Write(Npu.BasePointer0, 0x1234);
            npu.Run(Npu.Cmd0(OpUnknown));
            Assert.Equal(Npu.ParseError, npu.Read(Npu.Status));

            // The value written to RESET reads back from PROT, STATUS and the base pointers clear,
            // and the earlier parse error no longer blocks a new stream.
            npu.Write(Npu.Reset, 3);
            Assert.Equal(3u, npu.Read(Npu.Protection));
            Assert.Equal(0u, npu.Read(Npu.Status));
            Assert.Equal(0u, npu.Read(Npu.BasePointer0));
            Assert.Equal(Npu.EndReached | Npu.IrqRaised, npu.Run(Npu.Cmd0(Npu.OpStop)));

            // A full model reset returns PROT to 0 and lowers the interrupt raised by the last
            // run.
            npu.Model.Reset();
            Assert.Equal(0u, npu.Read(Npu.Protection));
            Assert.Equal(0u, npu.Read(Npu.Status));
            Assert.False(npu.Model.IRQ.IsSet);
        }

        [Fact]
        public void LockIsTakenOnlyWhileFree()
        {
            var npu = new Npu();
            npu.Write(Npu.Lock, 5);
            Assert.Equal(5u, npu.Read(Npu.Lock));
            // A nonzero write while the lock is held is ignored, and writing 0 frees it.
            npu.Write(Npu.Lock, 7);
            Assert.Equal(5u, npu.Read(Npu.Lock));
            npu.Write(Npu.Lock, 0);
            Assert.Equal(0u, npu.Read(Npu.Lock));
            npu.Write(Npu.Lock, 7);
            Assert.Equal(7u, npu.Read(Npu.Lock));
        }

        private const ushort OpUnknown = 0x7;
    }
}
