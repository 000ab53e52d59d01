using Pelvito.Renode.Core;
using Pelvito.Renode.Peripherals.ARM_Ethos;
using Pelvito.Renode.Peripherals.Bus;

namespace Tests
{
    /// <summary>
    /// An NPU on the stand-in machine, driven as firmware drives it: register offsets, and command
    /// streams and tensors in RAM.
    /// </summary>
    public sealed class Npu
    {
        public const long Status = 0x4, Command = 0x8, Reset = 0xC, QueueBase0 = 0x10, QueueRead = 0x18, QueueSize = 0x20, Protection = 0x24, Lock = 0x2C, BasePointer0 = 0x80;
        public const uint Running = 1, IrqRaised = 2, ParseError = 0x10, EndReached = 0x20;
        public const ushort OpStop = 0, OpIrq = 1, OpConv = 2, OpPool = 5, OpDmaStart = 0x10;
        public const ulong StreamAddress = 0x30000000;

        public Npu(int macsPerCycle = 256)
        {
            var machine = new Machine();
            Model = new ARM_EthosU55(machine, macsPerCycle);
            Bus = machine.GetSystemBus(Model);
        }

        public static uint[] Cmd0(ushort opcode, ushort parameter = 0) => new[] { (uint)parameter << 16 | opcode };

        public static uint[] Cmd1(ushort opcode, uint payload, ushort parameter = 0) => new[] { (uint)parameter << 16 | 0x4000u | opcode, payload };

        public uint Read(long offset) => Model.ReadDoubleWord(offset);

        public void Write(long offset, uint value) => Model.WriteDoubleWord(offset, value);

        /// <summary>Writes the stream at StreamAddress, submits it and returns STATUS.</summary>
        public uint Run(params uint[][] commands)
        {
            var words = commands.SelectMany(command => command).ToArray();
            Bus.WriteBytes(words.SelectMany(BitConverter.GetBytes).ToArray(), StreamAddress);
            return Submit((uint)StreamAddress, (uint)words.Length * 4);
        }

        /// <summary>Sets QBASE and QSIZE, writes CMD bit 0 and returns STATUS.</summary>
        public uint Submit(uint queueBase, uint queueSize)
        {
            Write(QueueBase0, queueBase);
            Write(QueueSize, queueSize);
            Write(Command, 1);
            return Read(Status);
        }

        public readonly ARM_EthosU55 Model;
        public readonly SystemBus Bus;
    }
}
