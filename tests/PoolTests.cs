using Xunit;

namespace Tests
{
    public class PoolTests
    {
        [Fact]
        public void MaxPoolsSignedValuesWithStrideAndPadding()
        {
            // 3x3 IFM: -1 -2 -3 / -4 -5 6 / -7 -8 -9; a 2x2 kernel, stride 2, padding 1 at the
            // top and left.
            var (status, output) = Pool(MaxMode, new byte[] { 0xFF, 0xFE, 0xFD, 0xFC, 0xFB, 6, 0xF9, 0xF8, 0xF7 }, 4,
                Shape(true, 3, 3, 1), Shape(false, 2, 2, 1), Kernel(2, 2, 2, 2), Npu.Cmd0(SetIfmPrecision, Signed), Npu.Cmd0(SetIfmPadTop, 1), Npu.Cmd0(SetIfmPadLeft, 1));
            Assert.Equal(Done, status);
            Assert.Equal(new byte[] { 0xFF, 0xFE, 0xFC, 6 }, output);
        }

        [Fact]
        public void AveragePoolsWithTheOfmScale()
        {
            // Sums 100 and 9, times 3, shifted right by 2 with natural rounding: 75 and 6.75.
            var (status, output) = Pool(AverageMode, new byte[] { 10, 20, 1, 2, 30, 40, 3, 3 }, 2,
                Shape(true, 4, 2, 1), Shape(false, 2, 1, 1), Kernel(2, 2, 2, 2), Npu.Cmd0(SetOfmPrecision, GlobalScale | Natural), Npu.Cmd1(SetOfmScale, 3, 2));
            Assert.Equal(Done, status);
            Assert.Equal(new byte[] { 75, 7 }, output);
        }

        [Fact]
        public void AveragePoolsWithPaddingOverTheTapsInside()
        {
            // 2x2 IFM 4 9 / 12 16 with padding 1 at the top and left: 4/1, 13/2, 16/2 and 41/4,
            // each double-rounded (6.5 gives 7, 10.25 gives 10).
            var (status, output) = Pool(AverageMode, new byte[] { 4, 9, 12, 16 }, 4,
                Shape(true, 2, 2, 1), Shape(false, 2, 2, 1), Kernel(2, 2, 1, 1), Npu.Cmd0(SetIfmPadTop, 1), Npu.Cmd0(SetIfmPadLeft, 1));
            Assert.Equal(Done, status);
            Assert.Equal(new byte[] { 4, 7, 8, 10 }, output);
        }

        [Fact]
        public void ReduceSumsTheChannels()
        {
            // Channels 1 2 3 and -5 10 20 sum to 6 and 25, shifted right by 1: 3 and 12.5.
            var (status, output) = Pool(ReduceSumMode, new byte[] { 1, 2, 3, 0xFB, 10, 20 }, 2,
                Shape(true, 2, 1, 3), Shape(false, 2, 1, 1), Npu.Cmd0(SetIfmPrecision, Signed), Npu.Cmd0(SetOfmPrecision, GlobalScale | Natural), Npu.Cmd1(SetOfmScale, 0, 1));
            Assert.Equal(Done, status);
            Assert.Equal(new byte[] { 3, 13 }, output);
        }

        [Theory]
        [InlineData(0, 3, 0xFD)]
        [InlineData(1, 2, 0xFE)]
        [InlineData(2, 3, 0xFE)]
        public void RoundsTiesAsTheOfmPrecisionSays(ushort rounding, byte positive, byte negative)
        {
            // 5 and -5 times 2^31, shifted right by 32: ties at 2.5 and -2.5.
            var (_, output) = Pool(AverageMode, new byte[] { 5, 0xFB }, 2,
                Shape(true, 2, 1, 1), Shape(false, 2, 1, 1), Kernel(1, 1, 1, 1), Npu.Cmd0(SetIfmPrecision, Signed),
                Npu.Cmd0(SetOfmPrecision, (ushort)(GlobalScale | rounding << 14)), Npu.Cmd1(SetOfmScale, 0x80000000, 32));
            Assert.Equal(new[] { positive, negative }, output);
        }

        [Fact]
        public void PoolsSixteenBitElements()
        {
            // -300 200 1000 -1000 in pairs: 200 and 1000.
            var input = new short[] { -300, 200, 1000, -1000 }.SelectMany(BitConverter.GetBytes).ToArray();
            var (status, output) = Pool(MaxMode, input, 4,
                Shape(true, 4, 1, 1, 2), Shape(false, 2, 1, 1, 2), Kernel(2, 1, 2, 1), Npu.Cmd0(SetIfmPrecision, Signed | 1 << 2), Npu.Cmd0(SetOfmPrecision, 1 << 1));
            Assert.Equal(Done, status);
            Assert.Equal(new short[] { 200, 1000 }.SelectMany(BitConverter.GetBytes), output);
        }

        [Fact]
        public void ReadsTheBrickLayout()
        {
            // A 2x1x20 NHCWB16 IFM: channel c of column x lies at x * 16 + c / 16 * 32 + c % 16,
            // and every byte holds its own offset. The OFM is NHWC.
            var (status, output) = Pool(MaxMode, Enumerable.Range(0, 64).Select(value => (byte)value).ToArray(), 40,
                Shape(true, 2, 1, 20), Npu.Cmd1(SetIfmStrideX, 16), Npu.Cmd1(SetIfmStrideC, 32), Npu.Cmd0(SetIfmPrecision, Bricks),
                Shape(false, 2, 1, 20), Kernel(1, 1, 1, 1));
            Assert.Equal(Done, status);
            Assert.Equal(Enumerable.Range(0, 40).Select(index => (byte)(index / 20 * 16 + index % 20 / 16 * 32 + index % 20 % 16)), output);
        }

        [Fact]
        public void FailsWithoutTouchingTheOutput()
        {
            var settings = new[] { Shape(true, 2, 1, 1), Shape(false, 1, 1, 1), Kernel(2, 1, 1, 1) };
            var untouched = new byte[] { 0xAA };
            // Then an IFM X stride of -1, and an average of two unsigned 32-bit 0xFFFFFFFF whose
            // sum times 2^31 overflows.
            var unsigned32 = Shape(true, 2, 1, 1, 4).Concat(Npu.Cmd0(SetIfmPrecision, 2 << 2))
                .Concat(Npu.Cmd0(SetOfmPrecision, GlobalScale)).Concat(Npu.Cmd1(SetOfmScale, 0x80000000, 32)).ToArray();
            foreach(var (mode, setting) in new (ushort, uint[])[] { (3, Npu.Cmd0(SetOfmPrecision, GlobalScale)), (AverageMode, Npu.Cmd0(SetOfmPrecision, 0)),
                (AverageMode, Npu.Cmd0(SetOfmPrecision, GlobalScale | 3 << 14)), (MaxMode, Npu.Cmd1(SetIfmStrideX, 0xFFFFFFFF, 0xFFFF)),
                (AverageMode, unsigned32) })
            {
                var (status, output) = Pool(mode, Enumerable.Repeat((byte)0xFF, 8).ToArray(), 1, settings.Append(setting).ToArray());
                Assert.Equal(Npu.ParseError, status);
                Assert.Equal(untouched, output);
            }
        }

        /// <summary>
        /// Runs OP_POOL over the IFM at region 0 + 0x100 into the OFM at region 0 + 0x1000, which
        /// is first filled with 0xAA; returns STATUS and the OFM's bytes.
        /// </summary>
        private static (uint Status, byte[] Output) Pool(ushort mode, byte[] input, int outputLength, params uint[][] settings)
        {
            var npu = new Npu();
            npu.Write(Npu.BasePointer0, Region);
            npu.Bus.WriteBytes(input, Region + 0x100);
            npu.Bus.WriteBytes(Enumerable.Repeat((byte)0xAA, outputLength).ToArray(), Region + 0x1000);
            var status = npu.Run(settings.Append(Npu.Cmd1(SetIfmBase0, 0x100)).Append(Npu.Cmd1(SetOfmBase0, 0x1000))
                .Append(Npu.Cmd0(Npu.OpPool, mode)).Append(Npu.Cmd0(Npu.OpStop)).ToArray());
            return (status, npu.Bus.ReadBytes(Region + 0x1000, outputLength));
        }

        /// <summary>The dimensions and dense NHWC strides of the IFM or the OFM.</summary>
        private static uint[] Shape(bool input, int width, int height, int depth, int elementBytes = 1)
        {
            return new[]
            {
                Npu.Cmd0((ushort)(input ? 0x10A : 0x11A), (ushort)(width - 1)),
                Npu.Cmd0((ushort)(input ? 0x10B : 0x11B), (ushort)(height - 1)),
                Npu.Cmd0((ushort)(input ? 0x104 : 0x113), (ushort)(depth - 1)),
                Npu.Cmd1((ushort)(input ? 0x4 : 0x14), (uint)(depth * elementBytes)),
                Npu.Cmd1((ushort)(input ? 0x5 : 0x15), (uint)(width * depth * elementBytes)),
                Npu.Cmd1((ushort)(input ? 0x6 : 0x16), (uint)elementBytes),
            }.SelectMany(command => command).ToArray();
        }

        /// <summary>Kernel size and strides; each stride less one is split into a low bit and high bits.</summary>
        private static uint[] Kernel(int width, int height, int strideX, int strideY)
        {
            var (x, y) = (strideX - 1, strideY - 1);
            return Npu.Cmd0(0x120, (ushort)(width - 1)).Concat(Npu.Cmd0(0x121, (ushort)(height - 1)))
                .Concat(Npu.Cmd0(0x122, (ushort)(x & 1 | (y & 1) << 1 | x >> 1 << 6 | y >> 1 << 9))).ToArray();
        }

        private const uint Region = 0x20000000, Done = Npu.EndReached | Npu.IrqRaised;
        private const ushort MaxMode = 0, AverageMode = 1, ReduceSumMode = 2;
        private const ushort SetIfmPadTop = 0x100, SetIfmPadLeft = 0x101, SetIfmPrecision = 0x105, SetOfmPrecision = 0x114;
        private const ushort SetIfmBase0 = 0x0, SetIfmStrideX = 0x4, SetIfmStrideC = 0x6, SetOfmBase0 = 0x10, SetOfmScale = 0x24;
        private const ushort Signed = 1, Bricks = 1 << 6, GlobalScale = 1 << 8, Natural = 2 << 14;
    }
}
