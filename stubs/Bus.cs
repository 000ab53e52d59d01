// Stand-in for the emulator host's bus framework (the host framework can't be had): a
// peripheral made of 32-bit registers, and a system bus that is RAM at every address.
using Pelvito.Renode.Core;
using Pelvito.Renode.Core.Structure.Registers;
using Pelvito.Renode.Logging;

namespace Pelvito.Renode.Peripherals
{
    public interface IPeripheral
    {
        void Reset();
    }
}

namespace Pelvito.Renode.Peripherals.Bus
{
    public interface IKnownSize
    {
        long Size { get; }
    }

    public abstract class BasicDoubleWordPeripheral : IPeripheral
    {
        protected BasicDoubleWordPeripheral(IMachine machine)
        {
            sysbus = machine.GetSystemBus(this);
        }

        public virtual void Reset()
        {
            foreach(var register in RegistersCollection.Values)
            {
                register.Reset();
            }
        }

        public uint ReadDoubleWord(long offset)
        {
            if(RegistersCollection.TryGetValue(offset, out var register))
            {
                return register.Read();
            }
            this.Log(LogLevel.Warning, "Read from undefined offset 0x{0:X}", offset);
            return 0;
        }

        public void WriteDoubleWord(long offset, uint value)
        {
            if(RegistersCollection.TryGetValue(offset, out var register))
            {
                register.Write(value);
                return;
            }
            this.Log(LogLevel.Warning, "Write of 0x{0:X} to undefined offset 0x{1:X} dropped", value, offset);
        }

        internal readonly Dictionary<long, DoubleWordRegister> RegistersCollection = new Dictionary<long, DoubleWordRegister>();

        protected readonly SystemBus sysbus;
    }

    /// <summary>
    /// Every address keeps the last byte written to it and unwritten bytes read 0, while the host's
    /// system bus sends each address to whatever is mapped there and logs accesses where nothing is
    /// mapped.
    /// </summary>
    public class SystemBus
    {
        public byte[] ReadBytes(ulong address, int count)
        {
            var bytes = new byte[count];
            for(var index = 0; index < count; ++index)
            {
                bytes[index] = memory.GetValueOrDefault(address + (ulong)index);
            }
            return bytes;
        }

        public void WriteBytes(byte[] bytes, ulong address)
        {
            for(var index = 0; index < bytes.Length; ++index)
            {
                memory[address + (ulong)index] = bytes[index];
            }
        }

        private readonly Dictionary<ulong, byte> memory = new Dictionary<ulong, byte>();
    }
}
